/*
 * Pairs a dB offset with a calibration mode; Uncalibrated builds the uncalibrated case.
 */
namespace ValdeNo.Dsp;

public readonly record struct MeasurementProfile(
    double DeviceOffsetDb,
    CalibrationMode CalibrationMode)
{
    public static MeasurementProfile Uncalibrated(double deviceOffsetDb) =>
        new(deviceOffsetDb, CalibrationMode.Uncalibrated);
}
