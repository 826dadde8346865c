/*
 * Defines three calibration levels. The alias names share these underlying values, so comparisons
 * and switches treat an alias and its target as the same status.
 */
namespace ValdeNo.Core.Calibration;

public enum CalibrationStatus
{
    Uncalibrated,
    Automatic,
    Reference,

    // Names the application layer uses for the statuses above.
    UncalibratedApproximation = Uncalibrated,
    AutomaticallyCalibrated = Automatic,
    ReferenceCalibrated = Reference,
    NotCalibrated = Uncalibrated,
    DeviceAutomatic = Automatic,
    DeviceAutoCalibrated = Automatic,
    AutomaticVerified = Automatic,
    DeviceSupplied = Automatic,
    ReferenceVerified = Reference,
    ExternalReference = Reference
}
