namespace ValdeNo.Core.Monitoring;

/// <summary>
/// Bit flags let one sample report several health problems together; None means no problem was
/// flagged.
/// </summary>
[Flags]
public enum LevelSampleHealth
{
    None = 0,
    ClippingDetected = 1 << 0,
    DroppedFrames = 1 << 1,
    DeviceDisconnected = 1 << 2,
    InputMuted = 1 << 3,
    CapturePermissionDenied = 1 << 4,
    StreamFault = 1 << 5,
    SystemSleeping = 1 << 6,
    /// <summary>
    /// Reconnected shares a bit set with fault flags, so a sample can show both the fault and its
    /// recovery.
    /// </summary>
    Reconnected = 1 << 7,
    ClockAnomaly = 1 << 8,
    NoInput = 1 << 9,

    // Names the event recorder uses for the flags above.
    Normal = None,
}
