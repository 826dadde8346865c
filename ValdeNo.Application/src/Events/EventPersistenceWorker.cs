/*
 * Runs noise-event persistence through one consumer while many callers submit concurrently.
 * SubmitAsync registers the call, claims the draft's id, takes a capacity slot, prepares the
 * pending record and writes it to the channel. ConsumeAsync then persists items one at a time in
 * admission order, completing each item's own task. DisposeAsync stops new calls, cancels
 * submitters still waiting for a slot, waits for in-flight submits to leave, completes the channel
 * and awaits the consumer. The acceptance flag, active-call count, claimed ids and latest
 * completion are read and written under _sync.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>Serializes noise-event persistence while keeping producer wait-states off reader and DSP threads.</summary>
public sealed class EventPersistenceWorker : IDisposable, IAsyncDisposable
{
    /// <summary>Provides the small conservative bound requested for eventful audio sessions.</summary>
    public const int DefaultCapacity = 16;

    private readonly EventPersistenceService _persistenceService;
    private readonly Channel<QueuedEvent> _channel;
    /// <summary>
    /// Its count equals the channel bound. A slot is taken before each channel write and given back
    /// only after that item's commit finishes, so queued items never exceed capacity and the
    /// TryWrite below cannot find the channel full.
    /// </summary>
    private readonly SemaphoreSlim _capacitySlots;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Ids are removed only when admission fails. An admitted id stays claimed, so resubmitting it
    /// is rejected for the worker's whole lifetime.
    /// </summary>
    private readonly HashSet<NoiseEventId> _claimedEventIds = [];
    /// <summary>
    /// Set once disposal has begun and no submit call is active. It gates completing the channel
    /// writer.
    /// </summary>
    private readonly TaskCompletionSource<bool> _enqueueCallsDrained = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task _consumerTask;
    private readonly object _sync = new();
    private Task? _disposeTask;
    /// <summary>
    /// Holds the completion of the most recently admitted item. Items are consumed in admission
    /// order, so DrainAsync can wait on it alone.
    /// </summary>
    private Task _lastAdmittedCompletion = Task.CompletedTask;
    private int _activeEnqueueCalls;
    private bool _accepting = true;

    /// <summary>Creates a single-reader bounded queue facade for a persistence service.</summary>
    /// <param name="persistenceService">Service that performs validation and repository commit.</param>
    /// <param name="capacity">Maximum queued events admitted before backpressure.</param>
    public EventPersistenceWorker(EventPersistenceService persistenceService, int capacity = DefaultCapacity)
    {
        ArgumentNullException.ThrowIfNull(persistenceService);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

        _persistenceService = persistenceService;
        Capacity = capacity;
        _capacitySlots = new SemaphoreSlim(capacity, capacity);
        _channel = Channel.CreateBounded<QueuedEvent>(new BoundedChannelOptions(capacity)
        {
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
        // The single reader starts here and runs until the writer is completed during disposal.
        _consumerTask = ConsumeAsync();
    }

    /// <summary>Gets the maximum number of events admitted before producer awaits for capacity.</summary>
    public int Capacity { get; }

    /// <summary>Gets a value indicating whether the queue still admits submissions.</summary>
    public bool IsAccepting
    {
        get
        {
            lock (_sync)
            {
                return _accepting;
            }
        }
    }

    /// <summary>Submits one event and asynchronously waits for its committed persistence outcome.</summary>
    /// <param name="sessionId">Owning session identifier.</param>
    /// <param name="draft">Event awaiting id, session, and sequence assignment.</param>
    /// <param name="cancellationToken">Cancels admission or, after admission, cancels the caller wait for completion.</param>
    public async ValueTask<EventPersistenceResult> EnqueueAsync(
        MonitoringSessionId sessionId,
        EventRecordingDraft draft,
        CancellationToken cancellationToken = default)
    {
        var ticket = await SubmitAsync(sessionId, draft, cancellationToken).ConfigureAwait(false);
        return await ticket.Completion.ConfigureAwait(false);
    }

    /// <summary>Admits one event after capacity is available and returns its stable id plus durable outcome task.</summary>
    /// <param name="sessionId">Owning session identifier.</param>
    /// <param name="draft">Event awaiting session and sequence assignment.</param>
    /// <param name="cancellationToken">Cancels before admission or while waiting for queue capacity.</param>
    /// <returns>A ticket containing the caller-assigned event id and completion task.</returns>
    public async ValueTask<EventPersistenceTicket> SubmitAsync(
        MonitoringSessionId sessionId,
        EventRecordingDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Registered before the try, so a rejected call is never counted. Every counted call is
        // uncounted in the finally, even when claiming the id throws.
        EnterEnqueueCall();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            ClaimEventId(draft.Id);
            var queued = new QueuedEvent(sessionId, draft);
            var releaseClaim = true;
            var releaseCapacitySlot = false;
            try
            {
                // Linking the shutdown token lets disposal wake submitters blocked on a full
                // queue.
                using (var admissionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                           cancellationToken,
                           _shutdown.Token))
                {
                    await _capacitySlots.WaitAsync(admissionCancellation.Token).ConfigureAwait(false);
                }

                releaseCapacitySlot = true;
                // Not cancellable once a slot is held. If preparation throws, the catch below
                // returns the slot and the claim.
                await _persistenceService.PreparePendingAsync(
                    sessionId,
                    draft,
                    CancellationToken.None).ConfigureAwait(false);

                // Writing and recording the completion under one lock keeps
                // _lastAdmittedCompletion in channel order, as seen by DrainAsync.
                lock (_sync)
                {
                    if (!_channel.Writer.TryWrite(queued))
                    {
                        throw new InvalidOperationException(
                            "The bounded event-persistence queue could not admit its reserved item.");
                    }

                    _lastAdmittedCompletion = queued.Completion.Task;
                }

                // The item is now owned by the consumer, which releases the slot. The claim is
                // kept.
                releaseClaim = false;
                releaseCapacitySlot = false;
            }
            catch (OperationCanceledException) when (
                _shutdown.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                // Reached only when shutdown cancelled the wait and the caller's token did not. If
                // both were cancelled, the general catch rethrows the OperationCanceledException
                // instead.
                if (releaseCapacitySlot)
                {
                    _capacitySlots.Release();
                }

                if (releaseClaim)
                {
                    ReleaseEventId(draft.Id);
                }

                throw new ObjectDisposedException(nameof(EventPersistenceWorker));
            }
            catch
            {
                if (releaseCapacitySlot)
                {
                    _capacitySlots.Release();
                }

                if (releaseClaim)
                {
                    ReleaseEventId(draft.Id);
                }

                throw;
            }

            // The ticket's task completes only when the consumer finishes this exact item.
            return new EventPersistenceTicket(draft.Id, queued.Completion.Task);
        }
        finally
        {
            ExitEnqueueCall();
        }
    }

    /// <summary>Waits until every item admitted before this call reaches a durable or failed terminal state.</summary>
    public async ValueTask DrainAsync(CancellationToken cancellationToken = default)
    {
        // Items admitted after this snapshot are not waited for.
        Task drainAnchor;
        lock (_sync)
        {
            drainAnchor = _lastAdmittedCompletion;
        }

        try
        {
            // Cancelling the wait throws out of here while the anchor is still running. That
            // item's own failure is swallowed by the filter below.
            await drainAnchor.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (drainAnchor.IsCompleted)
        {
            // A failed item still reached its terminal state; its owner observes the failure.
        }
    }

    /// <summary>Rejects new work, drains accepted work, and returns after the single consumer stops.</summary>
    public ValueTask DisposeAsync()
    {
        Task disposeTask;
        var startDisposal = false;
        TaskCompletionSource<bool>? disposalCompletion = null;
        lock (_sync)
        {
            // Only the first call starts disposal. Later calls return the same task.
            if (_disposeTask is null)
            {
                _accepting = false;
                // With no submit in flight, the drained signal is set now. Otherwise the last
                // ExitEnqueueCall sets it.
                if (_activeEnqueueCalls == 0)
                {
                    _enqueueCallsDrained.TrySetResult(true);
                }

                disposalCompletion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = disposalCompletion.Task;
                startDisposal = true;
            }

            disposeTask = _disposeTask ?? throw new InvalidOperationException(
                "Disposal must create a terminal queue task.");
        }

        if (startDisposal)
        {
            // Cancelled outside the lock. Submitters waiting for a slot then fail with
            // ObjectDisposedException, and their calls exit.
            _shutdown.Cancel();
            // Not awaited here. Any failure is surfaced through disposalCompletion, which callers
            // await.
            _ = CompleteDisposeAsync(disposalCompletion ?? throw new InvalidOperationException(
                "Disposal must create a completion source before cancellation."));
        }

        return new ValueTask(disposeTask);
    }

    /// <summary>Synchronously waits for graceful worker shutdown.</summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    private async Task ConsumeAsync()
    {
        while (true)
        {
            // Drains everything already buffered before waiting again, so items are handled
            // strictly one at a time in FIFO order.
            while (_channel.Reader.TryRead(out var queued))
            {
                ArgumentNullException.ThrowIfNull(queued);

                try
                {
                    var result = await _persistenceService.PersistPreparedAsync(
                        queued.SessionId,
                        queued.Draft,
                        default(ImmutableArray<SoundClassification>),
                        CancellationToken.None).ConfigureAwait(false);
                    // TrySet is used so an already-completed source cannot cause a throw inside
                    // the loop.
                    queued.Completion.TrySetResult(result);
                }
                catch (Exception exception)
                {
                    queued.Completion.TrySetException(exception);
                }
                finally
                {
                    // Released even on failure, so a failed commit never permanently shrinks
                    // capacity.
                    _capacitySlots.Release();
                }
            }

            // Returns false only after the writer is completed and the buffer is empty, which ends
            // the consumer.
            if (!await _channel.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                return;
            }
        }
    }

    private async Task CompleteDisposeAsync(TaskCompletionSource<bool> disposalCompletion)
    {
        try
        {
            // Waiting for in-flight submits first ensures no TryWrite runs after the writer is
            // completed. Otherwise an admitted-looking item could be refused.
            await _enqueueCallsDrained.Task.ConfigureAwait(false);
            // The consumer still processes every item already buffered before WaitToReadAsync
            // reports the end.
            _channel.Writer.TryComplete();
            await _consumerTask.ConfigureAwait(false);
            disposalCompletion.TrySetResult(true);
        }
        catch (Exception exception)
        {
            disposalCompletion.TrySetException(exception);
        }
        finally
        {
            // Disposed on every path. Any submitter can only still be waiting if its call has not
            // exited, which the drained signal excludes.
            _shutdown.Dispose();
            _capacitySlots.Dispose();
        }
    }

    private void EnterEnqueueCall()
    {
        lock (_sync)
        {
            ThrowIfNotAccepting();
            _activeEnqueueCalls++;
        }
    }

    private void ExitEnqueueCall()
    {
        TaskCompletionSource<bool>? drainedSource = null;
        lock (_sync)
        {
            _activeEnqueueCalls--;
            // The drained signal fires only once disposal has started. Before that, reaching zero
            // active calls is normal.
            if (_activeEnqueueCalls == 0 && _disposeTask is not null)
            {
                drainedSource = _enqueueCallsDrained;
            }
        }

        // Completed outside the lock so continuations never run while _sync is held.
        drainedSource?.TrySetResult(true);
    }

    private void ClaimEventId(NoiseEventId eventId)
    {
        lock (_sync)
        {
            // Rechecked because disposal may have begun since EnterEnqueueCall.
            ThrowIfNotAccepting();
            // Add returns false for an id already in the set, whether its item is pending or was
            // admitted earlier.
            if (!_claimedEventIds.Add(eventId))
            {
                throw new InvalidOperationException(
                    $"The noise event '{eventId.Value:D}' is already claimed by this persistence queue.");
            }
        }
    }

    private void ReleaseEventId(NoiseEventId eventId)
    {
        lock (_sync)
        {
            _claimedEventIds.Remove(eventId);
        }
    }

    private void ThrowIfNotAccepting()
    {
        // Throws ObjectDisposedException once disposal has cleared the flag. Callers invoke it
        // while holding _sync.
        ObjectDisposedException.ThrowIf(!_accepting, this);
    }

    private sealed class QueuedEvent(MonitoringSessionId sessionId, EventRecordingDraft draft)
    {
        public MonitoringSessionId SessionId { get; } = sessionId;

        public EventRecordingDraft Draft { get; } = draft;

        /// <summary>
        /// Asynchronous continuations keep a caller awaiting this task from running on the consumer
        /// loop when the result is set.
        /// </summary>
        public TaskCompletionSource<EventPersistenceResult> Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
