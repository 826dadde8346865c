/*
 * Lists input device categories; every trailing name aliases one of the first six values.
 */
namespace ValdeNo.Core.Devices;

public enum AudioDeviceKind
{
    Unknown,
    BuiltIn,
    Usb,
    Analog,
    Bluetooth,
    Virtual,
    BuiltInMicrophone = BuiltIn,
    UsbMicrophone = Usb,
    AnalogInput = Analog,
    WiredMicrophone = Analog,
    BluetoothMicrophone = Bluetooth,
    VirtualInput = Virtual
}
