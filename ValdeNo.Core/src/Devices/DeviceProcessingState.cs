/*
 * Holds a processing setting or Unknown; Off and On alias Disabled and Enabled.
 */
namespace ValdeNo.Core.Devices;

public enum DeviceProcessingState
{
    Unknown,
    Disabled,
    Enabled,
    Off = Disabled,
    On = Enabled
}
