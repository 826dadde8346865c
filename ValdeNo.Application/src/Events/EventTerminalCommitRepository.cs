/*
 * Defines terminal event commits with an optional audit entry and an event outbox whose pending
 * items are listed and then acknowledged by operation key with a delivery time.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>
/// Explicit values fix Pending at 0, so a default state is pending.
/// </summary>
public enum EventOutboxDeliveryState
{
    Pending = 0,
    Delivered = 1
}

public interface IEventTerminalCommitRepository
{
    ValueTask CommitTerminalEventWithAuditAsync(
        NoiseEvent terminalEvent,
        AuditEntry? eventRecordedAudit,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<EventOutboxItem> GetPendingEventOutboxAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a bool outcome instead of throwing for the given operation key.
    /// </summary>
    ValueTask<bool> AcknowledgeEventOutboxAsync(
        string operationKey,
        DateTimeOffset deliveredAtUtc,
        CancellationToken cancellationToken = default);
}
