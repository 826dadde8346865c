/*
 * Decides which sound response operations may run, keeping a list of active operations and a
 * first-in, first-out queue of waiting ones. TryAdmit first applies the retrigger policy when the
 * same rule is already running, then applies concurrency and priority rules against the
 * highest-priority active operation. TryDequeueNext later promotes queued work once nothing active
 * remains. A global stop generation, raised by StopAll, lets CanEnterRendering reject leases taken
 * before a stop. Terminal operations, including StopRequested ones, are pruned from the active
 * list at the start of admission and dequeue, so stopped work no longer blocks.
 */
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse;

/// <summary>
/// Values captured when an operation starts opening its device; CanEnterRendering compares them
/// with current coordinator and operation state, and any mismatch blocks rendering.
/// </summary>
public sealed record SoundResponseStartLease(
    long GlobalStopGeneration,
    int RuleRevision,
    long EndpointSelectionGeneration,
    bool IsArmed,
    bool IsSleeping,
    bool IsEndpointConfirmed = true
    );

public sealed record SoundResponseCoordinatorSnapshot(
    IReadOnlyList<SoundResponseOperation> Active,
    IReadOnlyList<SoundResponseOperation> Queued,
    long GlobalStopGeneration);

public sealed class SoundResponseCoordinator
{
    private readonly Membership.IProductFeatureGate _featureGate;
    private readonly List<SoundResponseOperation> _active = [];
    private readonly Queue<SoundResponseOperation> _queued = new();
    /// <summary>
    /// Raised by each StopAll; a lease carrying an older value fails CanEnterRendering.
    /// </summary>
    private long _globalStopGeneration;

    public SoundResponseCoordinator(
        long initialGlobalStopGeneration = 0,
        Membership.IProductFeatureGate? featureGate = null
        )
    {
        ArgumentOutOfRangeException.ThrowIfNegative(initialGlobalStopGeneration);
        _globalStopGeneration = initialGlobalStopGeneration;
        // A missing gate is replaced by the shared fallback instance, so _featureGate is never
        // null afterwards.
        _featureGate = featureGate ?? Membership.AllowAllProductFeatureGate.Instance;
    }

    public long GlobalStopGeneration => _globalStopGeneration;
    public bool AllowsNewOperations => _featureGate.Allows("response.automation");
    /// <summary>
    /// Each read returns a fresh copy, so callers get a point-in-time view and cannot change the
    /// internal collections.
    /// </summary>
    public IReadOnlyList<SoundResponseOperation> ActiveOperations => [.. _active];
    public IReadOnlyCollection<SoundResponseOperation> QueuedOperations => [.. _queued];

    public SoundResponseCoordinatorSnapshot Snapshot => new(
        [.. _active],
        [.. _queued],
        _globalStopGeneration);

    public bool TryAdmit(
        SoundResponseOperation proposed,
        MonotonicTimestamp at,
        out SoundResponseSuppressionReason suppression
        )
    {
        var admitted = TryAdmitCore(proposed, at, out suppression);
        // Usage is recorded only for admitted operations, including ones that were queued rather
        // than started.
        if (admitted && _featureGate is Membership.IProductFeatureUsage usage)
        {
            usage.OnUsed("response.automation");
        }

        return admitted;
    }

    private bool TryAdmitCore(
        SoundResponseOperation proposed,
        MonotonicTimestamp at,
        out SoundResponseSuppressionReason suppression)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        // Pruning first leaves only non-terminal entries in _active, so the priority comparison
        // below sees live operations only.
        RemoveTerminal();

        if (!AllowsNewOperations)
        {
            proposed.Suppress(SoundResponseSuppressionReason.Disarmed, at);
            suppression = SoundResponseSuppressionReason.Disarmed;
            return false;
        }

        var sameRuleActive = _active.FirstOrDefault(operation => !IsTerminal(operation.State)
            && operation.Rule.RuleId == proposed.Rule.RuleId);
        // For a rule already running, the retrigger policy decides the outcome before any priority
        // check.
        if (sameRuleActive is not null)
        {
            switch (proposed.Rule.Action.RetriggerPolicy)
            {
                case SoundResponseRetriggerPolicy.Ignore:
                    proposed.Suppress(SoundResponseSuppressionReason.SameRuleAlreadyActive, at);
                    suppression = SoundResponseSuppressionReason.SameRuleAlreadyActive;
                    return false;
                case SoundResponseRetriggerPolicy.Restart:
                    // Restart ignores priority: the running instance is preempted and the new one
                    // takes its place.
                    Stop(sameRuleActive, SoundResponseStopReason.Preempted, at);
                    _active.Add(proposed);
                    suppression = SoundResponseSuppressionReason.None;
                    return true;
                case SoundResponseRetriggerPolicy.Queue:
                    // A queued operation counts as admitted and waits for TryDequeueNext.
                    _queued.Enqueue(proposed);
                    suppression = SoundResponseSuppressionReason.None;
                    return true;
                default:
                    throw new ArgumentOutOfRangeException(nameof(proposed));
            }
        }

        var highest = _active
            .OrderByDescending(operation => operation.Rule.Priority)
            .FirstOrDefault();

        // Queue concurrency starts at once only when nothing is active; otherwise the operation
        // waits in the queue.
        if (proposed.Rule.Action.ConcurrencyPolicy == SoundResponseConcurrencyPolicy.Queue)
        {
            if (highest is null)
            {
                _active.Add(proposed);
                suppression = SoundResponseSuppressionReason.None;
                return true;
            }
            _queued.Enqueue(proposed);
            suppression = SoundResponseSuppressionReason.None;
            return true;
        }

        // Mix plays alongside whatever is already running.
        if (highest is null || proposed.Rule.Action.ConcurrencyPolicy == SoundResponseConcurrencyPolicy.Mix)
        {
            _active.Add(proposed);
            suppression = SoundResponseSuppressionReason.None;
            return true;
        }

        if (proposed.Rule.Action.ConcurrencyPolicy == SoundResponseConcurrencyPolicy.Skip)
        {
            // Skip never waits and always rejects when anything is active: priorities 5 against 5
            // report LowerPriority, while 7 against 5 report ConcurrencyBusy.
            var reason = proposed.Rule.Priority <= highest.Rule.Priority
                ? SoundResponseSuppressionReason.LowerPriority
                : SoundResponseSuppressionReason.ConcurrencyBusy;
            proposed.Suppress(reason, at);
            suppression = proposed.SuppressionReason;
            return false;
        }

        // Any other policy preempts only on strictly higher priority, so a tie such as 3 against 3
        // loses.
        if (proposed.Rule.Priority <= highest.Rule.Priority)
        {
            proposed.Suppress(SoundResponseSuppressionReason.LowerPriority, at);
            suppression = SoundResponseSuppressionReason.LowerPriority;
            return false;
        }

        // Every live operation is stopped, whatever its own priority, not just the highest one.
        foreach (var operation in _active.Where(operation => !IsTerminal(operation.State)).ToArray())
        {
            Stop(operation, SoundResponseStopReason.Preempted, at);
        }
        _active.Add(proposed);
        suppression = SoundResponseSuppressionReason.None;
        return true;
    }

    /// <summary>
    /// Promotes the oldest eligible queued operation, but only while no non-terminal operation is
    /// active.
    /// </summary>
    public SoundResponseOperation? TryDequeueNext(MonotonicTimestamp now)
    {
        RemoveTerminal();
        if (!AllowsNewOperations)
        {
            // When admission is refused, the whole queue is drained and suppressed, so nothing
            // queued resumes after re-enabling.
            while (_queued.TryDequeue(out var denied))
            {
                denied.Suppress(SoundResponseSuppressionReason.Disarmed, now);
            }
            return null;
        }

        if (_active.Any(static operation => !IsTerminal(operation.State))) return null;
        while (_queued.TryDequeue(out var next))
        {
            // Entries in any other state leave the queue without being changed.
            if (next.State is SoundResponseOperationState.Planned or SoundResponseOperationState.Awaiting)
            {
                // Only Planned entries expire; an Awaiting entry is promoted even after its
                // QueueExpiresAt.
                if (next.State == SoundResponseOperationState.Planned && now > next.QueueExpiresAt)
                {
                    next.Suppress(SoundResponseSuppressionReason.QueueExpired, now);
                    continue;
                }
                _active.Add(next);
                return next;
            }
        }
        return null;
    }

    /// <summary>
    /// Every lease value must still match. For example, a lease taken at stop generation 4 fails
    /// once StopAll has raised the generation to 5. A lease taken under an older rule revision or
    /// endpoint selection generation fails the same way.
    /// </summary>
    public bool CanEnterRendering(SoundResponseOperation operation, SoundResponseStartLease lease) =>
        AllowsNewOperations
        && operation.State == SoundResponseOperationState.OpeningDevice
        && lease.GlobalStopGeneration == _globalStopGeneration
        && lease.RuleRevision == operation.Rule.Revision
        && lease.EndpointSelectionGeneration == operation.EndpointSelectionGeneration
        && lease.IsArmed
        && !lease.IsSleeping
        && lease.IsEndpointConfirmed;

    /// <summary>
    /// Incrementing first invalidates outstanding leases; queued operations are suppressed as
    /// Disarmed rather than stopped.
    /// </summary>
    public void StopAll(MonotonicTimestamp at)
    {
        _globalStopGeneration++;
        foreach (var operation in _active.Where(operation => !IsTerminal(operation.State)).ToArray())
        {
            Stop(operation, SoundResponseStopReason.GlobalStop, at);
        }
        while (_queued.TryDequeue(out var queued)) queued.Suppress(SoundResponseSuppressionReason.Disarmed, at);
    }

    /// <summary>
    /// Only operations whose rule asks to stop on input dropout are stopped. The returned list
    /// holds exactly those and is empty if there are none.
    /// </summary>
    public IReadOnlyList<SoundResponseOperation> HandleInputDisconnected(MonotonicTimestamp at)
    {
        var changed = new List<SoundResponseOperation>();
        foreach (var operation in _active.Where(operation => !IsTerminal(operation.State)
                     && operation.Rule.Action.InputDropoutPlaybackPolicy == SoundResponseInputDropoutPlaybackPolicy.Stop).ToArray())
        {
            Stop(operation, SoundResponseStopReason.InputUnavailable, at);
            changed.Add(operation);
        }
        return changed;
    }

    /// <summary>
    /// Removes the operation from both collections without changing its state; the queue is rebuilt
    /// so the rest keep their order.
    /// </summary>
    public void AbandonUncertainOperation(Guid operationId)
    {
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("An operation identity is required.", nameof(operationId));
        }

        _active.RemoveAll(operation => operation.OperationId == operationId);
        if (_queued.Count == 0) return;
        var remaining = _queued.Where(operation => operation.OperationId != operationId).ToArray();
        _queued.Clear();
        foreach (var operation in remaining) _queued.Enqueue(operation);
    }

    private void RemoveTerminal() => _ = _active.RemoveAll(static operation => IsTerminal(operation.State));

    /// <summary>
    /// A Planned operation hit by a global stop is suppressed as Disarmed instead of receiving a
    /// stop request; every other case requests a stop.
    /// </summary>
    private static void Stop(SoundResponseOperation operation, SoundResponseStopReason reason, MonotonicTimestamp at)
    {
        if (operation.State == SoundResponseOperationState.Planned)
        {
            if (reason == SoundResponseStopReason.GlobalStop)
                operation.Suppress(SoundResponseSuppressionReason.Disarmed, at);
            else
                operation.RequestStop(reason, at);
            return;
        }

        operation.RequestStop(reason, at);
    }

    /// <summary>
    /// StopRequested counts as terminal, so an operation asked to stop no longer blocks admission
    /// or dequeue, even before it finishes.
    /// </summary>
    private static bool IsTerminal(SoundResponseOperationState state) => state is
        SoundResponseOperationState.Completed or
        SoundResponseOperationState.StopRequested or
        SoundResponseOperationState.Failed or
        SoundResponseOperationState.Suppressed;
}
