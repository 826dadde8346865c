/*
 * Holds persisted records for a sound-response contamination interval and an operation state
 * transition. Only the interval record validates itself, using SoundResponseRuleRevisionRecord
 * helpers for ids, text and UTC times, then range-checking the rest.
 */
namespace ValdeNo.Application.SoundResponse.Persistence;

public sealed record SoundResponseContaminationFrontier(
    Guid IntervalId,
    string InputSessionId,
    DateTimeOffset StartedAtUtc,
    long StartedAtMonotonicTicks,
    long ConservativeLeadTicks,
    long ConservativeTailTicks,
    int BoundaryPolicyVersion,
    SoundResponsePersistedBoundaryConfidence BoundaryConfidence,
    SoundResponsePersistedCollisionState CollisionState)
{
    public void Validate()
    {
        SoundResponseRuleRevisionRecord.RequireId(IntervalId, nameof(IntervalId));
        SoundResponseRuleRevisionRecord.Require(InputSessionId, nameof(InputSessionId));
        SoundResponseRuleRevisionRecord.Utc(StartedAtUtc, nameof(StartedAtUtc));
        // Ticks may be zero but not negative, and the policy version starts at 1. An enum value
        // cast from an unnamed integer, such as 99, is rejected.
        if (StartedAtMonotonicTicks < 0 || ConservativeLeadTicks < 0 || ConservativeTailTicks < 0 ||
            BoundaryPolicyVersion < 1 || !Enum.IsDefined(BoundaryConfidence) || !Enum.IsDefined(CollisionState))
        {
            // Any failure in this group reports StartedAtMonotonicTicks as the parameter name,
            // whichever field was out of range.
            throw new ArgumentOutOfRangeException(nameof(StartedAtMonotonicTicks));
        }
    }
}

public sealed record SoundResponseTransitionRecord(
    Guid OperationId,
    int Ordinal,
    SoundResponsePersistedOperationState State,
    DateTimeOffset OccurredAtUtc,
    long OccurredAtMonotonicTicks,
    Guid MonotonicEpochId,
    string? Detail,
    Guid AuditId,
    string Actor);
