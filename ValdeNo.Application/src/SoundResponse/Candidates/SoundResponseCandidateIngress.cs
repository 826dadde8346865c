/*
 * Admits sound-response candidates from concurrent producers into a bounded two-lane queue read by
 * one asynchronous consumer, and holds the per-endpoint admission contexts that decide which
 * candidates are still current. TrySubmit checks validity, closure, pause and the endpoint's
 * published context, reserves a slot by compare-and-swap, enqueues, then releases the semaphore.
 * ReadAsync waits on that semaphore, dequeues alternately from the FAST and SEMANTIC lanes, frees
 * the slot and repeats the pause and context checks. Context, primary identity and pause are
 * written only under one lock and read lock-free from immutable snapshots. Complete stops
 * admission and lets the reader return null once drained.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;

namespace ValdeNo.Application.SoundResponse.Candidates;

/// <summary>Outcome of the bounded unified candidate-admission boundary.</summary>
public readonly record struct UnifiedSoundResponseCandidateAdmission(UnifiedSoundResponseCandidateAdmissionStatus Status)
{
    /// <summary>True only for normal acceptance, not for honest drop-new under pressure.</summary>
    public bool WasAccepted => Status == UnifiedSoundResponseCandidateAdmissionStatus.Accepted;
}

/// <summary>Deterministic transition totals captured together for one diagnostic snapshot.</summary>
public readonly record struct UnifiedSoundResponseCandidateIngressStatistics(
    long Accepted,
    long DroppedQueueFull,
    long RejectedStaleContinuity,
    long RejectedPolicyPaused,
    long RejectedInvalidCandidate,
    long RejectedClosed);

/// <summary>
/// Lock-free bounded admission from producers to one ordinary asynchronous reader.
/// Continuity context is read through an immutable monotonic publication before queue admission and again during consumption.
/// Legacy FAST and SEMANTIC entry points are compatible adapters into one unified path.
/// Drop-new (never block capture) when full. Queue never grows unboundedly.
/// </summary>
public sealed class SoundResponseCandidateIngress
    : ISoundResponseCandidateSource, ISoundResponseCandidateDropCounterSource, IDisposable
{
    /// <summary>Small enough that continuity revocation and queue memory stay bounded.</summary>
    public const int DefaultCapacity = 128;

    /// <summary>
    /// Upper bound on reserved slots across both lanes combined, checked against _queued rather
    /// than against either queue's own count.
    /// </summary>
    private readonly int _capacity;
    /// <summary>
    /// Separate lanes for FAST and SEMANTIC candidates, read alternately by TryDequeueFair so a
    /// busy lane cannot starve the other.
    /// </summary>
    private readonly ConcurrentQueue<SoundResponseCandidate> _fast = new();
    private readonly ConcurrentQueue<SoundResponseCandidate> _semantic = new();
    /// <summary>
    /// Holds one permit per enqueued candidate, plus one extra after Complete; ReadAsync takes a
    /// permit before each dequeue attempt, and that extra permit with empty lanes is what makes it
    /// return null.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0);
    /// <summary>
    /// A capacity of one with DropWrite folds any number of queue-full drops into at most one
    /// pending notification, so signalling never blocks a producer and never accumulates.
    /// </summary>
    private readonly Channel<byte> _dropSignals = Channel.CreateBounded<byte>(new BoundedChannelOptions(1)
    {
        SingleWriter = false,
        SingleReader = true,
        FullMode = BoundedChannelFullMode.DropWrite,
        AllowSynchronousContinuations = false
    });
    /// <summary>
    /// Serializes every writer of contexts, primary identity and pause; readers take Volatile
    /// snapshots of the immutable dictionaries instead of locking.
    /// </summary>
    private readonly object _identityGate = new();
    private string? _primaryEndpointIdentity;
    /// <summary>
    /// Contexts currently allowed to admit, keyed by ordinal endpoint identity; candidates whose
    /// endpoint is missing here are rejected as stale both on submit and on read.
    /// </summary>
    private ImmutableDictionary<string, SoundResponseCandidateAdmissionContext> _activeContexts =
        ImmutableDictionary.Create<string, SoundResponseCandidateAdmissionContext>(StringComparer.Ordinal);
    /// <summary>
    /// Last context published per endpoint, kept across Clear and RemoveActiveContext, so the
    /// resume methods can refuse a successor identical to the previous one.
    /// </summary>
    private ImmutableDictionary<string, SoundResponseCandidateAdmissionContext> _lastContexts =
        ImmutableDictionary.Create<string, SoundResponseCandidateAdmissionContext>(StringComparer.Ordinal);
    /// <summary>
    /// Reserved slot count: raised by compare-and-swap before enqueue and lowered by the reader
    /// right after dequeue, so it can briefly exceed what the lanes actually hold.
    /// </summary>
    private int _queued;
    /// <summary>
    /// Int flags (0 or 1) for use with Volatile and Interlocked; _paused is set by PauseAdmission
    /// and cleared only by the resume methods, and _closed is set once by Complete.
    /// </summary>
    private int _paused;
    private int _closed;
    /// <summary>
    /// Lane toggle flipped on every dequeue attempt; 0 means the FAST lane is tried first.
    /// </summary>
    private int _nextLane;
    /// <summary>
    /// Transition counters: each TrySubmit call that returns increments exactly one of them, and
    /// ReadAsync adds to the rejection counters for candidates discarded after queuing.
    /// </summary>
    private long _accepted;
    private long _droppedQueueFull;
    private long _rejectedStaleContinuity;
    private long _rejectedPolicyPaused;
    private long _rejectedInvalidCandidate;
    private long _rejectedClosed;

    public SoundResponseCandidateIngress(int capacity = DefaultCapacity)
    {
        // A capacity below 1 throws; with capacity 1 only one candidate can be reserved or queued
        // at a time.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    /// <summary>Captures one coherent terminal-transition snapshot without replaying candidate audio.</summary>
    public UnifiedSoundResponseCandidateIngressStatistics Statistics =>
        new(
            Interlocked.CompareExchange(ref _accepted, 0, 0),
            Interlocked.CompareExchange(ref _droppedQueueFull, 0, 0),
            Interlocked.CompareExchange(ref _rejectedStaleContinuity, 0, 0),
            Interlocked.CompareExchange(ref _rejectedPolicyPaused, 0, 0),
            Interlocked.CompareExchange(ref _rejectedInvalidCandidate, 0, 0),
            Interlocked.CompareExchange(ref _rejectedClosed, 0, 0));

    /// <inheritdoc />
    public long DroppedQueueFullCount => Interlocked.CompareExchange(ref _droppedQueueFull, 0, 0);

    /// <summary>The compatibility primary admission context at this publication point.</summary>
    public SoundResponseCandidateAdmissionContext? ActiveContext
    {
        get
        {
            // Primary identity and context table are read as two separate snapshots; if the
            // primary has no active context, for example after RemoveActiveContext, the result is
            // null.
            var primary = Volatile.Read(ref _primaryEndpointIdentity);
            var active = Volatile.Read(ref _activeContexts);
            return primary is not null && active.TryGetValue(primary, out var context) ? context : null;
        }
    }
    /// <summary>All currently published endpoint authorities, without implying a combined stage context.</summary>
    public ImmutableArray<SoundResponseCandidateAdmissionContext> ActiveContexts =>
        Volatile.Read(ref _activeContexts).OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Value)
            .ToImmutableArray();
    public string? PrimaryEndpointIdentity => Volatile.Read(ref _primaryEndpointIdentity);
    public bool IsAdmissionPaused => Volatile.Read(ref _paused) != 0;

    /// <summary>Publish immutable continuity authority before any capture data for a selection becomes available.</summary>
    public void SetActiveContext(SoundResponseCandidateAdmissionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        ThrowIfClosed();
        lock (_identityGate)
        {
            // While paused, the call returns silently without publishing, so only a resume method
            // can install contexts until admission reopens.
            if (Volatile.Read(ref _paused) != 0)
            {
                return;
            }
            // The context goes into both the active and the history table, replacing any earlier
            // entry for the same endpoint.
            Volatile.Write(ref _activeContexts, _activeContexts.SetItem(context.InputEndpointIdentity, context));
            Volatile.Write(ref _lastContexts, _lastContexts.SetItem(context.InputEndpointIdentity, context));
            // The primary is set only when none exists, so the first endpoint published after a
            // Clear becomes primary and later calls leave it alone.
            _primaryEndpointIdentity ??= context.InputEndpointIdentity;
        }
    }

    /// <summary>Replace only the primary diagnostic designation while retaining all active endpoint authorities.</summary>
    public void SetPrimaryEndpointIdentity(string endpointIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        ThrowIfClosed();
        lock (_identityGate)
        {
            // Stored trimmed; the identity need not have an active context, in which case
            // ActiveContext returns null.
            Volatile.Write(ref _primaryEndpointIdentity, endpointIdentity.Trim());
        }
    }

    public bool TryGetActiveContext(string endpointIdentity, out SoundResponseCandidateAdmissionContext? context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        // Lock-free read of the current snapshot; the identity is looked up as given, without
        // trimming, and closure is not checked.
        return Volatile.Read(ref _activeContexts).TryGetValue(endpointIdentity, out context);
    }

    public void RemoveActiveContext(string endpointIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        ThrowIfClosed();
        lock (_identityGate)
        {
            // Only the active table loses the endpoint; its history entry stays, and the primary
            // designation is not cleared even if it named this endpoint.
            Volatile.Write(ref _activeContexts, _activeContexts.Remove(endpointIdentity));
        }
    }

    /// <summary>Starting a fresh selection must prevent mixing audio across endpoints.</summary>
    public void PauseAdmission()
    {
        ThrowIfClosed();
        lock (_identityGate)
        {
            // Written under the lock so a pause cannot interleave with a resume's writes; from
            // here TrySubmit rejects new candidates and ReadAsync discards queued ones, both
            // counted as RejectedPolicyPaused.
            Volatile.Write(ref _paused, 1);
        }
    }

    /// <summary>
    /// Retires every currently published authority for a graph-wide clean discard. The monotonic
    /// last-context table remains intact so pausing before the successor epoch is published cannot
    /// reopen a stale candidate window.
    /// </summary>
    public void Clear()
    {
        ThrowIfClosed();
        lock (_identityGate)
        {
            // Afterwards every submission is rejected as stale continuity until a context is
            // published again; the pause flag is left as it was.
            Volatile.Write(ref _activeContexts,
                ImmutableDictionary.Create<string, SoundResponseCandidateAdmissionContext>(StringComparer.Ordinal));
            Volatile.Write(ref _primaryEndpointIdentity, null);
        }
    }

    /// <summary>Successor epoch must differ from the last admitted epoch for that endpoint.</summary>
    public void ResumeWithNewContext(SoundResponseCandidateAdmissionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        ThrowIfClosed();
        lock (_identityGate)
        {
            // Only Epoch is compared, and only for equality: with a last epoch of 5 for the
            // endpoint, resuming with 5 throws while 6, or 4, is accepted.
            if (_lastContexts.TryGetValue(context.InputEndpointIdentity, out var previous) &&
                previous.Epoch == context.Epoch)
            {
                throw new ArgumentException(
                    "Resuming candidate admission requires a new monotonic epoch.", nameof(context));
            }
            // The active table is replaced by this single endpoint, dropping other endpoints'
            // contexts; unpausing comes last so a submitter that reads paused as 0 also sees the
            // new context.
            Volatile.Write(ref _activeContexts,
                ImmutableDictionary.Create<string, SoundResponseCandidateAdmissionContext>(StringComparer.Ordinal)
                    .Add(context.InputEndpointIdentity, context));
            Volatile.Write(ref _lastContexts, _lastContexts.SetItem(context.InputEndpointIdentity, context));
            Volatile.Write(ref _primaryEndpointIdentity, context.InputEndpointIdentity);
            Volatile.Write(ref _paused, 0);
        }
    }

    /// <summary>
    /// Successor must differ from the last admitted Epoch/CaptureAttempt/continuity
    /// identity for its endpoint, closing PauseAdmission-before-new-identity handoff.
    /// </summary>
    public void ResumeAfterContinuityBoundary(SoundResponseCandidateAdmissionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        ThrowIfClosed();
        lock (_identityGate)
        {
            // Rejection needs all three fields equal to the last context; changing any one
            // suffices, so the same Epoch and CaptureAttempt with a new ContinuityEpoch is
            // accepted.
            if (_lastContexts.TryGetValue(context.InputEndpointIdentity, out var previous) &&
                previous.Epoch == context.Epoch &&
                previous.CaptureAttempt == context.CaptureAttempt &&
                previous.ContinuityEpoch == context.ContinuityEpoch)
            {
                throw new ArgumentException(
                    "Resuming candidate admission requires a new epoch, capture attempt, or continuity identity.",
                    nameof(context));
            }
            // Same replacement as the epoch-only resume: one active endpoint, recorded in history,
            // made primary, then unpaused.
            Volatile.Write(ref _activeContexts,
                ImmutableDictionary.Create<string, SoundResponseCandidateAdmissionContext>(StringComparer.Ordinal)
                    .Add(context.InputEndpointIdentity, context));
            Volatile.Write(ref _lastContexts, _lastContexts.SetItem(context.InputEndpointIdentity, context));
            Volatile.Write(ref _primaryEndpointIdentity, context.InputEndpointIdentity);
            Volatile.Write(ref _paused, 0);
        }
    }

    /// <summary>Publish one atomic authority set for a multi-input candidate stage.</summary>
    public void ResumeAfterContinuityBoundary(
        IEnumerable<SoundResponseCandidateAdmissionContext> contexts,
        string primaryEndpointIdentity)
    {
        ArgumentNullException.ThrowIfNull(contexts);
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryEndpointIdentity);
        ThrowIfClosed();
        var builder = ImmutableDictionary.CreateBuilder<string, SoundResponseCandidateAdmissionContext>(
            StringComparer.Ordinal);
        // Contexts are validated and keyed outside the lock; duplicates are detected by ordinal
        // identity and rejected before any state changes.
        foreach (var context in contexts)
        {
            ArgumentNullException.ThrowIfNull(context, nameof(contexts));
            context.Validate();
            if (!builder.TryAdd(context.InputEndpointIdentity, context))
            {
                throw new ArgumentException(
                    "A multi-input resume cannot contain duplicate endpoint identities.", nameof(contexts));
            }
        }
        // The primary must be one of the supplied endpoint keys, so an empty set always fails
        // here.
        if (builder.Count == 0 || !builder.ContainsKey(primaryEndpointIdentity))
        {
            throw new ArgumentException("A multi-input resume requires a successor for the primary endpoint.",
                nameof(primaryEndpointIdentity));
        }
        lock (_identityGate)
        {
            // Every endpoint is checked before anything is written, so a single unchanged
            // successor throws and leaves the previous contexts, history and pause state intact.
            foreach (var (id, admitted) in builder)
            {
                if (_lastContexts.TryGetValue(id, out var previous) &&
                    previous.Epoch == admitted.Epoch &&
                    previous.CaptureAttempt == admitted.CaptureAttempt &&
                    previous.ContinuityEpoch == admitted.ContinuityEpoch)
                {
                    throw new ArgumentException(
                        "Resuming candidate admission requires every endpoint to advance its epoch, capture attempt, or continuity identity.",
                        nameof(contexts));
                }
            }

            var successor = builder.ToImmutable();
            Volatile.Write(ref _activeContexts, successor);
            // SetItems merges into history, so endpoints absent from this set keep their earlier
            // last context while the active table holds only this set.
            Volatile.Write(ref _lastContexts, _lastContexts.SetItems(successor));
            Volatile.Write(ref _primaryEndpointIdentity, primaryEndpointIdentity.Trim());
            Volatile.Write(ref _paused, 0);
        }
    }

    /// <summary>
    /// The lane follows the entry point, not the candidate's runtime type.
    /// </summary>
    public UnifiedSoundResponseCandidateAdmission TrySubmitFast(FastDspSoundResponseCandidate candidate) =>
        TrySubmit(candidate, isFast: true);

    public UnifiedSoundResponseCandidateAdmission TrySubmitSemantic(SemanticSoundResponseCandidate candidate) =>
        TrySubmit(candidate, isFast: false);

    /// <summary>Canonical admission for a concrete candidate type.</summary>
    public UnifiedSoundResponseCandidateAdmission TrySubmit(SoundResponseCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Only FastDspSoundResponseCandidate instances go to the FAST lane; every other subtype
        // goes to SEMANTIC.
        return TrySubmit(candidate, candidate is FastDspSoundResponseCandidate);
    }

    /// <summary>Drains already admitted candidates, then permits teardown without making the future wait forever.</summary>
    public void Complete()
    {
        // Exchange makes completion idempotent; only the first call completes the drop channel and
        // adds the single extra permit that lets the reader return null after draining.
        if (Interlocked.Exchange(ref _closed, 1) == 0)
        {
            _dropSignals.Writer.TryComplete();
            _available.Release();
        }
    }

    /// <summary>Consumes at most bounded dropped-new-work notifications.</summary>
    public async ValueTask<bool> ReadDroppedQueueFullSignalAsync(CancellationToken cancellationToken)
    {
        // Returns true once per pending drop notification and false after Complete once nothing is
        // pending; cancellation surfaces as an exception from WaitToReadAsync.
        while (await _dropSignals.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (_dropSignals.Reader.TryRead(out _))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Atomically move queued count from candidate take and recheck continuity before returning.</summary>
    public async ValueTask<SoundResponseCandidate?> ReadAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // Cancellation throws here, before any permit is taken or candidate removed.
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            if (!TryDequeueFair(out var candidate))
            {
                // With one permit per queued candidate, a permit that finds both lanes empty comes
                // from Complete's extra release.
                return null; // closed and drained
            }
            // The slot is freed as soon as the candidate leaves its lane, before the checks below,
            // so discarded candidates also return capacity to producers.
            Interlocked.Decrement(ref _queued);
            if (candidate is null)
            {
                Interlocked.Increment(ref _rejectedInvalidCandidate);
                continue;
            }
            // Pause and context may have changed while the candidate waited; a discarded
            // candidate's permit is already spent, so the loop just waits for the next one.
            if (Volatile.Read(ref _paused) != 0)
            {
                Interlocked.Increment(ref _rejectedPolicyPaused);
                continue;
            }
            var active = Volatile.Read(ref _activeContexts);
            // A candidate admitted under an endpoint's epoch 5 context and read after a resume
            // published epoch 6 is discarded here if the new context does not match its window.
            if (!active.TryGetValue(candidate.Window.InputEndpointIdentity, out var context) ||
                !context.Matches(candidate.Window))
            {
                Interlocked.Increment(ref _rejectedStaleContinuity);
                continue;
            }
            return candidate;
        }
    }

    public void Dispose()
    {
        // Disposes the semaphore only; it does not complete the ingress.
        _available.Dispose();
    }

    private UnifiedSoundResponseCandidateAdmission TrySubmit(SoundResponseCandidate candidate, bool isFast)
    {
        try
        {
            // Only ArgumentException counts as an invalid candidate; any other exception
            // propagates to the caller without touching a counter.
            candidate.Validate();
        }
        catch (ArgumentException)
        {
            Interlocked.Increment(ref _rejectedInvalidCandidate);
            return new UnifiedSoundResponseCandidateAdmission(
                UnifiedSoundResponseCandidateAdmissionStatus.RejectedInvalidCandidate);
        }

        // A completed ingress remains inert until disposition; callers distinguish this from pause.
        if (Volatile.Read(ref _closed) != 0)
        {
            Interlocked.Increment(ref _rejectedClosed);
            return new UnifiedSoundResponseCandidateAdmission(
                UnifiedSoundResponseCandidateAdmissionStatus.RejectedClosed);
        }
        // Checked after closure, so a completed ingress reports RejectedClosed even while paused.
        if (Volatile.Read(ref _paused) != 0)
        {
            Interlocked.Increment(ref _rejectedPolicyPaused);
            return new UnifiedSoundResponseCandidateAdmission(
                UnifiedSoundResponseCandidateAdmissionStatus.RejectedPolicyPaused);
        }
        // Reject before queue admission so old context never shares the bounded queue.
        var active = Volatile.Read(ref _activeContexts);
        if (!active.TryGetValue(candidate.Window.InputEndpointIdentity, out var context) ||
            !context.Matches(candidate.Window))
        {
            Interlocked.Increment(ref _rejectedStaleContinuity);
            return new UnifiedSoundResponseCandidateAdmission(
                UnifiedSoundResponseCandidateAdmissionStatus.RejectedStaleContinuity);
        }

        // Reserve a queue slot atomically so the queue never exceeds capacity.
        while (true)
        {
            // With capacity 128 and 127 reserved, two producers both observe 127; one
            // compare-and-swap moves it to 128, the other fails, rereads 128 and drops.
            var observed = Volatile.Read(ref _queued);
            if (observed >= _capacity)
            {
                // Honest drop-new policy: count load shedding rather than accepting future latency.
                Interlocked.Increment(ref _droppedQueueFull);
                // TryWrite fails quietly when a notification is already pending, so a burst of
                // drops yields one signal.
                _dropSignals.Writer.TryWrite(0);
                return new UnifiedSoundResponseCandidateAdmission(
                    UnifiedSoundResponseCandidateAdmissionStatus.DroppedQueueFull);
            }
            if (Interlocked.CompareExchange(ref _queued, observed + 1, observed) == observed)
            {
                break;
            }
        }
        (isFast ? _fast : _semantic).Enqueue(candidate);
        // The permit is released only after the enqueue, so each permit corresponds to a candidate
        // already in a lane.
        Interlocked.Increment(ref _accepted);
        _available.Release();
        return new UnifiedSoundResponseCandidateAdmission(UnifiedSoundResponseCandidateAdmissionStatus.Accepted);
    }

    private bool TryDequeueFair(out SoundResponseCandidate? candidate)
    {
        // Separate FAST/SEMANTIC queues are read alternately, falling back to the other lane when one is empty.
        var first = Interlocked.Exchange(ref _nextLane, 1 - Volatile.Read(ref _nextLane)) == 0;
        // Exchange returns the old toggle: at 0 it writes 1 and FAST is preferred, the next call
        // writes 0 and SEMANTIC is preferred; an empty preferred lane falls back to the other.
        var preferred = first ? _fast : _semantic;
        var fallback = first ? _semantic : _fast;
        return preferred.TryDequeue(out candidate) || fallback.TryDequeue(out candidate);
    }

    private void ThrowIfClosed()
    {
        // Used by the context and pause methods, which throw once Complete has run, whereas
        // submissions report RejectedClosed instead.
        if (Volatile.Read(ref _closed) != 0)
        {
            throw new InvalidOperationException("Candidate ingress has completed.");
        }
    }
}
