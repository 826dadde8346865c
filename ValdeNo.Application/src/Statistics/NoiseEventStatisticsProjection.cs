/*
 * Builds an immutable set of noise-event statistics from arrays and dictionaries that are already
 * computed, validates them, and then derives summary counts and durations from them. The
 * constructor runs in a fixed order. It first turns default arrays into empty ones and rejects
 * null reference inputs. It then checks contamination coverage and the Clean assessment. Only
 * after that does it compute the scalar aggregates, so a projection that is only partly valid is
 * never returned. Events feeds the overall totals, review, calibration and integrity counts. The
 * clean-trend set feeds a separate count, the duration, the peak level and the longest event.
 */
using System.Collections.Immutable;
using System.Globalization;
using ValdeNo.Application.Review;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Statistics;

/// <summary>All aggregates derived from one consistent statistics-read snapshot.</summary>
public sealed record NoiseEventStatisticsProjection
{
    /// <summary>
    /// Internal, so other code in this assembly builds the projection; the rules below are enforced
    /// at run time and are not only documented.
    /// </summary>
    internal NoiseEventStatisticsProjection(
        ImmutableArray<NoiseEventQueryItem> events,
        ImmutableArray<NoiseEventQueryItem> cleanTrendEvents,
        ImmutableArray<DailyNoiseEventStatistics> daily,
        ImmutableArray<HourlyNoiseEventStatistics> hourly,
        NoiseEventThresholdDurationStatistics thresholdDuration,
        ImmutableArray<NoiseEventCategoryStatistics> categories,
        NoiseEventSnapshotVariationStatistics snapshotVariations,
        ImmutableDictionary<NoiseEventId, MonitoringContaminationOverlay> eventContamination,
        MonitoringStatisticsContaminationSnapshot contamination)
    {
        // An ImmutableArray that is default (uninitialized) would throw on enumeration or Length,
        // so each array input is replaced with Empty here.
        Events = events.IsDefault ? ImmutableArray<NoiseEventQueryItem>.Empty : events;
        var primaryTrendEvents = cleanTrendEvents.IsDefault
            ? ImmutableArray<NoiseEventQueryItem>.Empty
            : cleanTrendEvents;
        Daily = daily.IsDefault ? ImmutableArray<DailyNoiseEventStatistics>.Empty : daily;
        Hourly = hourly.IsDefault ? ImmutableArray<HourlyNoiseEventStatistics>.Empty : hourly;
        // A default or empty hourly array is turned into Empty above and so fails this check too;
        // exactly 24 buckets are required, one per hour of the day.
        if (Hourly.Length != 24)
        {
            throw new ArgumentException(
                "Hourly statistics must retain exactly 24 hourly buckets.",
                nameof(hourly));
        }
        ThresholdDuration = thresholdDuration ?? throw new ArgumentNullException(nameof(thresholdDuration));
        Categories = categories.IsDefault ? ImmutableArray<NoiseEventCategoryStatistics>.Empty : categories;
        SnapshotVariations = snapshotVariations ?? throw new ArgumentNullException(nameof(snapshotVariations));
        EventContamination = eventContamination ?? throw new ArgumentNullException(nameof(eventContamination));
        Contamination = contamination ?? throw new ArgumentNullException(nameof(contamination));
        // Validate runs only after the null check, so a null snapshot reports
        // ArgumentNullException rather than failing inside Validate.
        Contamination.Validate();

        // One strict projection must own complete contamination coverage
        // rather than relying on convention.
        foreach (var item in Events)
        {
            // Only key presence is checked here; any assessment is accepted for an event in
            // Events.
            if (!EventContamination.ContainsKey(item.Event.Id))
            {
                throw new ArgumentException(
                    "Every statistics event requires an explicit contamination assessment.",
                    nameof(eventContamination));
            }
        }
        foreach (var item in primaryTrendEvents)
        {
            // A clean-trend item fails if it has no overlay or if its overlay is anything other
            // than Clean, for example ContaminatedOrUnknown.
            if (
                !EventContamination.TryGetValue(item.Event.Id, out var overlay) ||
                overlay.Assessment != MonitoringContaminationAssessment.Clean
            )
            {
                throw new ArgumentException(
                    "Pure-external trend inputs require an explicit Clean assessment.",
                    nameof(cleanTrendEvents));
            }
        }

        // These aggregates run only after every check above has passed.
        EventCount = Events.Length;
        TotalDuration = SumDurations(Events);
        CleanTrendEventCount = primaryTrendEvents.Length;
        CleanTrendTotalDuration = SumDurations(primaryTrendEvents);
        // The result is null when there are no clean-trend events, so callers can tell "no data"
        // apart from a real level.
        PeakDecibelsA = primaryTrendEvents.IsEmpty
            ? null
            : primaryTrendEvents.Max(item => item.Event.Levels.PeakDecibelsA);
        // Ties are broken by the earliest start and then by the smallest Id.Value. Two 30 s events
        // that start at the same moment are resolved by Id, so the result is stable across runs.
        LongestEvent = primaryTrendEvents.IsEmpty
            ? null
            : primaryTrendEvents
                .OrderByDescending(item => item.Event.Duration)
                .ThenBy(item => item.Event.StartedAtUtc)
                .ThenBy(item => item.Event.Id.Value)
                .First();
        ReviewedEventCount = Events.Count(item => item.IsReviewed);
        // This is derived by subtraction rather than counted, so Reviewed plus Unreviewed always
        // equals EventCount.
        UnreviewedEventCount = EventCount - ReviewedEventCount;
        HomeActivityReviewCount = Events.Count(item =>
            item.ReviewDisposition == UserEventReviewDisposition.HomeActivity);
        PossibleExternalReviewCount = Events.Count(item =>
            item.ReviewDisposition == UserEventReviewDisposition.PossibleExternal);
        UnknownReviewCount = Events.Count(item =>
            item.ReviewDisposition == UserEventReviewDisposition.Unknown);
        FalsePositiveReviewCount = Events.Count(item =>
            item.ReviewDisposition == UserEventReviewDisposition.FalsePositive);
        UncalibratedEventCount = Events.Count(item =>
            item.Event.Levels.CalibrationStatus == CalibrationStatus.Uncalibrated);
        AutomaticallyCalibratedEventCount = Events.Count(item =>
            item.Event.Levels.CalibrationStatus == CalibrationStatus.AutomaticallyCalibrated);
        ReferenceCalibratedEventCount = Events.Count(item =>
            item.Event.Levels.CalibrationStatus == CalibrationStatus.ReferenceCalibrated);
        // Limited needs metadata marked Available and a non-None integrity state. Unavailable
        // metadata is counted separately below, so one event never falls into both counts.
        IntegrityLimitedEventCount = Events.Count(item =>
            item.Event.Metadata.Availability == EventMetadataAvailability.Available &&
            item.Event.Integrity != EventIntegrityState.None);
        IntegrityNotProvidedEventCount = Events.Count(item =>
            item.Event.Metadata.Availability == EventMetadataAvailability.Unavailable);
    }

    public ImmutableArray<NoiseEventQueryItem> Events { get; }
    public ImmutableArray<DailyNoiseEventStatistics> Daily { get; }
    public ImmutableArray<HourlyNoiseEventStatistics> Hourly { get; }
    public NoiseEventThresholdDurationStatistics ThresholdDuration { get; }
    public ImmutableArray<NoiseEventCategoryStatistics> Categories { get; }
    public NoiseEventSnapshotVariationStatistics SnapshotVariations { get; }
    public ImmutableDictionary<NoiseEventId, MonitoringContaminationOverlay> EventContamination { get; }
    public MonitoringStatisticsContaminationSnapshot Contamination { get; }
    /// <summary>
    /// An event with no entry gets ContaminatedOrUnknown with a null second argument rather than an
    /// exception.
    /// </summary>
    public MonitoringContaminationOverlay GetEventContamination(NoiseEventId eventId) =>
        EventContamination.TryGetValue(eventId, out var overlay)
            ? overlay
            : new MonitoringContaminationOverlay(MonitoringContaminationAssessment.ContaminatedOrUnknown, null);
    public int EventCount { get; }
    public TimeSpan TotalDuration { get; }
    public int CleanTrendEventCount { get; }
    public TimeSpan CleanTrendTotalDuration { get; }
    public double? PeakDecibelsA { get; }
    public NoiseEventQueryItem? LongestEvent { get; }
    public int ReviewedEventCount { get; }
    public int UnreviewedEventCount { get; }
    public int HomeActivityReviewCount { get; }
    public int PossibleExternalReviewCount { get; }
    public int UnknownReviewCount { get; }
    public int FalsePositiveReviewCount { get; }
    public int UncalibratedEventCount { get; }
    public int AutomaticallyCalibratedEventCount { get; }
    public int ReferenceCalibratedEventCount { get; }
    public int IntegrityLimitedEventCount { get; }
    public int IntegrityNotProvidedEventCount { get; }
    /// <summary>
    /// The counts are formatted with InvariantCulture, so the numbers in this Chinese text do not
    /// change with the machine's locale.
    /// </summary>
    public string GroupingNotice =>
        "日期和时段按事件保存时的起始本地 UTC 偏移分组；旧记录使用 UTC。" +
        "每条已保存高噪事件按保存的单调持续时长在实际重叠的日历小时之间分摊；" +
        "不会使用当前电脑时区重解释历史记录。当前筛选匹配全部记录 " +
        EventCount.ToString(CultureInfo.InvariantCulture) +
        " 条，全部计入总数、昼夜、趋势和日历；其中 " +
        CleanTrendEventCount.ToString(CultureInfo.InvariantCulture) +
        " 条明确未受本机播放影响的记录，另用于阈值、类别、峰值和最长事件分析。";

    private static TimeSpan SumDurations(ImmutableArray<NoiseEventQueryItem> events)
    {
        long ticks = 0;
        foreach (var item in events)
        {
            // The addition is checked, so a sum past long.MaxValue ticks throws OverflowException
            // instead of wrapping. For example, 90 s and 30 s give 1,200,000,000 ticks, which is 2
            // minutes.
            ticks = checked(ticks + item.Event.Duration.Ticks);
        }
        return TimeSpan.FromTicks(ticks);
    }
}
