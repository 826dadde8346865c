/*
 * Filters noise events against a filter and returns each match with its latest user review, local
 * start time and calendar interval, sorted newest first. Query first builds a per-event index of
 * latest review revisions, checking that each event's revisions are numbered 1, 2, 3 and so on
 * with no gaps. It then tests every event through Matches, which requires all of the date-range,
 * hour, trigger-reason, integrity, calibration and review checks to pass. Duplicate event or
 * revision identifiers throw ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using ValdeNo.Application.Review;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Statistics;

public static class NoiseEventQueryService
{
    public static ImmutableArray<NoiseEventQueryItem> Query(
        IEnumerable<NoiseEvent> events,
        IEnumerable<EventReviewRevision>? reviewRevisions = null,
        NoiseEventFilter? filter = null)
    {
        ArgumentNullException.ThrowIfNull(events);
        NoiseEventFilter effectiveFilter = filter ?? new NoiseEventFilter();
        // The review index is built and checked before any event is read, so a malformed revision
        // list throws even when events is empty.
        ImmutableDictionary<NoiseEventId, EventReviewRevision> reviewsByEvent = BuildLatestReviewIndex(reviewRevisions);
        var eventIds = new HashSet<NoiseEventId>();
        var matches = ImmutableArray.CreateBuilder<NoiseEventQueryItem>();

        foreach (NoiseEvent noiseEvent in events)
        {
            // A null element is reported against the events parameter, since the element itself
            // has no name.
            ArgumentNullException.ThrowIfNull(noiseEvent, nameof(events));
            if (!eventIds.Add(noiseEvent.Id))
            {
                throw new ArgumentException("An event query cannot contain duplicate event identifiers.", nameof(events));
            }
            // When the event has no review, latestReview stays null, which MatchesReview treats as
            // unreviewed.
            reviewsByEvent.TryGetValue(noiseEvent.Id, out EventReviewRevision? latestReview);
            EventCalendarTime localStart = EventCalendarTime.FromEvent(noiseEvent);
            // The interval is derived from the local start, so the start must be computed first.
            EventCalendarInterval interval = EventCalendarInterval.FromEvent(noiseEvent, localStart);
            if (Matches(noiseEvent, latestReview, interval, effectiveFilter))
            {
                matches.Add(new NoiseEventQueryItem(noiseEvent, latestReview, localStart, interval));
            }
        }

        // Sorts newest first by UTC start, and breaks ties by identifier value descending so that
        // events with equal starts still come out in a fixed order.
        return matches
            .OrderByDescending(item => item.Event.StartedAtUtc)
            .ThenByDescending(item => item.Event.Id.Value)
            .ToImmutableArray();
    }

    public static ImmutableDictionary<NoiseEventId, EventReviewRevision> BuildLatestReviewIndex(
        IEnumerable<EventReviewRevision>? reviewRevisions)
    {
        if (reviewRevisions is null)
        {
            return ImmutableDictionary<NoiseEventId, EventReviewRevision>.Empty;
        }

        // Groups revisions by event so that each event's sequence can be checked on its own.
        var revisionsByEvent = new Dictionary<NoiseEventId, List<EventReviewRevision>>();
        var revisionIds = new HashSet<EventReviewRevisionId>();
        foreach (EventReviewRevision revision in reviewRevisions)
        {
            ArgumentNullException.ThrowIfNull(revision, nameof(reviewRevisions));
            NoiseEventId eventId = revision.EventId;
            if (eventId.Value == Guid.Empty || revision.Id.Value == Guid.Empty)
            {
                throw new ArgumentException("A review query cannot contain an empty event or revision identifier.", nameof(reviewRevisions));
            }
            // Revision identifiers must be unique across all events, not just within one event.
            if (!revisionIds.Add(revision.Id))
            {
                throw new ArgumentException("A review query cannot repeat a revision identifier.", nameof(reviewRevisions));
            }
            if (!revisionsByEvent.TryGetValue(revision.EventId, out List<EventReviewRevision>? group) || group is null)
            {
                group = [];
                revisionsByEvent.Add(revision.EventId, group);
            }
            group.Add(revision);
        }

        var latest = new Dictionary<NoiseEventId, EventReviewRevision>(revisionsByEvent.Count);
        foreach ((NoiseEventId eventId, List<EventReviewRevision> group) in revisionsByEvent)
        {
            // After sorting by revision number, position p must hold number p + 1. Numbers 1, 2, 3
            // pass. Numbers 1, 3 fail at position 1, which expects 2. Numbers 1, 1 and 2, 3 fail
            // as well.
            EventReviewRevision[] ordered = [.. group.OrderBy(static revision => revision.RevisionNumber)];
            var seenIds = new HashSet<EventReviewRevisionId>();
            for (var position = 0; position < ordered.Length; position++)
            {
                EventReviewRevision revision = ordered[position];
                if (revision.RevisionNumber != position + 1 || !seenIds.Add(revision.Id))
                {
                    throw new ArgumentException("Review revisions must form one unique, contiguous, event-scoped append-only sequence.", nameof(reviewRevisions));
                }
            }
            // The last element of the sorted sequence has the highest revision number, so it is
            // the latest review.
            latest.Add(eventId, ordered[^1]);
        }

        return latest.ToImmutableDictionary();
    }

    private static bool Matches(
        NoiseEvent noiseEvent,
        EventReviewRevision? latestReview,
        EventCalendarInterval calendarInterval,
        NoiseEventFilter filter)
    {
        // && binds tighter than ||, so each optional check applies only when its filter value is
        // set, and the first failing check ends evaluation. The hour check uses overlap, so an
        // event that spans several hours matches each hour it touches.
        if (!OverlapsDateRange(calendarInterval, filter.StartDateInclusive, filter.EndDateInclusive)
            || filter.CalendarHour is { } hour && !calendarInterval.OverlapsHour(hour)
            || filter.TriggerReasons != LoudnessTriggerReason.None
                && !MatchesTriggerReasons(noiseEvent, filter.TriggerReasons, filter.TriggerReasonMatchMode)
            || !MatchesIntegrity(noiseEvent, filter.Integrity)
            || filter.CalibrationStatus is { } status && noiseEvent.Levels.CalibrationStatus != status
            || !MatchesReview(latestReview, filter.Review))
        {
            return false;
        }

        return true;
    }

    private static bool OverlapsDateRange(
        EventCalendarInterval interval,
        DateOnly? startDateInclusive,
        DateOnly? endDateInclusive)
    {
        // The event is excluded only if it ends at or before midnight starting the start date,
        // taken in the offset of the event's local start. An event ending exactly at that midnight
        // is excluded.
        if (startDateInclusive is { } start
            && interval.EndedAt <= new DateTimeOffset(start.Year, start.Month, start.Day, 0, 0, 0, interval.StartedAt.Offset))
        {
            return false;
        }
        if (endDateInclusive is { } end)
        {
            // AddDays(1) on the last representable date would throw, so an open-ended maximum date
            // is accepted without computing a bound.
            if (end == DateOnly.MaxValue)
            {
                return true;
            }
            // endExclusive is the midnight after the end date, so any event starting before that
            // point overlaps the range.
            DateTimeOffset endExclusive = new DateTimeOffset(end.Year, end.Month, end.Day, 0, 0, 0, interval.StartedAt.Offset).AddDays(1);
            if (interval.StartedAt >= endExclusive)
            {
                return false;
            }
        }
        return true;
    }

    private static bool MatchesTriggerReasons(
        NoiseEvent noiseEvent,
        LoudnessTriggerReason requiredReasons,
        TriggerReasonMatchMode matchMode)
    {
        // Events whose metadata is not available never match a trigger-reason filter, in either
        // mode.
        if (noiseEvent.Metadata.Availability != EventMetadataAvailability.Available)
        {
            return false;
        }
        LoudnessTriggerReason actual = noiseEvent.Trigger.Reasons;
        // With actual reasons A|B and required reasons B|C, AnySelected matches because B is
        // shared, while the other mode fails because C is missing.
        return matchMode == TriggerReasonMatchMode.AnySelected
            ? (actual & requiredReasons) != LoudnessTriggerReason.None
            : (actual & requiredReasons) == requiredReasons;
    }

    /// <summary>
    /// Both limitation options require available metadata, so an event whose metadata was not
    /// provided matches neither of them.
    /// </summary>
    private static bool MatchesIntegrity(NoiseEvent noiseEvent, EventIntegrityFilter integrity) => integrity switch
    {
        EventIntegrityFilter.Any => true,
        EventIntegrityFilter.NoKnownLimitations => noiseEvent.Metadata.Availability == EventMetadataAvailability.Available
            && noiseEvent.Integrity == EventIntegrityState.None,
        EventIntegrityFilter.HasKnownLimitations => noiseEvent.Metadata.Availability == EventMetadataAvailability.Available
            && noiseEvent.Integrity != EventIntegrityState.None,
        EventIntegrityFilter.MetadataNotProvided => noiseEvent.Metadata.Availability == EventMetadataAvailability.NotProvided,
        _ => throw new ArgumentOutOfRangeException(nameof(integrity), integrity, "Unknown integrity filter.")
    };

    /// <summary>
    /// A null review makes ?. yield null, which equals no disposition, so an unreviewed event
    /// matches only Any and Unreviewed.
    /// </summary>
    private static bool MatchesReview(EventReviewRevision? latestReview, UserEventReviewFilter review) => review switch
    {
        UserEventReviewFilter.Any => true,
        UserEventReviewFilter.Unreviewed => latestReview is null,
        UserEventReviewFilter.HomeActivity => latestReview?.Disposition == UserEventReviewDisposition.HomeActivity,
        UserEventReviewFilter.PossibleExternal => latestReview?.Disposition == UserEventReviewDisposition.PossibleExternal,
        UserEventReviewFilter.Unknown => latestReview?.Disposition == UserEventReviewDisposition.Unknown,
        UserEventReviewFilter.FalsePositive => latestReview?.Disposition == UserEventReviewDisposition.FalsePositive,
        _ => throw new ArgumentOutOfRangeException(nameof(review), review, "Unknown user-review filter.")
    };
}
