using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Monitoring;

/// <summary>
/// Persists startup recovery results for monitoring sessions and system gaps.
/// </summary>
public interface IMonitoringLifecycleRecoveryRepository
{
    /// <summary>Streams all currently open monitoring sessions.</summary>
    IAsyncEnumerable<MonitoringSession> GetOpenSessionsAsync(CancellationToken cancellationToken = default);

    /// <summary>Streams all currently open system gaps.</summary>
    IAsyncEnumerable<SystemGap> GetOpenSystemGapsAsync(CancellationToken cancellationToken = default);

    /// <summary>Persists a startup recovery result.</summary>
    ValueTask<MonitoringStartupRecoveryResult> RecoverOpenLifecyclesAsync(
        MonitoringStartupRecoveryRequest request,
        CancellationToken cancellationToken = default);
}
