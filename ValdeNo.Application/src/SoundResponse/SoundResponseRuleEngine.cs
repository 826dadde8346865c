/*
 * Decides, for each incoming sound candidate, which rule revisions fire, and returns either new
 * operations or the reasons nothing fired. Evaluate applies the arming, epoch, isolation and
 * duplicate-candidate gates. It then runs Match for each rule, which chains scope filters,
 * sequence history, atomic leg checks, the staged fast/semantic coordinator and windowed
 * aggregation. Surviving rules pass cooldown and per-rule sequence gates in priority order and
 * become operations. FastThenSemantic operations are held until semantic confirmation or until
 * ExpireSemanticConfirmations stops them. Daily limits follow a prepare, commit or cancel protocol
 * over per-date counts, bounded by a date waterline per series. Arm must be called before Evaluate
 * can admit anything.
 */
using System.Collections.Immutable;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse;

/// <summary>
/// Unified fast/semantic rule coordinator. It owns only sound-rule admission.
/// No method in this class waits, plays, transcribes, or calls external content.
/// </summary>
public sealed class SoundResponseRuleEngine
{
    /// <summary>
    /// Result of matching one rule against one candidate. IsMatch means the rule may become an
    /// operation. RequiresMigrationConfirmation reports a semantic identity mismatch. StageResult
    /// carries the staged coordinator's disposition, even when IsMatch is false.
    /// </summary>
    private readonly record struct RuleMatch(bool IsMatch, bool RequiresMigrationConfirmation, SoundResponseStageResult? StageResult, SoundResponseTriggerPath TriggerPath = SoundResponseTriggerPath.FastDsp) : IEquatable<RuleMatch>
    {
        /// <summary>
        /// Not matched, no migration flag and no stage result; used when a scope filter rejects the
        /// rule before any state is observed.
        /// </summary>
        public static RuleMatch No => new(false, false, null);
    }
    /// <summary>
    /// Pairs a matched rule with the trigger path recorded on its operation, including ManualTest
    /// for manual requests.
    /// </summary>
    private readonly record struct MatchedRule(SoundResponseRuleRevision Rule, SoundResponseTriggerPath TriggerPath) : IEquatable<MatchedRule>;
    /// <summary>
    /// Identity of one continuous capture stream. Record equality compares all six fields, so a
    /// change in any one of them makes state keyed to the old value stale; GetState and the DBA
    /// latch then reset.
    /// </summary>
    private readonly record struct CandidateContinuity(
        MonotonicEpochId Epoch,
        long CaptureAttempt,
        long ContinuityEpoch,
        string? InputEndpointIdentity,
        string? InputFormatConfigurationHash,
        string MonitoringMode) : IEquatable<CandidateContinuity>
    {
        public CandidateContinuity(SoundResponseCandidateWindow window) : this(
            window.Epoch, window.CaptureAttempt, window.ContinuityEpoch,
            window.InputEndpointIdentity, window.InputFormatConfigurationHash,
            window.MonitoringMode)
        {
        }
    }
    /// <summary>
    /// A daily-limit key without its local date, so every date of one rule revision in one time
    /// zone shares a single waterline entry.
    /// </summary>
    private readonly record struct DailyLimitSeriesKey(Guid RuleId, int RuleRevision, string WindowsTimeZoneId)
        : IEquatable<DailyLimitSeriesKey>
    {
        public static DailyLimitSeriesKey From(SoundResponseDailyLimitKey key) =>
            new(key.RuleId, key.RuleRevision, key.WindowsTimeZoneId);
    }

    /// <summary>
    /// Per rule revision history shared by sequence observation, semantic-disappearance detection
    /// and aggregation. GetState clears it whenever the capture continuity changes, and
    /// PruneBoundedState drops it after StateRetention without updates.
    /// </summary>
    private sealed class AggregationState
    {
        public CandidateContinuity? Continuity { get; set; }
        /// <summary>
        /// -1 means no sample yet, so a first candidate with sequence 0 passes the `&lt;=
        /// LastSequence` duplicate check and no consecutive-gap test runs.
        /// </summary>
        public long LastSequence { get; set; } = -1;
        public MonotonicTimestamp LastTouchedAt { get; set; } = MonotonicTimestamp.Zero;
        public Queue<AggregationSample> Samples { get; } = [];
        public Queue<SequenceSample> SequenceEvents { get; } = [];
        /// <summary>
        /// Presence seen on the previous semantic candidate; ObserveSemanticDisappearance reports
        /// an exit only on a present-to-absent change.
        /// </summary>
        public bool WasSemanticallyPresent { get; set; }
    }

    // The latch starts at the earliest continuous window that has reached the
    // entry threshold, so the required duration cannot be shortened by stream
    // latency. Release time also starts at the first window at or below the
    // release threshold, not at a later observation.
    private sealed class UserDefinedDbaState
    {
        /// <summary>
        /// Changed only through Reset, so a new continuity always clears the timing and the latch
        /// as well.
        /// </summary>
        public CandidateContinuity? Continuity { get; private set; }
        /// <summary>
        /// Start of the first window in the current unbroken run at or above the entry threshold;
        /// null while no such run is open.
        /// </summary>
        public MonotonicTimestamp? EnteredAt { get; set; }
        /// <summary>
        /// Start of the first window of the current run at or below the release threshold while
        /// latched; null otherwise.
        /// </summary>
        public MonotonicTimestamp? ReleaseStartedAt { get; set; }
        /// <summary>
        /// End of the last accepted window. The next window must start exactly here, or the state
        /// resets.
        /// </summary>
        public MonotonicTimestamp? LastWindowEndsAt { get; set; }
        public MonotonicTimestamp LastTouchedAt { get; set; } = MonotonicTimestamp.Zero;
        /// <summary>
        /// Once set, further loud windows do not fire again until release completes and Reset
        /// clears it.
        /// </summary>
        public bool IsLatched { get; set; }

        /// <summary>
        /// Adopts the new continuity and clears every timing field and the latch. LastTouchedAt is
        /// left to the caller, which sets it right afterwards.
        /// </summary>
        public void Reset(CandidateContinuity continuity)
        {
            Continuity = continuity;
            EnteredAt = null;
            ReleaseStartedAt = null;
            LastWindowEndsAt = null;
            IsLatched = false;
        }
    }

    /// <summary>
    /// One aggregation observation. Score is NaN for fast candidates, and Median discards
    /// non-finite values. AtomicMatch records whether either leg matched for that window.
    /// </summary>
    private readonly record struct AggregationSample(
        string CandidateId,
        MonotonicTimestamp StartsAt,
        MonotonicTimestamp EndsAt,
        double Score,
        bool AtomicMatch) : IEquatable<AggregationSample>;

    /// <summary>
    /// Highest accepted sequence number within one continuity, with the candidate that set it.
    /// </summary>
    private readonly record struct SequenceWatermark(CandidateContinuity Continuity, long SequenceNumber, string CandidateId)
        : IEquatable<SequenceWatermark>;

    /// <summary>
    /// A condition id seen in a window, stamped with that window's end time.
    /// </summary>
    private readonly record struct SequenceSample(string ConditionId, MonotonicTimestamp At) : IEquatable<SequenceSample>;
    /// <summary>
    /// Upper bound on distinct daily-limit series; constructing or preparing beyond it throws
    /// instead of admitting.
    /// </summary>
    private const int MaxDailyLimitSeries = 10_000;
    /// <summary>
    /// Upper bound on pending preparations across all keys; reaching it makes TryPrepareDailyLimit
    /// report the limit as reached.
    /// </summary>
    private const int MaxActiveDailyLimitPreparations = 10_000;
    /// <summary>
    /// Aggregation and DBA states whose LastTouchedAt is more than ten minutes of monotonic time
    /// behind the clock are removed at the next prune.
    /// </summary>
    private static readonly TimeSpan StateRetention = TimeSpan.FromMinutes(10);

    private readonly ResponseIsolationController _isolation;
    private readonly ISoundResponseClock _clock;
    private readonly ISoundResponseIdGenerator _ids;
    private readonly SoundResponseDailyLimitSnapshot _dailyLimitSnapshot;
    /// <summary>
    /// Tracks fast/semantic stage pairing. It is owned by this engine and reset together with the
    /// other continuity state.
    /// </summary>
    private readonly SoundResponseStagedExecutionCoordinator _stages = new();
    /// <summary>
    /// Cooldown end per rule id, shared by all revisions of a rule. Written by RecordOperationEnded
    /// and read only for non-manual candidates.
    /// </summary>
    private readonly Dictionary<Guid, MonotonicTimestamp> _cooldownUntil = [];
    /// <summary>
    /// Last sequence number that produced an operation per rule revision; prevents one candidate
    /// sequence from creating two operations for the same rule.
    /// </summary>
    private readonly Dictionary<(Guid RuleId, int Revision), SequenceWatermark> _operationWatermarks = [];
    /// <summary>
    /// Last admitted candidate per trigger path; rejects repeated or older candidates before any
    /// rule is evaluated.
    /// </summary>
    private readonly Dictionary<SoundResponseTriggerPath, SequenceWatermark> _candidateWatermarks = [];
    private readonly Dictionary<(Guid RuleId, int Revision), AggregationState> _aggregations = [];
    private readonly Dictionary<(Guid RuleId, int Revision), UserDefinedDbaState> _userDefinedDbaStates = [];
    /// <summary>
    /// FastThenSemantic operations waiting for semantic confirmation, keyed by stage identity.
    /// Entries leave on confirmation in Match or on timeout in ExpireSemanticConfirmations.
    /// </summary>
    private readonly Dictionary<SoundResponseStageKey, SoundResponseOperation> _heldFastOperations = [];
    /// <summary>
    /// Committed activations per full key, including the local date.
    /// </summary>
    private readonly Dictionary<SoundResponseDailyLimitKey, int> _dailyLimitCommittedCounts = [];
    /// <summary>
    /// Prepared but uncommitted activations per full key; an entry is removed when its count drops
    /// to zero.
    /// </summary>
    private readonly Dictionary<SoundResponseDailyLimitKey, int> _dailyLimitPendingCounts = [];
    /// <summary>
    /// Latest local date seen per series. Keys for earlier dates are redirected to this date, and
    /// committed counts for earlier dates are pruned.
    /// </summary>
    private readonly Dictionary<DailyLimitSeriesKey, DateOnly> _dailyLimitDateWaterlines = [];
    /// <summary>
    /// Total pending preparations across every key, capped by MaxActiveDailyLimitPreparations.
    /// </summary>
    private int _activeDailyLimitPreparations;
    private bool _armed;
    private MonotonicEpochId _armedEpoch;
    /// <summary>
    /// Monotonic time of the last Arm call. Candidate windows starting earlier are treated as
    /// stale.
    /// </summary>
    private MonotonicTimestamp _armedAt;

    /// <summary>
    /// Requires the isolation controller, clock and id generator. A missing snapshot is replaced by
    /// one built from null, and the snapshot seeds the daily-limit counts before any evaluation.
    /// </summary>
    public SoundResponseRuleEngine(
        ResponseIsolationController isolation,
        ISoundResponseClock clock,
        ISoundResponseIdGenerator ids,
        SoundResponseDailyLimitSnapshot? dailyLimitSnapshot = null)
    {
        _isolation = isolation ?? throw new ArgumentNullException(nameof(isolation));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _ids = ids ?? throw new ArgumentNullException(nameof(ids));
        _dailyLimitSnapshot = dailyLimitSnapshot ?? new SoundResponseDailyLimitSnapshot(null);
        InitializeDailyLimitState(_dailyLimitSnapshot);
    }

    public bool IsArmed => _armed;

    /// <summary>
    /// Both overloads forward to the isolation controller; the engine records nothing about the
    /// prepared output itself.
    /// </summary>
    public void EstablishPreparedAutomaticOutput(
        SoundResponseOperation operation,
        MonotonicTimestamp preparedAt,
        TimeSpan lead,
        TimeSpan tail) => _isolation.EstablishPreparedOutput(operation, preparedAt, lead, tail);

    public void EstablishPreparedAutomaticOutput(
        SoundResponseOperation operation,
        Guid intervalId,
        MonotonicTimestamp preparedAt,
        TimeSpan lead,
        TimeSpan tail) => _isolation.EstablishPreparedOutput(operation, intervalId, preparedAt, lead, tail);

    /// <summary>
    /// Atomically converts a tone that has actually stopped into a finite no-resume
    /// interval. The interval starts at the observed stop boundary and remains in
    /// force through the configured tail; if already due, it retains no keepalive.
    /// </summary>
    public void ClosePreparedAutomaticOutput(
        SoundResponseOperation operation,
        MonotonicTimestamp stoppedAt,
        TimeSpan tail) => _isolation.CloseOutput(
            operation.OperationId,
            operation.Epoch,
            stoppedAt,
            tail);

    /// <summary>
    /// Forwards an unknown-boundary flag for the given epoch, or for none, to the isolation
    /// controller.
    /// </summary>
    public void SetRecoveryBoundaryUnknown(MonotonicEpochId? epoch = null) =>
        _isolation.SetBoundaryKnowledgeUnknown(true, epoch);

    public void ResetRecoveryBoundaryForNewEpoch(MonotonicEpochId epoch) =>
        _isolation.ResetForNewCaptureContinuity(epoch);

    /// <summary>
    /// Rejects an unknown epoch. Arming a different epoch clears all continuity state. Re-arming
    /// the same epoch keeps that state but moves _armedAt, so windows that began before the call
    /// become stale. Cooldowns and daily-limit counts survive in both cases.
    /// </summary>
    public void Arm(MonotonicEpochId epoch)
    {
        if (epoch.IsUnknown)
            throw new ArgumentException("Arming requires a known input epoch.", nameof(epoch));
        if (_armedEpoch != epoch)
            ResetContinuity();
        _armed = true;
        _armedEpoch = epoch;
        _armedAt = _clock.Now;
    }

    /// <summary>
    /// Keeps all state. Evaluate then returns Disarmed until Arm is called again.
    /// </summary>
    public void Disarm() => _armed = false;

    /// <summary>
    /// Clears everything tied to a capture stream: aggregations, stages, both watermark maps, held
    /// fast operations and DBA latches. Cooldowns, daily-limit counts and the armed flags are kept.
    /// </summary>
    public void ResetContinuity()
    {
        _aggregations.Clear();
        _stages.ResetContinuity();
        _operationWatermarks.Clear();
        _candidateWatermarks.Clear();
        _heldFastOperations.Clear();
        _userDefinedDbaStates.Clear();
    }

    /// <summary>
    /// Returns the operations and suppression reasons for one candidate. The first three gates
    /// return before any state is touched. Automatic candidates then pass isolation and the
    /// candidate watermark. Each rule is matched, and matched rules are filtered by cooldown and
    /// operation watermark, in priority order, before their operations are created.
    /// </summary>
    public SoundResponseEvaluation Evaluate(
        SoundResponseCandidate candidate,
        IEnumerable<SoundResponseRuleRevision> revisions)
    {
        ArgumentNullException.ThrowIfNull(candidate); ArgumentNullException.ThrowIfNull(revisions);
        // The candidate's own validation runs before anything is read from it.
        candidate.Validate();

        var operations = new List<SoundResponseOperation>();
        var suppressions = new List<SoundResponseSuppressionReason>();
        var staged = new List<SoundResponseStageResult>();
        IReadOnlyList<SoundResponseContaminationSourceIdentity> contaminationSources = Array.Empty<SoundResponseContaminationSourceIdentity>();
        var admission = candidate.Window.ContaminationAdmission;

        if (!_armed)
            return Result(null, operations, [SoundResponseSuppressionReason.Disarmed], admission, contaminationSources, staged);
        // The window must belong to both the armed epoch and the clock's current epoch; a mismatch
        // with either is reported as stale continuity.
        if (candidate.Window.Epoch != _armedEpoch || candidate.Window.Epoch != _clock.Epoch)
            return Result(null, operations, [SoundResponseSuppressionReason.StaleContinuity], admission, contaminationSources, staged);
        if (candidate.Window.StartsAt < _armedAt)
            return Result(null, operations, [SoundResponseSuppressionReason.StaleContinuity], admission, contaminationSources, staged);

        // Manual tests skip pruning, isolation, the candidate watermark, cooldown and the
        // operation watermark, and match only the single targeted rule revision.
        bool manualTest = candidate is ManualTestSoundResponseCandidate;
        if (!manualTest)
        {
            PruneBoundedState();
            var isolation = _isolation.CheckAutomaticCandidate(candidate);
            // The isolation decision replaces the window's own contamination admission in every
            // result returned after this point.
            admission = isolation.ContaminationAdmission;
            contaminationSources = isolation.DeterministicSources;
            if (!isolation.IsAllowed)
                return Result(null, operations, [isolation.SuppressionReason], admission, contaminationSources, staged);

            // Suppression cannot demand expensive DSP scoring. The ordering is therefore
            // cheap isolation admission -> candidate advancement -> atomic semantics.
            if (!TryAdvanceCandidateWatermark(candidate))
                return Result(null, operations, [SoundResponseSuppressionReason.DuplicateOperation], admission, contaminationSources, staged);
        }

        var matchedRules = new List<MatchedRule>();
        bool requiresMigrationConfirmation = false;
        foreach (var rule in revisions)
        {
            rule.Validate();
            // True only for a manual candidate whose target equals this rule's id and revision.
            // This holds whether the rule is enabled or not.
            bool manualRequestedDisabledRule = candidate is ManualTestSoundResponseCandidate manual
                && manual.TargetRuleId == rule.RuleId
                && manual.TargetRuleRevision == rule.Revision;
            // A manual candidate never evaluates rules other than its target.
            if (candidate is ManualTestSoundResponseCandidate && !manualRequestedDisabledRule)
                continue;
            if (!rule.Enabled && !manualRequestedDisabledRule)
                continue;
            // A manual match skips home-activity policy, Match and aggregation entirely, so it
            // leaves no sequence, stage or aggregation state behind.
            if (manualRequestedDisabledRule)
            {
                matchedRules.Add(new MatchedRule(rule, SoundResponseTriggerPath.ManualTest));
                continue;
            }

            // Checked before Match, so a rule suppressed by home activity does not feed its
            // sequence, stage or aggregation history with this candidate.
            var homeActivitySuppression = GetHomeActivitySuppression(rule.Trigger, candidate.Window.HomeActivityFact);
            if (homeActivitySuppression is not null)
            {
                suppressions.Add(homeActivitySuppression.Value);
                continue;
            }

            var match = Match(rule, candidate);
            // A migration mismatch contributes only a flag. Its suppression reason is reported
            // only when no rule matched at all.
            if (match.RequiresMigrationConfirmation)
            {
                requiresMigrationConfirmation = true;
                continue;
            }

            // Stage results are kept for every rule, matched or not, so the caller and the
            // held-operation lookup below can see them.
            if (match.StageResult is not null)
                staged.Add(match.StageResult);
            if (match.IsMatch)
                matchedRules.Add(new MatchedRule(rule, match.TriggerPath));
            else if (match.StageResult?.Disposition == SoundResponseStageDisposition.SemanticConfirmationLate)
                suppressions.Add(SoundResponseSuppressionReason.SemanticConfirmationLate);
        }

        // With no match the reasons are, in order, the home-activity and late-confirmation reasons
        // already gathered, then RequiresMigrationConfirmation. ConditionNotMatched is added only
        // when the list is otherwise empty.
        if (matchedRules.Count == 0)
        {
            if (requiresMigrationConfirmation)
                suppressions.Add(SoundResponseSuppressionReason.RequiresMigrationConfirmation);
            if (suppressions.Count == 0)
                suppressions.Add(SoundResponseSuppressionReason.ConditionNotMatched);
            return Result(null, operations, suppressions, admission, contaminationSources, staged);
        }

        // One root decision id is shared by every operation from this candidate. If cooldown or
        // duplicates remove them all, the result carries a null root instead.
        var rootDecisionId = _ids.NewRootDecisionId();
        // Higher priority first, with ties broken by rule id, so the operation order is
        // deterministic for equal priorities.
        foreach (var match in matchedRules
            .OrderByDescending(item => item.Rule.Priority)
            .ThenBy(item => item.Rule.RuleId))
        {
            var rule = match.Rule;
            // Cooldown and per-operation sequence identity are execution facts. They are
            // consumed only by an operation that is actually execution-eligible; an
            // aggregation-pending exact candidate may return with the same sequence later.
            if (!manualTest && _cooldownUntil.TryGetValue(rule.RuleId, out var until) && _clock.Now < until)
            {
                suppressions.Add(SoundResponseSuppressionReason.Cooldown);
                continue;
            }
            // Checked after cooldown, so a candidate suppressed by cooldown does not consume its
            // sequence number for this rule.
            if (match.TriggerPath != SoundResponseTriggerPath.ManualTest
                && !TryAdvanceOperationWatermark(rule, candidate.Window, candidate.SequenceNumber, candidate.CandidateId))
            {
                suppressions.Add(SoundResponseSuppressionReason.DuplicateOperation);
                continue;
            }

            // The queue expiry is the decision time plus the rule's QueueValidity;
            // ExpireIfQueuedTooLong compares against it.
            var operation = new SoundResponseOperation(
                _ids.NewOperationId(),
                rootDecisionId,
                rule,
                match.TriggerPath,
                candidate.CandidateId,
                candidate.Window.Epoch,
                decidedAt: _clock.Now,
                queueExpiresAt: _clock.Now.Add(rule.Action.QueueValidity));
            operations.Add(operation);

            // If normal priority sorting places a fast operation before the exact semantic
            // result, its stable staged identity remains on hold until the confirmed
            // result arrives and supplies one frozen asymmetric expiry plan.
            var confirmed = staged.LastOrDefault(result =>
                result.Disposition == SoundResponseStageDisposition.StartAwaitingSemantic &&
                result.FastCandidateId == candidate.CandidateId);
            // Only FastThenSemantic rules are held. A later operation with the same stage key
            // replaces the earlier one in the map. The frozen plan uses the stage deadline, which
            // must be present for this disposition, and the rule's fade-out.
            if (confirmed is not null && rule.Trigger.ExecutionMode == SoundResponseExecutionMode.FastThenSemantic)
            {
                _heldFastOperations[SoundResponseStageKey.From(rule, candidate.Window)] = operation;
                operation.FreezeSemanticExpiryPlan(new SoundResponseSemanticExpiryPlan(
                    confirmed.Deadline!.Value, rule.Action.FadeOut));
            }
        }

        return Result(operations.Count == 0 ? null : rootDecisionId, operations, suppressions, admission, contaminationSources, staged);
    }

    /// <summary>
    /// Prunes bounded state, then asks the stage coordinator for timeouts at the current time. Each
    /// timeout that still has a held operation is removed, stop-requested when it is Rendering,
    /// None or Enqueued, and returned. Timeouts without a held operation are ignored.
    /// </summary>
    public IReadOnlyList<SoundResponseOperation> ExpireSemanticConfirmations()
    {
        PruneBoundedState();
        var expired = new List<SoundResponseOperation>();
        foreach (var timeout in _stages.Expire(_clock.Now))
        {
            // Absent when the hold was already released by semantic confirmation in Match.
            if (!_heldFastOperations.Remove(timeout.Key, out var operation)) continue;
            // Schedulable pre-output work may be combined or cancelled normally. A
            // confirmed Emitted or Stopping operation cannot be erased; it is converted
            // into one bounded asymmetric stop reservation.
            if (operation.State == SoundResponseOperationState.Rendering)
                operation.RequestStop(SoundResponseStopReason.FailureOrDegradation, _clock.Now);
            else if (operation.State is SoundResponseOperationState.None or
                SoundResponseOperationState.Enqueued)
                operation.RequestStop(SoundResponseStopReason.FailureOrDegradation, _clock.Now);
            // Operations in other states are returned without a stop request here.
            expired.Add(operation);
        }
        return expired;
    }

    /// <summary>
    /// Starts a rule's cooldown at the actual end time. Operations from a non-armed epoch are
    /// ignored, and a later call overwrites the previous end for the rule.
    /// </summary>
    public void RecordOperationEnded(SoundResponseOperation operation, MonotonicTimestamp endedAt)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (operation.Epoch == _armedEpoch)
            _cooldownUntil[operation.Rule.RuleId] = endedAt.Add(operation.Rule.Action.Cooldown);
    }

    /// <summary>
    /// True only when the operation is still Enqueued and the clock is strictly past
    /// QueueExpiresAt; at exactly the expiry it is still valid.
    /// </summary>
    public bool ExpireIfQueuedTooLong(SoundResponseOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (operation.State != SoundResponseOperationState.Enqueued || _clock.Now <= operation.QueueExpiresAt)
            return false;
        operation.Suppress(SoundResponseSuppressionReason.QueueExpired, _clock.Now);
        return true;
    }

    /// <summary>
    /// Atomically moves an operation from not-counted to locally prepared/pending.
    /// Admission and pending accounting are one in-memory transaction; a failure
    /// returns allowed=false without state mutation. The caller must durably commit
    /// the pending reservation before requesting the physical command.
    /// </summary>
    public bool TryPrepareDailyLimit(
        SoundResponseOperation operation,
        out SoundResponseSuppressionReason suppression)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // A rule without a daily limit is always allowed and leaves no accounting behind.
        if (operation.Rule.Action.DailyActivationLimit is not { } dailyLimit)
        {
            suppression = SoundResponseSuppressionReason.None;
            return true;
        }
        // Repeated preparation of an operation already pending or committed succeeds without
        // counting it again.
        if (operation.DailyLimitKey is not null &&
            (operation.IsDailyLimitPreparationPending || operation.DailyLimitCommitted))
        {
            suppression = SoundResponseSuppressionReason.None;
            return true;
        }
        // The key uses the current UTC time in the rule's time zone, clamped to the series
        // waterline, and may advance the waterline.
        var key = CreateDailyLimitKeyFailClosed(operation.Rule, _clock.UtcNow);
        // An operation that still carries a key from another date or identity cannot be prepared
        // again under the new key; this throws rather than counting twice.
        if (operation.DailyLimitKey is { } assignedKey && assignedKey != key)
            throw new InvalidOperationException(
                "An operation cannot be prepared under a different daily-limit identity.");
        // An operation already recorded in the startup snapshot is restored as committed, and the
        // in-memory counts are left unchanged.
        if (_dailyLimitSnapshot.Contains(key, operation.OperationId))
        {
            operation.RestoreDailyLimitCommit(key);
            suppression = SoundResponseSuppressionReason.None;
            return true;
        }

        int committed = _dailyLimitCommittedCounts.GetValueOrDefault(key);
        int pending = _dailyLimitPendingCounts.GetValueOrDefault(key);
        // Pending preparations count against the limit. For example, a limit of 3 with 2 committed
        // and 1 pending gives 3 >= 3, so the operation is suppressed. The global pending cap
        // suppresses the same way.
        if (committed + pending >= dailyLimit || _activeDailyLimitPreparations >= MaxActiveDailyLimitPreparations)
        {
            suppression = SoundResponseSuppressionReason.DailyActivationLimitReached;
            return false;
        }

        operation.MarkDailyLimitPreparationPending(key);
        // checked turns an overflow into an exception instead of a wrapped count.
        _dailyLimitPendingCounts[key] = checked(pending + 1);
        _activeDailyLimitPreparations++;
        suppression = SoundResponseSuppressionReason.None;
        return true;
    }

    /// <summary>
    /// Converts a durably committed prepared operation into one committed count.
    /// The caller must persist the returned idempotent ledger fact. If transition
    /// bookkeeping cannot commit, no committed count is added.
    /// </summary>
    public SoundResponseDailyLimitLedgerEntry? CommitPreparedDailyLimit(SoundResponseOperation operation)
    {
        // Returns null for operations never given a key. It throws if the operation is neither
        // pending nor committed, and returns the same ledger entry on a repeated commit.
        ArgumentNullException.ThrowIfNull(operation);
        if (operation.DailyLimitKey is not { } key) return null;
        if (!operation.IsDailyLimitPreparationPending && !operation.DailyLimitCommitted)
            throw new InvalidOperationException(
                "Only a locally prepared operation may be committed to the daily ledger.");

        // Counts move from pending to committed only when the operation itself performs the
        // transition; a repeated commit returns false here and changes no counts.
        if (operation.CommitDailyLimitPreparation())
        {
            DecrementPending(key);
            _dailyLimitCommittedCounts[key] =
                checked(_dailyLimitCommittedCounts.GetValueOrDefault(key) + 1);
            // After the counts change, committed entries for dates older than the waterline that
            // have no pending work are dropped.
            PruneInactiveDailyLimitKeys(DailyLimitSeriesKey.From(key));
        }
        return new SoundResponseDailyLimitLedgerEntry(key, operation.OperationId);
    }

    /// <summary>
    /// Releases a locally prepared, not-yet-committed pending reservation.
    /// Dispatched, raw-failed, stopping, or committed operations are not cancelled here.
    /// </summary>
    public void CancelDailyLimitPreparation(SoundResponseOperation operation)
    {
        // Does nothing if the operation has no key or refuses cancellation, for example because it
        // is already committed.
        ArgumentNullException.ThrowIfNull(operation);
        if (operation.DailyLimitKey is not { } key || !operation.CancelDailyLimitPreparation()) return;
        DecrementPending(key);
        PruneInactiveDailyLimitKeys(DailyLimitSeriesKey.From(key));
    }
    /// <summary>
    /// Current sizes of the bounded daily-limit structures and the pending total.
    /// </summary>
    internal (int Waterlines, int Committed, int Pending, int Active) DailyLimitStateSizes =>
        (_dailyLimitDateWaterlines.Count, _dailyLimitCommittedCounts.Count,
         _dailyLimitPendingCounts.Count, _activeDailyLimitPreparations);

    /// <summary>
    /// Rebuilds counts from the snapshot, one series at a time. Only the latest date per series is
    /// loaded: entries for day D-1 and day D give a waterline of D and D's count. Throws once the
    /// series cap is reached.
    /// </summary>
    private void InitializeDailyLimitState(SoundResponseDailyLimitSnapshot snapshot)
    {
        foreach (var group in snapshot.Entries.GroupBy(entry => DailyLimitSeriesKey.From(entry.Key)))
        {
            if (_dailyLimitDateWaterlines.Count >= MaxDailyLimitSeries)
                throw new InvalidOperationException("Daily-limit series exceeded its bounded in-memory contract.");
            var waterline = group.Max(entry => entry.Key.LocalDate);
            _dailyLimitDateWaterlines.Add(group.Key, waterline);
            var waterlineKey = group.First(entry => entry.Key.LocalDate == waterline).Key;
            _dailyLimitCommittedCounts[waterlineKey] = snapshot.Count(waterlineKey);
        }
    }

    /// <summary>
    /// Maps the current date onto the series waterline. A new series starts at today. A date
    /// earlier than the waterline, such as D-1 against D, is counted under D. A later date moves
    /// the waterline forward, and then older inactive counts are pruned.
    /// </summary>
    private SoundResponseDailyLimitKey CreateDailyLimitKeyFailClosed(
        SoundResponseRuleRevision rule,
        DateTimeOffset utcNow)
    {
        var key = CreateDailyLimitKey(rule, utcNow);
        var series = DailyLimitSeriesKey.From(key);
        if (!_dailyLimitDateWaterlines.TryGetValue(series, out var waterline))
        {
            // Throws rather than returning false, so the exception propagates out of
            // TryPrepareDailyLimit.
            if (_dailyLimitDateWaterlines.Count >= MaxDailyLimitSeries)
                throw new InvalidOperationException("Daily-limit series capacity was reached; admission remains fail-closed.");
            _dailyLimitDateWaterlines.Add(series, key.LocalDate);
            return key;
        }
        if (key.LocalDate < waterline)
            return key with { LocalDate = waterline };
        if (key.LocalDate == waterline)
            return key;
        // Additional keys for the older date are pruned below. Prepare in the new date.
        _dailyLimitDateWaterlines[series] = key.LocalDate;
        PruneInactiveDailyLimitKeys(series);
        return key;
    }

    /// <summary>
    /// Throws when either the key's pending count or the global total is already zero. The key is
    /// removed at one so the map holds no zero entries.
    /// </summary>
    private void DecrementPending(SoundResponseDailyLimitKey key)
    {
        int pending = _dailyLimitPendingCounts.GetValueOrDefault(key);
        if (pending <= 0 || _activeDailyLimitPreparations <= 0)
            throw new InvalidOperationException("Daily-limit pending accounting is inconsistent.");
        if (pending == 1) _dailyLimitPendingCounts.Remove(key);
        else _dailyLimitPendingCounts[key] = pending - 1;
        _activeDailyLimitPreparations--;
    }

    /// <summary>
    /// Removes committed counts for this series dated before the waterline. A key that still has
    /// pending preparations keeps its committed count until those drain.
    /// </summary>
    private void PruneInactiveDailyLimitKeys(DailyLimitSeriesKey series)
    {
        if (!_dailyLimitDateWaterlines.TryGetValue(series, out var waterline))
            return;
        foreach (var inactive in _dailyLimitCommittedCounts.Keys
            .Where(key => DailyLimitSeriesKey.From(key) == series &&
                key.LocalDate < waterline && !_dailyLimitPendingCounts.ContainsKey(key))
            .ToArray())
            _dailyLimitCommittedCounts.Remove(inactive);
    }

    /// <summary>
    /// Applies the cheap scope filters first. Then it observes sequence history, evaluates the fast
    /// and semantic legs, and feeds both to the stage coordinator. Aggregation is sampled only when
    /// the stage disposition dispatches.
    /// </summary>
    private RuleMatch Match(SoundResponseRuleRevision rule, SoundResponseCandidate candidate)
    {
        var trigger = rule.Trigger;
        // The schedule is evaluated at the clock's UTC time, not at the window's time.
        if (trigger.Schedule is { } schedule && !schedule.IsActive(_clock.UtcNow)) return RuleMatch.No;
        if (trigger.InputEndpointIdentity is { } endpoint &&
            !string.Equals(endpoint, candidate.Window.InputEndpointIdentity, StringComparison.Ordinal)) return RuleMatch.No;
        // Both the configured modes and the window's mode are normalized before the ordinal
        // comparison.
        if (trigger.MonitoringModes is { } modes &&
            !modes.Select(SoundResponseProductionTriggerCapabilities.NormalizeMonitoringMode)
                .Contains(SoundResponseProductionTriggerCapabilities.NormalizeMonitoringMode(candidate.Window.MonitoringMode),
                    StringComparer.Ordinal)) return RuleMatch.No;
        bool isFast = candidate is FastDspSoundResponseCandidate;
        bool isSemantic = candidate is SemanticSoundResponseCandidate;
        // An identity mismatch returns before any state is observed, so a migrating rule leaves no
        // sequence, stage or aggregation history.
        if (isSemantic && trigger.SemanticIdentity is not null &&
            !SemanticIdentityMatches(trigger, (SemanticSoundResponseCandidate)candidate))
            return new RuleMatch(false, RequiresMigrationConfirmation: true, null);

        // A fast candidate qualifies only through FastDsp. A semantic candidate qualifies through
        // its own path or any of the three semantic paths listed.
        bool canMatchFast = isFast && trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.FastDsp);
        bool canMatchSemantic = isSemantic && (trigger.AcceptedPaths.Contains(candidate.TriggerPath)
            || trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.ProductCategory)
            || trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.Combined)
            || trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.RawYamNet));
        if (!canMatchFast && !canMatchSemantic) return RuleMatch.No;

        // Evaluated before the stage decision so every in-scope candidate is recorded in the
        // sequence history, whether or not it dispatches.
        bool sequenceObservedMatch = ObserveSequence(rule, trigger, candidate);
        bool fastLegMatch = canMatchFast && MatchesAtomicConditions(rule, trigger, candidate, restrictToFast: true);
        bool semanticLegMatch = canMatchSemantic && MatchesAtomicConditions(rule, trigger, candidate, restrictToFast: false);
        // For DisappearanceStartsExit the semantic leg is the present-to-absent transition rather
        // than plain presence.
        bool semanticExitMatch = canMatchSemantic &&
            (trigger.SemanticPresenceRequirement == SoundResponseSemanticPresenceRequirement.DisappearanceStartsExit
                ? ObserveSemanticDisappearance(rule, trigger, (SemanticSoundResponseCandidate)candidate)
                : semanticLegMatch);

        // Every in-scope candidate reaches the stage coordinator, which decides whether to
        // dispatch now, wait for semantic confirmation, or report lateness.
        var stage = _stages.Observe(rule, candidate, fastLegMatch, semanticExitMatch,
            true, _clock.Now);
        // Semantic confirmation releases the held fast operation and removes it, so
        // ExpireSemanticConfirmations can no longer stop it.
        if (stage.Disposition == SoundResponseStageDisposition.SemanticConfirmed &&
            trigger.ExecutionMode == SoundResponseExecutionMode.FastThenSemantic &&
            _heldFastOperations.Remove(SoundResponseStageKey.From(rule, candidate.Window),
                out var heldFast))
        {
            heldFast.ConfirmSemanticHold();
        }
        // Fast and bounded-combined dispatches, and a semantic confirmation under
        // ImmediateSemanticOnly, are the only dispositions that can match.
        bool stagedDispatch = stage.Disposition is SoundResponseStageDisposition.DispatchFast
            or SoundResponseStageDisposition.DispatchBoundedCombined
            || (stage.Disposition == SoundResponseStageDisposition.SemanticConfirmed &&
                trigger.ExecutionMode == SoundResponseExecutionMode.ImmediateSemanticOnly);
        // Aggregation is not sampled here, so windowed counts see only candidates that would have
        // dispatched.
        if (!stagedDispatch) return new RuleMatch(false, false, stage);

        // When the sequence check fails, MeetsAggregation is not called and no sample is recorded
        // for this candidate.
        bool match = sequenceObservedMatch && MeetsAggregation(
            rule.RuleId, rule.Revision, trigger, candidate, fastLegMatch || semanticExitMatch);
        var resolvedPath = ResolveMatchedTriggerPath(trigger, candidate, fastLegMatch, semanticExitMatch);
        return new RuleMatch(match, false, stage, resolvedPath);
    }

    /// <summary>
    /// RequireHomeActivity and ExcludeHomeActivity suppress with HomeActivityUnverified when no
    /// fact is present. They otherwise suppress on a mismatch; All and any unlisted policy return
    /// null.
    /// </summary>
    private static SoundResponseSuppressionReason? GetHomeActivitySuppression(
        SoundResponseTriggerDefinition trigger,
        SoundResponseHomeActivityFact? fact) => trigger.HomeActivityPolicy switch
    {
        SoundResponseHomeActivityPolicy.All => null,
        SoundResponseHomeActivityPolicy.RequireHomeActivity when fact is null =>
            SoundResponseSuppressionReason.HomeActivityUnverified,
        SoundResponseHomeActivityPolicy.RequireHomeActivity when !fact.IsHomeActivity =>
            SoundResponseSuppressionReason.HomeActivityNotPresent,
        SoundResponseHomeActivityPolicy.ExcludeHomeActivity when fact is null =>
            SoundResponseSuppressionReason.HomeActivityUnverified,
        SoundResponseHomeActivityPolicy.ExcludeHomeActivity when fact.IsHomeActivity =>
            SoundResponseSuppressionReason.HomeActivityIgnored,
        _ => null
    };
    /// <summary>
    /// Converts the UTC time into the rule's Windows time zone and keeps the local calendar date.
    /// An unknown zone id makes FindSystemTimeZoneById throw.
    /// </summary>
    private static SoundResponseDailyLimitKey CreateDailyLimitKey(
        SoundResponseRuleRevision rule,
        DateTimeOffset utcNow)
    {
        var timeZoneId = rule.Action.DailyLimitWindowsTimeZoneId
            ?? throw new InvalidOperationException("A limited rule must have a validated daily-limit time-zone identity.");
        var system = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        var local = TimeZoneInfo.ConvertTime(utcNow, system);
        return new SoundResponseDailyLimitKey(
            rule.RuleId, rule.Revision, DateOnly.FromDateTime(local.DateTime), timeZoneId);
    }

    /// <summary>
    /// A matched fast leg always reports FastDsp. A semantic leg reports RawYamNet if accepted,
    /// otherwise ProductCategory when a category clears the threshold, otherwise Combined. Other
    /// cases keep the candidate's own path.
    /// </summary>
    private static SoundResponseTriggerPath ResolveMatchedTriggerPath(
        SoundResponseTriggerDefinition trigger,
        SoundResponseCandidate candidate,
        bool fastLeg,
        bool semanticLeg)
    {
        if (fastLeg) return SoundResponseTriggerPath.FastDsp;
        if (candidate is not SemanticSoundResponseCandidate semantic || !semanticLeg)
            return candidate.TriggerPath;
        if (trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.RawYamNet))
            return SoundResponseTriggerPath.RawYamNet;
        if (trigger.AcceptedPaths.Contains(SoundResponseTriggerPath.ProductCategory) &&
            MatchesProductCategory(trigger, semantic))
            return SoundResponseTriggerPath.ProductCategory;
        return SoundResponseTriggerPath.Combined;
    }

    /// <summary>
    /// All four identity strings must be ordinally equal; one difference makes Match require
    /// migration confirmation.
    /// </summary>
    private static bool SemanticIdentityMatches(
        SoundResponseTriggerDefinition trigger,
        SemanticSoundResponseCandidate candidate)
    {
        var identity = trigger.SemanticIdentity!;
        return string.Equals(identity.ModelManifestIdentity, candidate.ModelManifestIdentity, StringComparison.Ordinal) &&
               string.Equals(identity.OfficialClassMapIdentity, candidate.ClassMapIdentity, StringComparison.Ordinal) &&
               string.Equals(identity.ChineseCatalogIdentity, candidate.ChineseCatalogIdentity, StringComparison.Ordinal) &&
               string.Equals(identity.AggregationPolicyIdentity, candidate.AggregationPolicyIdentity, StringComparison.Ordinal);
    }

    /// <summary>
    /// Collects one boolean per configured condition for the selected leg, then combines them with
    /// All or Any. When no condition applies to the leg, it returns true.
    /// </summary>
    private bool MatchesAtomicConditions(
        SoundResponseRuleRevision rule,
        SoundResponseTriggerDefinition trigger,
        SoundResponseCandidate candidate,
        bool restrictToFast)
    {
        var checks = new List<bool>();
        if (restrictToFast)
        {
            // A DBA condition replaces the loudness and plain fast checks. The latch call comes
            // last in the && chain, so the state machine sees only user-defined candidates that
            // already satisfy the fast condition.
            if (trigger.UserDefinedDbaCondition is { } dbaCondition)
            {
                checks.Add(candidate is FastDspSoundResponseCandidate fast &&
                    fast.EventKindCode == SoundResponseFastEventKind.UserDefined &&
                    trigger.FastDspCondition is { } continuousCondition &&
                    FastConditionMatches(continuousCondition, fast) &&
                    // The state machine latches from the first threshold crossing,
                    // never retroactively from the configured duration.
                    ObserveUserDefinedDbaCondition(rule, dbaCondition, fast));
            }
            else
            {
                // User-defined events are compared by their center estimate, which must be
                // present; other event kinds are compared by peak level.
                if (trigger.MinimumLoudnessDba is { } minLoudness)
                    checks.Add(candidate is FastDspSoundResponseCandidate fast &&
                        (fast.EventKindCode == SoundResponseFastEventKind.UserDefined
                            ? fast.CenterEstimateDba is { } centerLoudness && centerLoudness >= minLoudness
                            : fast.PeakDba >= minLoudness));
                if (trigger.FastDspCondition is { } fastCondition)
                    checks.Add(candidate is FastDspSoundResponseCandidate fast && FastConditionMatches(fastCondition, fast));
            }
        }
        else
        {
            // This is skipped for median stability, where MeetsAggregation applies the threshold
            // to the median, and when product categories are configured. A null stability counts
            // as not median.
            if (trigger.MinimumConfidence is { } minConfidence && trigger.SemanticStability?.Mode is
                not SoundResponseSemanticStabilityMode.MedianConfidence &&
                trigger.EffectiveProductCategories.Count == 0)
            {
                // The configured raw class score is used when an index is set, otherwise the model
                // hint score. Non-semantic candidates get negative infinity and fail.
                double score = candidate is SemanticSoundResponseCandidate semantic &&
                    trigger.RawSourceClassIndex is { } sourceIndex
                    ? semantic.FullClassScores[sourceIndex]
                    : candidate is SemanticSoundResponseCandidate raw
                        ? raw.ModelHintScore
                        : double.NegativeInfinity;
                checks.Add(score >= minConfidence);
            }
            if (trigger.EffectiveProductCategories.Count > 0)
                checks.Add(candidate is SemanticSoundResponseCandidate semantic && MatchesProductCategory(trigger, semantic));
        }
        if (checks.Count == 0) return true;
        return trigger.Combination == SoundResponseTriggerCombination.All ? checks.All(value => value) : checks.Any(value => value);
    }

    /// <summary>
    /// Returns true only for the window in which the latch is set. With a 2 s duration and
    /// contiguous 1 s windows from 10 s, [10,11] gives 1 s and false, [11,12] gives 2 s and
    /// latches, and [12,13] is already latched and returns false.
    /// </summary>
    private bool ObserveUserDefinedDbaCondition(
        SoundResponseRuleRevision rule,
        SoundResponseUserDefinedDbaCondition condition,
        FastDspSoundResponseCandidate candidate)
    {
        // A missing or non-finite value leaves the state untouched, so the next window is no
        // longer adjacent and the run resets.
        if (candidate.CenterEstimateDba is not { } value || !double.IsFinite(value))
            return false;

        var key = (rule.RuleId, rule.Revision);
        if (!_userDefinedDbaStates.TryGetValue(key, out var state))
            _userDefinedDbaStates[key] = state = new UserDefinedDbaState();

        var continuity = new CandidateContinuity(candidate.Window);
        // A new continuity, or a window that does not start exactly at the previous end, restarts
        // the run and clears any latch.
        if (state.Continuity != continuity ||
            (state.LastWindowEndsAt is { } previousEnd && candidate.Window.StartsAt != previousEnd))
        {
            state.Reset(continuity);
        }
        state.LastWindowEndsAt = candidate.Window.EndsAt;
        state.LastTouchedAt = candidate.Window.EndsAt;

        // An above-entry window cancels any release in progress and opens a run at this window's
        // start if none is open.
        if (value >= condition.MinimumCenterEstimateDba)
        {
            state.ReleaseStartedAt = null;
            state.EnteredAt ??= candidate.Window.StartsAt;
            if (!state.IsLatched &&
                candidate.Window.EndsAt.Elapsed - state.EnteredAt.Value.Elapsed >= condition.MinimumDuration)
            {
                state.IsLatched = true;
                return true;
            }
            return false;
        }

        // Below entry without a latch ends the run, so the duration must be accumulated again from
        // scratch.
        if (!state.IsLatched)
        {
            state.EnteredAt = null;
            return false;
        }

        // Between the release and entry thresholds a latched state stays latched and its release
        // timer restarts. Only a full ReleaseDuration at or below release resets the latch.
        if (value <= condition.ReleaseCenterEstimateDba)
        {
            state.ReleaseStartedAt ??= candidate.Window.StartsAt;
            if (candidate.Window.EndsAt.Elapsed - state.ReleaseStartedAt.Value.Elapsed >= condition.ReleaseDuration)
                state.Reset(continuity);
        }
        else
        {
            state.ReleaseStartedAt = null;
        }
        return false;
    }

    /// <summary>
    /// Requires an allowed event kind, an equal detector kind when one is configured, and each
    /// required parameter present with an ordinally equal value. An empty parameter set passes.
    /// </summary>
    private static bool FastConditionMatches(SoundResponseFastDspCondition required, FastDspSoundResponseCandidate candidate)
    {
        if (!required.FrozenEventKinds.Contains(candidate.EventKindCode) ||
            required.DetectorKind is { } kind && !string.Equals(kind, candidate.DetectorKind, StringComparison.Ordinal))
            return false;
        return required.FrozenRequiredParameters.All(pair => candidate.RuleParameterSnapshot.TryGetValue(pair.Key, out var actual) &&
                                                            string.Equals(pair.Value, actual, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns true when no sequence is configured. Otherwise it tests the second condition before
    /// recording this window's ids, so a window cannot pair with itself. With a 5 s window, a first
    /// event ending at 10 s and a second starting at 13 s give 3 s and match.
    /// </summary>
    private bool ObserveSequence(
        SoundResponseRuleRevision rule,
        SoundResponseTriggerDefinition trigger,
        SoundResponseCandidate candidate)
    {
        if (trigger.Sequence is null) return true;
        var state = GetState(rule.RuleId, rule.Revision, candidate.Window);
        // Drops first-condition events that ended more than the sequence window before this window
        // starts.
        PruneSequence(state, candidate.Window.StartsAt, trigger.Sequence.Window);
        var conditionIds = GetConditionIds(trigger, candidate);
        bool secondMatched = conditionIds.Contains(trigger.Sequence.SecondConditionId, StringComparer.Ordinal) &&
            state.SequenceEvents.Any(sample => sample.ConditionId == trigger.Sequence.FirstConditionId &&
                candidate.Window.StartsAt >= sample.At && candidate.Window.StartsAt.Elapsed - sample.At.Elapsed <= trigger.Sequence.Window);
        foreach (var conditionId in conditionIds.Where(id => id.Length > 0))
            state.SequenceEvents.Enqueue(new SequenceSample(conditionId, candidate.Window.EndsAt));
        state.LastTouchedAt = candidate.Window.EndsAt;
        return secondMatched;
    }

    /// <summary>
    /// Returns true only on the first semantic candidate that is absent right after a present one.
    /// The state reset on a continuity change means a new stream cannot report an exit first.
    /// </summary>
    private bool ObserveSemanticDisappearance(
        SoundResponseRuleRevision rule,
        SoundResponseTriggerDefinition trigger,
        SemanticSoundResponseCandidate candidate)
    {
        var state = GetState(rule.RuleId, rule.Revision, candidate.Window);
        // Presence uses the product-category threshold when categories are configured, otherwise
        // the semantic score against MinimumConfidence, which defaults to 0.
        bool present = trigger.EffectiveProductCategories.Count > 0
            ? MatchesProductCategory(trigger, candidate)
            : SemanticScore(trigger, candidate) >= trigger.MinimumConfidence.GetValueOrDefault();
        bool exit = state.WasSemanticallyPresent && !present;
        state.WasSemanticallyPresent = present;
        state.LastTouchedAt = candidate.Window.EndsAt;
        return exit;
    }

    /// <summary>
    /// Builds the ids a sequence can refer to: fast event kind, detector, plain fast and loudness
    /// matches, raw class and category hits. Categories are ordered ordinally so the ids come out
    /// in a deterministic order.
    /// </summary>
    private static string[] GetConditionIds(SoundResponseTriggerDefinition trigger, SoundResponseCandidate candidate)
    {
        var ids = new List<string>();
        if (candidate is FastDspSoundResponseCandidate fast)
        {
            ids.Add($"fast:{fast.EventKindCode}");
            ids.Add("fast-detector:" + fast.DetectorKind);
            // Sequence IDs intentionally remain atomic. The broader DBA latch is
            // applied after sequence observation so it cannot erase the history
            // needed by a sequence rule.
            if (trigger.FastDspCondition is null || FastConditionMatches(trigger.FastDspCondition, fast)) ids.Add("fast");
            if (trigger.MinimumLoudnessDba is { } loudness && fast.PeakDba >= loudness) ids.Add("loudness");
        }
        if (candidate is SemanticSoundResponseCandidate semantic)
        {
            if (trigger.RawSourceClassIndex is { } raw && semantic.FullClassScores[raw] >= trigger.MinimumConfidence.GetValueOrDefault())
                ids.Add($"raw:{raw}");
            foreach (var category in trigger.EffectiveProductCategories.OrderBy(category => category, StringComparer.Ordinal))
                if (semantic.ProductCategoryScores.TryGetValue(category, out var score) && score >= trigger.MinimumConfidence.GetValueOrDefault())
                    ids.Add("category:" + category);
        }
        return [.. ids];
    }

    /// <summary>
    /// Returns true at once when neither stability nor occurrence counting is configured. Otherwise
    /// it records one sample per new sequence number, trims the samples to the tighter window, and
    /// then applies the stability mode and the occurrence and duration minimums.
    /// </summary>
    private bool MeetsAggregation(
        Guid ruleId,
        int revision,
        SoundResponseTriggerDefinition trigger,
        SoundResponseCandidate candidate,
        bool atomicMatch)
    {
        var stability = trigger.SemanticStability;
        // Occurrence counting applies when more than one occurrence or any positive duration is
        // required.
        bool needsOccurrences = trigger.MinimumOccurrences > 1 || trigger.MinimumDuration > TimeSpan.Zero;
        if (stability is null && !needsOccurrences) return true;
        var state = GetState(ruleId, revision, candidate.Window);
        // A candidate whose sequence was already sampled must not add the same
        // score sample again.
        if (candidate.SequenceNumber <= state.LastSequence) return false;
        // In consecutive mode any gap in sequence numbers discards earlier samples, so the
        // required run restarts.
        if (stability is not null && stability.Mode == SoundResponseSemanticStabilityMode.ConsecutiveWindows &&
            state.LastSequence >= 0 && candidate.SequenceNumber != state.LastSequence + 1)
            state.Samples.Clear();
        state.LastSequence = candidate.SequenceNumber;
        double score = candidate is SemanticSoundResponseCandidate semanticCandidate
            ? SemanticScore(trigger, semanticCandidate)
            : double.NaN;
        state.Samples.Enqueue(new AggregationSample(candidate.CandidateId, candidate.Window.StartsAt, candidate.Window.EndsAt, score, atomicMatch));
        state.LastTouchedAt = candidate.Window.EndsAt;
        // Retention is the smaller configured window: a 10 s stability window and a 5 s occurrence
        // window keep 5 s of samples.
        var retention = stability?.Window;
        if (trigger.OccurrenceWindow is { } occurrenceWindow && (retention is null || occurrenceWindow < retention.Value)) retention = occurrenceWindow;
        if (retention is { } window) PruneSamples(state, candidate.Window.EndsAt, window);

        if (stability is not null)
        {
            // Non-consecutive mode uses only this window's match. Consecutive mode needs the last
            // N samples to be matches, median mode compares the median of the last N scores, and
            // the counting mode needs N matches within retention.
            bool fresh = stability.Mode switch
            {
                SoundResponseSemanticStabilityMode.NonConsecutiveWindows => atomicMatch,
                SoundResponseSemanticStabilityMode.ConsecutiveWindows => state.Samples.Count >= stability.RequiredWindows && state.Samples.TakeLast(stability.RequiredWindows).All(sample => sample.AtomicMatch),
                SoundResponseSemanticStabilityMode.MedianConfidence => state.Samples.Count >= stability.RequiredWindows && Median(state.Samples.TakeLast(stability.RequiredWindows).Select(sample => sample.Score)) >= trigger.MinimumConfidence.GetValueOrDefault(),
                SoundResponseSemanticStabilityMode.AtLeastWindowsWithinOccurrenceWindow => state.Samples.Count(sample => sample.AtomicMatch) >= stability.RequiredWindows,
                _ => false
            };
            if (!fresh) return false;
        }

        if (!needsOccurrences) return true;
        // Duration runs from the start of the oldest retained matching sample to this window's
        // end. For example, matches starting at 2 s and 4 s with this window ending at 6 s give 4
        // s.
        var matching = state.Samples.Where(sample => sample.AtomicMatch).ToArray();
        if (matching.Length < trigger.MinimumOccurrences) return false;
        var first = matching.First();
        return candidate.Window.EndsAt.Elapsed - first.StartsAt.Elapsed >= trigger.MinimumDuration;
    }

    /// <summary>
    /// True when the best score among the configured categories meets MinimumConfidence, which
    /// defaults to 0.
    /// </summary>
    private static bool MatchesProductCategory(SoundResponseTriggerDefinition trigger, SemanticSoundResponseCandidate candidate)
        => TryGetHighestProductCategoryScore(trigger, candidate, out var score)
           && score >= trigger.MinimumConfidence.GetValueOrDefault();

    /// <summary>
    /// Categories take precedence; with none present the score is negative infinity. Without
    /// categories it uses the raw class score or the model hint score.
    /// </summary>
    private static double SemanticScore(SoundResponseTriggerDefinition trigger, SemanticSoundResponseCandidate candidate)
    {
        if (trigger.EffectiveProductCategories.Count > 0)
            return TryGetHighestProductCategoryScore(trigger, candidate, out var score)
                ? score
                : double.NegativeInfinity;
        return trigger.RawSourceClassIndex is { } raw ? candidate.FullClassScores[raw] : candidate.ModelHintScore;
    }

    /// <summary>
    /// Reports the highest score among configured categories the candidate actually scored, and
    /// false when none were scored.
    /// </summary>
    private static bool TryGetHighestProductCategoryScore(
        SoundResponseTriggerDefinition trigger,
        SemanticSoundResponseCandidate candidate,
        out double score)
    {
        score = double.NegativeInfinity;
        bool found = false;
        foreach (var category in trigger.EffectiveProductCategories)
        {
            if (!candidate.ProductCategoryScores.TryGetValue(category, out var candidateScore)) continue;
            if (!found || candidateScore > score) score = candidateScore;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Creates state on first use. A changed continuity clears samples, sequence events, the last
    /// sequence number and semantic presence, but keeps the object.
    /// </summary>
    private AggregationState GetState(Guid ruleId, int revision, SoundResponseCandidateWindow window)
    {
        if (!_aggregations.TryGetValue((ruleId, revision), out var state))
            _aggregations[(ruleId, revision)] = state = new AggregationState();
        var continuity = new CandidateContinuity(window);
        if (state.Continuity != continuity) { state.Continuity = continuity; state.Samples.Clear(); state.SequenceEvents.Clear(); state.LastSequence = -1; state.WasSemanticallyPresent = false; }
        return state;
    }

    /// <summary>
    /// Removes from the front while the oldest sample ended more than the window before now, and
    /// stops at the first one kept. A sample exactly at the boundary is kept.
    /// </summary>
    private static void PruneSamples(AggregationState state, MonotonicTimestamp now, TimeSpan window)
    {
        while (state.Samples.TryPeek(out var sample) && now.Elapsed - sample.EndsAt.Elapsed > window) state.Samples.Dequeue();
    }
    /// <summary>
    /// Same front-only trimming for sequence events, measured from each event's end time.
    /// </summary>
    private static void PruneSequence(AggregationState state, MonotonicTimestamp now, TimeSpan window)
    {
        while (state.SequenceEvents.TryPeek(out var sample) && now.Elapsed - sample.At.Elapsed > window) state.SequenceEvents.Dequeue();
    }

    /// <summary>
    /// Rejects a sequence at or below the stored one within the same continuity. A different
    /// continuity replaces the stored watermark regardless of its order.
    /// </summary>
    private bool TryAdvanceOperationWatermark(SoundResponseRuleRevision rule, SoundResponseCandidateWindow window, long sequence, string candidateId)
    {
        // The sequence contract is per target rule revision.
        var ruleKey = (rule.RuleId, rule.Revision);
        var continuity = new CandidateContinuity(window);
        if (_operationWatermarks.TryGetValue(ruleKey, out var current) && current.Continuity == continuity &&
            sequence <= current.SequenceNumber) return false;
        if (!_operationWatermarks.TryGetValue(ruleKey, out current) || current.Continuity != continuity ||
            sequence >= current.SequenceNumber)
            _operationWatermarks[ruleKey] = new SequenceWatermark(continuity, sequence, candidateId);
        return true;
    }
    /// <summary>
    /// Per trigger path, a same-continuity candidate must raise the sequence, and a different
    /// continuity must be newer, or the candidate is a duplicate.
    /// </summary>
    private bool TryAdvanceCandidateWatermark(SoundResponseCandidate candidate)
    {
        var continuity = new CandidateContinuity(candidate.Window);
        if (_candidateWatermarks.TryGetValue(candidate.TriggerPath, out var current))
        {
            if (current.Continuity == continuity && candidate.SequenceNumber <= current.SequenceNumber)
                return false;
            if (current.Continuity != continuity && !IsNewerContinuity(continuity, current.Continuity))
                return false;
        }
        _candidateWatermarks[candidate.TriggerPath] = new SequenceWatermark(
            continuity, candidate.SequenceNumber, candidate.CandidateId);
        return true;
    }

    /// <summary>
    /// Orders continuities by capture attempt, then continuity epoch. With equal numbers but a
    /// different endpoint, format or mode, the incoming stream is not newer and is rejected.
    /// </summary>
    private static bool IsNewerContinuity(CandidateContinuity incoming, CandidateContinuity current) =>
        incoming.CaptureAttempt > current.CaptureAttempt ||
        (incoming.CaptureAttempt == current.CaptureAttempt && incoming.ContinuityEpoch > current.ContinuityEpoch);

    /// <summary>
    /// Drops expired cooldowns and aggregation or DBA states idle longer than StateRetention, so
    /// these maps stay bounded by recent activity.
    /// </summary>
    private void PruneBoundedState()
    {
        foreach (var ruleId in _cooldownUntil.Where(pair => _clock.Now >= pair.Value).Select(pair => pair.Key).ToArray())
            _cooldownUntil.Remove(ruleId);
        foreach (var key in _aggregations.Where(pair => _clock.Now.Elapsed - pair.Value.LastTouchedAt.Elapsed > StateRetention).Select(pair => pair.Key).ToArray())
            _aggregations.Remove(key);
        foreach (var key in _userDefinedDbaStates.Where(pair => _clock.Now.Elapsed - pair.Value.LastTouchedAt.Elapsed > StateRetention).Select(pair => pair.Key).ToArray())
            _userDefinedDbaStates.Remove(key);
    }

    /// <summary>
    /// Ignores non-finite scores. [0.2, NaN, 0.8, 0.5] gives 0.5, and [0.2, 0.8] averages to 0.5.
    /// An empty set gives negative infinity, which fails any finite threshold.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var ordered = values.Where(double.IsFinite).Order().ToArray();
        if (ordered.Length == 0) return double.NegativeInfinity;
        int middle = ordered.Length / 2;
        return ordered.Length % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2.0;
    }

    /// <summary>
    /// Wraps the decision, with contamination admission, sources and every stage result gathered so
    /// far, into one evaluation.
    /// </summary>
    private static SoundResponseEvaluation Result(
        Guid? root,
        IReadOnlyList<SoundResponseOperation> operations,
        IReadOnlyList<SoundResponseSuppressionReason> suppressions,
        SoundResponseContaminationAdmission contamination,
        IReadOnlyList<SoundResponseContaminationSourceIdentity> contaminationSources,
        IReadOnlyList<SoundResponseStageResult> staged) =>
        new(root, operations, suppressions)
        {
            ContaminationAdmission = contamination,
            ContaminationSources = contaminationSources,
            StagedResults = staged
        };
}
