/*
 * Gives the reason a calibration was dropped back to uncalibrated.
 */
namespace ValdeNo.Core.Calibration;

public enum CalibrationInvalidationReason
{
    DeviceChainChanged,
    DeviceUnavailable,
    ManualReset
}
