/*
 * Defines the immutable inputs and outputs of noise-event queries. NoiseEventFilter checks every
 * criterion in its constructor, so a built filter holds only known enum values, an ordered date
 * range and an hour from 0 through 23. EventCalendarTime.FromEvent places an event's start on the
 * calendar, either at its saved capture-local offset or at UTC. EventCalendarInterval.FromEvent
 * extends that start by the event's duration, and GetHourlySlices splits the result into per-hour
 * pieces, which OverlapsHour also uses. NoiseEventQueryItem bundles an event with its latest user
 * review and both calendar views.
 */
using System.Collections.Immutable;
using ValdeNo.Application.Review;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Statistics;

public sealed record NoiseEventFilter
{
    /// <summary>
    /// Mask of the four accepted trigger flags; a flag added to LoudnessTriggerReason but not here
    /// makes any filter using it throw in the constructor.
    /// </summary>
    private const LoudnessTriggerReason KnownTriggerReasons =
        LoudnessTriggerReason.SustainedLoudness
        | LoudnessTriggerReason.RepeatingImpulses
        | LoudnessTriggerReason.StrongImpulse
        | LoudnessTriggerReason.SemanticRetention;

    public NoiseEventFilter(
        DateOnly? startDateInclusive = null,
        DateOnly? endDateInclusive = null,
        LoudnessTriggerReason triggerReasons = LoudnessTriggerReason.None,
        TriggerReasonMatchMode triggerReasonMatchMode = TriggerReasonMatchMode.AnySelected,
        EventIntegrityFilter integrity = EventIntegrityFilter.Any,
        CalibrationStatus? calibrationStatus = null,
        UserEventReviewFilter review = UserEventReviewFilter.Any,
        int? calendarHour = null)
    {
        // Equal start and end dates pass and select a single day; a null bound leaves that side
        // open and skips this check.
        if (startDateInclusive is { } start
            && endDateInclusive is { } end
            && start.CompareTo(end) > 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endDateInclusive),
                endDateInclusive,
                "The inclusive end date cannot precede the inclusive start date.");
        }

        // Clearing the known bits leaves only unknown ones, so None or any mix of the four known
        // flags passes, while one extra bit fails.
        if ((triggerReasons & ~KnownTriggerReasons) != LoudnessTriggerReason.None)
        {
            throw new ArgumentOutOfRangeException(
                nameof(triggerReasons),
                triggerReasons,
                "Unknown trigger reason flags.");
        }

        // Rejects cast values such as (TriggerReasonMatchMode)99 that name no member.
        if (!Enum.IsDefined(triggerReasonMatchMode))
        {
            throw new ArgumentOutOfRangeException(
                nameof(triggerReasonMatchMode),
                triggerReasonMatchMode,
                "Unknown trigger-reason match mode.");
        }

        if (!Enum.IsDefined(integrity))
        {
            throw new ArgumentOutOfRangeException(nameof(integrity), integrity, "Unknown integrity filter.");
        }

        // A null status skips the check.
        if (calibrationStatus is { } status && !Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(
                nameof(calibrationStatus),
                status,
                "Unknown calibration status.");
        }

        if (!Enum.IsDefined(review))
        {
            throw new ArgumentOutOfRangeException(nameof(review), review, "Unknown user-review filter.");
        }

        // Matches the 0–23 range of DateTimeOffset.Hour, which EventCalendarTime.Hour and the hour
        // slices use.
        if (calendarHour is { } hour && (hour < 0 || hour > 23))
        {
            throw new ArgumentOutOfRangeException(
                nameof(calendarHour),
                calendarHour,
                "A calendar-hour filter must be from 0 through 23.");
        }

        StartDateInclusive = startDateInclusive;
        EndDateInclusive = endDateInclusive;
        TriggerReasons = triggerReasons;
        TriggerReasonMatchMode = triggerReasonMatchMode;
        Integrity = integrity;
        CalibrationStatus = calibrationStatus;
        Review = review;
        CalendarHour = calendarHour;
    }

    public DateOnly? StartDateInclusive { get; }

    public DateOnly? EndDateInclusive { get; }

    public LoudnessTriggerReason TriggerReasons { get; }

    public TriggerReasonMatchMode TriggerReasonMatchMode { get; }

    public EventIntegrityFilter Integrity { get; }

    public CalibrationStatus? CalibrationStatus { get; }

    public UserEventReviewFilter Review { get; }

    public int? CalendarHour { get; }
}

public sealed record EventCalendarTime
{
    private EventCalendarTime(
        DateTimeOffset startedAt,
        EventCalendarTimeBasis basis,
        string? savedTimeZoneId)
    {
        if (!Enum.IsDefined(basis))
        {
            throw new ArgumentOutOfRangeException(nameof(basis), basis, "Unknown event calendar-time basis.");
        }

        StartedAt = startedAt;
        Basis = basis;
        SavedTimeZoneId = savedTimeZoneId;
        // DateTime here is the clock time at startedAt's own offset, so 23:30 UTC shifted to
        // +02:00 yields the next day's date and hour 1.
        Date = DateOnly.FromDateTime(startedAt.DateTime);
        Hour = startedAt.Hour;
    }

    public DateTimeOffset StartedAt { get; }

    public DateOnly Date { get; }

    public int Hour { get; }

    public EventCalendarTimeBasis Basis { get; }

    public string? SavedTimeZoneId { get; }

    public static EventCalendarTime FromEvent(NoiseEvent noiseEvent)
    {
        ArgumentNullException.ThrowIfNull(noiseEvent);

        EventTimePoint started = noiseEvent.Timeline.Started;
        // Both conditions are needed: a Known status with no stored offset still falls back to
        // UTC, and only this branch keeps the saved time-zone id.
        if (started.LocalTimeContextStatus == EventLocalTimeContextStatus.Known
            && started.LocalUtcOffset is { } offset)
        {
            return new EventCalendarTime(
                started.OccurredAtUtc.ToOffset(offset),
                EventCalendarTimeBasis.SavedCaptureLocalOffset,
                started.LocalTimeZoneId);
        }

        // Shifting to a zero offset makes Date and Hour read as UTC clock values.
        return new EventCalendarTime(
            started.OccurredAtUtc.ToOffset(TimeSpan.Zero),
            EventCalendarTimeBasis.LegacyUtc,
            null);
    }
}

public sealed record EventCalendarInterval
{
    private EventCalendarInterval(
        DateTimeOffset startedAt,
        DateTimeOffset endedAt,
        EventCalendarTimeBasis basis,
        string? savedTimeZoneId)
    {
        // A zero-length interval is allowed; it has no hourly slices.
        if (endedAt < startedAt)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endedAt),
                endedAt,
                "A calendar interval cannot end before it starts.");
        }

        if (!Enum.IsDefined(basis))
        {
            throw new ArgumentOutOfRangeException(nameof(basis), basis, "Unknown event calendar-time basis.");
        }

        StartedAt = startedAt;
        EndedAt = endedAt;
        Basis = basis;
        SavedTimeZoneId = savedTimeZoneId;
    }

    public DateTimeOffset StartedAt { get; }

    public DateTimeOffset EndedAt { get; }

    public EventCalendarTimeBasis Basis { get; }

    public string? SavedTimeZoneId { get; }

    public bool OverlapsDate(DateOnly date)
    {
        // Day boundaries use StartedAt's offset, and the test is half-open: 23:00 to 01:00
        // overlaps both dates, but an interval ending exactly at midnight does not overlap the
        // next date.
        DateTimeOffset localStart = new(
            date.Year,
            date.Month,
            date.Day,
            0,
            0,
            0,
            StartedAt.Offset);
        DateTimeOffset localEnd = localStart.AddDays(1);
        return StartedAt < localEnd && EndedAt > localStart;
    }

    public bool OverlapsHour(int hour)
    {
        if (hour is < 0 or > 23)
        {
            throw new ArgumentOutOfRangeException(
                nameof(hour),
                hour,
                "A calendar hour must be from 0 through 23.");
        }

        // Because a zero-length interval yields no slices, this returns false for it even when its
        // start lies in the requested hour.
        return GetHourlySlices().Any(slice => slice.Hour == hour);
    }

    public ImmutableArray<EventCalendarHourSlice> GetHourlySlices()
    {
        if (EndedAt <= StartedAt)
        {
            return ImmutableArray<EventCalendarHourSlice>.Empty;
        }

        ImmutableArray<EventCalendarHourSlice>.Builder builder =
            ImmutableArray.CreateBuilder<EventCalendarHourSlice>();
        // Each pass cuts from sliceStart to the next whole hour at the same offset, clipped to
        // EndedAt; for 10:40–12:15 this gives hour 10 for 20 minutes, hour 11 for 60 and hour 12
        // for 15. sliceEnd is always later than sliceStart, so the loop ends.
        for (DateTimeOffset sliceStart = StartedAt; sliceStart < EndedAt;)
        {
            DateTimeOffset nextHour = new DateTimeOffset(
                    sliceStart.Year,
                    sliceStart.Month,
                    sliceStart.Day,
                    sliceStart.Hour,
                    0,
                    0,
                    sliceStart.Offset)
                .AddHours(1);
            DateTimeOffset sliceEnd = nextHour < EndedAt ? nextHour : EndedAt;
            TimeSpan duration = sliceEnd - sliceStart;
            // Keeps the slice constructor's positive-duration rule from throwing.
            if (duration > TimeSpan.Zero)
            {
                // The slice's date and hour come from its own start, so a run past midnight splits
                // into slices dated on each day.
                builder.Add(new EventCalendarHourSlice(
                    DateOnly.FromDateTime(sliceStart.DateTime),
                    sliceStart.Hour,
                    duration));
            }

            sliceStart = sliceEnd;
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// The end is the start plus the event's duration; a negative duration makes the constructor
    /// throw.
    /// </summary>
    public static EventCalendarInterval FromEvent(
        NoiseEvent noiseEvent,
        EventCalendarTime calendarTime)
    {
        ArgumentNullException.ThrowIfNull(noiseEvent);
        ArgumentNullException.ThrowIfNull(calendarTime);

        return new EventCalendarInterval(
            calendarTime.StartedAt,
            calendarTime.StartedAt.Add(noiseEvent.Duration),
            calendarTime.Basis,
            calendarTime.SavedTimeZoneId);
    }
}

/// <summary>
/// A slice always has an hour from 0 through 23 and a strictly positive duration, as enforced in
/// the constructor.
/// </summary>
public sealed record EventCalendarHourSlice
{
    public EventCalendarHourSlice(DateOnly date, int hour, TimeSpan duration)
    {
        if (hour is < 0 or > 23)
        {
            throw new ArgumentOutOfRangeException(
                nameof(hour),
                hour,
                "A calendar hour must be from 0 through 23.");
        }

        if (duration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(duration),
                duration,
                "A calendar-hour slice requires a positive duration.");
        }

        Date = date;
        Hour = hour;
        Duration = duration;
    }

    public DateOnly Date { get; }

    public int Hour { get; }

    public TimeSpan Duration { get; }
}

public sealed record NoiseEventQueryItem
{
    /// <summary>
    /// The event, calendar time and interval are required; latestUserReview may be null, and
    /// IsReviewed and ReviewDisposition report that case.
    /// </summary>
    internal NoiseEventQueryItem(
        NoiseEvent noiseEvent,
        EventReviewRevision? latestUserReview,
        EventCalendarTime calendarTime,
        EventCalendarInterval calendarInterval)
    {
        Event = noiseEvent ?? throw new ArgumentNullException(nameof(noiseEvent));
        LatestUserReview = latestUserReview;
        CalendarTime = calendarTime ?? throw new ArgumentNullException(nameof(calendarTime));
        CalendarInterval = calendarInterval ?? throw new ArgumentNullException(nameof(calendarInterval));
    }

    public NoiseEvent Event { get; }

    public EventReviewRevision? LatestUserReview { get; }

    public EventCalendarTime CalendarTime { get; }

    public EventCalendarInterval CalendarInterval { get; }

    public bool IsReviewed => LatestUserReview is not null;

    /// <summary>
    /// Null when the event has no user review.
    /// </summary>
    public UserEventReviewDisposition? ReviewDisposition => LatestUserReview?.Disposition;
}
