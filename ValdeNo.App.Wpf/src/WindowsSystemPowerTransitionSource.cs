/*
 * Turns Windows power-mode notifications into an asynchronous stream of suspending and resuming
 * transitions, each stamped with the clock's monotonic time. Every enumeration attaches its own
 * handler and buffers events in its own small channel. It yields those events until the caller
 * stops or cancels, then detaches the handler. Any other power mode is ignored, and DisposeAsync
 * has nothing to release.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Microsoft.Win32;
using ValdeNo.Core.Ports;

namespace ValdeNo.App.Wpf;

[SupportedOSPlatform("windows")]
[ExcludeFromCodeCoverage(Justification = "Thin OS-event adapter verified by the Windows desktop smoke.")]
internal sealed class WindowsSystemPowerTransitionSource : ISystemPowerTransitionSource
{
    private readonly IClock _clock;

    public WindowsSystemPowerTransitionSource(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    public async IAsyncEnumerable<SystemPowerTransition> WatchTransitionsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        // The channel holds 4 items and drops the oldest when it is full, so a slow reader loses
        // early events instead of blocking the event thread. SingleWriter is false because the
        // handler may be raised on any thread. Synchronous continuations are off so a write does
        // not run the reader inline on that thread.
        var transitions = Channel.CreateBounded<SystemPowerTransition>(
            new BoundedChannelOptions(capacity: 4)
            {
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            });

        void Publish(object? _, PowerModeChangedEventArgs args)
        {
            var kind = args.Mode switch
            {
                PowerModes.Resume => SystemPowerTransitionKind.Resuming,
                PowerModes.Suspend => SystemPowerTransitionKind.Suspending,
                _ => (SystemPowerTransitionKind?)null
            };

            if (kind.HasValue)
            {
                // In DropOldest mode, TryWrite succeeds on an open channel, so discarding its
                // result loses nothing.
                _ = transitions.Writer.TryWrite(new SystemPowerTransition(kind.Value, _clock.MonotonicNow));
            }
        }

        // The handler is attached only when enumeration starts, so events raised before the first
        // MoveNextAsync are not seen.
        SystemEvents.PowerModeChanged += Publish;
        try
        {
            await foreach (var transition in transitions.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return transition;
            }
        }
        finally
        {
            // This runs when the consumer breaks, disposes or cancels. The handler is detached
            // before the channel is completed, so the handler does not write to a closed channel.
            SystemEvents.PowerModeChanged -= Publish;
            transitions.Writer.TryComplete();
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
