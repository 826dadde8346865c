using System.Collections.Concurrent;
using ValdeNo.Application.Monitoring;
using ValdeNo.Presentation.Models;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Time;

namespace ValdeNo.App.Wpf;

/// <summary>
/// Application/UI boundary queue. UI thread queries and processes, but never
/// awaits registered app-owned clients. Session-owned sinks may receive
/// ordered/coalesced current facts only through the narrow ready-values-first
/// contract.
/// </summary>
internal sealed class RealtimeRuntimeBatchQueue : IAsyncDisposable
{
    /// <summary>
    /// Also the least capacity a caller may pass is 2, so a zero-PCM gap item can always sit beside
    /// one in-flight batch.
    /// </summary>
    internal const int DefaultCapacity = 64;
    internal const long DefaultMaximumRetainedPcmBytes = 32L * 1024L * 1024L;

    private readonly object _gate = new();
    private readonly Queue<RuntimeBatchItem> _pending = [];
    private readonly SemaphoreSlim _available = new(0);
    private readonly Func<
        MonitoringCaptureConfiguration,
        AudioAnalysisBatch,
        CancellationToken,
        ValueTask> _consumeBatchAsync;
    private readonly Func<Exception, CancellationToken, ValueTask> _reportFailureAsync;
    private readonly Func<bool> _isFaulted;
    private readonly Task _consumerTask;

    /// <summary>
    /// Tail of the FIFO. The consumer finishes items in admission order, so once this task
    /// completes, every earlier admitted item has completed too.
    /// </summary>
    private Task _lastAdmittedCompletion = Task.CompletedTask;
    private long _pendingRetainedPcmBytes;
    private long _inFlightRetainedPcmBytes;
    private bool _accepting = true;
    private bool _completionSignaled;
    private bool _hasInFlightBatch;
    private int _admissionFenceCount;

    public RealtimeRuntimeBatchQueue(
        Func<MonitoringCaptureConfiguration, AudioAnalysisBatch, CancellationToken, ValueTask>
            consumeBatchAsync,
        Func<Exception, CancellationToken, ValueTask> reportFailureAsync,
        Func<bool> isFaulted,
        int capacity = DefaultCapacity,
        long maximumRetainedPcmBytes = DefaultMaximumRetainedPcmBytes)
    {
        ArgumentNullException.ThrowIfNull(consumeBatchAsync);
        ArgumentNullException.ThrowIfNull(reportFailureAsync);
        ArgumentNullException.ThrowIfNull(isFaulted);
        // Pending + in-flight + explicit completion/drain sentinel.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumRetainedPcmBytes, 1);

        _consumeBatchAsync = consumeBatchAsync;
        _reportFailureAsync = reportFailureAsync;
        _isFaulted = isFaulted;
        Capacity = capacity;
        MaximumRetainedPcmBytes = maximumRetainedPcmBytes;
        // The consumer runs until DisposeAsync releases the terminal sentinel and nothing is
        // pending or in flight.
        _consumerTask = Task.Run(ConsumeAsync);
    }

    public int Capacity { get; }

    public long MaximumRetainedPcmBytes { get; }

    /// <summary>
    /// UI-thread admission enables live processing to keep running while adapter
    /// callbacks remain non-blocking. Returning false really means "at current
    /// processing capacity"; direct reserved callers may treat it as pre-promise
    /// backpressure. Faulted sticky queues acknowledge admission as a no-op so
    /// the adapter never stampedes retries.
    /// </summary>
    public bool TryAdmit(MonitoringCaptureConfiguration configuration, AudioAnalysisBatch batch)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(batch);
        // A faulted queue reports success without enqueuing, so the batch is silently dropped and
        // callers do not retry.
        if (_isFaulted())
        {
            return true;
        }

        var item = new RuntimeBatchItem(configuration, batch);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(!_accepting, this);
            if (_admissionFenceCount > 0)
            {
                // Capture is faulted but cancellation/cleanup still owns the
                // adapter. Acknowledge admission as a no-op so the callback's
                // finally block never loops while its stop waiter waits for the
                // callback to retire; faulted queues also reject future work.
                return true;
            }

            // Both limits count the in-flight batch as well as pending ones. A batch whose
            // Samples.Length alone exceeds MaximumRetainedPcmBytes is always refused.
            if (AdmittedCountUnderLock() >= Capacity
                || RetainedPcmBytesUnderLock() + item.RetainedPcmBytes
                    > MaximumRetainedPcmBytes)
            {
                return false;
            }

            _pending.Enqueue(item);
            _pendingRetainedPcmBytes += item.RetainedPcmBytes;
            _lastAdmittedCompletion = item.Completion.Task;
            // One semaphore release per queued item; the consumer takes one item per release.
            _available.Release();
            return true;
        }
    }

    /// <summary>
    /// Public optional gap admission. A diagnostic gap has no PCM and
    /// can be written beside already-queued full work. Unexpected pending
    /// batches are also counted; because session-owned ready memberships are
    /// bounded for the foreground, the gap starts no later than the earliest of
    /// those unconsumed batches. Once the gap is queued, later callbacks receive
    /// ordinary bounded-backpressure behavior.
    /// </summary>
    public MonotonicTimestamp AdmitDroppedFramesGap(
        MonitoringCaptureConfiguration configuration,
        AudioAnalysisBatch rejectedBatch)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(rejectedBatch);

        var gapObservedAt = GetBatchBoundary(rejectedBatch);
        var gapConfiguration = configuration;
        List<RuntimeBatchItem> removed;
        RuntimeBatchItem gapItem;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(!_accepting, this);
            if (_admissionFenceCount > 0)
            {
                // Stop/cleanup owns Capture/Core and must not receive a new
                // foreground decision. Keep the callback lost/faulted behavior
                // when stop fails rather than retaining an unbounded gap.
                return gapObservedAt;
            }

            // Every pending batch is discarded and replaced by one gap. The gap starts at the
            // earliest discarded boundary and takes that batch's configuration, so the gap covers
            // them all.
            removed = [.. _pending];
            foreach (var pending in removed)
            {
                var pendingObservedAt = GetBatchBoundary(pending.Batch);
                if (pendingObservedAt.Elapsed < gapObservedAt.Elapsed)
                {
                    gapObservedAt = pendingObservedAt;
                    gapConfiguration = pending.Configuration;
                }
            }

            _pending.Clear();
            _pendingRetainedPcmBytes = 0;
            // Takes back the releases of the discarded items. Any left over are harmless, because
            // the consumer skips a release that finds the queue empty.
            while (_available.Wait(0))
            {
                // Remove surplus pending signals.
            }

            // The gap carries no PCM and the queue now holds at most this gap plus one in-flight
            // batch. Capacity is at least 2, so admitting the gap never needs the limit check.
            var gap = CreateDroppedFramesGap(
                gapConfiguration.Calibration,
                gapObservedAt);
            gapItem = new RuntimeBatchItem(gapConfiguration, gap);
            _pending.Enqueue(gapItem);
            _pendingRetainedPcmBytes += gapItem.RetainedPcmBytes;
            _lastAdmittedCompletion = gapItem.Completion.Task;
            _available.Release();
        }

        // Discarded batches are never consumed. Their waiters see a normal completion, set outside
        // the lock.
        foreach (var pending in removed)
        {
            pending.Completion.TrySetResult();
        }

        return gapObservedAt;
    }

    /// <summary>
    /// Waits until every successfully admitted batch reaches a terminal outcome.
    /// This is an explicit sentinel, not a polling loop: the completion source
    /// resolves after the immediately preceding batch and is ordered after it.
    /// </summary>
    public async Task DrainAsync(CancellationToken cancellationToken = default)
    {
        Task completion;
        lock (_gate)
        {
            completion = _lastAdmittedCompletion;
        }

        // Cancellation abandons only this wait. Admitted batches still run to completion.
        await completion.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks new non-blocking admissions and drains everything admitted before
    /// the fence. The caller must release the returned fence. This supports a
    /// stop-time guarantee (never start replacement capture before the runtime
    /// lease is retired) without waiting on possibly high-latency processing.
    /// </summary>
    public async ValueTask<IAsyncDisposable> FenceAdmissionsAndDrainAsync(
        CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(!_accepting, this);
            // The count goes up before draining, so admissions racing with the drain are
            // acknowledged and dropped instead of extending it. Fences nest: admission resumes
            // only when every fence is released.
            _admissionFenceCount++;
        }

        try
        {
            await DrainAsync(cancellationToken).ConfigureAwait(false);
            return new AdmissionFence(this);
        }
        catch
        {
            // A cancelled or failed drain must not leave admissions blocked forever.
            ReleaseAdmissionFence();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // DisposeAsync can be called more than once; only the first call stops the consumer.
            if (!_accepting)
            {
                return;
            }

            _accepting = false;
            // If the queue is already idle, this wakes the consumer so it can exit. Otherwise the
            // last finished item does it.
            SignalCompletionIfDrainedUnderLock();
        }

        await _consumerTask.ConfigureAwait(false);
        // The semaphore is disposed only after the consumer can no longer wait on it.
        _available.Dispose();
    }

    private async Task ConsumeAsync()
    {
        while (true)
        {
            await _available.WaitAsync().ConfigureAwait(false);
            RuntimeBatchItem item;
            lock (_gate)
            {
                // An empty queue here means either a surplus release or the terminal sentinel.
                // Only after acceptance stops does it end the loop.
                if (_pending.Count == 0)
                {
                    if (!_accepting)
                    {
                        break;
                    }
                    continue;
                }

                item = _pending.Dequeue();
                _pendingRetainedPcmBytes -= item.RetainedPcmBytes;
                // Assigned, not added, because at most one batch is ever in flight.
                _inFlightRetainedPcmBytes = item.RetainedPcmBytes;
                _hasInFlightBatch = true;
            }

            try
            {
                // Batches already queued when the session faults are skipped, but they still
                // complete, so drains do not hang.
                if (!_isFaulted())
                {
                    await _consumeBatchAsync(
                            item.Configuration,
                            item.Batch,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // The session sink already has its fail-closed/lost contract;
                // an additional callback fault report must not cancel later
                // ordered facts from the same capture.
                try
                {
                    // Errors from the report itself are swallowed so the loop keeps consuming.
                    await _reportFailureAsync(ex, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
            }
            finally
            {
                // Continuations run asynchronously, so drain waiters do not resume inline while
                // the in-flight state is still set.
                item.Completion.TrySetResult();
                lock (_gate)
                {
                    _inFlightRetainedPcmBytes = 0;
                    _hasInFlightBatch = false;
                    SignalCompletionIfDrainedUnderLock();
                }
            }
        }
    }

    private void SignalCompletionIfDrainedUnderLock()
    {
        if (!_accepting
            && _pending.Count == 0
            && !_hasInFlightBatch
            && !_completionSignaled)
        {
            // Exactly one terminal sentinel. DisposeAsync awaits that consumer
            // task; it is never counted as a user-visible queued batch.
            _completionSignaled = true;
            _available.Release();
        }
    }

    private int AdmittedCountUnderLock() => _pending.Count + (_hasInFlightBatch ? 1 : 0);

    private long RetainedPcmBytesUnderLock()
        => _pendingRetainedPcmBytes + _inFlightRetainedPcmBytes;

    private void ReleaseAdmissionFence()
    {
        lock (_gate)
        {
            if (_admissionFenceCount > 0)
            {
                _admissionFenceCount--;
            }
        }
    }

    private static AudioAnalysisBatch CreateDroppedFramesGap(
        CalibrationState calibration,
        MonotonicTimestamp observedAt)
    {
        ArgumentNullException.ThrowIfNull(calibration);
        return new AudioAnalysisBatch(
            SourceBlock: null,
            Windows: [],
            UnavailableReading: LevelReading.Unavailable(
                observedAt,
                calibration,
                InputUnavailableReason.DroppedFrames),
            true,
            null);
    }

    /// <summary>
    /// Source PCM takes precedence. A batch with neither source PCM nor an unavailable reading is
    /// rejected.
    /// </summary>
    private static MonotonicTimestamp GetBatchBoundary(AudioAnalysisBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (batch.SourceBlock is { } sourceBlock)
        {
            return sourceBlock.StartedAt;
        }

        if (batch.UnavailableReading is { } reading)
        {
            return reading.ObservedAt;
        }

        throw new ArgumentException(
            "A runtime batch must have either source PCM or an unavailable reading.",
            nameof(batch));
    }

    private sealed class RuntimeBatchItem(
        MonitoringCaptureConfiguration configuration,
        AudioAnalysisBatch batch)
    {
        public MonitoringCaptureConfiguration Configuration { get; } = configuration;

        public AudioAnalysisBatch Batch { get; } = batch;

        /// <summary>
        /// Counted as the length of the sample array, whatever its element type is.
        /// </summary>
        public int RetainedPcmBytes { get; } =
            batch.SourceBlock is { } sourceBlock
                ? sourceBlock.Samples.Length
                : 0;

        public TaskCompletionSource Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class AdmissionFence(RealtimeRuntimeBatchQueue owner) : IAsyncDisposable
    {
        // The exchange keeps a repeated dispose from releasing the fence twice.
        private RealtimeRuntimeBatchQueue? _owner = owner;

        public ValueTask DisposeAsync()
        {
            Interlocked.Exchange(ref _owner, null)?.ReleaseAdmissionFence();
            return ValueTask.CompletedTask;
        }
    }

}
