/*
 * Immutable records carry a sound-response operation's data: a summary, the result of a prepare
 * call, and a recovery request and its resulting record. Only the recovery request checks its own
 * values.
 */
namespace ValdeNo.Application.SoundResponse.Persistence;
/// <summary>
/// Only TriggerPath and Actor have defaults, so callers may leave out just these two.
/// </summary>
public sealed record SoundResponseOperationSummary(Guid OperationId, Guid RootDecisionId, Guid RuleId, int RuleRevision, string TriggerCandidateId, SoundResponsePersistedOperationState State, DateTimeOffset PreparedAtUtc, string RequestedOutputEndpoint, string ResolvedOutputEndpoint, Guid? AssetId, int? AssetRevision, string AssetSha256, string RequestedApplicationVolume, SoundResponsePersistedMonitoringPolicy MonitoringPolicy, int TriggerPath = 0, string Actor = "runtime");
public sealed record SoundResponsePrepareResult(Guid OperationId, bool IsIdempotentReplay, SoundResponsePersistedOperationState State);
public sealed record SoundResponseRecoveryRequest(DateTimeOffset RecoveredAtUtc, Guid RecoveryMonotonicEpochId, string RecoveryReason)
{
    /// <summary>
    /// Passes each field to a helper on SoundResponseRuleRevisionRecord, in declaration order, and
    /// changes no state.
    /// </summary>
    public void Validate() { SoundResponseRuleRevisionRecord.Utc(RecoveredAtUtc, nameof(RecoveredAtUtc)); SoundResponseRuleRevisionRecord.RequireId(RecoveryMonotonicEpochId, nameof(RecoveryMonotonicEpochId)); SoundResponseRuleRevisionRecord.Require(RecoveryReason, nameof(RecoveryReason)); }
}
public sealed record SoundResponseRecoveryRecord(Guid OperationId, SoundResponsePersistedOperationState State, Guid IntervalId, DateTimeOffset RecoveredAtUtc, Guid RecoveryMonotonicEpochId);
