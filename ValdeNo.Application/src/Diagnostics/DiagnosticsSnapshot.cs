/*
 * Declares diagnostics enums for runtime state, architecture, device category, storage capacity,
 * calibration status and issue categories; in most of them the 0 value means unknown or not
 * measured.
 */
namespace ValdeNo.Application.Diagnostics;

public enum DiagnosticsRuntimeState
{
    Unknown,
    Stopped,
    Monitoring,
    Paused
}

public enum DiagnosticsArchitecture
{
    Unknown,
    X86,
    X64,
    Arm,
    Arm64
}

public enum DiagnosticsDeviceCapabilityCategory
{
    Unknown,
    BuiltIn,
    Usb,
    Analog,
    Bluetooth,
    Virtual
}

public enum DiagnosticsStorageCapacityStatus
{
    NotMeasured,
    Normal,
    Warning,
    NewAudioWritesBlocked,
    Unavailable
}

public enum DiagnosticsCalibrationStatus
{
    Unknown,
    Uncalibrated,
    Automatic,
    Reference
}

/// <summary>
/// Unlike the other enums here, 0 is a real category, DeviceConnection.
/// </summary>
public enum DiagnosticsSystemIssueCategory
{
    DeviceConnection,
    CapturePermission,
    InputSignal,
    InputStream,
    SystemSleep,
    DroppedFrames,
    StorageWrite
}
