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
    Paused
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
    InputStreamFailed
}
