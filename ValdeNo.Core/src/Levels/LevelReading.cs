/*
 * Represents one sound-level observation in one of two shapes: available, with a device
 * fingerprint, raw dBFS and dBA values, or unavailable, with only a reason. Callers build it
 * through Available or Unavailable, and both pass through one private constructor that rejects any
 * other mix of fields. Available first runs the calibration through
 * CalibrationStateMachine.ObserveDevice for the device. When the returned status is uncalibrated,
 * it attaches a display range of the dBA value plus and minus UncalibratedHalfRangeDecibels.
 */
namespace ValdeNo.Core.Levels;

using System;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Primitives;
using ValdeNo.Core.Time;

public sealed record LevelReading
{
    /// <summary>
    /// Half-width of the range shown for uncalibrated readings. Both the Available factory and
    /// ValidateDisplayRange use it, so changing it changes the bounds that are built and the bounds
    /// the constructor accepts.
    /// </summary>
    public const double UncalibratedHalfRangeDecibels = 5.0;

    private LevelReading(
        MonotonicTimestamp observedAt,
        DeviceChainFingerprint? deviceChainFingerprint,
        CalibrationState calibration,
        double? rawDbfs,
        double? decibelsA,
        double? lowerBoundDecibelsA,
        double? upperBoundDecibelsA,
        InputUnavailableReason? unavailableReason)
    {
        ArgumentNullException.ThrowIfNull(calibration);

        // A missing reason is what marks a reading as available, and IsAvailable tests the same
        // field.
        if (unavailableReason is null)
        {
            if (deviceChainFingerprint is null)
            {
                throw new ArgumentException(
                    "An available level reading requires a device fingerprint, dBFS value, and dBA value.");
            }

            if (rawDbfs is null || decibelsA is null)
            {
                throw new ArgumentException(
                    "An available level reading requires a device fingerprint, dBFS value, and dBA value.");
            }

            // Both values are checked by DomainGuard.Finite before ValidateDisplayRange, so the
            // range comparison always works on a checked center.
            DomainGuard.Finite(rawDbfs.Value, nameof(rawDbfs));
            DomainGuard.Finite(decibelsA.Value, nameof(decibelsA));
            ValidateDisplayRange(calibration, decibelsA.Value, lowerBoundDecibelsA, upperBoundDecibelsA);
        }
        else if (
            deviceChainFingerprint is not null
            || rawDbfs is not null
            || decibelsA is not null
            || lowerBoundDecibelsA is not null
            || upperBoundDecibelsA is not null)
        {
            // Any leftover value is rejected, even a single bound, so an unavailable reading
            // carries only its timestamp, calibration and reason.
            throw new ArgumentException(
                "An unavailable level reading cannot contain a numeric reading or display range.");
        }

        ObservedAt = observedAt;
        DeviceChainFingerprint = deviceChainFingerprint;
        Calibration = calibration;
        RawDbfs = rawDbfs;
        DecibelsA = decibelsA;
        LowerBoundDecibelsA = lowerBoundDecibelsA;
        UpperBoundDecibelsA = upperBoundDecibelsA;
        UnavailableReason = unavailableReason;
    }

    public MonotonicTimestamp ObservedAt { get; }

    public DeviceChainFingerprint? DeviceChainFingerprint { get; }

    public CalibrationState Calibration { get; }

    public double? RawDbfs { get; }

    public double? DecibelsA { get; }

    public double? LowerBoundDecibelsA { get; }

    public double? UpperBoundDecibelsA { get; }

    public InputUnavailableReason? UnavailableReason { get; }

    public bool IsAvailable => UnavailableReason is null;

    public static LevelReading Available(
        MonotonicTimestamp observedAt,
        AudioDeviceSnapshot device,
        CalibrationState calibration,
        double rawDbfs,
        double decibelsA)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(calibration);

        // The reading stores the state returned for this device, not the argument. That returned
        // status alone decides whether bounds are attached.
        var observedState = CalibrationStateMachine.ObserveDevice(calibration, device);
        if (observedState.Status != CalibrationStatus.Uncalibrated)
        {
            // Any status other than Uncalibrated counts as calibrated here, and the constructor
            // requires both bounds to be null for it.
            return new(
                observedAt,
                device.Fingerprint,
                observedState,
                rawDbfs,
                decibelsA,
                lowerBoundDecibelsA: null,
                upperBoundDecibelsA: null,
                unavailableReason: null);
        }

        // Example: decibelsA 62.0 gives bounds 57.0 and 67.0. The constructor repeats the same
        // subtraction and addition, so its exact equality check passes.
        return new(
            observedAt,
            device.Fingerprint,
            observedState,
            rawDbfs,
            decibelsA,
            decibelsA - UncalibratedHalfRangeDecibels,
            decibelsA + UncalibratedHalfRangeDecibels,
            unavailableReason: null);
    }

    /// <summary>
    /// The calibration is stored as given, without ObserveDevice, because no device is passed. The
    /// fingerprint and every numeric field are null.
    /// </summary>
    public static LevelReading Unavailable(
        MonotonicTimestamp observedAt,
        CalibrationState calibration,
        InputUnavailableReason reason) => new(
        observedAt,
        deviceChainFingerprint: null,
        calibration,
        rawDbfs: null,
        decibelsA: null,
        lowerBoundDecibelsA: null,
        upperBoundDecibelsA: null,
        unavailableReason: reason);

    /// <summary>
    /// Bounds may exist only for uncalibrated readings, and then both must equal center minus and
    /// plus the half range exactly. Calibrated readings must have both bounds null.
    /// </summary>
    private static void ValidateDisplayRange(
        CalibrationState calibration,
        double center,
        double? lowerBound,
        double? upperBound)
    {
        if (calibration.Status == CalibrationStatus.Uncalibrated)
        {
            if (lowerBound is null || upperBound is null)
            {
                throw new ArgumentException(
                    "Uncalibrated readings must expose both bounds of the ±5 dB range.");
            }

            if (lowerBound.Value != center - UncalibratedHalfRangeDecibels
                || upperBound.Value != center + UncalibratedHalfRangeDecibels)
            {
                throw new ArgumentException(
                    "Uncalibrated readings must use the exact center ±5 dB product range.");
            }

            return;
        }

        if (lowerBound is not null || upperBound is not null)
        {
            throw new ArgumentException(
                "Calibrated readings must hide the uncalibrated display range.");
        }
    }
}
