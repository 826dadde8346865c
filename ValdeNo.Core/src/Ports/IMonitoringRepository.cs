/*
 * Repository port for monitoring data. It saves sessions, events, system gaps and audit entries,
 * and reads one session by id. It streams all sessions, or one session's events, asynchronously,
 * so callers consume them one by one instead of loading a full list.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Core.Ports;

public interface IMonitoringRepository
{
    ValueTask SaveSessionAsync(MonitoringSession session, CancellationToken cancellationToken = default);

    ValueTask SaveEventAsync(NoiseEvent noiseEvent, CancellationToken cancellationToken = default);

    ValueTask SaveSystemGapAsync(SystemGap gap, CancellationToken cancellationToken = default);

    ValueTask AppendAuditAsync(AuditEntry entry, CancellationToken cancellationToken = default);

    ValueTask<MonitoringSession> GetSessionAsync(MonitoringSessionId sessionId, CancellationToken cancellationToken = default);

    IAsyncEnumerable<MonitoringSession> GetSessionsAsync(CancellationToken cancellationToken = default);

    IAsyncEnumerable<NoiseEvent> GetEventsAsync(MonitoringSessionId sessionId, CancellationToken cancellationToken = default);
}
