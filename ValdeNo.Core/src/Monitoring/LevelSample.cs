/*
 * Holds one immutable level reading and checks its consistency when it is built. A sample is
 * either available, with raw and A-weighted dBFS plus center and peak dB(A), or unavailable, with
 * only a reason and no numbers. The public constructor and the Unavailable factory both go through
 * one private constructor. That constructor checks the calibration status and health flags first,
 * then the rules for its branch, and only then assigns properties. For unavailable samples the
 * health flag matching the reason is merged into the caller's flags, and display bounds exist only
 * for uncalibrated samples.
 */
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Primitives;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Monitoring;

public sealed record LevelSample
{
    /// <summary>
    /// Half-width of the band required for uncalibrated samples; with center 60.0 the bounds must
    /// be exactly 55.0 and 65.0.
    /// </summary>
    private const double CalibratedRangeHalfDecibelsA = 5.0;

    /// <summary>
    /// Builds an available sample: passing a null reason sends the private constructor down the
    /// branch that requires all four readings, so this path cannot create an unavailable sample.
    /// </summary>
    public LevelSample(
        DateTimeOffset observedAtUtc,
        MonotonicTimestamp observedAt,
        double rawDbfs,
        double aWeightedDbfs,
        double centerDecibelsA,
        double peakDecibelsA,
        CalibrationStatus calibrationStatus,
        double? lowerBoundDecibelsA,
        double? upperBoundDecibelsA,
        LevelSampleHealth health = LevelSampleHealth.None)
        : this(
            observedAtUtc,
            observedAt,
            rawDbfs,
            aWeightedDbfs,
            centerDecibelsA,
            peakDecibelsA,
            calibrationStatus,
            lowerBoundDecibelsA,
            upperBoundDecibelsA,
            unavailableReason: null,
            health)
    {
    }

    /// <summary>
    /// Single validation point for both creation paths; readings are nullable here so the
    /// unavailable branch can require them all to be absent.
    /// </summary>
    private LevelSample(
        DateTimeOffset observedAtUtc,
        MonotonicTimestamp observedAt,
        double? rawDbfs,
        double? aWeightedDbfs,
        double? centerDecibelsA,
        double? peakDecibelsA,
        CalibrationStatus calibrationStatus,
        double? lowerBoundDecibelsA,
        double? upperBoundDecibelsA,
        InputUnavailableReason? unavailableReason,
        LevelSampleHealth health)
    {
        if (!Enum.IsDefined(calibrationStatus))
        {
            throw new ArgumentOutOfRangeException(
                nameof(calibrationStatus),
                calibrationStatus,
                "Unknown calibration status.");
        }

        // Checked before the unavailable branch ORs in a reason flag, so only the caller-supplied
        // flags are tested against the mask.
        ValidateHealth(health);

        if (unavailableReason is null)
        {
            if (rawDbfs is null ||
                aWeightedDbfs is null ||
                centerDecibelsA is null ||
                peakDecibelsA is null)
            {
                throw new ArgumentException(
                    "An available level sample requires raw, A-weighted, center, and peak readings.");
            }

            // Both dBFS values are checked against the caller's health flags, so a positive
            // reading survives only when clipping was flagged.
            ValidateDbfs(rawDbfs.Value, nameof(rawDbfs), health);
            ValidateDbfs(aWeightedDbfs.Value, nameof(aWeightedDbfs), health);
            ValidateDecibelsA(centerDecibelsA.Value, nameof(centerDecibelsA));
            ValidateDecibelsA(peakDecibelsA.Value, nameof(peakDecibelsA));

            // Equal peak and center are accepted; only a peak strictly below the center fails.
            if (peakDecibelsA.Value < centerDecibelsA.Value)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(peakDecibelsA),
                    peakDecibelsA,
                    "A sample peak cannot be lower than its center level.");
            }

            ValidateDisplayRange(
                calibrationStatus,
                centerDecibelsA.Value,
                lowerBoundDecibelsA,
                upperBoundDecibelsA);
        }
        else
        {
            if (!Enum.IsDefined(unavailableReason.Value))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(unavailableReason),
                    unavailableReason,
                    "Unknown input-unavailable reason.");
            }

            // Bounds are tested too, so an unavailable sample carries no display range even when
            // its status is Uncalibrated.
            if (rawDbfs is not null ||
                aWeightedDbfs is not null ||
                centerDecibelsA is not null ||
                peakDecibelsA is not null ||
                lowerBoundDecibelsA is not null ||
                upperBoundDecibelsA is not null)
            {
                throw new ArgumentException(
                    "An unavailable level sample cannot carry numeric level values or a display range.");
            }
            // Merges rather than replaces: caller flags None with reason DeviceDisconnected yield
            // DeviceDisconnected, and any flags the caller already set stay set.
            health |= HealthFor(unavailableReason.Value);
        }

        ObservedAtUtc = DomainGuard.Utc(observedAtUtc, nameof(observedAtUtc));
        ObservedAt = observedAt;
        RawDbfs = rawDbfs;
        AWeightedDbfs = aWeightedDbfs;
        CenterDecibelsA = centerDecibelsA;
        PeakDecibelsA = peakDecibelsA;
        CalibrationStatus = calibrationStatus;
        LowerBoundDecibelsA = lowerBoundDecibelsA;
        UpperBoundDecibelsA = upperBoundDecibelsA;
        UnavailableReason = unavailableReason;
        Health = health;
    }

    public DateTimeOffset ObservedAtUtc { get; }

    public MonotonicTimestamp ObservedAt { get; }

    public double? RawDbfs { get; }

    public double? AWeightedDbfs { get; }

    public double? CenterDecibelsA { get; }

    public double? PeakDecibelsA { get; }

    public CalibrationStatus CalibrationStatus { get; }

    public double? LowerBoundDecibelsA { get; }

    public double? UpperBoundDecibelsA { get; }

    public InputUnavailableReason? UnavailableReason { get; }

    public LevelSampleHealth Health { get; }

    /// <summary>
    /// Derived only from the reason, matching the constructor rule that a null reason means all
    /// four readings are present.
    /// </summary>
    public bool IsAvailable => UnavailableReason is null;

    /// <summary>
    /// Creates a sample with every reading and bound null; the calibration status is still
    /// validated and kept.
    /// </summary>
    public static LevelSample Unavailable(
        DateTimeOffset observedAtUtc,
        MonotonicTimestamp observedAt,
        CalibrationStatus calibrationStatus,
        InputUnavailableReason unavailableReason,
        LevelSampleHealth health = LevelSampleHealth.None)
    {
        return new LevelSample(
            observedAtUtc,
            observedAt,
            rawDbfs: null,
            aWeightedDbfs: null,
            centerDecibelsA: null,
            peakDecibelsA: null,
            calibrationStatus,
            lowerBoundDecibelsA: null,
            upperBoundDecibelsA: null,
            unavailableReason,
            health);
    }

    private static void ValidateDbfs(
        double value,
        string parameterName,
        LevelSampleHealth health)
    {
        DomainGuard.Finite(value, parameterName);

        // Zero and negative values pass; for example 0.4 with health None throws, while 0.4 with
        // ClippingDetected is kept.
        if (value > 0.0 && !health.HasFlag(LevelSampleHealth.ClippingDetected))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "A positive dBFS value requires the clipping health flag instead of discarding the sample.");
        }
    }

    private static void ValidateDecibelsA(double value, string parameterName)
    {
        DomainGuard.Finite(value, parameterName);
    }

    private static void ValidateDisplayRange(
        CalibrationStatus calibrationStatus,
        double centerDecibelsA,
        double? lowerBoundDecibelsA,
        double? upperBoundDecibelsA)
    {
        // The comparison is exact equality, so callers must compute the bounds as center minus and
        // plus 5.0 rather than rounding them.
        if (calibrationStatus == CalibrationStatus.Uncalibrated)
        {
            if (lowerBoundDecibelsA is null ||
                upperBoundDecibelsA is null ||
                lowerBoundDecibelsA.Value != centerDecibelsA - CalibratedRangeHalfDecibelsA ||
                upperBoundDecibelsA.Value != centerDecibelsA + CalibratedRangeHalfDecibelsA)
            {
                throw new ArgumentException(
                    "Uncalibrated samples must preserve the exact center ±5 dB range.");
            }

            return;
        }

        // Any status other than Uncalibrated takes this path and requires both bounds to be null.
        if (lowerBoundDecibelsA is not null || upperBoundDecibelsA is not null)
        {
            throw new ArgumentException(
                "Calibrated samples must not expose an uncalibrated display range.");
        }
    }

    private static void ValidateHealth(LevelSampleHealth health)
    {
        // Any bit outside the 0x3FF mask makes the value invalid, so flags whose bits lie beyond
        // that mask are rejected.
        if ((health & ~(LevelSampleHealth)0x3FF) != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(health),
                health,
                "Unknown level-sample health flags.");
        }
    }

    private static LevelSampleHealth HealthFor(InputUnavailableReason reason)
    {
        // Each known reason maps to the health flag of the same name; an undefined reason value
        // throws.
        return reason switch
        {
            InputUnavailableReason.CapturePermissionDenied =>
                LevelSampleHealth.CapturePermissionDenied,
            InputUnavailableReason.DeviceDisconnected =>
                LevelSampleHealth.DeviceDisconnected,
            InputUnavailableReason.InputMuted =>
                LevelSampleHealth.InputMuted,
            InputUnavailableReason.StreamFault =>
                LevelSampleHealth.StreamFault,
            InputUnavailableReason.SystemSleeping =>
                LevelSampleHealth.SystemSleeping,
            InputUnavailableReason.DroppedFrames =>
                LevelSampleHealth.DroppedFrames,
            InputUnavailableReason.NoInput =>
                LevelSampleHealth.NoInput,
            _ => throw new ArgumentOutOfRangeException(
                nameof(reason),
                reason,
                "Unknown input-unavailable reason."),
        };
    }
}
