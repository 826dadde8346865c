/*
 * Turns an A-weighted dBFS level into a dBA estimate by adding the profile's device offset.
 */
namespace ValdeNo.Dsp;

public readonly record struct MeasurementEstimate(
    double? CenterDba,
    double? LowerDba,
    double? UpperDba,
    CalibrationMode CalibrationMode)
{
    public bool HasValidReading => CenterDba is not null;

    public static MeasurementEstimate FromAWeightedDbfs(
        double? aWeightedDbfs,
        MeasurementProfile profile)
    {
        if (aWeightedDbfs is null)
        {
            return new MeasurementEstimate(null, null, null, profile.CalibrationMode);
        }

        var center = aWeightedDbfs.Value + profile.DeviceOffsetDb;
        if (profile.CalibrationMode != CalibrationMode.Uncalibrated)
        {
            return new MeasurementEstimate(center, null, null, profile.CalibrationMode);
        }

        // Only Uncalibrated readings get ±5 dB bounds: −40 dBFS with offset 110 gives 70, range 65
        // to 75. A null level yields all nulls.
        return new MeasurementEstimate(center, center - 5.0, center + 5.0, profile.CalibrationMode);
    }
}
