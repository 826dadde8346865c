using ValdeNo.Application.Calibration;
using ValdeNo.Core.Devices;

namespace ValdeNo.Presentation.Models;

/// <summary>
/// One live reference-device observation in its original direct-dBFS A-weighted domain.
/// </summary>
public sealed record ReferenceCalibrationLiveObservation
{
    /// <summary>Creates a live reference-calibration observation.</summary>
    public ReferenceCalibrationLiveObservation(
        DeviceChainFingerprint deviceChainFingerprint,
        double observedAWeightedDbfs,
        TimeSpan averagingWindow)
        : this(
            deviceChainFingerprint,
            observedAWeightedDbfs,
            averagingWindow,
            coverage: null,
            isLegacyCompatibilityObservation: true)
    {
    }

    /// <summary>Creates an observation with non-null monotonic/PTS coverage evidence.</summary>
    public ReferenceCalibrationLiveObservation(
        DeviceChainFingerprint deviceChainFingerprint,
        double observedAWeightedDbfs,
        TimeSpan averagingWindow,
        ReferenceCalibrationObservationCoverage coverage)
        : this(
            deviceChainFingerprint,
            observedAWeightedDbfs,
            averagingWindow,
            coverage ?? throw new ArgumentNullException(nameof(coverage)),
            isLegacyCompatibilityObservation: false)
    {
    }

    /// <summary>
    /// Every public constructor funnels through here, so validation runs in one order: fingerprint,
    /// level, window, coverage length, then coverage presence.
    /// </summary>
    private ReferenceCalibrationLiveObservation(
        DeviceChainFingerprint deviceChainFingerprint,
        double observedAWeightedDbfs,
        TimeSpan averagingWindow,
        ReferenceCalibrationObservationCoverage? coverage,
        bool isLegacyCompatibilityObservation)
    {
        ArgumentNullException.ThrowIfNull(deviceChainFingerprint);
        // NaN and infinities are rejected, but any finite value passes, including positive dBFS;
        // no range check applies to the level itself.
        if (!double.IsFinite(observedAWeightedDbfs))
        {
            throw new ArgumentOutOfRangeException(nameof(observedAWeightedDbfs), observedAWeightedDbfs,
                "The observed A-weighted dBFS value must be finite.");
        }

        // Both bounds are inclusive; a window exactly at the minimum or maximum is accepted.
        if (averagingWindow < ReferenceCalibrationInputValidator.MinimumAveragingWindow ||
            averagingWindow > ReferenceCalibrationInputValidator.MaximumAveragingWindow)
        {
            throw new ArgumentOutOfRangeException(nameof(averagingWindow), averagingWindow,
                "The observation window must stay within the reference-calibration bounds.");
        }

        // Coverage is optional here, so this check only applies when evidence is supplied; the
        // monotonic span must be at least the averaging window, e.g. a 5 s average needs 5 s or
        // more of coverage.
        if (coverage is not null && coverage.MonotonicDuration < averagingWindow)
        {
            throw new ArgumentException(
                "The monotonic coverage cannot be shorter than the represented direct dBFS averaging window.",
                nameof(coverage));
        }

        // The public coverage constructor already throws on null, so this guard keeps the private
        // path consistent: only the legacy constructor may produce an observation without
        // coverage.
        if (!isLegacyCompatibilityObservation && coverage is null)
        {
            throw new ArgumentNullException(nameof(coverage));
        }

        // Properties are assigned only after every check passes, so a constructed instance never
        // holds an unvalidated value.
        DeviceChainFingerprint = deviceChainFingerprint;
        ObservedAWeightedDbfs = observedAWeightedDbfs;
        AveragingWindow = averagingWindow;
        Coverage = coverage;
    }

    /// <summary>Gets the exact planned device chain supplying the direct input.</summary>
    public DeviceChainFingerprint DeviceChainFingerprint { get; }

    /// <summary>Gets the averaged A-weighted input dBFS. It must not be dB(A) SPL.</summary>
    public double ObservedAWeightedDbfs { get; }

    /// <summary>Gets the duration represented by the live average.</summary>
    public TimeSpan AveragingWindow { get; }

    /// <summary>Gets trusted monotonic/PTS coverage evidence, when supplied.</summary>
    public ReferenceCalibrationObservationCoverage? Coverage { get; }

    /// <summary>Gets whether the observation includes temporal provenance suitable for direct dBFS calibration.</summary>
    public bool HasTrustedTemporalCoverage => Coverage is not null;
}
