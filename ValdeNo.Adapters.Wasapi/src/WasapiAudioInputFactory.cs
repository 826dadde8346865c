/*
 * Builds capture inputs over a pluggable capture backend and clock, with the parameterless and
 * clock-only constructors supplying the NAudio backend and a system clock by default. OpenAsync
 * asks the backend to open a session for the device and wraps it in a WasapiAudioInput that shares
 * the factory's clock. Backend failures there become an unavailable input that carries the mapped
 * reason, not an exception.
 */
using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Wasapi;

public sealed class WasapiAudioInputFactory : IAudioInputFactory
{
    private readonly IWasapiCaptureBackend _backend;
    private readonly IClock _clock;

    public WasapiAudioInputFactory()
        : this(new SystemWasapiClock())
    {
    }

    public WasapiAudioInputFactory(
        IClock clock,
        IRuntimePerformanceObserver? runtimePerformanceObserver = null)
        : this(new NAudioWasapiCaptureBackend(clock, runtimePerformanceObserver), clock)
    {
    }

    public WasapiAudioInputFactory(IWasapiCaptureBackend backend, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(clock);

        _backend = backend;
        _clock = clock;
    }

    public ValueTask<IAudioInput> OpenDefaultAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Only a failure to find the default device escapes as WasapiCaptureException;
            // failures while opening it are already turned into an unavailable input inside
            // OpenAsync.
            return OpenAsync(_backend.GetDefaultCaptureDevice(), cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new WasapiCaptureException(WasapiFailureMapper.Map(exception), exception);
        }
    }

    public ValueTask<IAudioInput> OpenAsync(
        AudioDeviceSnapshot device,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            WasapiCaptureOpenResult opened = _backend.OpenCapture(device);
            // The snapshot comes from the open result, not the argument, because the result's
            // constructor checks that this snapshot's format matches the session.
            var input = new WasapiAudioInput(opened.Device, opened.Session, _clock);
            return ValueTask.FromResult<IAudioInput>(input);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            WasapiFailure failure = WasapiFailureMapper.Map(exception);

            // Preserve the runner's typed unavailable-device path instead of forcing every caller
            // to catch WASAPI-specific failures at either the real-device or fake-device boundary.
            return ValueTask.FromResult<IAudioInput>(
                new UnavailableWasapiAudioInput(
                    device,
                    _clock,
                    failure.UnavailableReason));
        }
    }
}
