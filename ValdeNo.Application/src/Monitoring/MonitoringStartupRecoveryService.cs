/*
 * Validates a startup recovery request and hands it to the repository's
 * RecoverOpenLifecyclesAsync, which returns the interrupted sessions, interrupted system gaps and
 * audit gap detections. The request constructor rejects a non-UTC offset, an unknown epoch or a
 * blank actor, so the repository always receives a checked request with a trimmed actor. The
 * result's IsEmpty reports whether recovery found anything at all.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;
namespace ValdeNo.Application.Monitoring;
public sealed record MonitoringStartupRecoveryRequest
{
    public MonitoringStartupRecoveryRequest(
        DateTimeOffset observedAtUtc,
        MonotonicTimestamp observedAt,
        MonotonicEpochId recoveredByEpoch,
        string actor)
    {
        // Any non-zero offset is rejected, even when the value names the same instant as a UTC
        // time.
        if (observedAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("The recovery observation must use UTC.", nameof(observedAtUtc));
        if (recoveredByEpoch.IsUnknown)
            throw new ArgumentException("Startup recovery requires the known epoch of the recovering runtime.", nameof(recoveredByEpoch));
        // Throws on null, empty or whitespace-only input; only the trimmed form is stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        ObservedAtUtc = observedAtUtc;
        ObservedAt = observedAt;
        RecoveredByEpoch = recoveredByEpoch;
        Actor = actor.Trim();
    }
    public DateTimeOffset ObservedAtUtc { get; }
    public MonotonicTimestamp ObservedAt { get; }
    public MonotonicEpochId RecoveredByEpoch { get; }
    public string Actor { get; }
}
public sealed record MonitoringStartupRecoveryResult(
    ImmutableArray<MonitoringSession> InterruptedSessions,
    ImmutableArray<SystemGap> InterruptedSystemGaps)
{
    public ImmutableArray<MonitoringSession> InterruptedSessions { get; init; } = InterruptedSessions;
    public ImmutableArray<SystemGap> InterruptedSystemGaps { get; init; } = InterruptedSystemGaps;
    /// <summary>
    /// The positional constructor does not set this, so it stays empty unless an initializer
    /// assigns it.
    /// </summary>
    public ImmutableArray<AuditEntry> AuditGapDetections { get; init; } = [];
    /// <summary>
    /// True only when all three collections are empty.
    /// </summary>
    public bool IsEmpty => InterruptedSessions.IsEmpty && InterruptedSystemGaps.IsEmpty && AuditGapDetections.IsEmpty;
}
public sealed class MonitoringStartupRecoveryService
{
    private readonly IMonitoringLifecycleRecoveryRepository _repository;
    public MonitoringStartupRecoveryService(IMonitoringLifecycleRecoveryRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
    }
    public ValueTask<MonitoringStartupRecoveryResult> RecoverAsync(
        MonitoringStartupRecoveryRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the null check happens here; the cancellation token is passed through unchanged.
        return _repository.RecoverOpenLifecyclesAsync(request, cancellationToken);
    }
}
