/*
 * Holds what is recorded when an output route for one render leg of an operation is accepted: the
 * endpoint, wall-clock and monotonic timestamps, and audit data. Validate passes each field check
 * to shared helpers on SoundResponseRuleRevisionRecord.
 */
namespace ValdeNo.Application.SoundResponse.Persistence;

public sealed record SoundResponseOutputRouteAcceptedRecord(
    Guid OperationId,
    Guid RenderLegId,
    string ResolvedOutputEndpoint,
    DateTimeOffset AcceptedAtUtc,
    long AcceptedAtMonotonicTicks,
    Guid MonotonicEpochId,
    Guid AuditId,
    string Actor)
{
    public void Validate()
    {
        SoundResponseRuleRevisionRecord.RequireId(OperationId, nameof(OperationId));
        SoundResponseRuleRevisionRecord.RequireId(RenderLegId, nameof(RenderLegId));
        SoundResponseRuleRevisionRecord.Require(ResolvedOutputEndpoint, nameof(ResolvedOutputEndpoint));
        SoundResponseRuleRevisionRecord.Utc(AcceptedAtUtc, nameof(AcceptedAtUtc));
        // Zero passes here; only a negative tick count throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegative(AcceptedAtMonotonicTicks);
        SoundResponseRuleRevisionRecord.RequireId(MonotonicEpochId, nameof(MonotonicEpochId));
        SoundResponseRuleRevisionRecord.RequireId(AuditId, nameof(AuditId));
        SoundResponseRuleRevisionRecord.Require(Actor, nameof(Actor));
    }
}
