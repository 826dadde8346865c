/*
 * Bridges a WASAPI capture device to subscribers through a dedicated dispatcher thread. The native
 * DataAvailable callback only copies each buffer into a PreallocatedPcmIngress. The background
 * thread drains those packets in order, raises DataAvailable with an owned copy of each, and
 * raises Stopped once the ingress reports a drained terminal state. Both threads read the
 * _disposed flag, which silences every public event after Dispose.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Wasapi;

internal sealed class NAudioWasapiCaptureSession : IWasapiCaptureSession
{
    private readonly MMDeviceEnumerator _enumerator;
    private readonly MMDevice _device;
    private readonly WasapiCapture _capture;
    private readonly PreallocatedPcmIngress _ingress;
    private readonly Thread _dispatcherThread;
    private readonly IRuntimePerformanceObserver? _runtimePerformanceObserver;
    private readonly bool _isInputMuted;
    private int _disposed;

    public NAudioWasapiCaptureSession(
        MMDeviceEnumerator enumerator,
        MMDevice device,
        WasapiCapture capture,
        AudioFormat format,
        int bufferMilliseconds,
        bool isInputMuted,
        IRuntimePerformanceObserver? runtimePerformanceObserver = null)
    {
        ArgumentNullException.ThrowIfNull(enumerator);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(format);

        _enumerator = enumerator;
        _device = device;
        _capture = capture;
        Format = format;
        _isInputMuted = isInputMuted;
        _runtimePerformanceObserver = runtimePerformanceObserver;
        // Slot size and count come from the negotiated format and buffer length, and an oversized
        // requirement throws here, before any thread or handler exists.
        _ingress = PreallocatedPcmIngress.CreateForFormat(format, bufferMilliseconds);
        _dispatcherThread = new Thread(DispatchIngress)
        {
            IsBackground = true,
            Name = "ValdeNo WASAPI PCM ingress"
        };
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;
        // The thread starts before recording and sleeps on the ingress signal until a packet or
        // terminal state arrives. As a background thread it does not keep the process alive.
        _dispatcherThread.Start();
    }

    public AudioFormat Format { get; }

    /// <summary>
    /// Reports false once disposed, whatever value the constructor received.
    /// </summary>
    public bool IsInputMuted => Volatile.Read(ref _disposed) == 0 && _isInputMuted;

    public event EventHandler<WasapiCaptureData>? DataAvailable;
    public event EventHandler<WasapiCaptureStopped>? Stopped;

    public void Start()
    {
        ThrowIfDisposed();
        _capture.StartRecording();
    }

    /// <summary>
    /// Stopped is not raised here: RecordingStopped completes the ingress, and the dispatcher
    /// raises Stopped only after every queued packet has been published.
    /// </summary>
    public void RequestStop()
    {
        if (Volatile.Read(ref _disposed) == 0)
        {
            _capture.StopRecording();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _capture.DataAvailable -= OnDataAvailable;
        _capture.RecordingStopped -= OnRecordingStopped;
        // Shutdown goes first so the dispatcher wakes and sees a terminal state. It still drains
        // the remaining packets but discards them, because _disposed is already set.
        _ingress.Shutdown();

        try
        {
            _capture.StopRecording();
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // The endpoint may already have left the active device set.
        }
        finally
        {
            _capture.Dispose();
            _device.Dispose();
            _enumerator.Dispose();
            // Dispose can run on the dispatcher thread from inside a DataAvailable or Stopped
            // handler, where joining itself would never return. That thread then meets the
            // disposed ingress and ends through the ObjectDisposedException filter. On other
            // threads the ingress is disposed only after the join.
            if (!ReferenceEquals(Thread.CurrentThread, _dispatcherThread))
            {
                _dispatcherThread.Join();
            }

            _ingress.Dispose();
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs eventArgs)
    {
        // Zero-length callbacks are skipped because TryWrite rejects an empty span.
        if (Volatile.Read(ref _disposed) != 0 || eventArgs.BytesRecorded <= 0)
        {
            return;
        }

        var startedAt = _runtimePerformanceObserver is null ? 0L : Stopwatch.GetTimestamp();
        try
        {
            // The result is ignored: a full ring or an oversized packet marks the ingress as
            // overflowed, and subscribers learn of it as Stopped from the dispatcher.
            _ingress.TryWrite(eventArgs.Buffer.AsSpan(0, eventArgs.BytesRecorded));
        }
        catch (ObjectDisposedException) when (Volatile.Read(ref _disposed) != 0)
        {
            // The real-time callback can race the disposal ordered shutdown.
        }
        finally
        {
            _runtimePerformanceObserver?.ObserveCaptureCallbackDuration(
                Stopwatch.GetTimestamp() - startedAt,
                Stopwatch.Frequency);
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs eventArgs)
    {
        if (Volatile.Read(ref _disposed) == 0)
        {
            // A null exception marks a normal stop.
            _ingress.Complete(eventArgs.Exception);
        }
    }

    private void DispatchIngress()
    {
        try
        {
            while (true)
            {
                // Packets are taken before the terminal check, so every packet written before a
                // stop is published ahead of Stopped.
                if (_ingress.TryTakeOwned(out var packet))
                {
                    if (Volatile.Read(ref _disposed) == 0)
                    {
                        DataAvailable?.Invoke(
                            this,
                            WasapiCaptureData.TakeOwnership(packet ?? throw new InvalidOperationException(
                                "A retained PCM packet must own bytes.")));
                    }

                    continue;
                }

                if (_ingress.TryGetDrainedTerminal(out var terminalKind, out var terminalException))
                {
                    if (Volatile.Read(ref _disposed) == 0 &&
                        terminalKind != PcmIngressTerminalKind.Shutdown)
                    {
                        // Overflow becomes a mapped capture exception, while Completed forwards
                        // the device's stop exception, which is null after a normal stop.
                        var stopped = terminalKind == PcmIngressTerminalKind.Overflow
                            ? new WasapiCaptureException(WasapiFailureMapper.CaptureOverflow())
                            : terminalException;
                        Stopped?.Invoke(this, new WasapiCaptureStopped(stopped));
                    }

                    return;
                }

                _ingress.WaitForSignal();
            }
        }
        catch (ObjectDisposedException) when (Volatile.Read(ref _disposed) != 0)
        {
            // Ordered disposal may complete the signal after shutdown has closed it.
        }
        catch (Exception exception) when (Volatile.Read(ref _disposed) == 0)
        {
            // Any exception raised while live, including one thrown by a subscriber's handler,
            // ends the thread and is reported as Stopped.
            Stopped?.Invoke(this, new WasapiCaptureStopped(exception));
        }
    }

    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
}
