using ValdeNo.Core.Devices;

namespace ValdeNo.Core.Calibration;

/// <summary>
/// Every transition returns a new state; the current state is never changed.
/// </summary>
public static class CalibrationStateMachine
{
    public static CalibrationState Begin() => CalibrationState.Uncalibrated();

    /// <summary>
    /// Applies an already-measured automatic calibration. Callers must stop the
    /// workflow and present failed validation without invoking this method.
    /// </summary>
    public static CalibrationState ApplyAutomatic(
        CalibrationState current,
        CalibrationRecord calibration)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(calibration);
        if (calibration.Status != CalibrationStatus.Automatic)
        {
            throw new ArgumentException("An automatic transition requires an automatic calibration record.", nameof(calibration));
        }

        // The current state is not consulted, so an existing calibration of either kind is
        // replaced.
        return CalibrationState.From(calibration);
    }

    /// <summary>
    /// Applies an already-measured reference calibration. Callers must stop the
    /// workflow and present failed validation without invoking this method.
    /// </summary>
    public static CalibrationState ApplyReference(
        CalibrationState current,
        CalibrationRecord calibration)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(calibration);
        if (calibration.Status != CalibrationStatus.Reference)
        {
            throw new ArgumentException("A reference transition requires a reference calibration record.", nameof(calibration));
        }

        return CalibrationState.From(calibration);
    }

    /// <summary>
    /// Returns the same instance when the fingerprint still matches, so callers can detect "no
    /// change" by reference.
    /// </summary>
    public static CalibrationState ObserveDevice(
        CalibrationState current,
        AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(device);
        return current.IsValidFor(device)
            ? current
            : CalibrationState.Uncalibrated(CalibrationInvalidationReason.DeviceChainChanged);
    }

    /// <summary>
    /// Always ends uncalibrated with ManualReset, even when the state was already uncalibrated.
    /// </summary>
    public static CalibrationState Reset(CalibrationState current)
    {
        ArgumentNullException.ThrowIfNull(current);
        return CalibrationState.Uncalibrated(CalibrationInvalidationReason.ManualReset);
    }
}
