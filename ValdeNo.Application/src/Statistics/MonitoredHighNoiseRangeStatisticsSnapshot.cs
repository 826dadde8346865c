/*
 * Holds one precomputed monitored high-noise statistics result for a date range and checks that
 * its parts agree. Validate checks the query first, then the date boundaries, the daily rows, the
 * hourly rows, the occurrence rows and finally the acoustic metrics. The occurrence check depends
 * on the daily and hourly checks running before it, because it reads both arrays by index without
 * null checks. It recounts every occurrence into per-day and per-hour buckets, and those recounts
 * must equal the stored counts exactly.
 */
using System.Collections.Immutable;

namespace ValdeNo.Application.Statistics;

/// <summary>
/// Carries every monitored-window fact needed to analyze one range without re-reading live data.
/// </summary>
public sealed record MonitoredHighNoiseRangeStatisticsSnapshot(
    MonitoredHighNoiseRangeStatisticsQuery Query,
    DateOnly FirstDate,
    DateOnly LastDate,
    ImmutableArray<MonitoredHighNoiseRangeDailyCount> DailyCounts,
    ImmutableArray<MonitoredHighNoiseRangeHourlyCount> HourlyCounts,
    int RangeTotalCount,
    int OccurrencesWithLevelDataCount,
    double? AverageMonitoredDecibelsA,
    double? MaximumMonitoredThresholdDecibelsA,
    ImmutableArray<MonitoredHighNoiseRangeOccurrence> Occurrences,
    long MonitoredValidDurationTicks = 0)
{
    // Exposes the largest daily count for chart scaling.
    public int MaximumDailyCount => DailyCounts.IsDefaultOrEmpty
        ? 0
        : DailyCounts.Max(day => day.OccurrenceCount);

    // Exposes the largest hourly count for chart scaling.
    public int MaximumHourlyCount => HourlyCounts.IsDefaultOrEmpty
        ? 0
        : HourlyCounts.Max(hour => hour.OccurrenceCount);

    // Confirms every count and acoustic value is meaningful before statistics use it.
    public void Validate()
    {
        // The query is checked first because the later steps read its DayCount, time zone id,
        // observation instant and rolling start.
        ArgumentNullException.ThrowIfNull(Query);
        Query.Validate();
        ArgumentOutOfRangeException.ThrowIfNegative(RangeTotalCount);
        ArgumentOutOfRangeException.ThrowIfNegative(OccurrencesWithLevelDataCount);
        ArgumentOutOfRangeException.ThrowIfNegative(MonitoredValidDurationTicks);

        // Day indexes are measured from FirstDate, so FirstDate must match the query's dates or
        // every bucket would shift.
        if (FirstDate != Query.FirstDate || LastDate != Query.LastDate)
        {
            throw new ArgumentException(
                "Monitored high-noise snapshot boundaries must match its query.");
        }

        // This order is required: ValidateOccurrences indexes DailyCounts and HourlyCounts with
        // the null-forgiving operator, relying on these two calls to have rejected nulls and wrong
        // lengths.
        ValidateDailyCounts();
        ValidateHourlyCounts();
        ValidateOccurrences();
        ValidateAcousticMetrics();
    }

    // Requires every requested date, in order, exactly once.
    private void ValidateDailyCounts()
    {
        // The IsDefault test comes first because reading Length on a default ImmutableArray
        // throws.
        if (DailyCounts.IsDefault || DailyCounts.Length != Query.DayCount)
        {
            throw new ArgumentException(
                "Monitored high-noise daily statistics must contain every requested date.",
                nameof(DailyCounts));
        }

        for (var day = 0; day < DailyCounts.Length; day++)
        {
            var count = DailyCounts[day]
                ?? throw new ArgumentException(
                    "Daily monitored high-noise statistics cannot contain null.",
                    nameof(DailyCounts));
            count.Validate();
            // Each position must hold FirstDate plus its index. If FirstDate is day D and index 2
            // holds D+3, a day is missing or out of order and the check fails there.
            if (count.Date != FirstDate.AddDays(day))
            {
                throw new ArgumentException(
                    "Monitored high-noise daily statistics must be complete and ascending without gaps.",
                    nameof(DailyCounts));
            }
        }
    }

    // Requires every hour exactly once in clock order.
    private void ValidateHourlyCounts()
    {
        if (HourlyCounts.IsDefault || HourlyCounts.Length != 24)
        {
            throw new ArgumentException(
                "Monitored high-noise hourly statistics must contain all 24 local clock hours.",
                nameof(HourlyCounts));
        }

        for (var hour = 0; hour < HourlyCounts.Length; hour++)
        {
            var count = HourlyCounts[hour]
                ?? throw new ArgumentException(
                    "Hourly monitored high-noise statistics cannot contain null.",
                    nameof(HourlyCounts));
            count.Validate();
            // The array index must equal the clock hour, so position 5 must hold hour 5.
            if (count.HourOfDay != hour)
            {
                throw new ArgumentException(
                    "Monitored high-noise hourly statistics must be ordered from hour 0 through hour 23.",
                    nameof(HourlyCounts));
            }
        }
    }

    // Confirms rows, data count, uniqueness, order, query boundary, timezone conversion, daily counts, and hourly counts agree.
    private void ValidateOccurrences()
    {
        // Each occurrence is one row of the total, so the row count must equal RangeTotalCount
        // exactly.
        if (Occurrences.IsDefault || Occurrences.Length != RangeTotalCount)
        {
            throw new ArgumentException(
                "The monitored high-noise range total must equal the occurrence row count.",
                nameof(Occurrences));
        }

        // This throws if the id is not a known system time zone, which stops validation before any
        // row is examined.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(Query.WindowsTimeZoneId);
        var identifiers = new HashSet<Guid>();
        var expectedDailyCounts = new int[Query.DayCount];
        var expectedHourlyCounts = new int[24];
        var actualLevelDataCount = 0;
        DateTimeOffset? previousDetection = null;

        foreach (var occurrence in Occurrences)
        {
            if (occurrence is null)
            {
                throw new ArgumentException(
                    "Monitored high-noise occurrences cannot contain null.",
                    nameof(Occurrences));
            }

            occurrence.Validate();
            // HashSet.Add returns false when an identifier has already been seen, which rejects
            // duplicate rows.
            if (!identifiers.Add(occurrence.OccurrenceId))
            {
                throw new ArgumentException(
                    "Monitored high-noise occurrence identifiers must be unique.",
                    nameof(Occurrences));
            }
            // The comparison is strict, so a detection exactly at the observation instant is
            // allowed.
            if (occurrence.DetectedAtUtc > Query.ObservedAtUtc)
            {
                throw new ArgumentException(
                    "A monitored high-noise occurrence cannot exceed the query observation boundary.",
                    nameof(Occurrences));
            }
            // When StartInclusiveUtc is null, no lower instant is checked here; the local-date
            // range check below still bounds the row.
            if (Query.StartInclusiveUtc is { } start
                && occurrence.DetectedAtUtc < start)
            {
                throw new ArgumentException(
                    "A monitored high-noise occurrence cannot precede the rolling query boundary.",
                    nameof(Occurrences));
            }

            // A row without a saved time basis must match a conversion into the query time zone. A
            // row with a saved basis only has to show the same instant at its own stored offset.
            var expectedLocal = !occurrence.UsesSavedLocalTimeBasis
                ? TimeZoneInfo.ConvertTime(occurrence.DetectedAtUtc, timeZone)
                : occurrence.DetectedAtUtc.ToOffset(occurrence.DetectedAtLocal.Offset);
            // Offset and DateTime are compared separately because DateTimeOffset equality compares
            // instants only, and two values for the same instant at different offsets would pass
            // it.
            if (occurrence.DetectedAtLocal.Offset != expectedLocal.Offset
                || occurrence.DetectedAtLocal.DateTime != expectedLocal.DateTime)
            {
                throw new ArgumentException(
                    occurrence.UsesSavedLocalTimeBasis
                        ? "A monitored high-noise occurrence local timestamp must preserve its saved offset."
                        : "A legacy monitored high-noise occurrence local timestamp must use the query time zone.",
                    nameof(Occurrences));
            }

            // Rolling queries always bucket by the query time zone, even for rows with a saved
            // offset. Other queries bucket by the stored local timestamp.
            var boundsLocal = Query.IsRolling
                ? TimeZoneInfo.ConvertTime(occurrence.DetectedAtUtc, timeZone)
                : occurrence.DetectedAtLocal;
            var localDate = DateOnly.FromDateTime(boundsLocal.DateTime);
            // The index is the difference in day numbers. A local date two days after FirstDate
            // gives 2, and it is valid only while it is below DayCount.
            var day = localDate.DayNumber - FirstDate.DayNumber;
            if (day < 0 || day >= Query.DayCount)
            {
                throw new ArgumentException(
                    "A monitored high-noise occurrence must fall within the requested local dates.",
                    nameof(Occurrences));
            }
            // Rows must not increase in UTC time. Equal consecutive detection times are accepted.
            if (previousDetection is { } previous
                && occurrence.DetectedAtUtc > previous)
            {
                throw new ArgumentException(
                    "Monitored high-noise occurrences must be ordered by detection time descending.",
                    nameof(Occurrences));
            }
            previousDetection = occurrence.DetectedAtUtc;

            // checked makes an overflow throw instead of wrapping into a wrong count.
            expectedDailyCounts[day] = checked(expectedDailyCounts[day] + 1);
            // The local hour from 0 to 23 selects the hourly bucket, matching the 24-entry layout
            // checked earlier.
            expectedHourlyCounts[boundsLocal.Hour] = checked(
                expectedHourlyCounts[boundsLocal.Hour] + 1);
            if (occurrence.HasLevelData)
            {
                actualLevelDataCount = checked(actualLevelDataCount + 1);
            }
        }

        // This comparison runs only after the whole loop has counted every row that has level
        // data.
        if (actualLevelDataCount != OccurrencesWithLevelDataCount)
        {
            throw new ArgumentException(
                "The monitored high-noise level-data count must match its occurrence rows.",
                nameof(OccurrencesWithLevelDataCount));
        }
        // Every requested day is compared, including days that have zero occurrences.
        for (var day = 0; day < Query.DayCount; day++)
        {
            if (DailyCounts[day]!.OccurrenceCount != expectedDailyCounts[day])
            {
                throw new ArgumentException(
                    "Daily counts must match monitored occurrence rows.",
                    nameof(DailyCounts));
            }
        }
        for (var hour = 0; hour < HourlyCounts.Length; hour++)
        {
            if (HourlyCounts[hour]!.OccurrenceCount != expectedHourlyCounts[hour])
            {
                throw new ArgumentException(
                    "Hourly counts must match monitored occurrence rows.",
                    nameof(HourlyCounts));
            }
        }
    }

    // Confirms monitored acoustic metrics are absent or complete without requiring a duration percentage.
    private void ValidateAcousticMetrics()
    {
        // A zero duration means no monitored data, so both metrics must be null. Any value present
        // is rejected.
        if (MonitoredValidDurationTicks == 0)
        {
            if (AverageMonitoredDecibelsA is not null
                || MaximumMonitoredThresholdDecibelsA is not null)
            {
                throw new ArgumentException(
                    "Ordinary-monitoring metrics must be absent when no valid monitored duration is available.");
            }
            return;
        }

        // The patterns bind both values and fail if either is null. NaN and infinities are then
        // rejected, but the two values are not compared with each other or checked against any
        // range.
        if (AverageMonitoredDecibelsA is not { } average
            || MaximumMonitoredThresholdDecibelsA is not { } maximum
            || !double.IsFinite(average)
            || !double.IsFinite(maximum))
        {
            throw new ArgumentException(
                "Finite average-volume and maximum-threshold values are required when ordinary-monitoring data is available.");
        }
    }
}
