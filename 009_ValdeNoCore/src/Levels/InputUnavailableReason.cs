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
    DroppedFrames
}
