/*
 * Pairs a calibration status with an optional record and keeps the two consistent. An uncalibrated
 * state has no record, and a calibrated state has a record of the same status. States come from
 * Uncalibrated, which takes an optional invalidation reason, or from From(record).
 */
using ValdeNo.Core.Devices;

namespace ValdeNo.Core.Calibration;

public sealed record CalibrationState
{
    private CalibrationState(
        CalibrationStatus status,
        CalibrationRecord? record,
        CalibrationInvalidationReason? invalidationReason)
    {
        // Taken together, these three checks make Record null exactly when Status is Uncalibrated.
        if (status == CalibrationStatus.Uncalibrated && record is not null)
        {
            throw new ArgumentException("An uncalibrated state cannot carry a calibration record.", nameof(record));
        }

        if (status != CalibrationStatus.Uncalibrated && record is null)
        {
            throw new ArgumentException("A calibrated state requires a calibration record.", nameof(record));
        }

        if (record is not null && record.Status != status)
        {
            throw new ArgumentException("Calibration state and record status must match.", nameof(record));
        }

        Status = status;
        Record = record;
        InvalidationReason = invalidationReason;
    }

    public CalibrationStatus Status { get; }
    public CalibrationRecord? Record { get; }
    public CalibrationInvalidationReason? InvalidationReason { get; }
    /// <summary>
    /// Alias names share values, so for example ReferenceVerified also counts as calibrated.
    /// </summary>
    public bool IsCalibrated => Status is CalibrationStatus.Automatic or CalibrationStatus.Reference;

    public static CalibrationState Uncalibrated(CalibrationInvalidationReason? invalidationReason = null) => new(
        CalibrationStatus.Uncalibrated,
        record: null,
        invalidationReason);

    /// <summary>
    /// The status is taken from the record, so the match check passes. The record already excludes
    /// Uncalibrated, so a non-null record does not throw here.
    /// </summary>
    public static CalibrationState From(CalibrationRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return new CalibrationState(
            record.Status,
            record,
            invalidationReason: null);
    }

    /// <summary>
    /// An uncalibrated state is valid for any device. A calibrated state is valid only when its
    /// fingerprint equals the snapshot's fingerprint under ==.
    /// </summary>
    public bool IsValidFor(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return Record is null || Record.DeviceChainFingerprint == device.Fingerprint;
    }
}
