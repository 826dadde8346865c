/*
 * Tracks one sound-response operation from its decision through queueing, device opening and
 * rendering to an end state, beside three small records for export display, home-activity evidence
 * and semantic vocabulary identity. Every state change goes through one guarded transition, which
 * rejects moves not allowed from the current state and timestamps earlier than the previous
 * change. A daily-limit key can be frozen only while the operation is still Created, after which a
 * pending preparation flag is set, then committed or cancelled. A semantic expiry plan can be set
 * once and cleared by confirming the hold.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.SoundResponse;

public sealed class SoundResponseOperation
{
    /// <summary>
    /// Starts at the decision time; every later transition timestamp must be equal to or after it.
    /// </summary>
    private MonotonicTimestamp _lastTransitionAt;
    public SoundResponseOperation(Guid operationId, Guid rootDecisionId, SoundResponseRuleRevision rule, SoundResponseTriggerPath triggerPath, string candidateId, MonotonicEpochId epoch, MonotonicTimestamp decidedAt, MonotonicTimestamp queueExpiresAt, Guid? parentOperationId = null, IReadOnlyList<Guid>? ancestorOperationIds = null, long endpointSelectionGeneration = 0)
    {
        // Lineage rules: the parent and ancestors may not be the operation itself, ancestors must
        // be non-empty and distinct, and a parent requires a non-null ancestor list that contains
        // it; a null list with a parent therefore throws.
        if (operationId == Guid.Empty || rootDecisionId == Guid.Empty || string.IsNullOrWhiteSpace(candidateId) || !Enum.IsDefined(triggerPath) || epoch.IsUnknown || (parentOperationId == operationId || ancestorOperationIds?.Any(id => id == Guid.Empty || id == operationId) == true || ancestorOperationIds?.Distinct().Count() != ancestorOperationIds?.Count || (parentOperationId is Guid parent && ancestorOperationIds?.Contains(parent) != true))) throw new ArgumentException("Operation, root decision, and candidate identities are required.");
        ArgumentNullException.ThrowIfNull(rule);
        rule.Validate();
        // Expiry equal to the decision time is accepted; only an earlier one throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(queueExpiresAt, decidedAt);
        ArgumentOutOfRangeException.ThrowIfNegative(endpointSelectionGeneration);
        // The ancestor list is copied into a fresh array, so later changes to the caller's list
        // are not seen; null becomes an empty list.
        OperationId = operationId; RootDecisionId = rootDecisionId; Rule = rule; TriggerPath = triggerPath; CandidateId = candidateId; Epoch = epoch; DecidedAt = decidedAt; QueueExpiresAt = queueExpiresAt; ParentOperationId = parentOperationId; AncestorOperationIds = Array.AsReadOnly(ancestorOperationIds?.ToArray() ?? []); EndpointSelectionGeneration = endpointSelectionGeneration; _lastTransitionAt = decidedAt;
    }

    public Guid OperationId { get; }
    public Guid RootDecisionId { get; }
    public Guid? ParentOperationId { get; }
    public IReadOnlyList<Guid> AncestorOperationIds { get; }
    public long EndpointSelectionGeneration { get; }
    public SoundResponseRuleRevision Rule { get; }
    public SoundResponseTriggerPath TriggerPath { get; }
    public string CandidateId { get; }
    public MonotonicEpochId Epoch { get; }
    public MonotonicTimestamp DecidedAt { get; }
    public MonotonicTimestamp QueueExpiresAt { get; }
    public SoundResponseOperationState State { get; private set; }
    public SoundResponseSuppressionReason SuppressionReason { get; private set; }
    public SoundResponseStopReason? StopReason { get; private set; }
    public MonotonicTimestamp? PreparedAt { get; private set; }
    public MonotonicTimestamp? EndedAt { get; private set; }
    public SoundResponseDailyLimitKey? DailyLimitKey { get; private set; }
    public bool IsDailyLimitPreparationPending { get; private set; }
    public bool DailyLimitCommitted { get; private set; }
    public SoundResponseSemanticExpiryPlan? SemanticExpiryPlan { get; private set; }

    /// <summary>
    /// The key is validated before the state check, and a repeat call with a key comparing equal to
    /// the frozen one is accepted.
    /// </summary>
    public void FreezeDailyLimitKey(SoundResponseDailyLimitKey key)
    {
        key.Validate();
        if (State != SoundResponseOperationState.Created) throw new InvalidOperationException("Daily-limit identity must be frozen before output preparation.");
        if (DailyLimitKey is SoundResponseDailyLimitKey existing && existing != key) throw new InvalidOperationException("Daily-limit identity is immutable once frozen.");
        DailyLimitKey = key;
    }
    /// <summary>
    /// Freezing first means this throws once the operation has left Created; an already committed
    /// operation is not put back into pending.
    /// </summary>
    public void MarkDailyLimitPreparationPending(SoundResponseDailyLimitKey key) { FreezeDailyLimitKey(key); if (!DailyLimitCommitted) IsDailyLimitPreparationPending = true; }
    /// <summary>
    /// Sets the committed flag directly, clearing any pending flag, without requiring a prior
    /// pending step.
    /// </summary>
    public void RestoreDailyLimitCommit(SoundResponseDailyLimitKey key) { FreezeDailyLimitKey(key); IsDailyLimitPreparationPending = false; DailyLimitCommitted = true; }
    /// <summary>
    /// Returns true only for the first commit; a repeat on a committed operation returns false, and
    /// a call with no key or no pending preparation throws.
    /// </summary>
    public bool CommitDailyLimitPreparation()
    {
        if (DailyLimitKey is not SoundResponseDailyLimitKey || (!IsDailyLimitPreparationPending && !DailyLimitCommitted)) throw new InvalidOperationException("Only a prepared daily-limit operation may be committed.");
        if (DailyLimitCommitted) return false;
        IsDailyLimitPreparationPending = false; DailyLimitCommitted = true; return true;
    }
    /// <summary>
    /// Returns false and changes nothing when nothing is pending or the preparation is already
    /// committed, so a commit is never undone here.
    /// </summary>
    public bool CancelDailyLimitPreparation() { if (!IsDailyLimitPreparationPending || DailyLimitCommitted) return false; IsDailyLimitPreparationPending = false; return true; }

    /// <summary>
    /// No state check applies here; the fade must be non-negative and the deadline not before the
    /// decision time.
    /// </summary>
    public void FreezeSemanticExpiryPlan(SoundResponseSemanticExpiryPlan plan)
    {
        if (plan.FadeOut < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(plan));
        if (plan.Deadline < DecidedAt) throw new ArgumentOutOfRangeException(nameof(plan));
        if (SemanticExpiryPlan is not null) throw new InvalidOperationException("Semantic expiry is immutable once the fast operation was created.");
        SemanticExpiryPlan = plan;
    }
    /// <summary>
    /// Clearing the plan lets a later FreezeSemanticExpiryPlan call succeed again.
    /// </summary>
    public void ConfirmSemanticHold() => SemanticExpiryPlan = null;

    /// <summary>
    /// Suppressed and terminal operations return before the reason is checked, so an invalid reason
    /// on them does not throw.
    /// </summary>
    public void Suppress(SoundResponseSuppressionReason reason, MonotonicTimestamp at)
    {
        if (State == SoundResponseOperationState.Suppressed) return;
        if (IsTerminal(State)) return;
        if (!Enum.IsDefined(reason) || reason == SoundResponseSuppressionReason.None) throw new ArgumentOutOfRangeException(nameof(reason));
        // Only Created or Enqueued can be suppressed; OpeningDevice, Rendering or StopRequested
        // make Transition throw.
        Transition(SoundResponseOperationState.Suppressed, at, SoundResponseOperationState.Created, SoundResponseOperationState.Enqueued);
        SuppressionReason = reason;
    }

    public void Enqueue(MonotonicTimestamp preparedAt)
    {
        // Only from Created, so no daily-limit key can be frozen after this.
        Transition(SoundResponseOperationState.Enqueued, preparedAt, SoundResponseOperationState.Created);
        PreparedAt = preparedAt;
    }

    public void BeginOpening(MonotonicTimestamp at) => Transition(SoundResponseOperationState.OpeningDevice, at, SoundResponseOperationState.Enqueued);
    public void BeginRendering(MonotonicTimestamp at) => Transition(SoundResponseOperationState.Rendering, at, SoundResponseOperationState.OpeningDevice);

    /// <summary>
    /// Allowed from every non-terminal state; StopRequested is not an end state, so EndedAt stays
    /// unset.
    /// </summary>
    public void RequestStop(SoundResponseStopReason reason, MonotonicTimestamp at)
    {
        if (State == SoundResponseOperationState.StopRequested || IsTerminal(State)) return;
        if (!Enum.IsDefined(reason)) throw new ArgumentOutOfRangeException(nameof(reason));
        Transition(SoundResponseOperationState.StopRequested, at, SoundResponseOperationState.Created, SoundResponseOperationState.Enqueued, SoundResponseOperationState.OpeningDevice, SoundResponseOperationState.Rendering);
        StopReason = reason;
    }

    /// <summary>
    /// Repeats are no-ops, but completing a Failed or Created operation throws.
    /// </summary>
    public void Complete(MonotonicTimestamp at) { if (State != SoundResponseOperationState.Completed) Transition(SoundResponseOperationState.Completed, at, SoundResponseOperationState.Rendering, SoundResponseOperationState.StopRequested); }
    /// <summary>
    /// Fail cannot start from Created; such an operation is suppressed or stopped instead.
    /// </summary>
    public void Fail(MonotonicTimestamp at) { if (State != SoundResponseOperationState.Failed) Transition(SoundResponseOperationState.Failed, at, SoundResponseOperationState.Enqueued, SoundResponseOperationState.OpeningDevice, SoundResponseOperationState.Rendering, SoundResponseOperationState.StopRequested); }

    public void MarkSemanticUnconfirmed(MonotonicTimestamp at) => Transition(SoundResponseOperationState.SemanticUnconfirmed, at, SoundResponseOperationState.Rendering, SoundResponseOperationState.StopRequested);

    /// <summary>
    /// AuditPending follows an end state and does not overwrite EndedAt, which keeps the earlier
    /// end time.
    /// </summary>
    public void MarkAuditPending(MonotonicTimestamp at) => Transition(SoundResponseOperationState.AuditPending, at, SoundResponseOperationState.Completed, SoundResponseOperationState.Failed, SoundResponseOperationState.SemanticUnconfirmed);

    public void RecoverPhysicalOutputUnknown(MonotonicTimestamp at) => Transition(SoundResponseOperationState.RecoveredPhysicalOutputUnknown, at, SoundResponseOperationState.Enqueued, SoundResponseOperationState.OpeningDevice, SoundResponseOperationState.Rendering);

    /// <summary>
    /// Checks run before any assignment, so a rejected call leaves state and time untouched.
    /// Example: decided at 10 and enqueued at 12, BeginOpening(11) throws while the state stays
    /// Enqueued; BeginOpening(12) succeeds because equal timestamps pass.
    /// </summary>
    private void Transition(SoundResponseOperationState next, MonotonicTimestamp at, params SoundResponseOperationState[] allowed)
    {
        if (!allowed.Contains(State)) throw new InvalidOperationException($"Cannot transition operation {OperationId} from {State} to {next}.");
        if (at < _lastTransitionAt) throw new ArgumentOutOfRangeException(nameof(at), "Operation transitions must be monotonic.");
        State = next; _lastTransitionAt = at;
        // These five states record their end time; AuditPending is terminal but excluded here.
        if (next is SoundResponseOperationState.Suppressed or SoundResponseOperationState.Completed or SoundResponseOperationState.Failed or SoundResponseOperationState.SemanticUnconfirmed or SoundResponseOperationState.RecoveredPhysicalOutputUnknown)
            EndedAt = at;
    }

    /// <summary>
    /// Used by Suppress and RequestStop to turn calls on finished operations into silent no-ops.
    /// </summary>
    private static bool IsTerminal(SoundResponseOperationState state) => state is SoundResponseOperationState.Suppressed or SoundResponseOperationState.Completed or SoundResponseOperationState.Failed or SoundResponseOperationState.SemanticUnconfirmed or SoundResponseOperationState.AuditPending or SoundResponseOperationState.RecoveredPhysicalOutputUnknown;
}

/// <summary>
/// Both display options default to false, while the constant stays true whatever the options are.
/// </summary>
public sealed record SoundResponseExportDisplayPolicy(bool IncludeContentName = false, bool IncludeFullPlaybackHistory = false)
{
    public const bool MinimumContaminationFactIsMandatory = true;
}

public sealed record SoundResponseHomeActivityFact(bool IsHomeActivity, string VerificationIdentity, string VerificationRevision)
{
    /// <summary>
    /// Only the two strings are checked; IsHomeActivity may be either value.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(VerificationIdentity) || string.IsNullOrWhiteSpace(VerificationRevision))
            throw new ArgumentException("Home-activity evidence must carry a frozen verification identity and revision.");
    }
}

public sealed record SoundResponseSemanticIdentity(
    string ModelManifestIdentity,
    string OfficialClassMapIdentity,
    string ChineseCatalogIdentity,
    string AggregationPolicyIdentity,
    string ExactEnglishSourceLabel)
{
    /// <summary>
    /// Fails if any one of the five identities is null, empty or whitespace.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ModelManifestIdentity) || string.IsNullOrWhiteSpace(OfficialClassMapIdentity) || string.IsNullOrWhiteSpace(ChineseCatalogIdentity) || string.IsNullOrWhiteSpace(AggregationPolicyIdentity) || string.IsNullOrWhiteSpace(ExactEnglishSourceLabel))
            throw new ArgumentException("A semantic rule must freeze every vocabulary and aggregation identity.");
    }
}
