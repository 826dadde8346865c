/*
 * Records how an output route for one render leg ended, with a terminal kind, a numeric stop
 * reason and detail text, plus timestamps and audit data. Validate checks the fields in
 * declaration order, so the first failing field raises the exception.
 */
namespace ValdeNo.Application.SoundResponse.Persistence;

public sealed record SoundResponseOutputRouteTerminalRecord(
    Guid OperationId,
    Guid RenderLegId,
    SoundResponseOutputRouteTerminalKind Kind,
    int StopReason,
    string Detail,
    DateTimeOffset OccurredAtUtc,
    long OccurredAtMonotonicTicks,
    Guid MonotonicEpochId,
    Guid AuditId,
    string Actor)
{
    public void Validate()
    {
        SoundResponseRuleRevisionRecord.RequireId(OperationId, nameof(OperationId));
        SoundResponseRuleRevisionRecord.RequireId(RenderLegId, nameof(RenderLegId));
        // A Kind outside the enum's defined values, or a StopReason below 0 or above 9, throws.
        // For example, 9 passes and 10 throws, and both failures name Kind as the parameter.
        if (!Enum.IsDefined(Kind) || StopReason < 0 || StopReason > 9)
            throw new ArgumentOutOfRangeException(nameof(Kind));
        SoundResponseRuleRevisionRecord.Require(Detail, nameof(Detail));
        SoundResponseRuleRevisionRecord.Utc(OccurredAtUtc, nameof(OccurredAtUtc));
        ArgumentOutOfRangeException.ThrowIfNegative(OccurredAtMonotonicTicks);
        SoundResponseRuleRevisionRecord.RequireId(MonotonicEpochId, nameof(MonotonicEpochId));
        SoundResponseRuleRevisionRecord.RequireId(AuditId, nameof(AuditId));
        SoundResponseRuleRevisionRecord.Require(Actor, nameof(Actor));
    }
}
