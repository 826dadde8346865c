/*
 * Moves sound-response candidates from a source into a runtime one at a time. Each candidate read
 * is submitted, and each accepted one is followed by a single processNext call, while failures and
 * rejections only raise counters so that the loop keeps going. Queue-full drops come from two
 * layers: runtime rejections seen by the pump, and an ingress counter on sources that implement
 * the drop-counter interface, which a second task rereads whenever the source signals. Each drop
 * produces a cumulative snapshot that is stored under a lock and handed to a coalescing
 * dispatcher, which raises ResponseDecisionDropped on its own worker. DisposeAsync cancels the
 * shared token, awaits both tasks and then completes the dispatcher.
 */
using System.Diagnostics.CodeAnalysis;
using ValdeNo.Application.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Runtime;

public readonly record struct SoundResponseCandidatePumpStatistics(
    long Read,
    long Submitted,
    long Rejected,
    long ProcessFailures,
    bool IsCompleted);

public sealed class SoundResponseCandidatePump : IAsyncDisposable
{
    private readonly ISoundResponseCandidateSource _source;
    private readonly ISoundResponseCandidateDropCounterSource? _dropCounterSource;
    private readonly Func<SoundResponseCandidate, SoundResponseRuntimeSubmitResult> _submit;
    private readonly Func<CancellationToken, ValueTask<bool>> _processNext;
    private readonly BoundedCoalescingDispatcher<ResponseDecisionDroppedSnapshot> _diagnosticDispatch;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Task _pump;
    private readonly Task _ingressDropObserver;
    private long _observedIngressDropCount;
    private readonly object _diagnosticGate = new();
    private ResponseDecisionDroppedSnapshot _dropDiagnostics = ResponseDecisionDroppedSnapshot.Empty;
    private long _read;
    private long _submitted;
    private long _rejected;
    private long _processFailures;
    private int _completed;
    private int _disposeRequested;

    public SoundResponseCandidatePump(
        ISoundResponseCandidateSource source,
        Func<SoundResponseCandidate, SoundResponseRuntimeSubmitResult> submit,
        Func<CancellationToken, ValueTask<bool>> processNext)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _dropCounterSource = source as ISoundResponseCandidateDropCounterSource;
        _submit = submit ?? throw new ArgumentNullException(nameof(submit));
        _processNext = processNext ?? throw new ArgumentNullException(nameof(processNext));
        _diagnosticDispatch =
            new BoundedCoalescingDispatcher<ResponseDecisionDroppedSnapshot>(DispatchDecisionDropped);
        // This baseline is taken before the observer starts, so drops counted before construction
        // are never reported; only increases past it become events.
        _observedIngressDropCount = _dropCounterSource?.DroppedQueueFullCount ?? 0;
        _ingressDropObserver = _dropCounterSource is null
            ? Task.CompletedTask
            : Task.Run(ObserveIngressDropsAsync);
        _pump = Task.Run(PumpAsync);
    }

    /// <summary>
    /// Each counter is read separately, so values read while the pump runs need not agree; for
    /// example, Read can exceed Submitted plus Rejected by one while a candidate is between steps.
    /// </summary>
    public SoundResponseCandidatePumpStatistics Statistics =>
        new(Interlocked.Read(ref _read), Interlocked.Read(ref _submitted),
            Interlocked.Read(ref _rejected), Interlocked.Read(ref _processFailures),
            Volatile.Read(ref _completed) != 0);

    /// <summary>
    /// This task ends when the source returns null or when PumpAsync throws; a cancellation thrown
    /// by ReadAsync during disposal escapes the loop and leaves the task in that state.
    /// </summary>
    public Task Completion => _pump;

    public ResponseDecisionDroppedSnapshot DropDiagnostics
    {
        get
        {
            lock (_diagnosticGate)
            {
                return _dropDiagnostics;
            }
        }
    }

    public event EventHandler<ResponseDecisionDroppedEventArgs>? ResponseDecisionDropped;

    public async ValueTask DisposeAsync()
    {
        // Only the first call does the work, and later calls return at once without waiting for
        // that first disposal to finish.
        if (Interlocked.Exchange(ref _disposeRequested, 1) != 0)
        {
            return;
        }

        _lifetime.Cancel();
        try
        {
            // A cancellation exception from either task is absorbed once the token is cancelled;
            // any other failure propagates to the caller after the finally block runs.
            await Task.WhenAll([_pump, _ingressDropObserver]).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            Volatile.Write(ref _completed, 1);
            // This does not wait for delivery, so a buffered drop snapshot may still raise the
            // event after DisposeAsync returns.
            _diagnosticDispatch.CompleteWithoutWaiting();
            _lifetime.Dispose();
        }
    }

    private async Task PumpAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                var candidate = await _source.ReadAsync(_lifetime.Token).ConfigureAwait(false);
                if (candidate is null)
                {
                    return;
                }

                Interlocked.Increment(ref _read);
                SoundResponseRuntimeSubmitResult result;
                try
                {
                    result = _submit(candidate);
                }
                catch
                {
                    Interlocked.Increment(ref _rejected);
                    continue;
                }
                // Only DroppedQueueFull counts as a runtime drop; every other non-accepted status
                // is just a rejection.
                if (!result.WasAccepted)
                {
                    if (result.Status == SoundResponseRuntimeSubmitStatus.DroppedQueueFull)
                    {
                        ReportDecisionDropped(
                            ResponseDecisionDropLayer.RuntimeQueue,
                            ResponseDecisionDropReason.RuntimeQueueFull);
                    }
                    Interlocked.Increment(ref _rejected);
                    continue;
                }

                Interlocked.Increment(ref _submitted);
                try
                {
                    await _processNext(_lifetime.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    return;
                }
                catch
                {
                    // A local sound-path fault must not stop acquisition or
                    // the independent health/cough pipeline.
                    Interlocked.Increment(ref _processFailures);
                }
            }
        }
        finally
        {
            // One last read catches ingress drops that were counted after the final signal was
            // handled.
            ObserveIngressDropCounter();
            Volatile.Write(ref _completed, 1);
        }
    }

    private async Task ObserveIngressDropsAsync()
    {
        var source = _dropCounterSource!;
        try
        {
            while (await source.ReadDroppedQueueFullSignalAsync(_lifetime.Token).ConfigureAwait(false))
            {
                ObserveIngressDropCounter();
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            ObserveIngressDropCounter();
        }
    }

    private void ObserveIngressDropCounter()
    {
        if (_dropCounterSource is not { } source)
        {
            return;
        }

        var current = source.DroppedQueueFullCount;
        long observed;
        do
        {
            // With a baseline of 5 and a counter now at 8, the compare-exchange moves the observed
            // value to 8 and reports 3. A concurrent caller that also read 8 then sees 8 <= 8 and
            // returns, so each increase is reported once.
            observed = Volatile.Read(ref _observedIngressDropCount);
            if (current <= observed)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(ref _observedIngressDropCount, current, observed) != observed);

        ReportDecisionDropped(
            ResponseDecisionDropLayer.CandidateIngress,
            ResponseDecisionDropReason.CandidateIngressQueueFull,
            current - observed);
    }

    private void ReportDecisionDropped(
        ResponseDecisionDropLayer layer,
        ResponseDecisionDropReason reason,
        long count = 1)
    {
        if (count <= 0)
        {
            return;
        }

        // Publishing inside the lock keeps dispatcher order the same as Sequence order. The
        // dispatcher has capacity 1 and no critical values, so under load subscribers may skip
        // snapshots; the totals stay cumulative, and a gap in Sequence shows that some were
        // skipped.
        lock (_diagnosticGate)
        {
            var previous = _dropDiagnostics;
            var occurrence = new ResponseDecisionDroppedSnapshot(
                SaturatingAdd(previous.Sequence, 1),
                SaturatingAdd(previous.TotalCount, count),
                layer == ResponseDecisionDropLayer.CandidateIngress
                    ? SaturatingAdd(previous.CandidateIngressQueueFullCount, count)
                    : previous.CandidateIngressQueueFullCount,
                layer == ResponseDecisionDropLayer.RuntimeQueue
                    ? SaturatingAdd(previous.RuntimeQueueFullCount, count)
                    : previous.RuntimeQueueFullCount,
                layer,
                reason);
            _dropDiagnostics = occurrence;
            _diagnosticDispatch.Publish(occurrence);
        }
    }

    private void DispatchDecisionDropped(ResponseDecisionDroppedSnapshot snapshot)
    {
        var handler = ResponseDecisionDropped;
        if (handler is null)
        {
            return;
        }

        var args = new ResponseDecisionDroppedEventArgs(snapshot);
        // Each subscriber is invoked separately, so one that throws does not stop the rest from
        // being called.
        foreach (var subscriber in handler.GetInvocationList().Cast<EventHandler<ResponseDecisionDroppedEventArgs>>())
        {
            try
            {
                subscriber(this, args);
            }
            catch
            {
                // An observer must not be able to stop acquisition or the
                // authoritative sound decision pipeline.
            }
        }
    }

    private static long SaturatingAdd(long value, long increment)
    {
        const long maximum = long.MaxValue;
        // The increment is positive here; for example, long.MaxValue - 2 plus 3 yields
        // long.MaxValue instead of wrapping to a negative number.
        return value >= maximum - increment ? maximum : value + increment;
    }
}
