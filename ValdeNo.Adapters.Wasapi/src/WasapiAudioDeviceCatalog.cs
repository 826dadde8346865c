/*
 * Exposes the capture backend through the asynchronous device catalog contract. Device lists, the
 * default device and endpoint volume are fetched synchronously on the caller's thread and returned
 * as completed ValueTasks, with cancellation checked only before each backend call. Device-change
 * notifications are relayed from the backend and restamped with this catalog's monotonic clock.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Wasapi;

public sealed class WasapiAudioDeviceCatalog : IAudioDeviceCatalog
{
    private readonly IWasapiCaptureBackend _backend;
    private readonly IClock _clock;

    public WasapiAudioDeviceCatalog()
        : this(new SystemWasapiClock())
    {
    }

    /// <summary>
    /// The backend receives the same clock instance as the catalog, so both stamp times from one
    /// source.
    /// </summary>
    public WasapiAudioDeviceCatalog(IClock clock)
        : this(new NAudioWasapiCaptureBackend(clock), clock)
    {
    }

    public WasapiAudioDeviceCatalog(IWasapiCaptureBackend backend, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(clock);
        _backend = backend;
        _clock = clock;
    }

    public ValueTask<ImmutableArray<AudioDeviceSnapshot>> GetCaptureDevicesAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_backend.GetCaptureDevices());
    }

    public ValueTask<AudioDeviceSnapshot> GetDefaultCaptureDeviceAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_backend.GetDefaultCaptureDevice());
    }

    public ValueTask<double> GetCaptureEndpointMasterVolumePercentAsync(
        string endpointIdentity,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_backend.GetEndpointMasterVolumePercent(endpointIdentity));
    }

    /// <summary>
    /// Returns the value the backend reports back, not the requested volumePercent.
    /// </summary>
    public ValueTask<double> SetCaptureEndpointMasterVolumePercentAsync(
        string endpointIdentity,
        double volumePercent,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(
            _backend.SetEndpointMasterVolumePercent(endpointIdentity, volumePercent));
    }

    public async IAsyncEnumerable<AudioDeviceChange> WatchCaptureDeviceChangesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A token given through WithCancellation or passed directly reaches this parameter via
        // EnumeratorCancellation and is forwarded to the backend stream.
        await foreach (var change in _backend.WatchCaptureDeviceChangesAsync(cancellationToken))
        {
            // Each change is stamped with this catalog's monotonic time at the moment it is
            // relayed.
            yield return new AudioDeviceChange(
                change.Kind,
                change.Previous,
                change.Current,
                _clock.MonotonicNow);
        }
    }
}
