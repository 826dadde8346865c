/*
 * Turns a range statistics snapshot into a chart-ready trend of labelled count points, and picks
 * the bucketing from the query's range kind. The rolling 24-hour, 7-day and 30-day kinds re-bucket
 * raw occurrences by the time elapsed since the exact UTC start. Other ranges reuse the snapshot's
 * precomputed hourly counts (single day) or daily counts. Each builder formats axis labels and
 * per-point summary text, then passes the points to the private constructor. That constructor
 * derives the total and the maximum, and it rejects any trend whose point total differs from the
 * snapshot's range total.
 */
using System.Collections.Immutable;
using System.Globalization;
using ValdeNo.Application.Statistics;

namespace ValdeNo.Presentation.Statistics;

// One adaptive high-noise trend.
public sealed class MonitoredHighNoiseAdaptiveTrendViewModel
{
    /// <summary>
    /// The constructor is the check that bucketing kept every occurrence: an occurrence that a
    /// builder's range test dropped would make the sum fall short of expectedTotalCount and throw.
    /// Empty or default arrays are rejected first because Max throws on an empty sequence.
    /// </summary>
    private MonitoredHighNoiseAdaptiveTrendViewModel(
        MonitoredHighNoiseTrendMode mode,
        string titleText,
        string subtitleText,
        ImmutableArray<MonitoredHighNoiseAdaptiveTrendPointViewModel> points,
        int expectedTotalCount)
    {
        if (points.IsDefaultOrEmpty)
        {
            throw new ArgumentException("An adaptive monitored trend requires at least one point.", nameof(points));
        }
        ArgumentOutOfRangeException.ThrowIfNegative(expectedTotalCount);

        Mode = mode;
        TitleText = titleText;
        SubtitleText = subtitleText;
        Points = points;
        TotalCount = points.Sum(point => point.Count);
        MaximumCount = points.Max(point => point.Count);
        if (TotalCount != expectedTotalCount)
        {
            throw new InvalidOperationException("The adaptive monitored trend total must equal the selected range occurrence count.");
        }
        // Invariant formatting keeps the count free of group separators, so 1234 prints as "1234".
        SummaryText = "共 " + TotalCount.ToString(CultureInfo.InvariantCulture) + " 次";
    }

    public MonitoredHighNoiseTrendMode Mode { get; }
    public string TitleText { get; }
    public string SubtitleText { get; }
    public ImmutableArray<MonitoredHighNoiseAdaptiveTrendPointViewModel> Points { get; }
    public int TotalCount { get; }
    public int MaximumCount { get; }
    public string SummaryText { get; }

    internal static MonitoredHighNoiseAdaptiveTrendViewModel Create(
        MonitoredHighNoiseRangeStatisticsSnapshot source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Rolling kinds are matched first; any other kind with a DayCount of 1 gets local hourly
        // buckets, and every remaining case gets local daily buckets.
        return source.Query.RangeKind switch
        {
            MonitoredHighNoiseStatisticsRangeKind.Last24Hours => CreateRollingHourly(source),
            MonitoredHighNoiseStatisticsRangeKind.Last7Days => CreateSevenDayDayNight(source),
            MonitoredHighNoiseStatisticsRangeKind.Last30Days => CreateRollingDaily(source),
            _ when source.Query.DayCount == 1 => CreateHourly(source),
            _ => CreateDaily(source)
        };
    }

    private static MonitoredHighNoiseAdaptiveTrendViewModel CreateRollingHourly(
        MonitoredHighNoiseRangeStatisticsSnapshot source)
    {
        // Rolling buckets are offsets from an exact instant, so a null start throws instead of
        // falling back to calendar days.
        if (source.Query.StartInclusiveUtc is not { } start)
        {
            throw new InvalidOperationException("A rolling 24-hour trend requires an exact UTC start.");
        }

        var hours = new int[24];
        foreach (var occurrence in source.Occurrences)
        {
            var elapsed = occurrence.DetectedAtUtc - start;
            // The bucket is the floor of the hours elapsed since start, so an occurrence 2h30m
            // after start goes to bucket 2. An occurrence exactly 24 h after start would floor to
            // 24, so it is folded into 23, which makes the window's end inclusive. Occurrences
            // before start or beyond the end are skipped.
            var index = elapsed == TimeSpan.FromHours(24) ? 23 : (int)Math.Floor(elapsed.TotalHours);
            if (index is >= 0 and < 24)
            {
                // checked makes an overflowing count throw OverflowException instead of wrapping
                // to a negative value.
                hours[index] = checked(hours[index] + 1);
            }
        }

        // FindSystemTimeZoneById throws if the id is not a known system zone.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(source.Query.WindowsTimeZoneId);
        var points = ImmutableArray.CreateBuilder<MonitoredHighNoiseAdaptiveTrendPointViewModel>(24);
        for (var index = 0; index < 24; index++)
        {
            var bucketStart = start.AddHours(index);
            // The last bucket ends at ObservedAtUtc rather than start plus 24 h, so its summary
            // shows the observation moment as the end.
            var bucketEnd = index == 23 ? source.Query.ObservedAtUtc : start.AddHours(index + 1);
            var localStart = TimeZoneInfo.ConvertTime(bucketStart, timeZone);
            var localEnd = TimeZoneInfo.ConvertTime(bucketEnd, timeZone);
            // Only indices 0, 3, 6 … 21 get an axis label, which gives eight labels; the other
            // points carry an empty string.
            var axisLabel = index % 3 == 0
                ? localStart.ToString("HH:mm", CultureInfo.InvariantCulture)
                : string.Empty;
            // The summary pairs the local start and end of the bucket as "M/d HH:mm", followed by
            // the count, so a bucket that crosses midnight still shows both dates.
            points.Add(new MonitoredHighNoiseAdaptiveTrendPointViewModel(
                axisLabel,
                hours[index],
                localStart.ToString("M/d HH:mm", CultureInfo.InvariantCulture)
                    + "—"
                    + localEnd.ToString("M/d HH:mm", CultureInfo.InvariantCulture)
                    + " · "
                    + hours[index].ToString(CultureInfo.InvariantCulture)
                    + " 次"));
        }

        // MoveToImmutable requires the builder's count to equal its capacity of 24, which the loop
        // above fills exactly.
        return new MonitoredHighNoiseAdaptiveTrendViewModel(
            MonitoredHighNoiseTrendMode.Hourly,
            "过去 24 小时高噪触发趋势",
            "按连续 1 小时时段聚合 · 次数",
            points.MoveToImmutable(),
            source.RangeTotalCount);
    }

    private static MonitoredHighNoiseAdaptiveTrendViewModel CreateHourly(
        MonitoredHighNoiseRangeStatisticsSnapshot source)
    {
        // Points follow the order of HourlyCounts. D2 pads hour 3 to "03:00", and the end hour
        // wraps through modulo, so hour 23 reads "23:00—00:00".
        var points = source.HourlyCounts.Select(hour =>
        {
            var axisLabel = hour.HourOfDay % 3 == 0
                ? hour.HourOfDay.ToString("D2", CultureInfo.InvariantCulture) + ":00"
                : string.Empty;
            var count = hour.OccurrenceCount;
            return new MonitoredHighNoiseAdaptiveTrendPointViewModel(
                axisLabel,
                count,
                hour.HourOfDay.ToString("D2", CultureInfo.InvariantCulture)
                    + ":00—"
                    + ((hour.HourOfDay + 1) % 24).ToString("D2", CultureInfo.InvariantCulture)
                    + ":00 · "
                    + hour.OccurrenceCount.ToString(CultureInfo.InvariantCulture)
                    + " 次");
        }).ToImmutableArray();
        var singleLocalDay = source.Query.DayCount == 1;
        var title = singleLocalDay
            ? "24 小时高噪触发趋势"
            : "所选范围高噪触发小时分布";
        // For several days, the subtitle embeds DayCount.
        var subtitle = singleLocalDay
            ? "按触发确认时刻的本地小时聚合 · 次数"
            : "所选 " + source.Query.DayCount.ToString(CultureInfo.InvariantCulture) + " 天按本地时钟 0–23 时合并统计 · 次数";
        return new MonitoredHighNoiseAdaptiveTrendViewModel(
            MonitoredHighNoiseTrendMode.Hourly,
            title,
            subtitle,
            points,
            source.RangeTotalCount);
    }

    private static MonitoredHighNoiseAdaptiveTrendViewModel CreateSevenDayDayNight(
        MonitoredHighNoiseRangeStatisticsSnapshot source)
    {
        if (source.Query.StartInclusiveUtc is not { } start)
        {
            throw new InvalidOperationException("A rolling seven-day trend requires an exact UTC start.");
        }

        // Each of the seven 24-hour buckets keeps separate day and night counts; they become 14
        // points, with the day point before the night point of each bucket.
        var day = new int[7];
        var night = new int[7];
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(source.Query.WindowsTimeZoneId);
        foreach (var occurrence in source.Occurrences)
        {
            var elapsed = occurrence.DetectedAtUtc - start;
            // This uses the same floor-and-fold indexing as the hourly trend: exactly 7 days after
            // start goes into bucket 6, and anything outside 0–6 is skipped.
            var index = elapsed == TimeSpan.FromDays(7) ? 6 : (int)Math.Floor(elapsed.TotalDays);
            if (index is < 0 or >= 7)
            {
                continue;
            }

            // Local 06:00-21:59 counts as day, 22:00-05:59 as night.
            var local = TimeZoneInfo.ConvertTime(occurrence.DetectedAtUtc, timeZone);
            // The test uses the local wall-clock hour of the occurrence, not its elapsed offset,
            // so hour 21 counts as day and hour 22 as night.
            var target = local.Hour >= 6 && local.Hour <= 21 ? day : night;
            target[index] = checked(target[index] + 1);
        }

        var points = ImmutableArray.CreateBuilder<MonitoredHighNoiseAdaptiveTrendPointViewModel>(14);
        for (var index = 0; index < 7; index++)
        {
            // Each bucket is labelled with the local calendar date of its end boundary. For
            // example, with a start at local 15:00, bucket 0 runs until 15:00 the next day and
            // takes that next day's date.
            var localEnd = TimeZoneInfo.ConvertTime(start.AddDays(index + 1), timeZone);
            // localEnd.DateTime is the local wall-clock value, so the date comes from the
            // converted zone and not from UTC.
            var localEndCalendarDay = DateOnly.FromDateTime(localEnd.DateTime);
            var localEndDayText = localEndCalendarDay.ToString("M/d", CultureInfo.InvariantCulture);
            points.Add(new(
                localEndDayText + "白",
                day[index],
                FormatDate(localEndCalendarDay) + " 白天 · " + day[index].ToString(CultureInfo.InvariantCulture) + " 次"));
            points.Add(new(
                localEndDayText + "夜",
                night[index],
                FormatDate(localEndCalendarDay) + " 夜间 · " + night[index].ToString(CultureInfo.InvariantCulture) + " 次"));
        }

        return new MonitoredHighNoiseAdaptiveTrendViewModel(
            MonitoredHighNoiseTrendMode.SevenDayDayNight,
            "过去 7 天高噪触发趋势",
            "按连续 24 小时时段排列，日期表示时段结束日，每段显示本地白天与夜间 · 次数",
            points.MoveToImmutable(),
            source.RangeTotalCount);
    }

    private static MonitoredHighNoiseAdaptiveTrendViewModel CreateRollingDaily(
        MonitoredHighNoiseRangeStatisticsSnapshot source)
    {
        if (source.Query.StartInclusiveUtc is not { } start)
        {
            throw new InvalidOperationException("A rolling thirty-day trend requires an exact UTC start.");
        }

        var days = new int[30];
        foreach (var occurrence in source.Occurrences)
        {
            var elapsed = occurrence.DetectedAtUtc - start;
            // Thirty buckets use the same floor-and-fold rule: an occurrence exactly 30 days after
            // start goes into bucket 29.
            var index = elapsed == TimeSpan.FromDays(30) ? 29 : (int)Math.Floor(elapsed.TotalDays);
            if (index is >= 0 and < 30)
            {
                days[index] = checked(days[index] + 1);
            }
        }

        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(source.Query.WindowsTimeZoneId);
        var points = ImmutableArray.CreateBuilder<MonitoredHighNoiseAdaptiveTrendPointViewModel>(30);
        for (var index = 0; index < 30; index++)
        {
            // Each 24-hour bucket is labelled with its local end calendar day.
            var localBoundary = TimeZoneInfo.ConvertTime(start.AddDays(index + 1), timeZone);
            var bucketDate = DateOnly.FromDateTime(localBoundary.DateTime);
            points.Add(new(
                bucketDate.ToString("M/d", CultureInfo.CurrentCulture),
                days[index],
                bucketDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " · " + days[index].ToString(CultureInfo.InvariantCulture) + " 次"));
        }

        return new MonitoredHighNoiseAdaptiveTrendViewModel(
            MonitoredHighNoiseTrendMode.Daily,
            "过去 30 天高噪触发趋势",
            "按连续 24 小时时段聚合 · 次数",
            points.MoveToImmutable(),
            source.RangeTotalCount);
    }

    private static MonitoredHighNoiseAdaptiveTrendViewModel CreateDaily(
        MonitoredHighNoiseRangeStatisticsSnapshot source)
    {
        // Points follow the order of DailyCounts. The axis label depends on the current culture,
        // and the summary uses the fixed yyyy-MM-dd form.
        var points = source.DailyCounts.Select(day => new MonitoredHighNoiseAdaptiveTrendPointViewModel(
            day.Date.ToString("M/d", CultureInfo.CurrentCulture),
            day.OccurrenceCount,
            FormatDate(day.Date) + " · " + day.OccurrenceCount.ToString(CultureInfo.InvariantCulture) + " 次")).ToImmutableArray();
        return new MonitoredHighNoiseAdaptiveTrendViewModel(
            MonitoredHighNoiseTrendMode.Daily,
            "所选范围高噪触发趋势",
            "按触发确认时刻的本地日期聚合 · 次数",
            points,
            source.RangeTotalCount);
    }

    /// <summary>
    /// The invariant culture keeps the separators fixed, so a date always renders as four-digit
    /// year, month and day joined by hyphens.
    /// </summary>
    private static string FormatDate(DateOnly date)
    {
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Holds one chart point: the axis label, which may be empty, the count the chart plots, and the
/// per-point summary text.
/// </summary>
public sealed class MonitoredHighNoiseAdaptiveTrendPointViewModel
{
    internal MonitoredHighNoiseAdaptiveTrendPointViewModel(
        string axisLabelText,
        int count,
        string summaryText)
    {
        // Negative counts and null texts are rejected, so every point reaching the chart has a
        // count of zero or more.
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        AxisLabelText = axisLabelText ?? throw new ArgumentNullException(nameof(axisLabelText));
        Count = count;
        SummaryText = summaryText ?? throw new ArgumentNullException(nameof(summaryText));
    }

    public string AxisLabelText { get; }
    public int Count { get; }
    public string SummaryText { get; }
}
