/*
 * Hands power transitions from any number of publishers to a single reader. Transitions wait in a
 * queue guarded by a lock. A one-slot channel carries only a signal that the queue is non-empty,
 * and the reader re-arms it after each dequeue while items remain. Complete clears the queue and
 * closes the channel, so reads then return null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace ValdeNo.App.Wpf;

/// <summary>
/// 有界队列按 FIFO 保存系统电源阶段边界；与上一次相同的阶段会被忽略，
/// Complete 之后迟到的回调会被丢弃。
/// </summary>
internal sealed class SystemPowerTransitionMailbox
{
    private const int MaximumQueuedTransitions = 4;

    private readonly object _gate = new();
    /// <summary>
    /// With capacity one and DropWrite, a signal that is already pending makes further TryWrite
    /// calls return false, so the queue count stays the real measure of pending work.
    /// </summary>
    private readonly Channel<byte> _signals =
        Channel.CreateBounded<byte>(new BoundedChannelOptions(1)
        {
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
            SingleWriter = false
        });
    private readonly Queue<SystemPowerTransition> _transitions = new(MaximumQueuedTransitions);
    private SystemPowerTransitionKind? _lastAcceptedKind;
    private bool _completed;

    public void Publish(SystemPowerTransition transition)
    {
        ArgumentNullException.ThrowIfNull(transition);

        lock (_gate)
        {
            // The kind is compared with the last accepted one, not the last one read, so A, A, B
            // publishes A then B, and a later A is accepted again.
            if (_completed || _lastAcceptedKind == transition.Kind)
                return;

            _lastAcceptedKind = transition.Kind;
            // A full queue is emptied first. For example, with four transitions queued, a fifth
            // leaves only itself in the queue.
            if (_transitions.Count == MaximumQueuedTransitions)
                _transitions.Clear();
            _transitions.Enqueue(transition);
            _ = _signals.Writer.TryWrite(0);
        }
    }

    public async Task<SystemPowerTransition?> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _signals.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // A channel closed by Complete ends reading with null.
            return null;
        }

        lock (_gate)
        {
            // After Complete, a signal that was still pending can be read even though the queue
            // has already been cleared, and this check returns null in that case.
            if (_transitions.Count == 0)
                return null;
            var transition = _transitions.Dequeue();
            // Re-signals so the next read does not wait while items remain.
            if (_transitions.Count > 0)
                _ = _signals.Writer.TryWrite(0);
            return transition;
        }
    }

    public void Complete()
    {
        lock (_gate)
        {
            if (_completed)
                return;
            _completed = true;
            _transitions.Clear();
            _ = _signals.Writer.TryComplete();
        }
    }
}
