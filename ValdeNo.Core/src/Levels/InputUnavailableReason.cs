namespace ValdeNo.Core.Levels;

/// <summary>
/// DroppedFrames sits alongside device-level reasons as a reason input is unavailable.
/// </summary>
public enum InputUnavailableReason
{
    NoInput,
    CapturePermissionDenied,
    DeviceDisconnected,
    InputMuted,
    StreamFault,
    SystemSleeping,
    DroppedFrames,

    // Names the Wasapi adapter uses for the reasons above.
    MutedOrBelowMeterThreshold = InputMuted,
    NoInputDevice = NoInput,
    NoRecordingDevice = NoInput,
    PermissionDenied = CapturePermissionDenied,
    PersistentSilence = InputMuted,
    Silenced = InputMuted,
}
