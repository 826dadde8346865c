namespace ValdeNo.Presentation.Models;

/// <summary>
/// Whether sound classification can be used.
/// </summary>
public enum SoundClassificationAvailability
{
    Unavailable,
    Available
}

/// <summary>
/// Whether monitoring is stopped, running or paused.
/// </summary>
public enum MonitoringRunState
{
    Stopped,
    Monitoring,
    Paused,
    // Names the WPF window uses: idle with only the live meter (no high-noise record open), and recording.
    Ready = Stopped,
    Recording = Monitoring
}

/// <summary>
/// Connecting and Available are the only states that are not failures.
/// </summary>
public enum AudioInputState
{
    Connecting,
    Available,
    PermissionDenied,
    NoRecordingDevice,
    DeviceMuted,
    DeviceDisconnected,
    DroppedFrames,
    InputStreamFailed,
    // Names the WPF capture fleet uses: a live input, and one still opening.
    Detecting = Available,
    Unavailable = Connecting
}
