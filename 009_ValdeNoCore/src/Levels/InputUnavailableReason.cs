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
    ContinuityLost = DroppedFrames,
    Disconnected = DeviceDisconnected,

    // A format change ends the stream as a dropped-frame discontinuity.
    UnsupportedFormat = DroppedFrames,
    NoInputDevice = NoInput,
    NoRecordingDevice = NoInput,
    PermissionDenied = CapturePermissionDenied,
    DeviceUnavailable = DeviceDisconnected,
    DeviceChanged = DeviceDisconnected,
    PersistentSilence = InputMuted,
    Silenced = InputMuted,
    StreamFailed = StreamFault,
    StreamFailure = StreamFault,
    SystemSleepResumeGap = SystemSleeping,
    SystemSuspended = SystemSleeping
}
