/*
 * Tracks system sound outputs that may leak into one monitored input session, and turns their
 * lifecycle into gating decisions for that input. An output is prepared, then accepted by the
 * device, which opens a contamination interval widened by a lead. It is then closed, which ends
 * the interval after a tail, and Advance finally retires it into a bounded history. All state sits
 * behind one lock. Each mutator snapshots the derived state, changes fields, and returns a
 * transition listing the gates that closed between the two snapshots. Overlay and candidate checks
 * compare a time range with live and retained intervals, and answer Unknown whenever the record
 * cannot prove the range clean.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse.Isolation;

public sealed class ResponseMonitoringIsolationController
{
    private readonly object _gate = new();
    /// <summary>
    /// Live outputs keyed by OperationId, held from preparation until cancellation or retirement; a
    /// non-empty map is what BuildState treats as an active session.
    /// </summary>
    private readonly Dictionary<Guid, TrackedOutput> _outputs = [];
    /// <summary>
    /// Retired intervals, oldest first, capped at _maxRetainedIntervals by Retain.
    /// </summary>
    private readonly Queue<MonitoringContaminationInterval> _history = [];
    /// <summary>
    /// 128 ulongs give 8192 bits, matching the range of indices that GetReplayBits produces.
    /// </summary>
    private readonly ulong[] _preparedIntervalReplayBits = new ulong[128];
    private readonly MonitoringSessionId _inputSessionId;
    private readonly int _maxRetainedIntervals;
    private readonly int _maxActiveOutputs;
    /// <summary>
    /// ANDed over the ResumeInNewEpoch outputs of the current session, so one false forces a manual
    /// resume; EndSessionIfEmpty sets it back to true.
    /// </summary>
    private bool _sessionAllowsAutomaticResume = true;
    private MonotonicEpochId _epoch;
    /// <summary>
    /// Rises on ResetForNewEpoch and on an automatic resume; both happen only while _outputs is
    /// empty, so outputs prepared earlier become stale through MatchesCurrent.
    /// </summary>
    private long _generation;
    private bool _boundaryUnknown;
    private bool _manualMonitoringResumeRequired;
    private bool _sessionRequiresNewEpoch;
    /// <summary>
    /// Strongest policy admitted in the current session, or null when no session is open.
    /// </summary>
    private SoundResponseMonitoringPolicy? _latchedSessionPolicy;
    /// <summary>
    /// Latest EndsAt among evicted intervals of the current epoch; ranges starting at or before it
    /// can no longer be proven clean.
    /// </summary>
    private MonotonicTimestamp? _evictedCoverageThrough;

    public ResponseMonitoringIsolationController(
        MonitoringSessionId inputSessionId,
        MonotonicEpochId epoch,
        Func<MonotonicEpochId>? nextEpoch = null,
        int maxRetainedIntervals = 256,
        int? maxActiveOutputs = null)
    {
        if (inputSessionId.Value == Guid.Empty) throw new ArgumentException("An input monitoring session identity is required.", nameof(inputSessionId));
        if (epoch.IsUnknown) throw new ArgumentException("An initial epoch is required.", nameof(epoch));
        ArgumentOutOfRangeException.ThrowIfLessThan(maxRetainedIntervals, 1);
        // When omitted, the active-output cap equals the history cap, and both must be at least 1.
        var activeOutputCapacity = maxActiveOutputs ?? maxRetainedIntervals;
        ArgumentOutOfRangeException.ThrowIfLessThan(activeOutputCapacity, 1);
        _inputSessionId = inputSessionId;
        _epoch = epoch;
        _maxRetainedIntervals = maxRetainedIntervals;
        _maxActiveOutputs = activeOutputCapacity;
    }

    /// <summary>
    /// Builds a fresh snapshot under the lock, so callers never see a half-applied mutation.
    /// </summary>
    public ResponseMonitoringIsolationState State { get { lock (_gate) return BuildState(); } }

    public ResponseIsolationTransition PrepareOutput(ResponseIsolationOutputId output, SoundResponseMonitoringPolicy policy, bool allowAutomaticResume = true)
    {
        output.Validate();
        if (!Enum.IsDefined(policy)) throw new ArgumentOutOfRangeException(nameof(policy));
        lock (_gate)
        {
            var before = BuildState();
            // An id from another epoch or generation is refused before any lookup, so a late
            // prepare cannot join a later session.
            if (!MatchesCurrent(output)) return Stale(before);
            // Repeating the exact prepare is idempotent, but reusing an OperationId with a
            // different id or policy is reported as stale.
            if (_outputs.TryGetValue(output.OperationId, out var existing))
                return existing.Id == output && existing.Policy == policy ? NoOp(before) : Stale(before);

            // An interval identity already seen in this epoch is treated as a replay and fences
            // the session. Only the first such replay yields actions; later ones return NoOp.
            if (ContainsIntervalIdentity(output.IntervalId) || MayHavePreparedInterval(output.IntervalId))
            {
                if (_boundaryUnknown) return NoOp(before);
                _boundaryUnknown = true; return CreateTransition(before, forceApply: true);
            }

            // Recorded before the capacity check, so an interval refused for capacity still counts
            // as seen and trips the replay check if it is offered again.
            RememberPreparedInterval(output.IntervalId);
            if (_outputs.Count >= _maxActiveOutputs)
            {
                // Resource exhaustion is fail-closed but not false evidence of every past render's
                // exact boundaries. The current operation is not admitted or reserved.
                if (_boundaryUnknown) return NoOp(before);

                _boundaryUnknown = true;
                return CreateTransition(before, forceApply: true);
            }

            _outputs.Add(output.OperationId, new TrackedOutput(output, policy));
            // Math.Max on the underlying values keeps the strongest policy, which matches the >=
            // comparisons in BuildState. The latch only rises until EndSessionIfEmpty clears it.
            _latchedSessionPolicy = (SoundResponseMonitoringPolicy)Math.Max((int)(_latchedSessionPolicy ?? policy), (int)policy);
            _sessionRequiresNewEpoch |= policy == SoundResponseMonitoringPolicy.ResumeInNewEpoch;
            // Only ResumeInNewEpoch outputs vote on automatic resume; the flag is ignored for
            // weaker policies.
            if (policy == SoundResponseMonitoringPolicy.ResumeInNewEpoch) _sessionAllowsAutomaticResume &= allowAutomaticResume;
            return CreateTransition(before, forceApply: true);
        }
    }

    public ResponseIsolationTransition AcceptRender(ResponseIsolationOutputId output, MonotonicTimestamp acceptedAt, TimeSpan conservativeLead)
    {
        output.Validate();
        ArgumentOutOfRangeException.ThrowIfLessThan(conservativeLead, TimeSpan.Zero);
        lock (_gate)
        {
            var before = BuildState();
            // Acceptance needs the output to be current, still tracked and identical; anything
            // else is stale.
            if (!MatchesCurrent(output) || !_outputs.TryGetValue(output.OperationId, out var tracked) || tracked.Id != output) return Stale(before);
            // A second acceptance after the device has accepted, or during the tail, leaves the
            // interval start unchanged.
            if (tracked.Phase is ResponseIsolationOutputPhase.DeviceAccepted or ResponseIsolationOutputPhase.Tail) return NoOp(before);
            // The start is pulled back by the lead and clamped at zero. For example, acceptance at
            // 5s with a 200ms lead starts at 4.8s, while acceptance at 100ms with the same lead
            // starts at zero.
            var start = acceptedAt.Elapsed <= conservativeLead ? MonotonicTimestamp.Zero : new MonotonicTimestamp(acceptedAt.Elapsed - conservativeLead);
            // EndsAt of TimeSpan.MaxValue keeps the interval open-ended until CloseRender sets the
            // real end.
            tracked.Interval = new MonitoringContaminationInterval(output.IntervalId, output.OperationId,
                output.RootDecisionId, _inputSessionId, output.Epoch, start, new MonotonicTimestamp(TimeSpan.MaxValue),
                ToMonitoringPolicy(tracked.Policy), MonitoringContaminationBoundaryConfidence.HeadIncluded);
            tracked.Phase = ResponseIsolationOutputPhase.DeviceAccepted;
            return CreateTransition(before, forceApply: true);
        }
    }

    public ResponseIsolationTransition CloseRender(ResponseIsolationOutputId output, MonotonicTimestamp stoppedAt, TimeSpan conservativeTail)
    {
        output.Validate();
        ArgumentOutOfRangeException.ThrowIfLessThan(conservativeTail, TimeSpan.Zero);
        lock (_gate)
        {
            var before = BuildState();
            if (!_outputs.TryGetValue(output.OperationId, out var tracked) ||
                tracked.Id != output || tracked.Interval is null) return Stale(before);
            if (tracked.Phase == ResponseIsolationOutputPhase.Tail) return NoOp(before);
            // A stop earlier than the padded start throws rather than producing an inverted
            // interval.
            ArgumentOutOfRangeException.ThrowIfLessThan(stoppedAt, tracked.Interval.StartsAt);
            // For example, a stop at 7s with a 300ms tail ends the interval at 7.3s. From then on,
            // Advance(7.3s) or later retires it.
            tracked.Interval = tracked.Interval with { EndsAt = stoppedAt.Add(conservativeTail) };
            tracked.Phase = ResponseIsolationOutputPhase.Tail;
            return CreateTransition(before, forceApply: true);
        }
    }

    public ResponseIsolationTransition CancelPreparedOutput(ResponseIsolationOutputId output)
    {
        output.Validate();
        lock (_gate)
        {
            var before = BuildState();
            if (!_outputs.TryGetValue(output.OperationId, out var tracked) || tracked.Id != output) return Stale(before);
            // Only outputs still in their prepared phase can be cancelled. Once accepted, an
            // interval must run through CloseRender and Advance so its coverage reaches history.
            if (tracked.Phase != ResponseIsolationOutputPhase.Prepared) return NoOp(before);
            _ = _outputs.Remove(output.OperationId);
            // Removing the last output may end the session and resolve its resume policy.
            return EndSessionIfEmpty(before, forceApply: true);
        }
    }

    public ResponseIsolationTransition Advance(MonotonicTimestamp now)
    {
        lock (_gate)
        {
            var before = BuildState();
            var changed = false;
            // ToArray materialises the matches before the loop, so removing entries does not
            // disturb the dictionary being enumerated. Tail phase is set only after an interval
            // exists, hence the null-forgiving access.
            foreach (var output in _outputs.Values.Where(output => output.Phase == ResponseIsolationOutputPhase.Tail && output.Interval!.EndsAt <= now).ToArray())
            {
                Retain(output.Interval!);
                _ = _outputs.Remove(output.Id.OperationId);
                changed = true;
            }

            // Forces a transition only when something retired, so an idle tick can return NoOp.
            return EndSessionIfEmpty(before, changed);
        }
    }

    public ResponseIsolationTransition DeclareBoundaryUnknown()
    {
        lock (_gate)
        {
            var before = BuildState();
            // Repeated declarations are idempotent, so the fence actions are emitted once.
            if (_boundaryUnknown) return NoOp(before);
            _boundaryUnknown = true;
            return CreateTransition(before, forceApply: true);
        }
    }

    public ResponseIsolationTransition ResetForNewEpoch(MonotonicEpochId epoch)
    {
        if (epoch.IsUnknown) throw new ArgumentException("A replacement epoch is required.", nameof(epoch));
        lock (_gate)
        {
            // A reset changes only the continuity boundary and epoch; it does not create,
            // stop, or forge a rendering operation's acknowledgement or tail evidence.
            if (_outputs.Count != 0) throw new InvalidOperationException("A monitoring-continuity reset requires every prepared output and tail to be closed first.");
            var before = BuildState();
            // The generation overflow is checked, so it throws rather than wrapping back onto an
            // old generation.
            _epoch = epoch; _generation = checked(_generation + 1);
            _boundaryUnknown = false; _manualMonitoringResumeRequired = false;
            _sessionRequiresNewEpoch = false;
            _latchedSessionPolicy = null; _outputs.Clear(); _history.Clear();
            _evictedCoverageThrough = null;
            // Clearing the bit array forgets every interval identity of the old epoch, which is
            // the only way replay bits are ever cleared.
            Array.Clear(_preparedIntervalReplayBits);
            return CreateTransition(before, forceApply: true, resumedInNewEpoch: true);
        }
    }

    public ResponseIsolationAdmission CheckAutomaticCandidate(
        MonotonicEpochId epoch, long generation, MonotonicTimestamp startsAt, MonotonicTimestamp endsAt)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(endsAt, startsAt);
        lock (_gate)
        {
            // Checks run in a fixed order: stale epoch or generation first, then an unknown
            // boundary or a prepared output, then the policy gate, and only then the overlay.
            if (epoch != _epoch || generation != _generation)
                return new ResponseIsolationAdmission(ResponseIsolationAdmissionKind.StaleEpochOrGeneration, new MonitoringContaminationOverlay(MonitoringContaminationAssessment.Unknown, null));
            // Reported separately even though BuildOverlay would also answer Unknown here, so
            // callers can tell a fence from output contamination.
            if (_boundaryUnknown || _outputs.Values.Any(output => output.Phase == ResponseIsolationOutputPhase.Prepared))
                return new ResponseIsolationAdmission(ResponseIsolationAdmissionKind.SuppressedUnknownBoundary, new MonitoringContaminationOverlay(MonitoringContaminationAssessment.Unknown, null));
            var state = BuildState();
            if (!state.IsCandidateAdmissionOpen) return new ResponseIsolationAdmission(ResponseIsolationAdmissionKind.PausedByPolicy, new MonitoringContaminationOverlay(MonitoringContaminationAssessment.Unknown, null));
            var overlay = BuildOverlay(epoch, startsAt, endsAt);
            // Any Excluded or ReviewRequired overlay suppresses the candidate; only Clean admits
            // it.
            return overlay.Assessment == MonitoringContaminationAssessment.Clean
                ? new ResponseIsolationAdmission(ResponseIsolationAdmissionKind.Allowed, overlay)
                : new ResponseIsolationAdmission(ResponseIsolationAdmissionKind.SuppressedByOutput, overlay);
        }
    }

    public MonitoringContaminationOverlay CreateOverlay(
        MonotonicEpochId epoch, MonotonicTimestamp startsAt, MonotonicTimestamp endsAt)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(endsAt, startsAt);
        // Unlike CheckAutomaticCandidate, this ignores generation and policy gates and reports
        // only contamination.
        lock (_gate) return BuildOverlay(epoch, startsAt, endsAt);
    }

    public ImmutableArray<MonitoringContaminationInterval> SnapshotIntervals()
    {
        // Combines retired and live intervals of the current epoch, ordered by start and then by
        // id, so equal starts sort deterministically.
        lock (_gate) return _history.Concat(_outputs.Values.Where(output => output.Interval is not null).Select(output => output.Interval!))
            .Where(interval => interval.Epoch == _epoch)
            .OrderBy(interval => interval.StartsAt)
            .ThenBy(interval => interval.IntervalId).ToImmutableArray();
    }

    private ResponseIsolationTransition EndSessionIfEmpty(
        ResponseMonitoringIsolationState before, bool forceApply)
    {
        // While outputs remain, the session stays open and its latched policy persists.
        if (_outputs.Count != 0) return CreateTransition(before, forceApply);
        // Taken before the reset on the next line, this says whether any admitted output asked for
        // ResumeInNewEpoch.
        var resolvedPolicy = _sessionRequiresNewEpoch;
        _latchedSessionPolicy = null; _sessionRequiresNewEpoch = false;
        if (resolvedPolicy)
        {
            // An automatic resume bumps the generation and drops history and eviction coverage, so
            // later checks start from a clean record. The bumped generation stales any request
            // built for the old one.
            if (_sessionAllowsAutomaticResume) { _generation = checked(_generation + 1); _history.Clear(); _evictedCoverageThrough = null; }
            else
            {
                // This declaration is not a retroactive boundary unknown: the explicitly requested
                // new monitoring event starts at its live epoch/generation and the render ends below.
                _boundaryUnknown = true; _manualMonitoringResumeRequired = true;
            }
        }

        // A manual resume keeps the runtime fenced through _boundaryUnknown and
        // _manualMonitoringResumeRequired until ResetForNewEpoch clears them.
        var manualResume = resolvedPolicy && !_sessionAllowsAutomaticResume;
        _sessionAllowsAutomaticResume = true;
        return CreateTransition(before, forceApply || resolvedPolicy, resumedInNewEpoch: resolvedPolicy && !manualResume,
            manualResumeRequired: manualResume);
    }

    private ResponseIsolationTransition CreateTransition(
        ResponseMonitoringIsolationState before, bool forceApply,
        bool resumedInNewEpoch = false, bool manualResumeRequired = false)
    {
        var after = BuildState();
        // Record equality of the two snapshots decides the NoOp, unless the caller forces a
        // transition or a resume must be announced.
        if (before == after && !forceApply && !resumedInNewEpoch) return NoOp(after);

        var actions = ImmutableArray.CreateBuilder<ResponseIsolationAction>();
        // Actions come only from gates that go from open to closed. A gate that reopens adds no
        // action of its own; a resume is signalled only through the explicit flags.
        if (!before.IsRuntimeFenced && after.IsRuntimeFenced) actions.Add(ResponseIsolationAction.FenceAndDrainRuntime);
        if (before.IsNewEventAdmissionOpen && !after.IsNewEventAdmissionOpen)
        {
            actions.Add(ResponseIsolationAction.CloseCurrentEventAtOutputBoundary);
            actions.Add(ResponseIsolationAction.PauseNewEventAdmission);
        }
        if (before.IsLiveClassificationAdmissionOpen && !after.IsLiveClassificationAdmissionOpen) actions.Add(ResponseIsolationAction.PauseLiveClassification);
        if (before.IsCandidateAdmissionOpen && !after.IsCandidateAdmissionOpen) actions.Add(ResponseIsolationAction.PauseResponseCandidates);
        if (!before.IsIncomingInputMarked && after.IsIncomingInputMarked) actions.Add(ResponseIsolationAction.MarkIncomingMonitoringAsSystemOutputContaminated);
        if (resumedInNewEpoch) actions.Add(ResponseIsolationAction.ResumeMonitoringInNewEpoch);
        if (manualResumeRequired) actions.Add(ResponseIsolationAction.RequireManualMonitoringResume);
        // The trailing flags are both false, which distinguishes an applied transition from the
        // Stale and NoOp results below.
        return new ResponseIsolationTransition(after, actions.ToImmutable(), false, false);
    }

    /// <summary>
    /// Stale sets the first flag and NoOp the second; both carry the current state with no actions.
    /// </summary>
    private static ResponseIsolationTransition Stale(ResponseMonitoringIsolationState state) =>
        new(state, ImmutableArray<ResponseIsolationAction>.Empty, true, false);
    private static ResponseIsolationTransition NoOp(ResponseMonitoringIsolationState state) =>
        new(state, ImmutableArray<ResponseIsolationAction>.Empty, false, true);

    /// <summary>
    /// An unknown boundary or a pending manual resume fences everything. While outputs are live,
    /// PauseNewEvents and stronger close event, live classification and candidate admission, and
    /// ResumeInNewEpoch also fences the runtime. Incoming input is marked only while outputs are
    /// live and the runtime is not fenced, since a fenced state keeps every input-derived gate
    /// closed and candidates open only with both event and live classification admission.
    /// </summary>
    private ResponseMonitoringIsolationState BuildState()
    {
        var active = _outputs.Count > 0;
        var policy = _latchedSessionPolicy ?? SoundResponseMonitoringPolicy.None;
        var fenced = _boundaryUnknown || _manualMonitoringResumeRequired ||
            (active && policy >= SoundResponseMonitoringPolicy.ResumeInNewEpoch);
        var eventsPaused = fenced || (active && policy >= SoundResponseMonitoringPolicy.PauseNewEvents);
        return new ResponseMonitoringIsolationState(
            _epoch, _generation, policy,
            IsRuntimeFenced: fenced,
            IsNewEventAdmissionOpen: !eventsPaused,
            IsLiveClassificationAdmissionOpen: !eventsPaused,
            IsCandidateAdmissionOpen: !eventsPaused,
            IsIncomingInputMarked: active && !fenced,
            HasUnknownBoundary: _boundaryUnknown,
            RequiresManualMonitoringResume: _manualMonitoringResumeRequired);
    }

    private MonitoringContaminationOverlay BuildOverlay(
        MonotonicEpochId epoch, MonotonicTimestamp startsAt, MonotonicTimestamp endsAt)
    {
        // A prepared operation may reserve in an old-enough buffer before its first sample exists.
        // A range reaching into evicted history never restores "clean" by lookup.
        if (epoch != _epoch || _boundaryUnknown ||
            _outputs.Values.Any(output => output.Phase == ResponseIsolationOutputPhase.Prepared) ||
            (_evictedCoverageThrough is { } evictedStart && startsAt <= evictedStart))
            return new MonitoringContaminationOverlay(MonitoringContaminationAssessment.Unknown, null);
        // Open intervals of accepted outputs take part with their MaxValue end, so they overlap
        // any range from their start onward.
        var matches = _history
            .Concat(_outputs.Values.Where(output => output.Interval is not null).Select(output => output.Interval!))
            .Where(interval => interval.Intersects(epoch, startsAt, endsAt))
            .OrderBy(interval => interval.IntervalId).ToArray();
        // Clean is returned only when no fence applies and no retained or live interval intersects
        // the range.
        if (matches.Length == 0) return MonitoringContaminationOverlay.Clean;
        // One Exclude interval makes the whole range Excluded; otherwise every match is a resume
        // interval and the range needs review. Source links are ordered by interval id.
        return new MonitoringContaminationOverlay(
            matches.Any(interval => interval.Policy == MonitoringContaminationPolicy.Exclude)
                ? MonitoringContaminationAssessment.Excluded : MonitoringContaminationAssessment.ReviewRequired,
            matches.Select(interval => new MonitoringContaminationSourceLink(interval.IntervalId,
                interval.OperationId, interval.RootDecisionId)));
    }

    private bool MatchesCurrent(ResponseIsolationOutputId output) => output.Epoch == _epoch && output.Generation == _generation;
    /// <summary>
    /// An exact check against live outputs and retained history, used alongside the approximate bit
    /// test.
    /// </summary>
    private bool ContainsIntervalIdentity(Guid intervalId) =>
        _outputs.Values.Any(output => output.Id.IntervalId == intervalId) ||
        _history.Any(interval => interval.IntervalId == intervalId);

    /// <summary>
    /// Bloom-style membership test over 8192 bits (128 ulongs). False positives are possible and
    /// only cause a fail-closed boundary-unknown; false negatives are not within an epoch, since
    /// bits are cleared only by ResetForNewEpoch.
    /// </summary>
    private bool MayHavePreparedInterval(Guid intervalId)
    {
        // Each identity maps to three bit positions. The method returns false at the first clear
        // bit, and true only when all three are set.
        foreach (var bit in GetReplayBits(intervalId))
        {
            var mask = 1UL << (bit % 64);
            // bit / 64 selects the ulong and bit % 64 the bit within it; for example, bit 130 is
            // bit 2 of element 2.
            if ((_preparedIntervalReplayBits[bit / 64] & mask) == 0) return false;
        }

        return true;
    }

    private void RememberPreparedInterval(Guid intervalId)
    {
        // Sets the same three bits that MayHavePreparedInterval tests, so a remembered identity
        // always tests positive later in the epoch.
        foreach (var bit in GetReplayBits(intervalId))
            _preparedIntervalReplayBits[bit / 64] |= 1UL << (bit % 64);
    }

    private static int[] GetReplayBits(Guid intervalId)
    {
        Span<byte> identity = stackalloc byte[16];
        if (!intervalId.TryWriteBytes(identity))
            throw new InvalidOperationException("A durable interval identity could not be encoded.");

        const ulong FnvOffset = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;
        const ulong RollingPrime = 14029467366897019727UL;
        var first = FnvOffset;
        var second = FnvPrime;
        // first follows the FNV-1a scheme named by its constants, while second is a separate
        // multiplicative rolling sum. The third index mixes the two, so each identity gets three
        // roughly independent positions. The ulong arithmetic wraps in the default unchecked
        // context.
        foreach (var value in identity)
        {
            first = (first ^ value) * FnvPrime;
            second = (second + value) * RollingPrime;
        }

        // Power-of-two modulo over bounded arithmetic: no cryptographic work in
        // the foreground admission path.
        return [(int)(first % 8192), (int)(second % 8192), (int)((first ^ (second >> 17)) % 8192)];
    }

    private void Retain(MonitoringContaminationInterval interval)
    {
        // Intervals are appended in retirement order, so the queue evicts the earliest retired
        // interval first.
        _history.Enqueue(interval);
        while (_history.Count > _maxRetainedIntervals)
        {
            var evicted = _history.Dequeue();
            // Coverage only moves later. For example, evicting intervals ending at 12s and then 9s
            // leaves _evictedCoverageThrough at 12s.
            if (evicted.Epoch == _epoch) _evictedCoverageThrough = _evictedCoverageThrough is { } through && through >= evicted.EndsAt ? through : evicted.EndsAt;
        }
    }

    /// <summary>
    /// Every policy other than ResumeInNewEpoch maps to Exclude, which makes BuildOverlay report
    /// those intervals as Excluded.
    /// </summary>
    private static MonitoringContaminationPolicy ToMonitoringPolicy(SoundResponseMonitoringPolicy policy) =>
        policy == SoundResponseMonitoringPolicy.ResumeInNewEpoch
            ? MonitoringContaminationPolicy.ResumeInNewEpoch
            : MonitoringContaminationPolicy.Exclude;

    /// <summary>
    /// Mutable per-output record; its Phase and Interval are changed only inside methods holding
    /// _gate.
    /// </summary>
    private sealed class TrackedOutput(ResponseIsolationOutputId id, SoundResponseMonitoringPolicy policy)
    {
        public ResponseIsolationOutputId Id { get; } = id;
        public SoundResponseMonitoringPolicy Policy { get; } = policy;
        /// <summary>
        /// Starts at the enum's default value and is advanced by AcceptRender to DeviceAccepted and
        /// by CloseRender to Tail.
        /// </summary>
        public ResponseIsolationOutputPhase Phase { get; set; }
        public MonitoringContaminationInterval? Interval { get; set; }
    }
}
