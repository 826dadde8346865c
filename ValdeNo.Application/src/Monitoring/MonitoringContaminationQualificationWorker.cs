/*
 * Qualifies each persisted noise event, its retained audio segments and its analysis revisions
 * against local sound-response playback, and ties that work to an export gate.
 * MonitoringContaminationQualificationSubscriptions closes a gate target and queues a work item on
 * the worker's bounded channel. It reopens the target only when the worker's single consumer
 * raises QualificationCompleted. Each work item asks the isolation controller for an overlay over
 * a monotonic epoch and span, fingerprints the record and appends it through the repository, with
 * up to three attempts. A rejected enqueue, a revision whose event span is not known, or a failure
 * flagged for it makes the gate require full reconciliation instead.
 */
using System.Threading.Channels;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Monitoring;

/// <summary>
/// Records, for every persisted event, its retained audio segments and its analysis revisions,
/// whether a local sound-response playback overlapped the recorded audio. Qualification is
/// computed from the isolation controller's output intervals and appended on one background
/// queue, with a few retries; a target that still fails is reported so export stays closed until a
/// full reconciliation.
/// </summary>
public sealed class MonitoringContaminationQualificationWorker : IAsyncDisposable
{
    /// <summary>
    /// Default bounded queue size; the constructor rejects any capacity below 1.
    /// </summary>
    public const int DefaultCapacity = 64;
    /// <summary>
    /// Counts every attempt including the first, so a failing target is tried three times, with
    /// waits of 200 ms and then 400 ms between tries.
    /// </summary>
    private const int MaximumAttempts = 3;

    private readonly ResponseMonitoringIsolationController _monitoring;
    private readonly IMonitoringContaminationPersistenceRepository _repository;
    private readonly IClock _clock;
    private readonly Channel<WorkItem> _queue;
    private readonly Task _consumer;
    private int _stopped;

    public MonitoringContaminationQualificationWorker(
        ResponseMonitoringIsolationController monitoring,
        IMonitoringContaminationPersistenceRepository repository,
        IClock clock,
        int capacity = DefaultCapacity)
    {
        _monitoring = monitoring ?? throw new ArgumentNullException(nameof(monitoring));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        // FullMode Wait applies only to WriteAsync. TryEnqueue uses TryWrite, which returns false
        // once capacity items are queued, so a full queue rejects the item instead of blocking the
        // caller. Several writers are allowed because items come from more than one event source,
        // and SingleReader matches the single consumer.
        _queue = Channel.CreateBounded<WorkItem>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
        // The consumer starts here and runs until DisposeAsync completes the writer and the queue
        // has drained.
        _consumer = Task.Run(ConsumeAsync);
    }

    /// <summary>
    /// Raised on the consumer task, and only after the last attempt fails, never after an earlier
    /// failed attempt.
    /// </summary>
    public event EventHandler<MonitoringContaminationQualificationFailedEventArgs>? QualificationFailed;

    /// <summary>
    /// Raised synchronously on the caller of TryQualifyEvent or TryQualifyClassificationRevision.
    /// </summary>
    public event EventHandler<MonitoringContaminationQualificationRejectedEventArgs>? QualificationRejected;

    /// <summary>Raised after every record of a target has been appended.</summary>
    public event EventHandler<string>? QualificationCompleted;

    /// <summary>
    /// These target strings are the keys shared with the export gate. An event id becomes "event:"
    /// followed by 32 hex digits without hyphens.
    /// </summary>
    public static string EventTarget(NoiseEventId eventId) => $"event:{eventId.Value:N}";

    public static string ClassificationTarget(EventClassificationRevisionId revisionId) => $"classification:{revisionId.Value:N}";

    /// <summary>Queues the qualification of one persisted event and of its retained segments.</summary>
    public bool TryQualifyEvent(NoiseEvent persistedEvent, MonotonicEpochId epoch)
    {
        ArgumentNullException.ThrowIfNull(persistedEvent);
        // The append is deferred in a closure. The qualification instant is supplied by the
        // consumer when the item runs, not taken at the time of queueing.
        return TryEnqueue(new WorkItem(
            EventTarget(persistedEvent.Id),
            qualifiedAtUtc => AppendEventAsync(persistedEvent, epoch, qualifiedAtUtc)));
    }

    /// <summary>Queues the qualification of one analysis revision over its event's audio span.</summary>
    public bool TryQualifyClassificationRevision(
        EventClassificationRevision revision,
        MonotonicEpochId epoch,
        MonotonicTimestamp startsAt,
        MonotonicTimestamp endsAt)
    {
        ArgumentNullException.ThrowIfNull(revision);
        return TryEnqueue(new WorkItem(
            ClassificationTarget(revision.Id),
            async qualifiedAtUtc =>
            {
                // The overlay is created when the consumer runs the item, so it reflects the
                // controller's intervals at that time rather than at queueing.
                MonitoringContaminationOverlay overlay = _monitoring.CreateOverlay(epoch, startsAt, endsAt);
                var qualification = new ClassificationRevisionContaminationQualification(revision.Id, overlay, qualifiedAtUtc, string.Empty);
                // The fingerprint is computed over the record while its fingerprint field is still
                // empty and is then set with a copy. Validate checks the final record before it is
                // appended.
                qualification = qualification with { IdempotencyFingerprint = qualification.ComputeFingerprint() };
                qualification.Validate();
                await _repository.AppendClassificationRevisionContaminationQualificationAsync(qualification).ConfigureAwait(false);
            }));
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange makes second and later calls return at once. Setting _stopped first makes
        // any new TryEnqueue call reject.
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
        {
            return;
        }

        // Completing the writer lets ReadAllAsync finish once the items already queued are
        // processed, so awaiting the consumer also waits for their appends and retries.
        _queue.Writer.TryComplete();
        await _consumer.ConfigureAwait(false);
    }

    private async ValueTask AppendEventAsync(NoiseEvent noiseEvent, MonotonicEpochId epoch, DateTimeOffset qualifiedAtUtc)
    {
        // The event record is appended before its segments. Every segment uses its own span under
        // the same epoch and the same qualifiedAtUtc. A failure part way through reruns the whole
        // method on retry, including the event record.
        MonitoringContaminationOverlay overlay = _monitoring.CreateOverlay(epoch, noiseEvent.StartedAt, noiseEvent.EndedAt);
        var qualification = new NoiseEventContaminationQualification(noiseEvent.Id, overlay, qualifiedAtUtc, string.Empty);
        qualification = qualification with { IdempotencyFingerprint = qualification.ComputeFingerprint() };
        qualification.Validate();
        await _repository.AppendEventContaminationQualificationAsync(qualification).ConfigureAwait(false);
        foreach (EvidenceReference evidence in noiseEvent.Evidence)
        {
            MonitoringContaminationOverlay segmentOverlay = _monitoring.CreateOverlay(epoch, evidence.StartedAt, evidence.EndedAt);
            var segment = new RetainedSegmentContaminationQualification(evidence.Id, segmentOverlay, qualifiedAtUtc, string.Empty);
            segment = segment with { IdempotencyFingerprint = segment.ComputeFingerprint() };
            segment.Validate();
            await _repository.AppendRetainedSegmentContaminationQualificationAsync(segment).ConfigureAwait(false);
        }
    }

    private bool TryEnqueue(WorkItem item)
    {
        // Checked first so that a stopped worker reports stopped: true without touching the
        // channel.
        if (Volatile.Read(ref _stopped) != 0)
        {
            QualificationRejected?.Invoke(this, new MonitoringContaminationQualificationRejectedEventArgs(item.Target, stopped: true));
            return false;
        }

        // TryWrite fails when the queue is full or the writer is completed. Reading _stopped again
        // tells the two cases apart in the event args.
        if (!_queue.Writer.TryWrite(item))
        {
            bool stopped = Volatile.Read(ref _stopped) != 0;
            QualificationRejected?.Invoke(this, new MonitoringContaminationQualificationRejectedEventArgs(item.Target, stopped));
            return false;
        }

        return true;
    }

    private async Task ConsumeAsync()
    {
        await foreach (WorkItem item in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // One qualification instant per target keeps the fingerprints of retries identical,
            // so a retried append after a partial write is recognised as the same record.
            DateTimeOffset qualifiedAtUtc = _clock.UtcNow.ToUniversalTime();
            // Attempts 1 and 2 are caught by the filtered clause and wait 200 ms and 400 ms. An
            // exception on attempt 3 falls through to the second clause and is reported.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await item.AppendAsync(qualifiedAtUtc).ConfigureAwait(false);
                    QualificationCompleted?.Invoke(this, item.Target);
                    break;
                }
                catch (Exception) when (attempt < MaximumAttempts)
                {
                    // This delay takes no cancellation token, so DisposeAsync also waits out any
                    // pending retry delay.
                    await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt)).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // After reporting, the loop moves on to the next item and the consumer keeps
                    // running.
                    QualificationFailed?.Invoke(this, new MonitoringContaminationQualificationFailedEventArgs(item.Target, exception));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// AppendAsync receives the single qualification instant that the consumer chooses for this
    /// target.
    /// </summary>
    private sealed record WorkItem(string Target, Func<DateTimeOffset, ValueTask> AppendAsync);
}

/// <summary>
/// Joins the monitoring runtime and the event classification worker to the qualification worker:
/// each persisted event and each appended analysis revision is qualified, and its export-gate
/// target stays closed until its qualification is durable.
/// </summary>
public sealed class MonitoringContaminationQualificationSubscriptions : IAsyncDisposable
{
    /// <summary>
    /// Either source may be null, in which case it is never subscribed.
    /// </summary>
    private readonly MonitoringSessionRuntime? _runtime;
    private readonly EventClassificationWorker? _classificationWorker;
    private readonly MonitoringContaminationQualificationWorker _worker;
    private readonly MonitoringContaminationQualificationExportGate _exportGate;
    private readonly object _gate = new();
    /// <summary>
    /// Spans recorded from EventPersisted and read by the revision handler, possibly on different
    /// threads, so every access holds _gate. Entries are added or overwritten here, never removed.
    /// </summary>
    private readonly Dictionary<NoiseEventId, (MonotonicEpochId Epoch, MonotonicTimestamp StartsAt, MonotonicTimestamp EndsAt)> _eventSpans = [];
    private int _disposed;

    public MonitoringContaminationQualificationSubscriptions(
        MonitoringSessionRuntime? runtime,
        EventClassificationWorker? classificationWorker,
        MonitoringContaminationQualificationWorker worker,
        MonitoringContaminationQualificationExportGate exportGate)
    {
        _runtime = runtime;
        _classificationWorker = classificationWorker;
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));
        _exportGate = exportGate ?? throw new ArgumentNullException(nameof(exportGate));
        // The worker's events are subscribed before the sources, so a target that has been closed
        // and queued through this instance has its outcome handled.
        _worker.QualificationCompleted += Worker_OnCompleted;
        _worker.QualificationFailed += Worker_OnFailed;
        _worker.QualificationRejected += Worker_OnRejected;
        if (_runtime is not null)
        {
            _runtime.EventPersisted += Runtime_OnEventPersisted;
        }

        if (_classificationWorker is not null)
        {
            _classificationWorker.RevisionAppended += ClassificationWorker_OnRevisionAppended;
        }
    }

    /// <summary>
    /// Only unsubscribes; neither the worker nor the export gate is disposed. Items still queued
    /// run on the worker, but their completion no longer reaches the gate through this instance.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            if (_runtime is not null)
            {
                _runtime.EventPersisted -= Runtime_OnEventPersisted;
            }

            if (_classificationWorker is not null)
            {
                _classificationWorker.RevisionAppended -= ClassificationWorker_OnRevisionAppended;
            }

            _worker.QualificationCompleted -= Worker_OnCompleted;
            _worker.QualificationFailed -= Worker_OnFailed;
            _worker.QualificationRejected -= Worker_OnRejected;
        }

        return ValueTask.CompletedTask;
    }

    private void Runtime_OnEventPersisted(object? sender, MonitoringEventPersistedEventArgs e)
    {
        NoiseEvent persisted = e.Result.PersistedEvent;
        lock (_gate)
        {
            // The span is stored before queueing so a revision appended later for this event finds
            // it. A repeat persist for the same id overwrites the stored span.
            _eventSpans[persisted.Id] = (e.MonotonicEpoch, persisted.StartedAt, persisted.EndedAt);
        }

        // The target is closed before queueing, so an export cannot slip between persistence and
        // qualification.
        _exportGate.Close(MonitoringContaminationQualificationWorker.EventTarget(persisted.Id));
        // The return value is not needed: a rejection raises QualificationRejected, which
        // Worker_OnRejected turns into a full-reconciliation requirement.
        _worker.TryQualifyEvent(persisted, e.MonotonicEpoch);
    }

    private void ClassificationWorker_OnRevisionAppended(object? sender, EventClassificationRevisionAppendedEventArgs e)
    {
        EventClassificationRevision revision = e.Revision;
        string target = MonitoringContaminationQualificationWorker.ClassificationTarget(revision.Id);
        // Closed before the span lookup, so the reconciliation path below also leaves this target
        // closed.
        _exportGate.Close(target);
        (MonotonicEpochId Epoch, MonotonicTimestamp StartsAt, MonotonicTimestamp EndsAt) span;
        bool known;
        lock (_gate)
        {
            known = _eventSpans.TryGetValue(revision.EventId, out span);
        }

        // Without the event's span in this process the revision is left to the durable
        // reconciliation that export runs before it opens.
        if (!known || span.Epoch.IsUnknown)
        {
            // The target stays closed here, and full reconciliation is what leads the gate to
            // reopen.
            _exportGate.RequireFullReconciliation();
            return;
        }

        // The revision is qualified over its event's audio span and epoch, not over a span of its
        // own.
        _worker.TryQualifyClassificationRevision(revision, span.Epoch, span.StartsAt, span.EndsAt);
    }

    /// <summary>
    /// The target string from the worker is the same key the handlers passed to Close.
    /// </summary>
    private void Worker_OnCompleted(object? sender, string target) => _exportGate.Resolve(target);

    private void Worker_OnFailed(object? sender, MonitoringContaminationQualificationFailedEventArgs e)
    {
        // A failure without this flag leaves its target closed, and no reconciliation is requested
        // here.
        if (e.RequiresFullReconciliation)
        {
            _exportGate.RequireFullReconciliation();
        }
    }

    /// <summary>
    /// Every rejection, whether the worker is stopped or the queue is full, requests full
    /// reconciliation, since the closed target was never queued.
    /// </summary>
    private void Worker_OnRejected(object? sender, MonitoringContaminationQualificationRejectedEventArgs e) =>
        _exportGate.RequireFullReconciliation();
}
