/*
 * Moves high-noise occurrence records from the caller's thread to a repository on a background
 * task, and the caller never waits on storage. If the repository also implements the durable
 * spool, TryEnqueue stages each record synchronously, and channel items only wake the worker,
 * which delivers whatever the spool reports pending. Otherwise the records themselves travel
 * through the bounded channel and are retried in memory. Records whose staging throws wait in a
 * dictionary that is guarded by a lock and shared by producers, the worker and DisposeAsync.
 * Disposal completes the channel, waits up to two seconds for draining, then cancels, and throws
 * if records are still unstaged.
 */
using System.Threading.Channels;

namespace ValdeNo.Application.Statistics;

/// <summary>
/// 把真实音频线程拥有的记录异步交给存储边界。
/// 队列满时丢弃统计记录，不能让枪声检测等待统计库 IO。
/// </summary>
public sealed class MonitoredHighNoiseOccurrencePersistenceWorker : IAsyncDisposable
{
    /// <summary>
    /// Also caps the unstaged dictionary and the volatile loop's in-memory pending list.
    /// </summary>
    public const int DefaultQueueCapacity = 256;
    /// <summary>
    /// Once this elapses, the shutdown token is cancelled, which aborts in-flight repository calls,
    /// staging retries and backoff delays.
    /// </summary>
    private static readonly TimeSpan MaximumShutdownDrain = TimeSpan.FromSeconds(2);

    private readonly IMonitoredHighNoiseOccurrenceRepository _repository;
    /// <summary>
    /// Non-null only when the repository object itself implements the spool, and that fixes which
    /// worker loop runs for the object's lifetime.
    /// </summary>
    private readonly IMonitoredHighNoiseOccurrenceDurableSpool? _durableSpool;
    /// <summary>
    /// The bool passed is the value TryAppendOccurrenceAsync returned for that record.
    /// </summary>
    private readonly Action<MonitoredHighNoiseOccurrenceRecord, bool>? _onPersisted;
    private readonly Action<Exception>? _onPersistenceFailure;
    private readonly Func<int, TimeSpan> _retryDelay;
    private readonly Channel<MonitoredHighNoiseOccurrenceRecord> _queue;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly object _unstagedGate = new();
    /// <summary>
    /// Keyed by OccurrenceId, these records failed synchronous staging and exist only in memory,
    /// and every access goes through _unstagedGate.
    /// </summary>
    private readonly Dictionary<Guid, MonitoredHighNoiseOccurrenceRecord> _unstaged = [];
    private readonly Task _worker;
    private readonly int _unstagedCapacity;
    /// <summary>
    /// Set from 0 to 1 by DisposeAsync, and read with Volatile because TryEnqueue runs on other
    /// threads.
    /// </summary>
    private int _disposeRequested;

    public MonitoredHighNoiseOccurrencePersistenceWorker(
        IMonitoredHighNoiseOccurrenceRepository repository,
        Action<MonitoredHighNoiseOccurrenceRecord, bool>? onPersisted = null,
        Action<Exception>? onPersistenceFailure = null) : this(
        repository,
        onPersisted,
        onPersistenceFailure,
        DefaultRetryDelay)
    {
    }

    internal MonitoredHighNoiseOccurrencePersistenceWorker(
        IMonitoredHighNoiseOccurrenceRepository repository,
        Action<MonitoredHighNoiseOccurrenceRecord, bool>? onPersisted,
        Action<Exception>? onPersistenceFailure,
        Func<int, TimeSpan> retryDelay,
        int queueCapacity = DefaultQueueCapacity)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(retryDelay);
        ArgumentOutOfRangeException.ThrowIfLessThan(queueCapacity, 1);

        _repository = repository;
        _durableSpool = repository as IMonitoredHighNoiseOccurrenceDurableSpool;
        _onPersisted = onPersisted;
        _onPersistenceFailure = onPersistenceFailure;
        _retryDelay = retryDelay;
        _unstagedCapacity = queueCapacity;
        // Only TryWrite is ever used, so with FullMode Wait a full channel makes the write return
        // false and never blocks or evicts queued items.
        _queue = Channel.CreateBounded<MonitoredHighNoiseOccurrenceRecord>(new BoundedChannelOptions(queueCapacity)
        {
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
        // The worker starts here, so every field it reads must already be assigned above.
        _worker = Task.Run(RunAsync);
    }

    /// <summary>
    /// In durable mode the return reports whether the record is held somewhere, and false comes
    /// only after disposal or when failed staging cannot be kept in memory.
    /// </summary>
    public bool TryEnqueue(MonitoredHighNoiseOccurrenceRecord occurrence)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        occurrence.Validate();

        if (Volatile.Read(ref _disposeRequested) != 0) return false;

        if (_durableSpool is not null)
        {
            try
            {
                _durableSpool.StageOccurrence(occurrence);
            }
            catch (Exception ex)
            {
                bool queued;
                lock (_unstagedGate)
                {
                    // The flag is re-checked under the lock because disposal may have started
                    // since the first check. A repeated id is accepted only when it compares equal
                    // to the stored record, so a conflicting record is rejected. A new id is
                    // rejected when 256 entries already wait.
                    queued = Volatile.Read(ref _disposeRequested) == 0 &&
                        (_unstaged.TryGetValue(occurrence.OccurrenceId, out var current)
                            ? current == occurrence
                            : _unstaged.Count < _unstagedCapacity);
                    if (queued)
                    {
                        _unstaged[occurrence.OccurrenceId] = occurrence;
                        // This write only wakes the worker so the retry starts promptly, and its
                        // result is ignored.
                        _queue.Writer.TryWrite(occurrence);
                    }
                }

                // Reported even when the record was kept for retry.
                _onPersistenceFailure?.Invoke(ex);
                return queued;
            }

            // worker 仍在等待队列时不需要多余 wake。退出已经关闭队列后的
            // 裁决由 writer 本身给出。写操作永远不等待统计 worker 腾位置。
            _queue.Writer.TryWrite(occurrence);
            // True even if the wake write failed, because the spool already holds the record.
            return true;
        }

        // False when 256 records are already queued or the channel is completed.
        return _queue.Writer.TryWrite(occurrence);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds, and later calls skip the unstaged check.
        if (Interlocked.Exchange(ref _disposeRequested, 1) != 0) return;

        // Completing the writer lets the loops see WaitToReadAsync return false once the channel
        // is empty, and that ends them.
        _queue.Writer.TryComplete();
        if (!ReferenceEquals(
            await Task.WhenAny(_worker, Task.Delay(MaximumShutdownDrain)).ConfigureAwait(false), _worker))
        {
            _shutdown.Cancel();
        }

        try
        {
            // Exceptions other than shutdown cancellation propagate, and the unstaged check below
            // is then skipped.
            await _worker.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            // 进程退出的最后界限优先，已写入 outbox 的部分会在下次启动继续补做。
        }
        finally
        {
            _shutdown.Dispose();
        }

        // Entries left here were never accepted by the spool, so nothing will resend them.
        lock (_unstagedGate)
        {
            if (_unstaged.Count > 0)
            {
                throw new IOException(
                    $"仍有 {_unstaged.Count} 条高噪计数未能写入存储，退出后无法自动恢复这些计数。");
            }
        }
    }

    private Task RunAsync() =>
        _durableSpool is { } durableSpool
            ? RunDurableAsync(durableSpool)
            : RunBoundedVolatileAsync();

    /// <summary>
    /// Each pass retries unstaged records and delivers every spool-pending record, and the unstaged
    /// count is added to what remains. If nothing remains, the loop waits for a wake or ends once
    /// the channel is completed and empty, and otherwise it backs off.
    /// </summary>
    private async Task RunDurableAsync(IMonitoredHighNoiseOccurrenceDurableSpool spool)
    {
        var failedPasses = 0;
        while (true)
        {
            // Here channel items are only wake signals, and records are always read from the
            // spool.
            DrainWakeHints();
            RetryUnstagedOccurrences(spool);
            var result = await DeliverDurablePassAsync(spool).ConfigureAwait(false);
            lock (_unstagedGate)
            {
                result = result with { PendingCount = result.PendingCount + _unstaged.Count };
            }

            if (result.PendingCount == 0)
            {
                failedPasses = 0;
                if (_queue.Reader.Completion.IsCompleted) break;

                try
                {
                    // 有新请求时立刻进入下一轮。
                    if (await _queue.Reader.WaitToReadAsync(_shutdown.Token).ConfigureAwait(false))
                    {
                        continue;
                    }
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                {
                    break;
                }

                break;
            }

            // Any delivery resets the streak, so three straight passes with no delivery give 3 and
            // a default delay of 800 ms.
            failedPasses = result.DeliveredCount > 0 ? 0 : checked(failedPasses + 1);

            // The default delay rejects values below 1. After a pass that delivered something but
            // left records pending, the count is 0, so it uses 1, which gives 200 ms.
            var delay = _retryDelay(Math.Max(1, failedPasses));
            var delayTask = Task.Delay(delay, _shutdown.Token);
            var wakeTask = _queue.Reader.WaitToReadAsync(_shutdown.Token).AsTask();
            try
            {
                var completed = await Task.WhenAny(delayTask, wakeTask).ConfigureAwait(false);
                // A wake cuts the backoff short. After completion, WaitToReadAsync returns false,
                // so retries continue on the delay until drained or cancelled.
                if (completed == wakeTask && await wakeTask.ConfigureAwait(false)) continue;
                await delayTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                break;
            }
        }
    }

    private void RetryUnstagedOccurrences(IMonitoredHighNoiseOccurrenceDurableSpool spool)
    {
        MonitoredHighNoiseOccurrenceRecord[] retry;
        lock (_unstagedGate)
        {
            // The values are copied under the lock so staging IO runs without holding the gate.
            retry = [.._unstaged.Values];
        }

        foreach (var occurrence in retry)
        {
            // The resulting OperationCanceledException ends the worker, and DisposeAsync's filter
            // absorbs it.
            _shutdown.Token.ThrowIfCancellationRequested();
            try
            {
                spool.StageOccurrence(occurrence);
                lock (_unstagedGate)
                {
                    _unstaged.Remove(occurrence.OccurrenceId);
                }
            }
            catch (Exception ex)
            {
                _onPersistenceFailure?.Invoke(ex);
            }
        }
    }

    /// <summary>
    /// Returns the pending count and the number delivered. A failed listing yields (1, 0), so the
    /// caller treats the pass as failed and backs off.
    /// </summary>
    private async Task<DurablePassResult> DeliverDurablePassAsync(
        IMonitoredHighNoiseOccurrenceDurableSpool spool)
    {
        IReadOnlyList<Guid> pendingIds;
        try
        {
            pendingIds = spool.GetPendingOccurrenceIds();
        }
        catch (Exception ex)
        {
            _onPersistenceFailure?.Invoke(ex);
            return new DurablePassResult(1, 0);
        }

        var delivered = 0;
        foreach (var id in pendingIds)
        {
            _shutdown.Token.ThrowIfCancellationRequested();
            try
            {
                var occurrence = spool.ReadPendingOccurrence(id);
                var inserted = await _repository
                    .TryAppendOccurrenceAsync(occurrence, _shutdown.Token)
                    .ConfigureAwait(false);
                // Completion happens only after the append returned. If it throws, the record
                // stays pending and is appended again on a later pass.
                spool.CompleteOccurrence(id);
                delivered = checked(delivered + 1);
                _onPersisted?.Invoke(occurrence, inserted);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _onPersistenceFailure?.Invoke(ex);
            }
        }

        int pending;
        try
        {
            // The pending count is recounted, not derived, because TryEnqueue may stage records
            // during the pass, and a failure counts as 1 to force another round.
            pending = spool.GetPendingOccurrenceIds().Count;
        }
        catch (Exception ex)
        {
            _onPersistenceFailure?.Invoke(ex);
            pending = 1;
        }
        return new DurablePassResult(pending, delivered);
    }

    /// <summary>
    /// Each round tries every held record once and keeps the failures with their incremented
    /// counts, then waits according to the highest count. The loop exits only when the channel is
    /// completed and nothing is held.
    /// </summary>
    private async Task RunBoundedVolatileAsync()
    {
        List<PendingAttempt> pending = [];
        while (true)
        {
            // This bounds memory at 256 held records plus 256 queued, and further TryEnqueue calls
            // then return false.
            if (pending.Count < _unstagedCapacity && _queue.Reader.TryRead(out var occurrence))
            {
                pending.Add(new PendingAttempt(occurrence, 0));
                continue;
            }

            if (pending.Count == 0)
            {
                if (await _queue.Reader.WaitToReadAsync(_shutdown.Token).ConfigureAwait(false))
                {
                    continue;
                }

                break;
            }

            var maximumFailedAttempts = 0;
            List<PendingAttempt> retry = [];
            foreach (var attempt in pending)
            {
                try
                {
                    var inserted = await _repository.TryAppendOccurrenceAsync(
                        attempt.Occurrence,
                        _shutdown.Token).ConfigureAwait(false);
                    _onPersisted?.Invoke(attempt.Occurrence, inserted);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // 保留未成功记录，避免一次存储故障或用户正在读取统计时永久吞掉计数。
                    var failedAttempts = checked(attempt.FailedAttempts + 1);
                    maximumFailedAttempts = Math.Max(maximumFailedAttempts, failedAttempts);
                    retry.Add(attempt with { FailedAttempts = failedAttempts });
                    _onPersistenceFailure?.Invoke(ex);
                }
            }

            pending = retry;
            if (pending.Count > 0)
            {
                // For example, if the worst record has failed twice, the wait is 400 ms.
                await Task.Delay(_retryDelay(maximumFailedAttempts), _shutdown.Token)
                    .ConfigureAwait(false);
            }
        }
    }

    private void DrainWakeHints()
    {
        while (_queue.Reader.TryRead(out _))
        {
        }
    }

    private static TimeSpan DefaultRetryDelay(int failedAttempts)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(failedAttempts, 1);

        // 统计存储短暂不可用时自动重试。
        // 指数退避有 5 秒上限，不阻塞检测线程，也不会无间隔地压住仓储。
        var exponent = Math.Min(failedAttempts - 1, 5);
        // Failures 1 through 5 give 200, 400, 800, 1600 and 3200 ms, and from 6 on the exponent
        // stays at 5, so 6400 is clamped to 5000.
        return TimeSpan.FromMilliseconds(Math.Min(5_000, 200 * (1 << exponent)));
    }

    private sealed record PendingAttempt(
        MonitoredHighNoiseOccurrenceRecord Occurrence,
        int FailedAttempts);

    /// <summary>
    /// The caller adds the unstaged count to PendingCount before deciding whether to idle or back
    /// off.
    /// </summary>
    private readonly record struct DurablePassResult(int PendingCount, int DeliveredCount);
}
