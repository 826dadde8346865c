/*
 * Lists raw capture states; the trailing four names alias Active, NotSupported and Requested.
 */
namespace ValdeNo.Core.Devices;

public enum RawCaptureState
{
    Unknown,
    NotSupported,
    Requested,
    Active,
    Enabled = Active,
    Supported = Active,
    Unsupported = NotSupported,
    RequestedButNotConfirmed = Requested
}
