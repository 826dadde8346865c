/*
 * Delivers values published from any thread to one callback on a single background worker, holding
 * at most a bounded queue plus two overflow slots so that publishers never wait on the callback.
 * Publish stores each value under a shared lock and signals a one-permit semaphore. The worker
 * wakes, pulls items through TryTake and runs the callback outside the lock. Once completed, new
 * values are ignored, but the worker still drains what is already buffered before it exits.
 */
namespace ValdeNo.Application.SoundResponse.Runtime;

internal sealed class BoundedCoalescingDispatcher<T> : IDisposable where T : class
{
    private readonly Action<T> _dispatch;
    private readonly Func<T, bool> _isCritical;
    private readonly Queue<T> _pending;
    private readonly int _capacity;
    private readonly Task _worker;
    private readonly object _gate = new();
    /// <summary>
    /// A maximum count of one makes wakeups coalesce: each wake drains everything that is buffered,
    /// so a single pending permit covers any number of publishes.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0, 1);
    private T? _critical;
    private T? _latest;
    private bool _completed;

    public BoundedCoalescingDispatcher(
        Action<T> dispatch,
        Func<T, bool>? isCritical = null,
        int capacity = 1)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
        _isCritical = isCritical ?? (_ => false);
        _capacity = capacity;
        _pending = new Queue<T>(capacity);
        _worker = Task.Run(DispatchAsync);
    }

    public void Publish(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
            if (_completed)
            {
                return;
            }

            // With capacity 1 and A queued, publishing B fills the latest slot, a critical C then
            // replaces it, and an ordinary D fills the latest slot again, so the callback later
            // sees A, C, D.
            if (_pending.Count < _capacity)
            {
                _pending.Enqueue(value);
            }
            else if (_isCritical(value))
            {
                // A newer critical value overwrites an earlier one still waiting, and the ordinary
                // value is dropped because it predates this one.
                _critical = value;
                _latest = null;
            }
            else
            {
                _latest = value;
            }
        }
        Signal();
    }

    public void CompleteWithoutWaiting()
    {
        lock (_gate)
        {
            _completed = true;
        }
        Signal();
    }

    public void Dispose()
    {
        CompleteWithoutWaiting();
    }

    internal int BufferedCount
    {
        get
        {
            lock (_gate)
            {
                return _pending.Count + (_critical is null ? 0 : 1) + (_latest is null ? 0 : 1);
            }
        }
    }

    private async Task DispatchAsync()
    {
        while (true)
        {
            await _available.WaitAsync().ConfigureAwait(false);
            while (TryTake(out var value))
            {
                if (value is null)
                {
                    break;
                }
                try
                {
                    _dispatch(value);
                }
                catch
                {
                    // An external observer must not stop the decision pump.
                }
            }

            // The worker exits only when completed with every slot empty; otherwise it waits
            // again, and any value stored after the drain found nothing has already released the
            // semaphore.
            lock (_gate)
            {
                if (_completed &&
                    _pending.Count == 0 &&
                    _critical is null &&
                    _latest is null)
                {
                    return;
                }
            }
        }
    }

    private bool TryTake(out T? value)
    {
        lock (_gate)
        {
            // Queued values go first, so a value enqueued after the queue drained can be delivered
            // ahead of an older value held in the critical or latest slot.
            if (_pending.TryDequeue(out var queued))
            {
                value = queued;
                return true;
            }

            if (_critical is { } critical)
            {
                _critical = null;
                if (ReferenceEquals(_latest, critical))
                {
                    _latest = null;
                }
                value = critical;
                return true;
            }

            if (_latest is { } latest)
            {
                _latest = null;
                value = latest;
                return true;
            }
        }

        value = null;
        return false;
    }

    private void Signal()
    {
        try
        {
            _available.Release();
        }
        catch (SemaphoreFullException)
        {
            // One wakeup already exists.
        }
    }
}
