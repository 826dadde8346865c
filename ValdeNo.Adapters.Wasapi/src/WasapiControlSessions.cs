using ValdeNo.Core.Audio;
using ValdeNo.Core.Devices;

namespace ValdeNo.Adapters.Wasapi;

/// <summary>
/// Capture-side counterpart of the render backend: device listing, endpoint volume, opening capture
/// and device-change notifications.
/// </summary>
public interface IWasapiCaptureBackend
{
    System.Collections.Immutable.ImmutableArray<AudioDeviceSnapshot> GetCaptureDevices();

    AudioDeviceSnapshot GetDefaultCaptureDevice();

    double GetEndpointMasterVolumePercent(string endpointIdentity);

    /// <summary>
    /// Returns the volume percentage after the set is applied.
    /// </summary>
    double SetEndpointMasterVolumePercent(string endpointIdentity, double volumePercent);

    WasapiCaptureOpenResult OpenCapture(AudioDeviceSnapshot device);

    IAsyncEnumerable<WasapiBackendDeviceChange> WatchCaptureDeviceChangesAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Data arrives in the session's Format; Start begins raising DataAvailable, and Stopped reports
/// the end of capture.
/// </summary>
public interface IWasapiCaptureSession : IDisposable
{
    AudioFormat Format { get; }

    bool IsInputMuted { get; }

    event EventHandler<WasapiCaptureData>? DataAvailable;

    event EventHandler<WasapiCaptureStopped>? Stopped;

    void Start();

    void RequestStop();
}

/// <summary>
/// Records why PCM ingress ended; None means it has not ended.
/// </summary>
internal enum PcmIngressTerminalKind
{
    None,
    CaptureStopped,
    Overflow,
    Shutdown,
    Completed = CaptureStopped
}

/// <summary>
/// CaptureOverflow comes after Unknown, so adding members before it would change its numeric value.
/// </summary>
public enum WasapiFailureKind
{
    NoInput,
    PermissionDenied,
    DeviceDisconnected,
    DeviceBusy,
    UnsupportedFormat,
    ServiceUnavailable,
    SystemSuspended,
    Unknown,
    CaptureOverflow
}
