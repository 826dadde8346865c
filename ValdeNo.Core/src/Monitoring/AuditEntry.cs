/*
 * Holds one audit record as a read-only object whose values are all checked when it is built. The
 * shorter constructor forwards to the full one with MonotonicEpochId.Unknown and no operation key.
 * Both forms therefore pass through the same validation before any property is set.
 */
using ValdeNo.Core.Primitives;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Monitoring;

/// <summary>Immutable operational event.</summary>
public sealed record AuditEntry
{
    public AuditEntry(
        AuditEntryId id,
        DateTimeOffset occurredAtUtc,
        MonotonicTimestamp occurredAt,
        AuditAction action,
        string subjectType,
        string subjectId,
        string detail,
        string actor)
        : this(
            id,
            occurredAtUtc,
            occurredAt,
            MonotonicEpochId.Unknown,
            action,
            subjectType,
            subjectId,
            detail,
            actor,
            null)
    {
    }

    public AuditEntry(
        AuditEntryId id,
        DateTimeOffset occurredAtUtc,
        MonotonicTimestamp occurredAt,
        MonotonicEpochId monotonicEpoch,
        AuditAction action,
        string subjectType,
        string subjectId,
        string detail,
        string actor,
        string? operationKey)
    {
        // Enum.IsDefined rejects values cast from integers that name no AuditAction member; for
        // example, (AuditAction)999 throws ArgumentOutOfRangeException before any property is
        // assigned.
        if (!Enum.IsDefined(action))
            throw new ArgumentOutOfRangeException(
                nameof(action),
                action,
                "Unknown audit action.");

        Id = id;
        // The timestamp and the four required strings are stored exactly as DomainGuard returns
        // them, so anything those checks throw surfaces from this constructor.
        OccurredAtUtc = DomainGuard.Utc(occurredAtUtc, nameof(occurredAtUtc));
        OccurredAt = occurredAt;
        MonotonicEpoch = monotonicEpoch;
        Action = action;
        SubjectType = DomainGuard.Required(subjectType, nameof(subjectType));
        SubjectId = DomainGuard.Required(subjectId, nameof(subjectId));
        Detail = DomainGuard.Required(detail, nameof(detail));
        Actor = DomainGuard.Required(actor, nameof(actor));
        // A null key stays null, meaning the entry has no key, while a non-null key goes through
        // the same Required check as the other strings.
        OperationKey = operationKey is null
            ? null
            : DomainGuard.Required(operationKey, nameof(operationKey));
    }

    public AuditEntryId Id { get; }
    public DateTimeOffset OccurredAtUtc { get; }
    public MonotonicTimestamp OccurredAt { get; }
    public MonotonicEpochId MonotonicEpoch { get; }
    public AuditAction Action { get; }
    public string SubjectType { get; }
    public string SubjectId { get; }
    public string Detail { get; }
    public string Actor { get; }
    public string? OperationKey { get; }
}
