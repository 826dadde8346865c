/*
 * Wraps a validated range statistics snapshot as the statistics page's view model. The constructor
 * builds the per-hour items, the per-day items, the recent-occurrence items and the adaptive trend
 * once; the other members derive display text and flags from Source each time they are read.
 * CreateEmpty builds zero-count snapshots, either for the 30 local days ending today or for one
 * given day, and sends them through the same constructor.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using ValdeNo.Application.Statistics;

namespace ValdeNo.Presentation.Statistics;

// Immutable ViewModel for the high-noise statistics page.
public sealed class MonitoredHighNoiseStatisticsViewModel
{
    /// <summary>
    /// These arrays are filled once in the constructor and exposed through the read-only properties
    /// below.
    /// </summary>
    private readonly ImmutableArray<MonitoredHighNoiseHourlyStatisticsViewModel> _hourly;
    private readonly ImmutableArray<MonitoredHighNoiseDailyStatisticsViewModel> _daily;
    private readonly ImmutableArray<RecentMonitoredHighNoiseOccurrenceViewModel> _recentOccurrences;
    private readonly string _averageVolumeLabelText = "平均音量";
    private readonly string _peakLabelText = "最高阈值";
    private readonly string _emptyStateTitleText = "此范围尚未监测到高噪";
    private readonly string _emptyStateDescriptionText = "保持实时监测开启；声音达到当前阈值后会自动计入，无需保存录音。";

    public MonitoredHighNoiseStatisticsViewModel(
        MonitoredHighNoiseRangeStatisticsSnapshot snapshot)
    {
        Source = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        // Validate runs before any count is read. Each maximum defaults to 0 for an empty series
        // because Max throws on an empty sequence, and every item receives the maximum of its own
        // series.
        Source.Validate();
        var hourlyMaximum = Source.HourlyCounts.IsDefaultOrEmpty ? 0 : Source.HourlyCounts.Max(point => point.OccurrenceCount);
        _hourly = Source.HourlyCounts.Select(point => new MonitoredHighNoiseHourlyStatisticsViewModel(point, hourlyMaximum)).ToImmutableArray();
        var dailyMaximum = Source.DailyCounts.IsDefaultOrEmpty ? 0 : Source.DailyCounts.Max(point => point.OccurrenceCount);
        _daily = Source.DailyCounts.Select(point => new MonitoredHighNoiseDailyStatisticsViewModel(point, dailyMaximum)).ToImmutableArray();
        _recentOccurrences = Source.Occurrences.Select(occurrence => new RecentMonitoredHighNoiseOccurrenceViewModel(occurrence)).ToImmutableArray();
        // Trend creation throws on a total mismatch or on a missing rolling start, and that makes
        // the whole constructor fail.
        Trend = MonitoredHighNoiseAdaptiveTrendViewModel.Create(Source);
    }

    public static MonitoredHighNoiseStatisticsViewModel CreateEmpty()
    {
        // The machine's local time zone sets today's date. firstDate is today minus 29 days, so
        // the 30 days include today.
        var now = DateTimeOffset.UtcNow;
        var localTimeZone = TimeZoneInfo.Local;
        var localDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, localTimeZone).DateTime);
        return CreateEmptyRange(localDate.AddDays(-29), 30, now, localTimeZone.Id);
    }

    public static MonitoredHighNoiseStatisticsViewModel CreateEmpty(
        DateOnly localDate,
        DateTimeOffset observedAtUtc,
        string windowsTimeZoneId)
    {
        // Produces a single-day zero range for the caller's date, instant and zone.
        return CreateEmptyRange(localDate, 1, observedAtUtc, windowsTimeZoneId);
    }

    private static MonitoredHighNoiseStatisticsViewModel CreateEmptyRange(
        DateOnly firstDate,
        int dayCount,
        DateTimeOffset observedAtUtc,
        string windowsTimeZoneId)
    {
        var query = new MonitoredHighNoiseRangeStatisticsQuery(
            firstDate,
            dayCount,
            observedAtUtc.ToUniversalTime(),
            windowsTimeZoneId);
        // The empty snapshot gets one zero entry per day and 24 zero hourly entries, so the
        // trend's point total of 0 matches the range total of 0.
        var daily = Enumerable.Range(0, dayCount)
            .Select(index => new MonitoredHighNoiseRangeDailyCount(firstDate.AddDays(index), 0))
            .ToImmutableArray();
        var hourly = Enumerable.Range(0, 24)
            .Select(hour => new MonitoredHighNoiseRangeHourlyCount(hour, 0))
            .ToImmutableArray();
        // The range is inclusive at both ends: 30 days from firstDate ends at firstDate plus 29.
        var lastDate = firstDate.AddDays(dayCount - 1);
        return new MonitoredHighNoiseStatisticsViewModel(new MonitoredHighNoiseRangeStatisticsSnapshot(
            query,
            firstDate,
            lastDate,
            daily,
            hourly,
            0,
            0,
            null,
            null,
            ImmutableArray<MonitoredHighNoiseRangeOccurrence>.Empty,
            0));
    }

    public MonitoredHighNoiseRangeStatisticsSnapshot Source { get; }

    /// <summary>
    /// Rolling kinds show fixed text. Calendar ranges show one date when the first and last dates
    /// are equal, and a "from … to …" pair otherwise.
    /// </summary>
    public string AppliedDateRangeSummaryText => Source.Query.RangeKind switch
    {
        MonitoredHighNoiseStatisticsRangeKind.Last24Hours => "范围 过去 24 小时",
        MonitoredHighNoiseStatisticsRangeKind.Last7Days => "范围 过去 7 天",
        MonitoredHighNoiseStatisticsRangeKind.Last30Days => "范围 过去 30 天",
        _ => Source.FirstDate == Source.LastDate
            ? "日期 " + FormatDate(Source.FirstDate)
            : "日期 " + FormatDate(Source.FirstDate) + " 至 " + FormatDate(Source.LastDate)
    };
    public string AverageVolumeValueText => FormatMetricValue(Source.AverageMonitoredDecibelsA);
    public string AverageVolumeLabelText => _averageVolumeLabelText;
    public string PeakValueText => FormatMetricValue(Source.MaximumMonitoredThresholdDecibelsA);
    public string PeakLabelText => _peakLabelText;
    public int OccurrenceCount => Source.RangeTotalCount;
    public string OccurrenceCountText => OccurrenceCount.ToString(CultureInfo.InvariantCulture);
    public int MeasuredOccurrenceCount => Source.OccurrencesWithLevelDataCount;
    /// <summary>
    /// Zero valid monitored duration selects the notice that no metrics are available.
    /// </summary>
    public string MeasuredScopeText => Source.MonitoredValidDurationTicks == 0
        ? "当前范围暂无有效普通监测音量"
        : "平均音量与最高阈值来自正常监测，与是否保存高噪录音无关";
    public ImmutableArray<MonitoredHighNoiseHourlyStatisticsViewModel> Hourly => _hourly;
    public ImmutableArray<MonitoredHighNoiseDailyStatisticsViewModel> Daily => _daily;
    public ImmutableArray<RecentMonitoredHighNoiseOccurrenceViewModel> RecentOccurrences => _recentOccurrences;
    public MonitoredHighNoiseAdaptiveTrendViewModel Trend { get; }
    public bool HasOccurrences => OccurrenceCount > 0;
    public bool HasNoOccurrences => !HasOccurrences;
    public bool HasMeasuredOccurrences => MeasuredOccurrenceCount > 0;
    public bool HasMonitoredMetrics => Source.MonitoredValidDurationTicks > 0;
    public string EmptyStateTitleText => _emptyStateTitleText;
    public string EmptyStateDescriptionText => _emptyStateDescriptionText;

    /// <summary>
    /// These aliases return the same texts as EmptyStateTitleText and EmptyStateDescriptionText.
    /// </summary>
    public string EmptyStateTitle => EmptyStateTitleText;
    public string EmptyStateDescription => EmptyStateDescriptionText;

    private static string FormatDate(DateOnly date)
    {
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string FormatMetricValue(double? value)
    {
        // "0.#" keeps at most one rounded decimal, so 62.46 prints as "62.5" and 60.0 prints as
        // "60"; a null value shows a dash.
        return value is { } actual ? actual.ToString("0.#", CultureInfo.InvariantCulture) : "—";
    }
}
