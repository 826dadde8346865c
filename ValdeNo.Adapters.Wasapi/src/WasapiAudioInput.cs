/*
 * Turns a capture session's callbacks into a single-reader async stream of AudioInputSignal
 * values. OnDataAvailable stamps each PCM block so it starts where the previous one ended, and
 * queues it in a bounded channel. ReadAsync starts capture on first enumeration and drains that
 * channel. Mute, start failure, a late callback, a full queue or a stop event each try to publish
 * a terminal reason; only the first is kept, and it completes the channel, so the reader ends with
 * one Unavailable signal. Leaving the enumeration disposes the input, which unsubscribes, stops
 * and disposes the session.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Wasapi;

public sealed class WasapiAudioInput : IAudioInput
{
    /// <summary>
    /// Example: the previous block ended at 10.000 s and a 10 ms block is observed at 10.600 s. Its
    /// end is 10.010 s, so it is 0.590 s late, which exceeds this limit and is treated as lost
    /// frames.
    /// </summary>
    static readonly TimeSpan MaximumUnexplainedCallbackLateness = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Sentinel in _terminalReason; PublishUnavailable records a reason only while the field still
    /// holds this value.
    /// </summary>
    const int NoTerminalReason = -1;
    const int DefaultMaximumQueuedBlocks = 32;

    readonly IWasapiCaptureSession _session;
    readonly IClock _clock;
    readonly Channel<AudioInputSignal> _signals;

    /// <summary>
    /// End of the last queued block and start of the next one; null until a block is queued. Read
    /// and written under _captureGate.
    /// </summary>
    MonotonicTimestamp? _nextBlockStartedAt;
    int _started;
    int _disposed;
    int _captureFinished;
    readonly object _captureGate = new();
    int _terminalReason = NoTerminalReason;
    /// <summary>
    /// Ticks of the terminal timestamp, or -1 until PublishUnavailable stores one.
    /// </summary>
    long _terminalObservedAtTicks = -1;

    public WasapiAudioInput(
        AudioDeviceSnapshot device,
        IWasapiCaptureSession session,
        IClock clock,
        int maximumQueuedBlocks = DefaultMaximumQueuedBlocks)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);

        if (maximumQueuedBlocks is < 1 or > 1024)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumQueuedBlocks),
                maximumQueuedBlocks,
                "The queued capture block limit must be from 1 through 1024.");
        }

        if (!device.Format.Equals(session.Format))
        {
            throw new ArgumentException(
                "The capture session format must match the device snapshot.",
                nameof(session));
        }

        Device = device;
        _session = session;
        _clock = clock;
        // Writers use TryWrite, which returns false instead of waiting, so a full queue ends the
        // session with DroppedFrames rather than blocking the callback.
        _signals = Channel.CreateBounded<AudioInputSignal>(
            new BoundedChannelOptions(maximumQueuedBlocks)
            {
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false
            });

        // Subscribe before the first reader starts capture.
        _session.DataAvailable += OnDataAvailable;
        _session.Stopped += OnStopped;
    }

    public AudioDeviceSnapshot Device { get; }

    public async IAsyncEnumerable<AudioInputSignal> ReadAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The check runs when enumeration begins, so only one enumeration per instance ever starts
        // capture.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
        {
            throw new InvalidOperationException("A WASAPI input can only have one active reader.");
        }

        try
        {
            StartCapture();

            // Ends when PublishUnavailable or DisposeAsync completes the channel; cancellation
            // leaves through the finally block.
            await foreach (var signal in _signals.Reader.ReadAllAsync(cancellationToken))
            {
                yield return signal;
            }

            // Emit a terminal value when native capture or the frame
            // continuity guard stopped first.
            if (TryGetTerminalReason(out var reason))
            {
                // If only DisposeAsync closed the channel, no reason was recorded and the stream
                // ends without an Unavailable signal.
                yield return AudioInputSignal.Unavailable(GetTerminalObservedAt(), reason);
            }
        }
        finally
        {
            // Completion, cancellation or an early break by the consumer all tear down the
            // session, and the started flag prevents any second read.
            await DisposeAsync();
        }
    }

    public ValueTask DisposeAsync()
    {
        // Only the first call does the teardown; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return ValueTask.CompletedTask;
        }

        _session.DataAvailable -= OnDataAvailable;
        _session.Stopped -= OnStopped;

        try
        {
            // A failure here is swallowed; session disposal and channel completion in the finally
            // block still run.
            _session.RequestStop();
        }
        catch
        {
            // The stopped event can already have reported the native failure.
        }
        finally
        {
            _session.Dispose();

            // Close the queue once native capture is disposed.
            _signals.Writer.TryComplete();
        }

        return ValueTask.CompletedTask;
    }

    void StartCapture()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        try
        {
            // A released default microphone may invalidate only this mute query.
            bool isMuted;
            try
            {
                isMuted = _session.IsInputMuted;
            }
            catch (InvalidComObjectException)
            {
                // Treating the failed query as unmuted lets Start run and report any real device
                // fault itself.
                isMuted = false;
            }

            if (isMuted)
            {
                PublishUnavailable(InputUnavailableReason.MutedOrBelowMeterThreshold, _clock.MonotonicNow);
                return;
            }

            _session.Start();
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // With no block queued yet, the continuity end falls back to the current time.
            PublishUnavailable(WasapiFailureMapper.Map(failure).UnavailableReason, GetContinuityEndOrNow());
        }
    }

    void OnDataAvailable(object? sender, WasapiCaptureData data)
    {
        // Lock-free early exit; the same check is repeated under the lock.
        if (Volatile.Read(ref _disposed) != 0 ||
            Volatile.Read(ref _captureFinished) != 0)
        {
            return;
        }

        try
        {
            MonotonicTimestamp continuityStartedAt;

            lock (_captureGate)
            {
                // Close can make the bounded queue reject more blocks without
                // unsubscribing native callbacks. Recheck under the block-state
                // lock so late callbacks cannot rewrite terminal continuity.
                if (Volatile.Read(ref _disposed) != 0 ||
                    Volatile.Read(ref _captureFinished) != 0)
                {
                    return;
                }

                var observedAt = _clock.MonotonicNow;
                // Only the first block takes its start from the clock. Later starts come from the
                // previous block's end, so timestamps follow frame counts, not callback arrival.
                var startedAt = _nextBlockStartedAt ?? observedAt;
                var block = new AudioBlock(_session.Format, startedAt, data.Pcm);

                // A callback arriving well after the previous block ended means
                // frames were lost; end the session instead of hiding the gap.
                if (_nextBlockStartedAt is not null &&
                    observedAt.Elapsed - block.EndedAt.Elapsed > MaximumUnexplainedCallbackLateness)
                {
                    PublishUnavailable(InputUnavailableReason.DroppedFrames, startedAt);
                    return;
                }

                // The cursor moves only when the block was queued, so a rejected block's start
                // becomes the terminal timestamp.
                if (_signals.Writer.TryWrite(AudioInputSignal.FromBlock(block)))
                {
                    _nextBlockStartedAt = block.EndedAt;
                    return;
                }

                continuityStartedAt = startedAt;
            }

            // A silently dropped block is a gap in the frame sequence; backpressure
            // remains lossless and a reader delay ends the session fail-safely.
            PublishUnavailable(InputUnavailableReason.DroppedFrames, continuityStartedAt);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // Covers failures from the clock, block construction or the session format, mapped to
            // a reason at the continuity end.
            PublishUnavailable(WasapiFailureMapper.Map(failure).UnavailableReason, GetContinuityEndOrNow());
        }
    }

    void OnStopped(object? sender, WasapiCaptureStopped stopped)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // A null exception means capture stopped without a reported native fault.
        if (stopped.Exception is null)
        {
            PublishUnavailable(InputUnavailableReason.DeviceDisconnected, GetContinuityEndOrNow());
            return;
        }

        // A reported native fault is mapped to its own reason instead of disconnection.
        PublishUnavailable(
            WasapiFailureMapper.Map(stopped.Exception).UnavailableReason,
            GetContinuityEndOrNow());
    }

    void PublishUnavailable(
        InputUnavailableReason reason,
        MonotonicTimestamp observedAt)
    {
        // The first caller wins; later reasons and timestamps are ignored. Setting
        // _captureFinished stops further callbacks, and completing the channel lets the reader
        // drain the blocks already queued before it exits.
        if (Interlocked.CompareExchange(ref _terminalReason, (int)reason, NoTerminalReason) == NoTerminalReason)
        {
            Volatile.Write(ref _terminalObservedAtTicks, observedAt.Elapsed.Ticks);
            Interlocked.Exchange(ref _captureFinished, 1);
            _signals.Writer.TryComplete();
        }
    }

    MonotonicTimestamp GetContinuityEndOrNow()
    {
        lock (_captureGate)
        {
            // The lock gives a cursor value consistent with any callback that is updating it, so
            // the terminal timestamp marks where the block sequence broke.
            return _nextBlockStartedAt ?? _clock.MonotonicNow;
        }
    }

    MonotonicTimestamp GetTerminalObservedAt()
    {
        var ticks = Volatile.Read(ref _terminalObservedAtTicks);
        // A negative value means no timestamp was stored, so the current time is used.
        return ticks < 0
            ? _clock.MonotonicNow
            : new MonotonicTimestamp(TimeSpan.FromTicks(ticks));
    }

    bool TryGetTerminalReason(out InputUnavailableReason reason)
    {
        var value = Volatile.Read(ref _terminalReason);
        if (value == NoTerminalReason)
        {
            reason = default;
            return false;
        }

        reason = (InputUnavailableReason)value;
        return true;
    }
}
