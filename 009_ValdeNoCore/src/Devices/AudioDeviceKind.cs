namespace ValdeNo.Core.Devices;

/// <summary>
/// Unknown comes first, so it is the default value.
/// </summary>
public enum AudioDeviceKind
{
    Unknown,
    BuiltIn,
    Usb,
    Analog,
    Bluetooth,
    Virtual
}
