/*
 * Takes in finalized events for classification without blocking the caller, buffers them in a
 * bounded channel, and processes them one at a time on a single background consumer. TrySubmit
 * claims the event ID and a capacity slot under a shared lock, then writes to the channel.
 * ConsumeAsync reads each item, waits for its evidence to persist, runs the classification
 * pipeline, appends the revision to the repository and notifies subscribers. Every path, accepted
 * or rejected, ends with a result on the ticket's completion task. Disposal closes admission and
 * the channel, lets the consumer finish the queued items, then disposes the semaphore.
 */
using System.Threading.Channels;
using ValdeNo.Application.Events;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Outcome carried by a ticket's completion; the constructor allows a revision only on Appended,
/// and that revision must be revision one of the same event.
/// </summary>
public sealed record EventClassificationWorkResult
{
    public EventClassificationWorkResult(
        NoiseEventId eventId,
        EventClassificationWorkStatus status,
        EventClassificationRevision? revision,
        string detail)
    {
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "An event-classification result requires a non-empty event identifier.",
                nameof(eventId));
        }

        // Enum.IsDefined rejects integers cast to the enum that match no declared status.
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown event-classification work status.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        if (status == EventClassificationWorkStatus.Appended)
        {
            ArgumentNullException.ThrowIfNull(revision);
            if (revision.EventId != eventId || revision.RevisionNumber != 1)
            {
                throw new ArgumentException(
                    "An appended classification result must retain revision one for its own event.",
                    nameof(revision));
            }
        }
        else if (revision is not null)
        {
            throw new ArgumentException(
                "Only an appended work result can expose a durable revision.",
                nameof(revision));
        }

        EventId = eventId;
        Status = status;
        Revision = revision;
        // Detail is trimmed, so the trailing spaces in several of the worker's messages are
        // dropped.
        Detail = detail.Trim();
    }

    public NoiseEventId EventId { get; }

    public EventClassificationWorkStatus Status { get; }

    public EventClassificationRevision? Revision { get; }

    public string Detail { get; }
}

public sealed class EventClassificationRevisionAppendedEventArgs : EventArgs
{
    public EventClassificationRevisionAppendedEventArgs(EventClassificationRevision revision)
    {
        ArgumentNullException.ThrowIfNull(revision);
        Revision = revision;
    }

    public EventClassificationRevision Revision { get; }
}

/// <summary>
/// Returned for every submission: for a rejection Completion has already finished, and for accepted
/// work it finishes when the consumer sets the result.
/// </summary>
public sealed class EventClassificationTicket
{
    internal EventClassificationTicket(
        NoiseEventId eventId,
        Task<EventClassificationWorkResult> completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A classification ticket requires a non-empty event identifier.",
                nameof(eventId));
        }

        EventId = eventId;
        Completion = completion;
    }

    public NoiseEventId EventId { get; }

    public Task<EventClassificationWorkResult> Completion { get; }
}

/// <summary>
/// IsAccepted is false for every rejection, yet Ticket is still present, so callers can await
/// Completion the same way in both cases.
/// </summary>
public sealed record EventClassificationSubmission
{
    internal EventClassificationSubmission(
        bool isAccepted,
        EventClassificationTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        IsAccepted = isAccepted;
        Ticket = ticket;
    }

    public bool IsAccepted { get; }

    public EventClassificationTicket Ticket { get; }
}

/// <summary>
/// Serial, bounded background classifier for finalized events whose evidence has been persisted.
/// </summary>
public sealed class EventClassificationWorker : IAsyncDisposable, IDisposable
{
    public const int DefaultCapacity = 4;

    /// <summary>
    /// Guards the admission flags, the claimed IDs and the last admitted completion, and makes the
    /// claim, slot and write in TrySubmit one atomic step with respect to disposal.
    /// </summary>
    private readonly object _sync = new();
    private readonly EventYamNetClassificationPipeline _pipeline;
    private readonly IEventClassificationRevisionRepository _repository;
    private readonly Channel<QueuedClassification> _channel;
    /// <summary>
    /// Counts admitted work that is not yet finished: a slot is taken at admission and released
    /// only after the consumer finishes the item. With capacity 4 and four items pending, a fifth
    /// submission is rejected as queue full.
    /// </summary>
    private readonly SemaphoreSlim _capacitySlots;
    /// <summary>
    /// IDs are not removed after a successful admission, so a second submission for the same event
    /// is rejected for the worker's lifetime, even after the first result.
    /// </summary>
    private readonly HashSet<NoiseEventId> _claimedEventIds = [];
    private readonly Task _consumerTask;
    /// <summary>
    /// The single consumer completes items strictly in admission order, so waiting on the newest
    /// admitted completion means every earlier one is done; rejections do not replace it.
    /// </summary>
    private Task _lastAdmittedCompletion = Task.CompletedTask;
    /// <summary>
    /// Created once, so repeated DisposeAsync or Dispose calls share the same shutdown.
    /// </summary>
    private Task? _disposeTask;
    private bool _accepting = true;
    private bool _policyAdmissionOpen = true;

    public EventClassificationWorker(
        EventYamNetClassificationPipeline pipeline,
        IEventClassificationRevisionRepository repository,
        int capacity = DefaultCapacity)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

        _pipeline = pipeline;
        _repository = repository;
        Capacity = capacity;
        _capacitySlots = new SemaphoreSlim(capacity, capacity);
        // The slot count keeps the channel below full at write time, so TryWrite does not fail for
        // lack of room. Synchronous continuations are disabled so that writers do not run consumer
        // code inline.
        _channel = Channel.CreateBounded<QueuedClassification>(new BoundedChannelOptions(capacity)
        {
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
        // The consumer starts immediately and runs until the channel is completed and empty.
        _consumerTask = ConsumeAsync();
    }

    public int Capacity { get; }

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

    public bool IsPolicyAdmissionOpen
    {
        get
        {
            lock (_sync)
            {
                // Reports closed once disposal has begun, whatever the gate was last set to.
                return _accepting && _policyAdmissionOpen;
            }
        }
    }

    /// <summary>
    /// Opening this gate changes only future admissions. Queued or running work was admitted under
    /// the previously captured policy and must never be silently downgraded or cancelled.
    /// </summary>
    public void SetPolicyAdmission(bool isOpen)
    {
        lock (_sync)
        {
            // Throws once disposal has begun, because admission cannot reopen after that.
            ObjectDisposedException.ThrowIf(!_accepting, this);
            _policyAdmissionOpen = isOpen;
        }
    }

    /// <summary>
    /// Admission is synchronous and never waits for queue capacity, so a slow classifier cannot
    /// stall live monitoring. The returned ticket's completion always carries a result.
    /// </summary>
    public EventClassificationSubmission TrySubmit(
        EventPersistenceTicket persistenceTicket,
        EventRecordingDraft draft,
        MonotonicEpochId sourceMonotonicEpoch)
    {
        ArgumentNullException.ThrowIfNull(persistenceTicket);
        ArgumentNullException.ThrowIfNull(draft);
        if (persistenceTicket.EventId != draft.Id)
        {
            throw new ArgumentException(
                "The event-persistence ticket and classification draft must identify the same event.",
                nameof(persistenceTicket));
        }

        lock (_sync)
        {
            if (!_accepting)
            {
                return Rejected(
                    draft.Id,
                    EventClassificationWorkStatus.RejectedWorkerStopped,
                    "分类工作线程正在关闭，未接收新的事件分类请求。");
            }

            if (!_policyAdmissionOpen)
            {
                return Rejected(
                    draft.Id,
                    EventClassificationWorkStatus.RejectedPolicyPaused,
                    "当前声音响应记录策略已暂停新的事件分类；不会稍后补跑本次请求。 ");
            }

            // Add acts as both the duplicate check and the claim; later rejections remove the
            // claim so the same event can be submitted again.
            if (!_claimedEventIds.Add(draft.Id))
            {
                return Rejected(
                    draft.Id,
                    EventClassificationWorkStatus.RejectedDuplicateEvent,
                    "该事件已由分类工作线程接收，未重复创建 revision 1。 ");
            }

            // Wait(0) returns at once, so a full queue rejects the submission instead of blocking
            // the caller.
            if (!_capacitySlots.Wait(0))
            {
                _claimedEventIds.Remove(draft.Id);
                return Rejected(
                    draft.Id,
                    EventClassificationWorkStatus.RejectedQueueFull,
                    "分类后台队列已满；为避免阻塞实时高噪记录，本次分类未入队。 ");
            }

            var queued = new QueuedClassification(
                persistenceTicket,
                draft,
                sourceMonotonicEpoch);
            // On failure both the slot and the claim are rolled back, leaving the state exactly as
            // it is after a rejection.
            if (!_channel.Writer.TryWrite(queued))
            {
                _capacitySlots.Release();
                _claimedEventIds.Remove(draft.Id);
                return Rejected(
                    draft.Id,
                    EventClassificationWorkStatus.RejectedWorkerStopped,
                    "分类工作线程停止接收请求，未入队。 ");
            }

            _lastAdmittedCompletion = queued.Completion.Task;
            return new EventClassificationSubmission(
                true,
                new EventClassificationTicket(draft.Id, queued.Completion.Task));
        }
    }

    /// <summary>
    /// Waits only for classifications already admitted before this call; it does not close
    /// admission.
    /// </summary>
    public async ValueTask DrainAsync(CancellationToken cancellationToken = default)
    {
        Task lastAdmittedCompletion;
        lock (_sync)
        {
            lastAdmittedCompletion = _lastAdmittedCompletion;
        }

        // Cancelling stops only this wait; the admitted work keeps running.
        await lastAdmittedCompletion.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        Task disposeTask;
        lock (_sync)
        {
            if (_disposeTask is null)
            {
                // These changes happen under the lock, so no TrySubmit can pass the _accepting
                // check and then write to a completed channel.
                _accepting = false;
                _policyAdmissionOpen = false;
                // Completing the writer makes WaitToReadAsync return false only after the
                // remaining items are read, so queued work still finishes.
                _channel.Writer.TryComplete();
                _disposeTask = CompleteDisposeAsync();
            }

            disposeTask = _disposeTask;
        }

        return new ValueTask(disposeTask);
    }

    public void Dispose()
    {
        // Blocks the calling thread until the consumer has worked through the queue.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private async Task ConsumeAsync()
    {
        // The outer loop waits for data, and the inner loop processes everything already buffered
        // before waiting again.
        while (await _channel.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            while (_channel.Reader.TryRead(out var queued))
            {
                ArgumentNullException.ThrowIfNull(queued);
                try
                {
                    await ProcessOneAsync(queued).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Exceptions from the pipeline, the repository or the construction of the
                    // result land here and become a Failed result; TrySetResult does not overwrite
                    // a result that is already set.
                    queued.Completion.TrySetResult(new EventClassificationWorkResult(
                        queued.Draft.Id,
                        EventClassificationWorkStatus.Failed,
                        revision: null,
                        "事件分类后台处理失败：" + DescribeException(exception)));
                }
                finally
                {
                    // Released only after processing ends, so each slot covers the running item as
                    // well as the queued ones.
                    _capacitySlots.Release();
                }
            }
        }
    }

    private async Task ProcessOneAsync(QueuedClassification queued)
    {
        EventPersistenceResult persistence;
        try
        {
            // Evidence must be persisted before classification starts; a faulted persistence task
            // becomes PersistenceFailed.
            persistence = await queued.PersistenceTicket.Completion.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            queued.Completion.TrySetResult(new EventClassificationWorkResult(
                queued.Draft.Id,
                EventClassificationWorkStatus.PersistenceFailed,
                revision: null,
                "事件证据落盘失败，未开始分类：" + DescribeException(exception)));
            return;
        }

        // Any status other than Succeeded stops the work before classification.
        if (persistence.EvidenceWrite.Status != EvidenceWriteStatus.Succeeded)
        {
            queued.Completion.TrySetResult(new EventClassificationWorkResult(
                queued.Draft.Id,
                EventClassificationWorkStatus.EvidenceNotSucceeded,
                revision: null,
                $"事件证据写入状态为 {persistence.EvidenceWrite.Status}，未使用不完整证据进行分类。"));
            return;
        }

        // CancellationToken.None lets admitted work run to completion, unaffected by disposal or
        // by a cancelled drain.
        var revision = await _pipeline.AnalyzeAndCreateInitialRevisionAsync(
            queued.Draft,
            queued.SourceMonotonicEpoch,
            CancellationToken.None).ConfigureAwait(false);
        await _repository.AppendEventClassificationRevisionAsync(revision, CancellationToken.None).ConfigureAwait(false);
        // Subscribers are notified after the repository append and before the ticket completes.
        InvokeRevisionAppendedSafely(revision);
        queued.Completion.TrySetResult(new EventClassificationWorkResult(
            queued.Draft.Id,
            EventClassificationWorkStatus.Appended,
            revision,
            $"事件分类 revision {revision.RevisionNumber} 已追加。"));
    }

    public event EventHandler<EventClassificationRevisionAppendedEventArgs>? RevisionAppended;

    private void InvokeRevisionAppendedSafely(EventClassificationRevision revision)
    {
        // Copying the delegate means a concurrent unsubscribe cannot make it null between the
        // check and the call.
        var handler = RevisionAppended;
        if (handler is null)
        {
            return;
        }

        var args = new EventClassificationRevisionAppendedEventArgs(revision);
        // Each handler runs on its own and its exceptions are swallowed, so a throwing subscriber
        // neither skips later subscribers nor turns an appended revision into a Failed result.
        foreach (EventHandler<EventClassificationRevisionAppendedEventArgs> invocation in handler.GetInvocationList())
        {
            try
            {
                invocation(this, args);
            }
            catch (Exception)
            {
            }
        }
    }

    private async Task CompleteDisposeAsync()
    {
        try
        {
            // The semaphore is disposed only after the consumer has ended, because the consumer
            // releases a slot for each item.
            await _consumerTask.ConfigureAwait(false);
        }
        finally
        {
            _capacitySlots.Dispose();
        }
    }

    private static EventClassificationSubmission Rejected(
        NoiseEventId eventId,
        EventClassificationWorkStatus status,
        string detail)
    {
        var completion = Task.FromResult(new EventClassificationWorkResult(eventId, status, revision: null, detail));
        return new EventClassificationSubmission(
            isAccepted: false,
            new EventClassificationTicket(eventId, completion));
    }

    private static string DescribeException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Collapses a message of several lines into one; for example "Disk full\r\n  retry later"
        // becomes "Disk full retry later". The result is then cut to 384 characters.
        var line = string.Join(
            ' ',
            exception.Message.Split(
                ["\r\n", "\r", "\n"],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (line.Length > 384)
        {
            line = line[..384];
        }

        // An empty or whitespace message yields only the type name; otherwise the result reads,
        // for example, "IOException: Disk full retry later".
        return string.IsNullOrEmpty(line) ? exception.GetType().Name : exception.GetType().Name + ": " + line;
    }

    private sealed class QueuedClassification
    {
        public QueuedClassification(
            EventPersistenceTicket persistenceTicket,
            EventRecordingDraft draft,
            MonotonicEpochId sourceMonotonicEpoch)
        {
            PersistenceTicket = persistenceTicket;
            Draft = draft;
            SourceMonotonicEpoch = sourceMonotonicEpoch;
            // RunContinuationsAsynchronously keeps the continuations of awaiting callers off the
            // consumer loop.
            Completion = new TaskCompletionSource<EventClassificationWorkResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public EventPersistenceTicket PersistenceTicket { get; }

        public EventRecordingDraft Draft { get; }

        public MonotonicEpochId SourceMonotonicEpoch { get; }

        public TaskCompletionSource<EventClassificationWorkResult> Completion { get; }
    }
}
