/*
 * Persists a session or a system gap together with one lifecycle audit entry, passing both in a
 * single call instead of saving them separately.
 */
namespace ValdeNo.Core.Ports;

using ValdeNo.Core.Monitoring;

public interface IMonitoringLifecycleAuditRepository
{
    ValueTask CommitSessionLifecycleWithAuditAsync(
        MonitoringSession session,
        AuditEntry lifecycleAudit,
        CancellationToken cancellationToken = default);

    ValueTask CommitSystemGapLifecycleWithAuditAsync(
        SystemGap gap,
        AuditEntry lifecycleAudit,
        CancellationToken cancellationToken = default);
}
