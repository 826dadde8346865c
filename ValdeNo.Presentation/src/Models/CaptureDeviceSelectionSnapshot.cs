/*
 * Enumerations for the state of the capture device list and for how a device change is handled.
 * Two members are aliases of existing values.
 */
namespace ValdeNo.Presentation.Models;

public enum CaptureDeviceInventoryState
{
    NotLoaded,
    Loading,
    Available,
    NoDevices,
    PermissionDenied,
    Failed,
    PermissionRequired = PermissionDenied,
    Unavailable = Failed
}

public enum CaptureDeviceChangeAction
{
    Ignore,
    WakeReconnect,
    EndCurrentSegmentAndReopen
}
