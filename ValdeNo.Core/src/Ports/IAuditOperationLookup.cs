/*
 * Fetches an audit entry by operation key. Callers must check the nullable result.
 */
namespace ValdeNo.Core.Ports;

using ValdeNo.Core.Monitoring;

public interface IAuditOperationLookup
{
    ValueTask<AuditEntry?> GetAuditByOperationKeyAsync(
        string operationKey,
        CancellationToken cancellationToken = default);
}
