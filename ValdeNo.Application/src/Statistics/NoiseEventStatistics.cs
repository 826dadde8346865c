using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Statistics;

/// <summary>
/// Distinguishes a calculated zero from a subtotal that cannot be computed
/// from the available durable threshold-duration data.
/// </summary>
public enum NoiseEventThresholdDurationAvailability
{
    /// <summary>
    /// All included events expose a complete continuous supra-threshold curve.
    /// </summary>
    Available,
    /// <summary>
    /// The included events provide no threshold used for the requested subtotal.
    /// </summary>
    ThresholdNotProvided,
    /// <summary>
    /// At least one threshold is present but at least one curve cannot be
    /// verified as a coherent complete sequence.
    /// </summary>
    IncompleteCurve,
    /// <summary>
    /// No event matched the scope, so there is nothing to total.
    /// </summary>
    NoMatchingEvents,
    NoCandidateEvents = NoMatchingEvents,
    PartialThresholdNotProvided = ThresholdNotProvided,
    PartialCurveUnavailable = IncompleteCurve
}

/// <summary>
/// Provenance-aware duration subtotal for a single captured threshold.
/// </summary>
/// <remarks>
/// Missing or incomplete threshold curves are never counted as zero supra-threshold
/// duration. A subtotal remains computable from verified evidence even when some
/// events in the same scope lack a threshold or have incomplete curves.
/// </remarks>
public sealed record NoiseEventThresholdDurationStatistics
{
    /// <summary>
    /// The constructors are internal, so only this assembly can create these statistics and every
    /// instance has passed the checks below.
    /// </summary>
    internal NoiseEventThresholdDurationStatistics(
        NoiseEventThresholdDurationAvailability availability,
        TimeSpan computableSubtotal,
        int completeEventCount,
        int thresholdNotProvidedEventCount,
        int incompleteCurveEventCount)
    {
        // Enum.IsDefined rejects values cast from integers outside the declared members, so
        // TotalDurationAboveThreshold only ever sees one of the three known states.
        if (!Enum.IsDefined(availability))
        {
            throw new ArgumentOutOfRangeException(
                nameof(availability),
                availability,
                "Unknown threshold-duration availability.");
        }
        // Only negative values are rejected. The counts are not required to agree with
        // availability, so an Available result with zero complete events and a zero subtotal is
        // accepted.
        if (computableSubtotal < TimeSpan.Zero
            || completeEventCount < 0
            || thresholdNotProvidedEventCount < 0
            || incompleteCurveEventCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(computableSubtotal),
                "Threshold-duration statistics cannot contain negative values.");
        }

        Availability = availability;
        ComputableSubtotal = computableSubtotal;
        CompleteEventCount = completeEventCount;
        ThresholdNotProvidedEventCount = thresholdNotProvidedEventCount;
        IncompleteCurveEventCount = incompleteCurveEventCount;
    }

    /// <summary>
    /// Availability of the returned subtotal.
    /// </summary>
    public NoiseEventThresholdDurationAvailability Availability { get; }

    /// <summary>
    /// Verified subtotal of complete supra-threshold time.
    /// </summary>
    public TimeSpan ComputableSubtotal { get; }

    /// <summary>
    /// Number of events whose durable curves were complete.
    /// </summary>
    public int CompleteEventCount { get; }

    /// <summary>
    /// Number of events that have no threshold-duration metric source.
    /// </summary>
    public int ThresholdNotProvidedEventCount { get; }

    /// <summary>
    /// Number of events whose threshold is present but curve is incomplete.
    /// </summary>
    public int IncompleteCurveEventCount { get; }

    /// <summary>
    /// Calculated subtotal, or <see langword="null"/> when a complete subtotal
    /// cannot be distinguished from missing evidence.
    /// </summary>
    public TimeSpan? TotalDurationAboveThreshold =>
        Availability == NoiseEventThresholdDurationAvailability.Available
            ? ComputableSubtotal
            : null;
}

/// <summary>
/// Count breakdown for one interpretation category.
/// </summary>
public sealed record NoiseEventCategoryStatistics
{
    /// <summary>
    /// Construction fails unless the category is a defined member and the source breakdown is
    /// complete and non-negative.
    /// </summary>
    internal NoiseEventCategoryStatistics(
        NoiseEventCategory category,
        int eventCount,
        int durableAvailableCount,
        int durableUnknownCount,
        int durableUnavailableCount,
        int captureSnapshotCount,
        int notAnalyzedCount)
    {
        // The five source counts must add up exactly to eventCount, so every event in a category
        // is assigned to exactly one source. For example, 4 available, 1 unknown, 0 unavailable, 2
        // snapshot and 3 not analyzed require an eventCount of 10. Int addition can overflow and
        // wrap, so callers should keep the counts well below int.MaxValue.
        if (!Enum.IsDefined(category)
            || eventCount < 0
            || durableAvailableCount < 0
            || durableUnknownCount < 0
            || durableUnavailableCount < 0
            || captureSnapshotCount < 0
            || notAnalyzedCount < 0
            || eventCount != durableAvailableCount
                + durableUnknownCount
                + durableUnavailableCount
                + captureSnapshotCount
                + notAnalyzedCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(eventCount),
                "Category statistics must contain a non-negative complete source breakdown.");
        }

        Category = category;
        EventCount = eventCount;
        DurableAvailableCount = durableAvailableCount;
        DurableUnknownCount = durableUnknownCount;
        DurableUnavailableCount = durableUnavailableCount;
        CaptureSnapshotCount = captureSnapshotCount;
        NotAnalyzedCount = notAnalyzedCount;
    }

    /// <summary>
    /// Evidence category.
    /// </summary>
    public NoiseEventCategory Category { get; }

    /// <summary>
    /// Total number of events in the category.
    /// </summary>
    public int EventCount { get; }

    /// <summary>
    /// Number of category members described by explicit durable evidence.
    /// </summary>
    public int DurableAvailableCount { get; }

    /// <summary>
    /// Number of durable category members specifically lacking M-Weighted
    /// evidence.
    /// </summary>
    public int DurableUnknownCount { get; }

    /// <summary>
    /// Number of durable category members that are definitely not available.
    /// </summary>
    public int DurableUnavailableCount { get; }

    /// <summary>
    /// Number of category members described only by capture-time evidence.
    /// </summary>
    public int CaptureSnapshotCount { get; }

    /// <summary>
    /// Number of captured category members not yet analyzed.
    /// </summary>
    public int NotAnalyzedCount { get; }
}

/// <summary>
/// Counts of distinguishable snapshot source chains present in a scoped set of
/// interpretations. One event can contribute to more than one count when it
/// has multiple source-chain versions.
/// </summary>
public sealed record NoiseEventSnapshotVariationStatistics
{
    /// <summary>
    /// HasVariation becomes true only when a count exceeds one. A single chain, or none, counts as
    /// no variation.
    /// </summary>
    internal NoiseEventSnapshotVariationStatistics(
        int deviceSnapshotCount,
        int estimationSnapshotCount,
        int calibrationSnapshotCount)
    {
        // Each count is the number of distinct chains and may exceed the number of events, because
        // one event can contribute several chain versions. Zero is accepted and means that source
        // never appeared in scope.
        if (deviceSnapshotCount < 0 || estimationSnapshotCount < 0 || calibrationSnapshotCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(deviceSnapshotCount),
                "Snapshot variation counts cannot be negative.");
        }

        DeviceSnapshotCount = deviceSnapshotCount;
        EstimationSnapshotCount = estimationSnapshotCount;
        CalibrationSnapshotCount = calibrationSnapshotCount;
    }

    /// <summary>
    /// Number of distinct device snapshot source chains.
    /// </summary>
    public int DeviceSnapshotCount { get; }

    /// <summary>
    /// Number of distinct estimation snapshot source chains.
    /// </summary>
    public int EstimationSnapshotCount { get; }

    /// <summary>
    /// Number of distinct calibration snapshot source chains.
    /// </summary>
    public int CalibrationSnapshotCount { get; }

    /// <summary>
    /// Whether any snapshot source has within-scope variation.
    /// </summary>
    public bool HasVariation =>
        DeviceSnapshotCount > 1 || EstimationSnapshotCount > 1 || CalibrationSnapshotCount > 1;
}

/// <summary>
/// Daily rollup of locally detected noise events.
/// </summary>
public sealed record DailyNoiseEventStatistics
{
    /// <summary>
    /// Daily buckets always hold at least one event, while hourly buckets may be empty.
    /// </summary>
    internal DailyNoiseEventStatistics(
        DateOnly date,
        ImmutableArray<NoiseEventId> eventIds,
        TimeSpan totalDuration,
        double peakDecibelsA,
        NoiseEventId longestEventId,
        TimeSpan longestEventDuration)
    {
        // A daily bucket exists only for days with events. A default array is rejected together
        // with an empty one, so EventCount can always read Length. The duration, peak and
        // longest-event values are stored without any range or consistency checks.
        if (eventIds.IsDefaultOrEmpty)
        {
            throw new ArgumentException(
                "A populated daily bucket requires at least one event.",
                nameof(eventIds));
        }

        Date = date;
        EventIds = eventIds;
        TotalDuration = totalDuration;
        PeakDecibelsA = peakDecibelsA;
        LongestEventId = longestEventId;
        LongestEventDuration = longestEventDuration;
    }

    /// <summary>
    /// Local calendar day.
    /// </summary>
    public DateOnly Date { get; }

    /// <summary>
    /// Completed events included in this bucket.
    /// </summary>
    public ImmutableArray<NoiseEventId> EventIds { get; }

    /// <summary>
    /// Number of completed events.
    /// </summary>
    public int EventCount => EventIds.Length;

    /// <summary>
    /// Sum of contiguous active frame durations.
    /// </summary>
    public TimeSpan TotalDuration { get; }

    /// <summary>
    /// Highest completed-event interval peak.
    /// </summary>
    public double PeakDecibelsA { get; }

    /// <summary>
    /// Event with the longest contiguous active duration. Earlier start time
    /// breaks duration ties.
    /// </summary>
    public NoiseEventId LongestEventId { get; }

    /// <summary>
    /// Duration of <see cref="LongestEventId"/>.
    /// </summary>
    public TimeSpan LongestEventDuration { get; }
}

/// <summary>
/// Hourly slice of a day's detected noise events.
/// </summary>
public sealed record HourlyNoiseEventStatistics
{
    /// <summary>
    /// Hourly buckets may be empty so that a day can list all 24 hours, including the silent ones.
    /// </summary>
    internal HourlyNoiseEventStatistics(
        int hour,
        ImmutableArray<NoiseEventId> eventIds,
        TimeSpan totalDuration,
        double? peakDecibelsA)
    {
        // The range check runs before the event checks, so an invalid hour is reported even when
        // the other arguments are also invalid.
        if (hour < 0 || hour > 23)
        {
            throw new ArgumentOutOfRangeException(
                nameof(hour),
                hour,
                "An hourly bucket must be from 0 through 23.");
        }
        // A default array is normalized to empty here so that the empty check below and EventCount
        // never run against a default array, whose Length would throw.
        if (eventIds.IsDefault)
        {
            eventIds = ImmutableArray<NoiseEventId>.Empty;
        }
        // An empty bucket must report no peak, so a null peak is the only marker of an hour
        // without events. A non-empty bucket may still carry a null peak, because only the empty
        // case is rejected.
        if (eventIds.IsEmpty && peakDecibelsA is not null)
        {
            throw new ArgumentException(
                "An empty hourly bucket cannot have a peak value.",
                nameof(peakDecibelsA));
        }

        Hour = hour;
        EventIds = eventIds;
        TotalDuration = totalDuration;
        PeakDecibelsA = peakDecibelsA;
    }

    /// <summary>
    /// Local hour of day from 0 through 23.
    /// </summary>
    public int Hour { get; }

    /// <summary>
    /// Events grouped by interval start hour.
    /// </summary>
    public ImmutableArray<NoiseEventId> EventIds { get; }

    /// <summary>
    /// Number of grouped events.
    /// </summary>
    public int EventCount => EventIds.Length;

    /// <summary>
    /// Sum of grouped events' contiguous active durations.
    /// </summary>
    public TimeSpan TotalDuration { get; }

    /// <summary>
    /// Highest grouped completed-event interval peak, or <see langword="null"/>
    /// when the hour is empty.
    /// </summary>
    public double? PeakDecibelsA { get; }
}
