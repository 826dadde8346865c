using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>Carries one idempotent delivery obligation discovered after monitoring state was committed.</summary>
/// <param name="OperationKey">Stable caller identity used to deduplicate the whole critical operation.</param>
/// <param name="EventId">Immutable noise event referenced by the operation.</param>
/// <param name="AuditId">Persisted audit record that pays the external declaration obligation.</param>
/// <param name="EnqueuedAtUtc">Instant when the persisted event was admitted to the delivery outbox.</param>
/// <param name="State">Delivery lifecycle state visible to subscribers.</param>
/// <param name="DeliveredAtUtc">UTC instant when subscriber delivery completed, or <see langword="null" />.</param>
public sealed record EventOutboxItem(
    string OperationKey,
    NoiseEventId EventId,
    AuditEntryId AuditId,
    DateTimeOffset EnqueuedAtUtc,
    EventOutboxDeliveryState State,
    DateTimeOffset? DeliveredAtUtc);
