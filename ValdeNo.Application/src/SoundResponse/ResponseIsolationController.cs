/*
 * Tracks the time intervals in which the system's own output may contaminate captured sound, and
 * decides whether an automatic candidate window may be admitted. Each output opens an interval
 * when prepared (EstablishPreparedOutput) and gets a finite end when stopped (CloseOutput).
 * Intervals are dropped when their root is released, when candidate or preparation progress passes
 * their end, or when their epoch is discarded or reset. Side maps link each operation to its root
 * decision and durable interval identity, and each root to its operations and merged monitoring
 * policy; one lock guards all of this state. After history is dropped, a per-epoch retired-through
 * mark makes later candidates starting at or before it report unknown rather than clean.
 */
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse;

/// <summary>
/// Owns speaker ancestry and suppresses automatic output admission across its
/// conservative full-chain playback interval and shared hearing/response tail.
/// No wall time or asynchronous player notification enters the timing decision.
/// </summary>
public sealed class ResponseIsolationController
{
    /// <summary>
    /// Upper bound on live intervals; EstablishPreparedOutput throws rather than evicting once it
    /// is reached.
    /// </summary>
    private const int DefaultMaximumRetainedIntervals = 4096;

    private readonly int _maximumRetainedIntervals;
    private readonly object _gate = new();
    /// <summary>
    /// Each operation id appears here at most once, because EstablishPreparedOutput matches
    /// existing entries by operation id alone, whatever the epoch.
    /// </summary>
    private readonly List<SoundResponseContaminationInterval> _intervals = [];
    /// <summary>
    /// Policy merged over all operations of a root; it is removed only when the root's last
    /// operation leaves the maps.
    /// </summary>
    private readonly Dictionary<Guid, SoundResponseMonitoringPolicy> _rootPolicies = [];
    /// <summary>
    /// The four maps below must stay in step with _intervals: every removal path deletes an
    /// operation from all of them together.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _operationRoots = [];
    private readonly Dictionary<Guid, Guid> _operationIntervals = [];
    private readonly Dictionary<Guid, HashSet<Guid>> _rootOperations = [];
    /// <summary>
    /// Per epoch, the latest interval end whose history has been dropped; candidates starting at or
    /// before it cannot be proven clean.
    /// </summary>
    private readonly Dictionary<MonotonicEpochId, MonotonicTimestamp> _retiredThrough = [];
    /// <summary>
    /// Per epoch, the latest candidate start seen, so retirement runs only when candidates move
    /// forward in time.
    /// </summary>
    private readonly Dictionary<MonotonicEpochId, MonotonicTimestamp> _candidateProgress = [];
    private bool _boundaryKnowledgeUnknown;
    /// <summary>
    /// Epoch that owns the unknown-boundary state; when null, a reset for any known epoch may clear
    /// it.
    /// </summary>
    private MonotonicEpochId? _unknownBoundaryEpoch;
    public ResponseIsolationController(int maximumRetainedIntervals = DefaultMaximumRetainedIntervals)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumRetainedIntervals, 1);
        _maximumRetainedIntervals = maximumRetainedIntervals;
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads mutate
    /// the list.
    /// </summary>
    public IReadOnlyList<SoundResponseContaminationInterval> Intervals
    {
        get
        {
            lock (_gate)
            {
                return _intervals.ToArray();
            }
        }
    }

    /// <summary>
    /// Returns false for any unretired timeline intersection, including an open
    /// interval and conservative hearing tail, and for preserved unknown history.
    /// </summary>
    public ResponseIsolationAdmission CheckAutomaticCandidate(SoundResponseCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        candidate.Validate();
        lock (_gate)
        {
            // Intersections are collected before any retirement below, and sorted by interval,
            // operation and root id so the reported sources have a stable order.
            var contamination = _intervals
                .Where(interval => interval.Intersects(
                    candidate.Window.Epoch,
                    candidate.Window.StartsAt,
                    candidate.Window.EndsAt))
                .Select(interval => new SoundResponseContaminationSourceIdentity(
                    _operationIntervals[interval.OperationId],
                    interval.OperationId,
                    _operationRoots[interval.OperationId]))
                .OrderBy(source => source.IntervalId)
                .ThenBy(source => source.OperationId)
                .ThenBy(source => source.RootDecisionId)
                .ToArray();
            // A candidate that already declares overlap with system output is never admitted. With
            // no matching interval its source cannot be named, so it reports unknown. This return
            // also skips the progress update.
            if (candidate.Window.ContaminationAdmission ==
                SoundResponseContaminationAdmission.IntersectsSystemOutput)
            {
                return contamination.Length == 0
                    ? new ResponseIsolationAdmission(
                        false,
                        SoundResponseSuppressionReason.CandidateContaminationUnknown,
                        SoundResponseContaminationAdmission.Unknown)
                    : new ResponseIsolationAdmission(
                        false,
                        SoundResponseSuppressionReason.CandidateContaminated,
                        SoundResponseContaminationAdmission.IntersectsSystemOutput,
                        contamination);
            }
            // History up to this mark was removed, so a start at or before it cannot be checked.
            // Example: retired through 5s and a start at 4s gives unknown.
            if (_retiredThrough.TryGetValue(candidate.Window.Epoch, out var retired) &&
                candidate.Window.StartsAt <= retired)
            {
                return new ResponseIsolationAdmission(
                    false,
                    SoundResponseSuppressionReason.CandidateContaminationUnknown,
                    SoundResponseContaminationAdmission.Unknown);
            }
            // Only a strictly later start in an epoch that still has intervals advances progress.
            // Example: intervals closed at 5.5s are retired when a candidate starts at 6s, and
            // retiredThrough moves to 5.5s.
            if (_intervals.Any(interval => interval.Epoch == candidate.Window.Epoch) &&
                (!_candidateProgress.TryGetValue(candidate.Window.Epoch, out var progressed) ||
                 candidate.Window.StartsAt > progressed))
            {
                _candidateProgress[candidate.Window.Epoch] = candidate.Window.StartsAt;
                RetireClosedBefore(candidate.Window.Epoch, candidate.Window.StartsAt);
            }
            // Matches found before retirement still suppress. Retirement only drops closed
            // intervals that end before this candidate's start.
            if (contamination.Length > 0)
            {
                return new ResponseIsolationAdmission(
                    false,
                    SoundResponseSuppressionReason.CandidateContaminated,
                    SoundResponseContaminationAdmission.IntersectsSystemOutput,
                    contamination);
            }
            // With no intersections, a pending unknown boundary still blocks admission; only an
            // explicit reset or flag clear allows a clean result.
            return _boundaryKnowledgeUnknown
                ? new ResponseIsolationAdmission(
                    false,
                    SoundResponseSuppressionReason.CandidateContaminationUnknown,
                    SoundResponseContaminationAdmission.Unknown)
                : new ResponseIsolationAdmission(
                    true,
                    SoundResponseSuppressionReason.None,
                    SoundResponseContaminationAdmission.Clean);
        }
    }

    /// <summary>
    /// Raises or clears the global unknown-boundary state that CheckAutomaticCandidate consults
    /// after interval matching.
    /// </summary>
    public void SetBoundaryKnowledgeUnknown(
        bool isUnknown,
        MonotonicEpochId? epoch = null)
    {
        if (epoch is { IsUnknown: true })
        {
            throw new ArgumentException(
                "An unknown epoch cannot own a recovery boundary.",
                nameof(epoch));
        }
        lock (_gate)
        {
            _boundaryKnowledgeUnknown = isUnknown;
            // Raising the flag without an epoch keeps any epoch recorded earlier; clearing it
            // always forgets the owning epoch.
            _unknownBoundaryEpoch = isUnknown ? epoch ?? _unknownBoundaryEpoch : null;
        }
    }

    /// <summary>
    /// Clears every interval in one epoch, together with its bookkeeping and its retirement and
    /// progress marks, and clears the unknown-boundary state.
    /// </summary>
    public void ResetForNewCaptureContinuity(MonotonicEpochId epoch)
    {
        if (epoch.IsUnknown)
        {
            throw new ArgumentException(
                "A known monotonic epoch is required for a capture-continuity reset.",
                nameof(epoch));
        }
        lock (_gate)
        {
            // A boundary owned by a different epoch blocks the reset; with no owning epoch
            // recorded, any known epoch may clear it.
            if (_boundaryKnowledgeUnknown && _unknownBoundaryEpoch is { } boundary &&
                boundary != epoch)
            {
                throw new InvalidOperationException(
                    "A recovery boundary may be reset only by a capture continuity fence for its owning epoch.");
            }
            var operationIds = _intervals
                .Where(interval => interval.Epoch == epoch)
                .Select(interval => interval.OperationId)
                .ToArray();
            _intervals.RemoveAll(interval => interval.Epoch == epoch);
            foreach (var operationId in operationIds)
            {
                // An operation missing from the root map has no other bookkeeping to clean; a root
                // whose last operation goes here also loses its policy.
                if (!_operationRoots.Remove(operationId, out var root))
                {
                    continue;
                }
                _operationIntervals.Remove(operationId);
                if (!_rootOperations.TryGetValue(root, out var operations))
                {
                    continue;
                }
                operations.Remove(operationId);
                if (operations.Count == 0)
                {
                    _rootOperations.Remove(root);
                    _rootPolicies.Remove(root);
                }
            }
            _boundaryKnowledgeUnknown = false;
            _unknownBoundaryEpoch = null;
            // Dropping the retirement mark lets later candidates in this epoch be judged clean
            // again instead of unknown.
            _retiredThrough.Remove(epoch);
            _candidateProgress.Remove(epoch);
        }
    }

    /// <summary>
    /// Registers ancestry before device start. Completion never removes these
    /// boundaries: the opening edge is immediate, and the closing edge is known
    /// before the root becomes eligible for eviction by time.
    /// </summary>
    public SoundResponseMonitoringPolicy EstablishPreparedOutput(
        SoundResponseOperation operation,
        MonotonicTimestamp preparedAt,
        TimeSpan conservativeLead,
        TimeSpan conservativeTail)
        => EstablishPreparedOutput(
            operation, operation.OperationId, preparedAt, conservativeLead,
            conservativeTail);

    /// <summary>
    /// Registers a stable interval identity distinct from the output operation
    /// retry identity. A durable operation may therefore publish its exact
    /// interval with an accepted response all cases while retaining only
    /// selected-output monitoring for autoresponder admission.
    /// </summary>
    public SoundResponseMonitoringPolicy EstablishPreparedOutput(
        SoundResponseOperation operation,
        Guid intervalId,
        MonotonicTimestamp preparedAt,
        TimeSpan conservativeLead,
        TimeSpan conservativeTail)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // The interval id is stored and checked for uniqueness across operations, so an empty id
        // is rejected here.
        if (intervalId == Guid.Empty)
        {
            throw new ArgumentException(
                "A durable contamination interval identity is required.", nameof(intervalId));
        }
        ArgumentOutOfRangeException.ThrowIfLessThan(
            conservativeLead,
            TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(
            conservativeTail,
            TimeSpan.Zero);
        lock (_gate)
        {
            // Preparation time acts as a waterline too: closed intervals in this epoch that ended
            // before it are retired first. A repeat call whose own interval was just retired
            // therefore registers it again as new.
            RetireClosedBefore(operation.Epoch, preparedAt);
            // The opening edge is moved earlier by the lead and clamped at zero. Example: 10s with
            // a 250ms lead gives 9.75s, and 2s with a 3s lead gives zero.
            var startsAt = preparedAt.Elapsed <= conservativeLead
                ? MonotonicTimestamp.Zero
                : new MonotonicTimestamp(preparedAt.Elapsed - conservativeLead);
            var existing = _intervals.FindIndex(
                interval => interval.OperationId == operation.OperationId);
            // A repeat call with the same epoch, computed start, root and interval id is
            // idempotent and returns the root's current policy. Any difference, including a
            // different lead, throws.
            if (existing >= 0)
            {
                var current = _intervals[existing];
                if (current.Epoch != operation.Epoch ||
                    current.StartsAt != startsAt ||
                    _operationRoots[operation.OperationId] != operation.RootDecisionId ||
                    _operationIntervals[operation.OperationId] != intervalId)
                {
                    throw new InvalidOperationException(
                        "A prepared output identity cannot be rebound to another boundary or root decision.");
                }
                return GetSessionPolicy(operation.RootDecisionId);
            }
            // Capacity is checked only for new registrations, after the idempotent path, so
            // retries still succeed when the list is full.
            if (_intervals.Count >= _maximumRetainedIntervals)
            {
                throw new InvalidOperationException(
                    "The bounded automatic-output isolation history is full of live or unexpired intervals.");
            }
            // Linear scan over all live interval ids, so one durable id never maps to two
            // operations.
            if (_operationIntervals.ContainsValue(intervalId))
            {
                throw new InvalidOperationException(
                    "A durable contamination interval identity cannot be rebound to another operation.");
            }
            // The interval opens with a maximum end, so it intersects every later candidate window
            // until CloseOutput gives it a finite end.
            _intervals.Add(new SoundResponseContaminationInterval(
                operation.OperationId,
                operation.Epoch,
                startsAt,
                new MonotonicTimestamp(TimeSpan.MaxValue)));
            _operationRoots.Add(operation.OperationId, operation.RootDecisionId);
            _operationIntervals.Add(operation.OperationId, intervalId);
            if (!_rootOperations.TryGetValue(operation.RootDecisionId, out var operations))
            {
                _rootOperations.Add(operation.RootDecisionId, operations = []);
            }
            operations.Add(operation.OperationId);
            // Takes the larger numeric enum value, so adding an operation never lowers a root's
            // policy. It depends on the declared order of the policy values.
            var policy = (SoundResponseMonitoringPolicy)Math.Max(
                (int)_rootPolicies.GetValueOrDefault(
                    operation.RootDecisionId,
                    SoundResponseMonitoringPolicy.None),
                (int)operation.Rule.Action.MonitoringPolicy);
            _rootPolicies[operation.RootDecisionId] = policy;
            return policy;
        }
    }

    /// <summary>
    /// Fixes the closing edge of a prepared interval; the first close wins and later calls return
    /// without change.
    /// </summary>
    public void CloseOutput(
        Guid operationId,
        MonotonicEpochId epoch,
        MonotonicTimestamp stoppedAt,
        TimeSpan conservativeTail)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(
            conservativeTail,
            TimeSpan.Zero);
        lock (_gate)
        {
            var index = _intervals.FindIndex(
                interval => interval.OperationId == operationId && interval.Epoch == epoch);
            // Also throws when the interval was retired, released or discarded, or was prepared in
            // another epoch.
            if (index < 0)
            {
                throw new InvalidOperationException(
                    "Cannot close an output interval that was never prepared.");
            }
            var current = _intervals[index];
            if (!current.IsOpen)
            {
                return;
            }
            // A stop before the interval's opening edge is rejected, so the end cannot come before
            // the start.
            ArgumentOutOfRangeException.ThrowIfLessThan(
                stoppedAt,
                current.StartsAt);
            // Example: stoppedAt 12s with a 500ms tail gives an end of 12.5s.
            _intervals[index] = current with
            {
                EndsAt = stoppedAt.Add(conservativeTail)
            };
        }
    }

    /// <summary>
    /// Unknown or released roots report None.
    /// </summary>
    public SoundResponseMonitoringPolicy GetSessionPolicy(Guid rootDecisionId)
    {
        lock (_gate)
        {
            return _rootPolicies.GetValueOrDefault(
                rootDecisionId,
                SoundResponseMonitoringPolicy.None);
        }
    }

    /// <summary>
    /// Retirement requires every interval of the root output action and its timing
    /// evidence to be closed and past its conservative tail, preserving blind spots
    /// for the whole query and not a first-output prefix.
    /// </summary>
    public bool TryReleaseSession(
        Guid rootDecisionId,
        MonotonicEpochId epoch,
        MonotonicTimestamp now)
    {
        lock (_gate)
        {
            // A root with no tracked operations has nothing to hold back, so release reports
            // success.
            if (!_rootOperations.TryGetValue(rootDecisionId, out var operationIds))
            {
                return true;
            }
            var intervals = _intervals
                .Where(interval => operationIds.Contains(interval.OperationId) &&
                                   interval.Epoch == epoch)
                .ToArray();
            // Every operation of the root must be in this epoch, closed and strictly past its end.
            // Example: an end of 12.5s refuses release at 12.5s and allows it at 12.6s.
            if (intervals.Length != operationIds.Count ||
                intervals.Any(interval => interval.IsOpen || now <= interval.EndsAt))
            {
                return false;
            }
            // The retirement mark is raised before removal, so candidates inside the released
            // spans later report unknown instead of clean.
            foreach (var interval in intervals)
            {
                AdvanceRetiredThrough(interval.Epoch, interval.EndsAt);
            }
            _intervals.RemoveAll(interval =>
                operationIds.Contains(interval.OperationId) &&
                interval.Epoch == epoch);
            foreach (var operationId in operationIds)
            {
                _operationRoots.Remove(operationId);
            }
            foreach (var operationId in operationIds)
            {
                _operationIntervals.Remove(operationId);
            }
            _rootOperations.Remove(rootDecisionId);
            _rootPolicies.Remove(rootDecisionId);
            // Progress is kept while the epoch still has intervals, because it is what limits
            // later retirement passes.
            if (!_intervals.Any(interval => interval.Epoch == epoch))
            {
                _candidateProgress.Remove(epoch);
            }
            return true;
        }
    }

    /// <summary>
    /// Unlike the reset, this neither checks nor clears the unknown-boundary state.
    /// </summary>
    public void DiscardEpoch(MonotonicEpochId epoch)
    {
        lock (_gate)
        {
            // Every interval in that absolute epoch is discarded with it. Opening or
            // completing another epoch is never evidence that offsets in this one are clean.
            var operationIds = _intervals
                .Where(interval => interval.Epoch == epoch)
                .Select(interval => interval.OperationId)
                .ToArray();
            _intervals.RemoveAll(interval => interval.Epoch == epoch);
            foreach (var operationId in operationIds)
            {
                if (!_operationRoots.Remove(operationId, out var root))
                {
                    continue;
                }
                _operationIntervals.Remove(operationId);
                if (!_rootOperations.TryGetValue(root, out var operations))
                {
                    continue;
                }
                operations.Remove(operationId);
                if (operations.Count == 0)
                {
                    _rootOperations.Remove(root);
                    _rootPolicies.Remove(root);
                }
            }
            // Both marks go with the epoch, so a later candidate in it is not reported as unknown
            // from retired history.
            _retiredThrough.Remove(epoch);
            _candidateProgress.Remove(epoch);
        }
    }

    /// <summary>
    /// Retires each closed interval in the epoch that ended strictly before the waterline, even
    /// when other operations of the same root are still open. The root keeps its policy until its
    /// last operation goes.
    /// </summary>
    private void RetireClosedBefore(MonotonicEpochId epoch, MonotonicTimestamp waterline)
    {
        var retired = _intervals
            .Where(interval =>
                interval.Epoch == epoch &&
                !interval.IsOpen &&
                interval.EndsAt < waterline)
            .Select(interval => interval.OperationId)
            .ToArray();
        if (retired.Length == 0)
        {
            return;
        }
        var operationIds = new HashSet<Guid>();
        foreach (var operationId in retired)
        {
            operationIds.Add(operationId);
        }
        // Operation ids are unique in the list, so this visits exactly the intervals selected
        // above and raises the mark to their latest end.
        foreach (var interval in _intervals.Where(interval =>
                     operationIds.Contains(interval.OperationId)))
        {
            AdvanceRetiredThrough(interval.Epoch, interval.EndsAt);
        }
        _intervals.RemoveAll(interval => operationIds.Contains(interval.OperationId));
        foreach (var operationId in operationIds)
        {
            if (!_operationRoots.Remove(operationId, out var root))
            {
                continue;
            }
            _operationIntervals.Remove(operationId);
            if (!_rootOperations.TryGetValue(root, out var operations))
            {
                continue;
            }
            operations.Remove(operationId);
            if (operations.Count == 0)
            {
                _rootOperations.Remove(root);
                _rootPolicies.Remove(root);
            }
        }
        // Once the epoch has no intervals left, its progress mark is dropped while its retirement
        // mark stays.
        if (!_intervals.Any(interval => interval.Epoch == epoch))
        {
            _candidateProgress.Remove(epoch);
        }
    }

    /// <summary>
    /// The mark only moves forward: an earlier end never lowers it.
    /// </summary>
    private void AdvanceRetiredThrough(MonotonicEpochId epoch, MonotonicTimestamp through)
    {
        if (!_retiredThrough.TryGetValue(epoch, out var current) ||
            through > current)
        {
            _retiredThrough[epoch] = through;
        }
    }
}
