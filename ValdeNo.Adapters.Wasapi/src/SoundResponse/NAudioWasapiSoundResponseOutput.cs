/*
 * Opens a WASAPI shared-mode render stream for a chosen endpoint and exposes it through the
 * adapter's output interface. The factory looks up the device by endpoint ID and rejects it unless
 * it is an active render endpoint. It then builds an event-driven WasapiOut with 100 ms latency
 * and passes the device to the output, which disposes both. The output forwards NAudio's stop
 * event, feeds float samples without 16-bit conversion, and makes disposal idempotent.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ValdeNo.Core.Devices;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

internal sealed class NAudioWasapiSoundResponseOutputFactory : IWasapiSoundResponseOutputFactory {
    public IWasapiSoundResponseOutput Create(RenderDeviceSnapshot endpoint) {
        using MMDeviceEnumerator enumerator = new();
        MMDevice device = enumerator.GetDevice(endpoint.EndpointId);
        if (device.DataFlow != DataFlow.Render || device.State != DeviceState.Active) {
            // The device has not yet passed to an output wrapper here, so it is released before
            // throwing.
            device.Dispose();
            throw new WasapiRenderException("The selected render endpoint is no longer active.", null);
        }

        return new NAudioWasapiSoundResponseOutput(new WasapiOut(
            device,
            AudioClientShareMode.Shared,
            useEventSync: true,
            latency: 100), device);
    }
}

internal sealed class NAudioWasapiSoundResponseOutput : IWasapiSoundResponseOutput {
    private readonly WasapiOut _output;
    private readonly MMDevice? _device;
    private int _disposed;

    public NAudioWasapiSoundResponseOutput(WasapiOut output, MMDevice? device = null) {
        _output = output;
        _device = device;
        _output.PlaybackStopped += OnStopped;
    }

    public event EventHandler<WasapiRenderOutputStoppedEventArgs>? PlaybackStopped;

    public void Initialize(ISampleProvider provider) {
        ThrowIfDisposed();
        _output.Init(provider, convertTo16Bit: false);
    }

    public void Play() {
        ThrowIfDisposed();
        _output.Play();
    }

    public void RequestStop() {
        // Unlike Initialize and Play, a stop request after disposal is ignored rather than
        // throwing.
        if (Volatile.Read(ref _disposed) == 0) {
            _output.Stop();
        }
    }

    public void Dispose() {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) {
            return;
        }

        // Unsubscribing first means any stop event raised while disposing WasapiOut is not
        // forwarded to listeners.
        _output.PlaybackStopped -= OnStopped;
        try {
            _output.Dispose();
        } finally {
            // Runs even if disposing the output throws, so the device is still released.
            _device?.Dispose();
        }
    }

    /// <summary>
    /// Re-raises with this wrapper as sender, carrying over any exception from the NAudio event.
    /// </summary>
    private void OnStopped(object? sender, StoppedEventArgs e)
        => PlaybackStopped?.Invoke(this, new WasapiRenderOutputStoppedEventArgs(e.Exception));

    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
}
