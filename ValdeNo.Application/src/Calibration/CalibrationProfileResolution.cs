/*
 * Pairs calibration state, chosen profile and availability; IsCalibrated needs a calibrated state
 * and an Available availability.
 */
using ValdeNo.Core.Calibration;

namespace ValdeNo.Application.Calibration;

public sealed record CalibrationProfileResolution(
    CalibrationState Calibration,
    CalibrationProfile? Profile,
    CalibrationProfileAvailability Availability)
{
    public bool IsCalibrated => Calibration.IsCalibrated && Availability.IsAvailable;
}
