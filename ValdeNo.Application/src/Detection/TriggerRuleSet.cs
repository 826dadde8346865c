/*
 * Holds the thresholds and durations that drive trigger analysis, each range-checked once in the
 * constructor, so every instance that exists already satisfies those rules. Values arrive either
 * directly, from CreateStandard with fixed defaults around a caller's threshold and impact delta,
 * or copied from a core rule snapshot by FromSnapshot. The AlgorithmVersion string travels with
 * the values, and FromSnapshot joins the current identifier and the snapshot version with a slash.
 */
namespace ValdeNo.Application.Detection;

/// <summary>
/// Versioned, immutable trigger and evidence thresholds used to analyse a
/// monotonic decibel timeline.
/// </summary>
public sealed record TriggerRuleSet
{
    /// <summary>The algorithm identifier recorded on every derived analysis.</summary>
    public const string CurrentAlgorithmVersion = "trigger-v1";

    public TriggerRuleSet(
        double thresholdDba,
        double strongImpactDeltaDb,
        TimeSpan sustainedDuration,
        int repeatedImpactCount,
        TimeSpan repeatedImpactWindow,
        double releaseHysteresisDb,
        TimeSpan releaseDuration,
        TimeSpan preRollDuration,
        TimeSpan postRollDuration,
        TimeSpan mergeWindow,
        TimeSpan evidenceSegmentLimit,
        string algorithmVersion = CurrentAlgorithmVersion)
    {
        // The threshold is only checked for being finite, so zero and negative values are
        // accepted.
        if (!double.IsFinite(thresholdDba)) throw new ArgumentOutOfRangeException(nameof(thresholdDba));
        // The finite check must come before the positive check, because NaN compares false against
        // zero and would pass ThrowIfLessThanOrEqual unnoticed.
        if (!double.IsFinite(strongImpactDeltaDb)) throw new ArgumentOutOfRangeException(nameof(strongImpactDeltaDb));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(strongImpactDeltaDb, 0, nameof(strongImpactDeltaDb));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(sustainedDuration, TimeSpan.Zero, nameof(sustainedDuration));
        // Counts below two are rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(repeatedImpactCount, 2, nameof(repeatedImpactCount));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(repeatedImpactWindow, TimeSpan.Zero, nameof(repeatedImpactWindow));
        if (!double.IsFinite(releaseHysteresisDb)) throw new ArgumentOutOfRangeException(nameof(releaseHysteresisDb));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(releaseHysteresisDb, 0, nameof(releaseHysteresisDb));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(releaseDuration, TimeSpan.Zero, nameof(releaseDuration));
        // Checking Ticks allows a zero pre-roll or post-roll but rejects any negative span.
        ArgumentOutOfRangeException.ThrowIfNegative(preRollDuration.Ticks, nameof(preRollDuration));
        ArgumentOutOfRangeException.ThrowIfNegative(postRollDuration.Ticks, nameof(postRollDuration));
        // The merge window must be at least as long as the post-roll, and equal is allowed; the
        // standard 20 seconds against 10 passes, while a 5 second merge window with a 10 second
        // post-roll throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(mergeWindow, postRollDuration, nameof(mergeWindow));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(evidenceSegmentLimit, TimeSpan.Zero, nameof(evidenceSegmentLimit));
        // Null, empty or whitespace versions throw; an accepted value is stored untrimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(algorithmVersion);

        ThresholdDba = thresholdDba;
        StrongImpactDeltaDb = strongImpactDeltaDb;
        SustainedDuration = sustainedDuration;
        RepeatedImpactCount = repeatedImpactCount;
        RepeatedImpactWindow = repeatedImpactWindow;
        ReleaseHysteresisDb = releaseHysteresisDb;
        ReleaseDuration = releaseDuration;
        PreRollDuration = preRollDuration;
        PostRollDuration = postRollDuration;
        MergeWindow = mergeWindow;
        EvidenceSegmentLimit = evidenceSegmentLimit;
        AlgorithmVersion = algorithmVersion;
    }

    public double ThresholdDba { get; }

    public double StrongImpactDeltaDb { get; }

    public TimeSpan SustainedDuration { get; }

    public int RepeatedImpactCount { get; }

    public TimeSpan RepeatedImpactWindow { get; }

    public double ReleaseHysteresisDb { get; }

    public TimeSpan ReleaseDuration { get; }

    public TimeSpan PreRollDuration { get; }

    public TimeSpan PostRollDuration { get; }

    public TimeSpan MergeWindow { get; }

    public TimeSpan EvidenceSegmentLimit { get; }

    public string AlgorithmVersion { get; }

    /// <summary>
    /// The fixed values (2 s sustained, 3 impacts within 10 s, 4 dB hysteresis held 5 s, 10 s
    /// pre-roll and post-roll, 20 s merge, 15 min evidence limit) already pass the constructor
    /// checks, so only the caller's threshold and delta can fail, for example a delta of zero.
    /// </summary>
    public static TriggerRuleSet CreateStandard(double thresholdDba, double strongImpactDeltaDb) =>
        new(
            thresholdDba,
            strongImpactDeltaDb,
            TimeSpan.FromSeconds(2),
            repeatedImpactCount: 3,
            repeatedImpactWindow: TimeSpan.FromSeconds(10),
            releaseHysteresisDb: 4,
            releaseDuration: TimeSpan.FromSeconds(5),
            preRollDuration: TimeSpan.FromSeconds(10),
            postRollDuration: TimeSpan.FromSeconds(10),
            mergeWindow: TimeSpan.FromSeconds(20),
            evidenceSegmentLimit: TimeSpan.FromMinutes(15),
            CurrentAlgorithmVersion);

    public static TriggerRuleSet FromSnapshot(Core.Rules.NoiseRuleSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Snapshot values go through the same constructor checks, so an out-of-range snapshot
        // throws rather than yielding a rule set; a snapshot version of 7 produces the version
        // string trigger-v1/7.
        return new(
            snapshot.TriggerThresholdDecibelsA,
            snapshot.StrongImpulseOffsetDecibels,
            snapshot.SustainedTriggerDuration,
            snapshot.RepeatingImpulseCount,
            snapshot.RepeatingImpulseWindow,
            snapshot.ReleaseHysteresisDecibels,
            snapshot.ReleaseDuration,
            snapshot.PreRoll,
            snapshot.PostRoll,
            snapshot.MergeWindow,
            snapshot.MaximumEvidenceDuration,
            $"{CurrentAlgorithmVersion}/{snapshot.Version}");
    }
}
