namespace ValdeNo.Core.Calibration;

/// <summary>
/// Uncalibrated is the only status a CalibrationRecord can never carry.
/// </summary>
public enum CalibrationStatus
{
    Uncalibrated,
    /// <summary>
    /// Automatic and Reference are the two kinds of established calibration.
    /// </summary>
    Automatic,
    Reference
}
