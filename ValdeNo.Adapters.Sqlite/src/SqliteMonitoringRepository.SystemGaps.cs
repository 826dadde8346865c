using ValdeNo.Core.Monitoring;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository
{
    /// <summary>Streams the recorded system gaps of one session (diagnostics counts them).</summary>
    public IAsyncEnumerable<SystemGap> GetSystemGapsAsync(
        MonitoringSessionId sessionId,
        CancellationToken cancellationToken = default) =>
        SelectSystemGapsAsync(sessionId, cancellationToken);
}
