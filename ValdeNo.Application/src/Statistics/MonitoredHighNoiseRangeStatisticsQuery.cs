/*
 * Describes a statistics request over a run of local calendar dates in a named Windows time zone.
 * The range is either a custom calendar span or a rolling preset that ends at ObservedAtUtc.
 * Validate checks the day count and the UTC observation time, resolves the zone, and then checks
 * the range boundary. For rolling kinds, that boundary check requires the UTC start to lie exactly
 * one preset duration before the observation and the local dates to match both ends.
 * MonitoredHighNoiseRangeDailyCount carries one date's count, and zero is allowed.
 */
namespace ValdeNo.Application.Statistics;

public sealed record MonitoredHighNoiseRangeStatisticsQuery(
    DateOnly FirstDate,
    int DayCount,
    DateTimeOffset ObservedAtUtc,
    string WindowsTimeZoneId,
    MonitoredHighNoiseStatisticsRangeKind RangeKind = MonitoredHighNoiseStatisticsRangeKind.CustomCalendar,
    DateTimeOffset? StartInclusiveUtc = null)
{
    public const int MaximumDayCount = 366;

    /// <summary>
    /// Inclusive: a FirstDate with DayCount 7 ends six days later.
    /// </summary>
    public DateOnly LastDate => FirstDate.AddDays(DayCount - 1);
    public bool IsRolling => RangeKind != MonitoredHighNoiseStatisticsRangeKind.CustomCalendar;

    /// <summary>
    /// Throws ArgumentException when the day count, UTC observation time, time zone or range
    /// boundary is not usable.
    /// </summary>
    public void Validate()
    {
        // 366 leaves room for a full leap year.
        if (DayCount is < 1 or > MaximumDayCount)
            throw new ArgumentOutOfRangeException(nameof(DayCount), DayCount, "The statistics range must cover 1 to 366 days.");
        if (ObservedAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("The statistics observation time must be UTC.");
        if (string.IsNullOrWhiteSpace(WindowsTimeZoneId))
            throw new ArgumentException("The statistics range requires a time zone.");

        TimeZoneInfo timeZone;
        try
        {
            timeZone = TimeZoneInfo.FindSystemTimeZoneById(WindowsTimeZoneId);
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Wrapping keeps every failure from Validate an ArgumentException, since
            // ArgumentOutOfRangeException derives from it.
            throw new ArgumentException("The statistics time zone is not available.", exception);
        }

        // Comparing day numbers avoids calling LastDate, whose AddDays would throw its own
        // exception past DateOnly.MaxValue. DayCount is already bounded, so the sum cannot
        // overflow.
        if (FirstDate.DayNumber + (DayCount - 1) > DateOnly.MaxValue.DayNumber)
            throw new ArgumentOutOfRangeException(nameof(DayCount), DayCount, "The statistics range ends after the last date.");
        ValidateRangeBoundary(timeZone);
    }

    private void ValidateRangeBoundary(TimeZoneInfo timeZone)
    {
        if (!Enum.IsDefined(RangeKind))
            throw new ArgumentException("The statistics range kind is invalid.");

        if (!IsRolling)
        {
            if (StartInclusiveUtc is not null)
                throw new ArgumentException("A custom local-calendar statistics range cannot carry a rolling UTC start.");
            return;
        }

        // Rejects a missing start as well as a start carrying a non-zero offset.
        if (StartInclusiveUtc is not { Offset: var startOffset } start || startOffset != TimeSpan.Zero)
            throw new ArgumentException("A rolling statistics range requires a UTC inclusive start.");

        var expectedDuration = RangeKind switch
        {
            MonitoredHighNoiseStatisticsRangeKind.Rolling24Hours => TimeSpan.FromHours(24),
            MonitoredHighNoiseStatisticsRangeKind.Rolling7Days => TimeSpan.FromDays(7),
            MonitoredHighNoiseStatisticsRangeKind.Rolling30Days => TimeSpan.FromDays(30),
            _ => throw new ArgumentException("The statistics range kind is invalid.")
        };
        // The match must be exact. For Rolling7Days observed at 18:00 UTC, the start must be 18:00
        // UTC seven days earlier, and one second off fails.
        if (ObservedAtUtc - start != expectedDuration)
            throw new ArgumentException("The rolling statistics start must match the selected preset duration.");

        var startLocalDate = DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(start, timeZone).DateTime);
        var observedLocalDate = DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(ObservedAtUtc, timeZone).DateTime);
        // DayCount must therefore equal the local day span. A Rolling24Hours range from 18:00
        // local to 18:00 local the next day needs DayCount 2.
        if (FirstDate != startLocalDate || LastDate != observedLocalDate)
            throw new ArgumentException(
                "Rolling statistics local-date envelopes must contain their exact UTC boundaries.");
    }
}

public sealed record MonitoredHighNoiseRangeDailyCount(
    DateOnly Date,
    int OccurrenceCount)
{
    public void Validate() =>
        ArgumentOutOfRangeException.ThrowIfNegative(OccurrenceCount);
}
