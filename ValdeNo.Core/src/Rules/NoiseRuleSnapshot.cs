/*
 * An immutable, validated set of noise-detection thresholds and timings, identified by a trimmed
 * version string. The constructor checks that the decibel values are finite, that hysteresis and
 * impulse offset are non-negative, that the impulse count is at least one, that the classification
 * threshold lies in [0, 1], and that every duration has the right sign. Any violation throws
 * before a property is assigned. The release threshold is not stored but is derived from the
 * trigger threshold and the hysteresis.
 */
using ValdeNo.Core.Primitives;

namespace ValdeNo.Core.Rules;

public sealed record NoiseRuleSnapshot
{
    public NoiseRuleSnapshot(
        string version,
        double triggerThresholdDecibelsA,
        TimeSpan sustainedTriggerDuration,
        double releaseHysteresisDecibels,
        TimeSpan releaseDuration,
        TimeSpan preRoll,
        TimeSpan postRoll,
        TimeSpan mergeWindow,
        TimeSpan maximumEvidenceDuration,
        double strongImpulseOffsetDecibels,
        int repeatingImpulseCount,
        TimeSpan repeatingImpulseWindow,
        double unknownClassificationThreshold)
    {
        // Only finiteness is checked here, so a negative trigger threshold is accepted.
        DomainGuard.Finite(triggerThresholdDecibelsA, nameof(triggerThresholdDecibelsA));
        DomainGuard.Finite(releaseHysteresisDecibels, nameof(releaseHysteresisDecibels));
        DomainGuard.Finite(strongImpulseOffsetDecibels, nameof(strongImpulseOffsetDecibels));

        // A non-negative hysteresis keeps the derived release threshold at or below the trigger
        // threshold.
        if (releaseHysteresisDecibels < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(releaseHysteresisDecibels),
                releaseHysteresisDecibels,
                "Release hysteresis cannot be negative.");
        }

        if (strongImpulseOffsetDecibels < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(strongImpulseOffsetDecibels),
                strongImpulseOffsetDecibels,
                "Strong impulse offset cannot be negative.");
        }

        if (repeatingImpulseCount < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(repeatingImpulseCount),
                repeatingImpulseCount,
                "At least one impulse is required.");
        }

        // NaN fails both range comparisons, so it is caught only by the IsFinite test; positive
        // infinity is already caught by > 1.
        if (unknownClassificationThreshold is < 0 or > 1 || !double.IsFinite(unknownClassificationThreshold))
        {
            throw new ArgumentOutOfRangeException(
                nameof(unknownClassificationThreshold),
                unknownClassificationThreshold,
                "The classification threshold must be between zero and one.");
        }

        // The sustain, release, maximum evidence and impulse window durations must be above zero,
        // while pre-roll, post-roll and the merge window may be exactly zero.
        EnsurePositive(sustainedTriggerDuration, nameof(sustainedTriggerDuration));
        EnsurePositive(releaseDuration, nameof(releaseDuration));
        EnsureNonNegative(preRoll, nameof(preRoll));
        EnsureNonNegative(postRoll, nameof(postRoll));
        EnsureNonNegative(mergeWindow, nameof(mergeWindow));
        EnsurePositive(maximumEvidenceDuration, nameof(maximumEvidenceDuration));
        EnsurePositive(repeatingImpulseWindow, nameof(repeatingImpulseWindow));

        // The version is checked after the numeric arguments, so an invalid number is reported
        // before a blank version.
        Version = DomainGuard.Required(version, nameof(version));
        TriggerThresholdDecibelsA = triggerThresholdDecibelsA;
        SustainedTriggerDuration = sustainedTriggerDuration;
        ReleaseHysteresisDecibels = releaseHysteresisDecibels;
        ReleaseDuration = releaseDuration;
        PreRoll = preRoll;
        PostRoll = postRoll;
        MergeWindow = mergeWindow;
        MaximumEvidenceDuration = maximumEvidenceDuration;
        StrongImpulseOffsetDecibels = strongImpulseOffsetDecibels;
        RepeatingImpulseCount = repeatingImpulseCount;
        RepeatingImpulseWindow = repeatingImpulseWindow;
        UnknownClassificationThreshold = unknownClassificationThreshold;
    }

    public string Version { get; }

    public double TriggerThresholdDecibelsA { get; }

    public TimeSpan SustainedTriggerDuration { get; }

    public double ReleaseHysteresisDecibels { get; }

    /// <summary>
    /// With trigger 70 and hysteresis 5 this gives 65; zero hysteresis makes release equal to
    /// trigger.
    /// </summary>
    public double ReleaseThresholdDecibelsA => TriggerThresholdDecibelsA - ReleaseHysteresisDecibels;

    public TimeSpan ReleaseDuration { get; }

    public TimeSpan PreRoll { get; }

    public TimeSpan PostRoll { get; }

    public TimeSpan MergeWindow { get; }

    public TimeSpan MaximumEvidenceDuration { get; }

    public double StrongImpulseOffsetDecibels { get; }

    public int RepeatingImpulseCount { get; }

    public TimeSpan RepeatingImpulseWindow { get; }

    public double UnknownClassificationThreshold { get; }

    /// <summary>
    /// Zero passes this check.
    /// </summary>
    private static void EnsureNonNegative(TimeSpan value, string parameterName)
    {
        if (value < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName, value, "Duration cannot be negative.");
        }
    }

    /// <summary>
    /// Zero fails this check as well as negative values.
    /// </summary>
    private static void EnsurePositive(TimeSpan value, string parameterName)
    {
        if (value <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName, value, "Duration must be positive.");
        }
    }
}
