/*
 * Turns a set of noise events into summary statistics. Project first runs the events through the
 * query service with the optional review revisions and filter. It then builds a contamination
 * overlay for each matching event and keeps only those assessed Clean as sound-response events.
 * Daily and hourly buckets are built from all matching events, split into calendar hour slices.
 * Threshold duration, category counts and snapshot variety are built from the clean subset only.
 * Category resolution prefers the latest durable classification revision, which is indexed and
 * checked for a contiguous numbering per event before any category is assigned.
 */
using System.Collections.Immutable;
using System.Globalization;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Statistics;

public static class NoiseEventStatisticsProjector
{
    public static NoiseEventStatisticsProjection Project(
        IEnumerable<NoiseEvent> events,
        IEnumerable<EventReviewRevision>? reviewRevisions = null,
        NoiseEventFilter? filter = null,
        IEnumerable<EventClassificationRevision>? classificationRevisions = null,
        IEnumerable<NoiseEventContaminationSnapshot>? contaminationSnapshots = null)
    {
        // Every later step works from this result, so an event dropped here appears in no bucket,
        // count or contamination entry.
        var matching = NoiseEventQueryService.Query(events, reviewRevisions, filter);
        var latestRevisions = BuildLatestClassificationRevisionIndex(classificationRevisions);
        // The index holds an entry for every matching event, so the lookup in the next statement
        // cannot miss a key.
        var contamination = BuildContaminationIndex(matching, contaminationSnapshots);
        // Events with no snapshot, or with conflicting snapshots, are marked
        // AmbiguousOrConflicting here, so they never reach the threshold, category or snapshot
        // statistics.
        var soundResponseEvents = matching
            .Where(item => contamination[item.Event.Id].Assessment == MonitoringContaminationAssessment.Clean)
            .ToImmutableArray();
        // Each slice carries the Date, Hour and Duration used below, so an event contributes to
        // every day and hour in which one of its slices falls.
        var eventCalendarSlices = matching.SelectMany(item => item.CalendarInterval.GetHourlySlices()
            .Select(slice => new EventCalendarSliceItem(item, slice)))
            .ToImmutableArray();
        // Only dates that have at least one slice appear, in ascending order; an event crossing
        // midnight is listed under both dates.
        var dailyNoiseEvents = eventCalendarSlices.GroupBy(item => item.Slice.Date)
            .OrderBy(group => group.Key)
            .Select(CreateDaily)
            .ToImmutableArray();
        // Always produces exactly 24 buckets, hours 0 to 23, including empty ones, and each bucket
        // merges that hour across all dates.
        var hourlyBuckets = ImmutableArray.CreateBuilder<HourlyNoiseEventStatistics>(24);
        for (var hour = 0; hour < 24; hour++)
        {
            // ToArray runs the query at once, and the copy keeps each query tied to its own hour
            // value.
            var bucketHour = hour;
            var slices = eventCalendarSlices.Where(item => item.Slice.Hour == bucketHour).ToArray();
            hourlyBuckets.Add(CreateHourly(bucketHour, slices));
        }

        return new NoiseEventStatisticsProjection(
            matching,
            soundResponseEvents,
            dailyNoiseEvents,
            hourlyBuckets.ToImmutable(),
            ProjectThresholdDuration(soundResponseEvents),
            ProjectCategories(soundResponseEvents, latestRevisions),
            ProjectSnapshotVariations(soundResponseEvents),
            contamination,
            MonitoringContaminationStatisticsProjector.Project(contamination.Values));
    }

    /// <summary>
    /// Snapshots for events outside the matching set are validated but otherwise ignored. If an
    /// event id appears in more than one snapshot, neither overlay is used, so first-wins and
    /// last-wins can never apply. A null snapshot throws, and so does a failing Validate call. The
    /// result is keyed by exactly the matching event ids.
    /// </summary>
    private static ImmutableDictionary<NoiseEventId, MonitoringContaminationOverlay> BuildContaminationIndex(
        ImmutableArray<NoiseEventQueryItem> matching,
        IEnumerable<NoiseEventContaminationSnapshot>? contaminationSnapshots)
    {
        var snapshots = new Dictionary<NoiseEventId, MonitoringContaminationOverlay>();
        var duplicates = new HashSet<NoiseEventId>();
        foreach (var snapshot in contaminationSnapshots ?? [])
        {
            ArgumentNullException.ThrowIfNull(snapshot, nameof(contaminationSnapshots));
            snapshot.Validate();
            // TryAdd keeps the first overlay, but recording the id in duplicates stops that
            // overlay from ever being read.
            if (!snapshots.TryAdd(snapshot.EventId, snapshot.Overlay))
            {
                duplicates.Add(snapshot.EventId);
            }
        }

        var index = ImmutableDictionary.CreateBuilder<NoiseEventId, MonitoringContaminationOverlay>();
        foreach (var item in matching)
        {
            // Missing and duplicated snapshots fall back to the same AmbiguousOrConflicting
            // overlay.
            index[item.Event.Id] = !duplicates.Contains(item.Event.Id) &&
                snapshots.TryGetValue(item.Event.Id, out var overlay)
                ? overlay
                : new MonitoringContaminationOverlay(
                    MonitoringContaminationAssessment.AmbiguousOrConflicting);
        }

        return index.ToImmutable();
    }

    /// <summary>
    /// GroupBy yields no empty groups, so First and Max always have input. The total duration sums
    /// only the slices that fall on this date. The peak level and the longest event use whole-event
    /// values, even for an event that only partly falls on the date. Ties for longest go to the
    /// earlier start, then to the smaller id.
    /// </summary>
    private static DailyNoiseEventStatistics CreateDaily(IGrouping<DateOnly, EventCalendarSliceItem> group)
    {
        var slices = group.ToArray();
        var events = DistinctEvents(slices);
        var longest = events.OrderByDescending(item => item.Event.Duration)
            .ThenBy(item => item.Event.StartedAtUtc)
            .ThenBy(item => item.Event.Id.Value)
            .First();

        return new DailyNoiseEventStatistics(
            group.Key,
            events.Select(item => item.Event.Id).ToImmutableArray(),
            SumSliceDurations(slices),
            events.Max(item => item.Event.Levels.PeakDecibelsA),
            longest.Event.Id,
            longest.Event.Duration);
    }

    /// <summary>
    /// An empty hour gets zero duration and a null peak rather than an exception from Max.
    /// </summary>
    private static HourlyNoiseEventStatistics CreateHourly(int hour, EventCalendarSliceItem[] slices)
    {
        if (slices.Length == 0)
        {
            return new HourlyNoiseEventStatistics(hour, ImmutableArray<NoiseEventId>.Empty, TimeSpan.Zero, null);
        }

        var events = DistinctEvents(slices);
        return new HourlyNoiseEventStatistics(
            hour,
            events.Select(item => item.Event.Id).ToImmutableArray(),
            SumSliceDurations(slices),
            events.Max(item => item.Event.Levels.PeakDecibelsA));
    }

    /// <summary>
    /// Several slices of the same event inside a group collapse to one item, the first one seen, so
    /// an event is counted once per day or hour. The result is ordered by start time, then by id.
    /// </summary>
    private static NoiseEventQueryItem[] DistinctEvents(IEnumerable<EventCalendarSliceItem> slices)
        => slices.Select(slice => slice.Item)
            .GroupBy(item => item.Event.Id)
            .Select(group => group.First())
            .OrderBy(item => item.Event.StartedAtUtc)
            .ThenBy(item => item.Event.Id.Value)
            .ToArray();

    private static TimeSpan SumSliceDurations(IEnumerable<EventCalendarSliceItem> slices)
    {
        var ticks = 0L;
        foreach (var slice in slices)
        {
            // Checked arithmetic throws OverflowException instead of wrapping to a negative total.
            ticks = checked(ticks + slice.Slice.Duration.Ticks);
        }

        return TimeSpan.FromTicks(ticks);
    }

    /// <summary>
    /// Receives the clean subset. An empty input returns NoMatchingEvents with zero counts. A
    /// missing threshold outranks a curve problem when availability is chosen. Example: three
    /// events, one without a threshold and one with a gap in its curve, give
    /// PartialThresholdNotProvided with one calculable event, one missing threshold and one
    /// unavailable curve.
    /// </summary>
    private static NoiseEventThresholdDurationStatistics ProjectThresholdDuration(
        ImmutableArray<NoiseEventQueryItem> matching)
    {
        if (matching.IsEmpty)
        {
            return new NoiseEventThresholdDurationStatistics(
                NoiseEventThresholdDurationAvailability.NoMatchingEvents,
                TimeSpan.Zero,
                0,
                0,
                0);
        }

        var duration = TimeSpan.Zero;
        var calculableEvents = 0;
        var missingThresholds = 0;
        var unavailableCurves = 0;
        foreach (var item in matching)
        {
            if (TryCalculateDurationAboveSavedThreshold(item.Event, out var eventDuration, out var failure))
            {
                duration = TimeSpan.FromTicks(checked(duration.Ticks + eventDuration.Ticks));
                calculableEvents++;
            }
            else if (failure == ThresholdDurationFailure.ThresholdNotProvided)
            {
                missingThresholds++;
            }
            else
            {
                // Every failure other than ThresholdNotProvided is counted here, which is
                // CurveCoverageIncomplete in practice.
                unavailableCurves++;
            }
        }

        var availability = missingThresholds > 0
            ? NoiseEventThresholdDurationAvailability.PartialThresholdNotProvided
            : unavailableCurves > 0
                ? NoiseEventThresholdDurationAvailability.PartialCurveUnavailable
                : NoiseEventThresholdDurationAvailability.Available;

        return new NoiseEventThresholdDurationStatistics(
            availability,
            duration,
            calculableEvents,
            missingThresholds,
            unavailableCurves);
    }

    private enum ThresholdDurationFailure
    {
        None,
        ThresholdNotProvided,
        CurveCoverageIncomplete
    }

    /// <summary>
    /// Succeeds only when the event has a user threshold and a level curve that covers it exactly.
    /// That means at least two samples, the first at StartedAt and the last at EndedAt, every
    /// sample available with a center level, and strictly increasing times. The time above the
    /// threshold is summed over each pair of neighbouring samples. Any failure returns false with
    /// zero duration and the reason.
    /// </summary>
    private static bool TryCalculateDurationAboveSavedThreshold(
        NoiseEvent noiseEvent,
        out TimeSpan duration,
        out ThresholdDurationFailure failure)
    {
        duration = TimeSpan.Zero;
        if (noiseEvent.Trigger.UserThresholdDecibelsA is not { } threshold)
        {
            failure = ThresholdDurationFailure.ThresholdNotProvided;
            return false;
        }

        var levels = noiseEvent.LevelSamples;
        // A curve that starts late or ends early would undercount the event, so it is rejected
        // rather than partly summed.
        if (levels.Length < 2 ||
            levels[0].ObservedAt != noiseEvent.StartedAt ||
            levels[^1].ObservedAt != noiseEvent.EndedAt)
        {
            failure = ThresholdDurationFailure.CurveCoverageIncomplete;
            return false;
        }

        var ticks = 0L;
        for (var index = 0; index < levels.Length; index++)
        {
            var sample = levels[index];
            // This check also covers the samples between the first and last, which the endpoint
            // checks above do not reach.
            if (!sample.IsAvailable || sample.CenterDecibelsA is null ||
                sample.ObservedAt < noiseEvent.StartedAt || sample.ObservedAt > noiseEvent.EndedAt)
            {
                failure = ThresholdDurationFailure.CurveCoverageIncomplete;
                return false;
            }

            // The first sample has no predecessor; its interval is handled on the next iteration.
            if (index == 0)
            {
                continue;
            }

            var previous = levels[index - 1];
            // Equal or backward timestamps fail, which keeps every interval positive.
            if (sample.ObservedAt <= previous.ObservedAt ||
                !previous.IsAvailable || previous.CenterDecibelsA is null)
            {
                failure = ThresholdDurationFailure.CurveCoverageIncomplete;
                return false;
            }

            // The interval is the difference of the two samples' Elapsed values.
            var interval = sample.ObservedAt.Elapsed - previous.ObservedAt.Elapsed;
            ticks = checked(ticks + CalculateAboveThresholdTicks(
                interval,
                previous.CenterDecibelsA.Value,
                sample.CenterDecibelsA.Value,
                threshold));
        }

        duration = TimeSpan.FromTicks(ticks);
        failure = ThresholdDurationFailure.None;
        return true;
    }

    /// <summary>
    /// Treats the level as changing linearly between two samples. When both ends are at or above
    /// the threshold, the whole interval counts; when both are below, none of it does. Otherwise
    /// only the part on the high side of the crossing counts. Example: a 10 s interval going from
    /// 60 to 70 dBA with a 65 dBA threshold gives delta 10, cross 0.5 and fraction 0.5, so 5 s.
    /// Going from 70 to 60 with a 67 threshold gives cross 0.3, and since the start is above, 3 s.
    /// </summary>
    private static long CalculateAboveThresholdTicks(
        TimeSpan interval,
        double startDecibelsA,
        double endDecibelsA,
        double threshold)
    {
        if (startDecibelsA >= threshold && endDecibelsA >= threshold)
        {
            return interval.Ticks;
        }

        if (startDecibelsA < threshold && endDecibelsA < threshold)
        {
            return 0;
        }

        var delta = endDecibelsA - startDecibelsA;
        // Guards the division on the next statement.
        if (delta == 0)
        {
            return startDecibelsA >= threshold ? interval.Ticks : 0;
        }

        // The clamp keeps the crossing point inside the interval.
        var cross = Math.Clamp((threshold - startDecibelsA) / delta, 0, 1);
        var fraction = startDecibelsA >= threshold ? cross : 1d - cross;
        // Rounds to whole ticks, with halves away from zero, under a checked cast.
        return checked((long)Math.Round(
            interval.Ticks * fraction,
            MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Pairs a query item with one of its calendar hour slices.
    /// </summary>
    private sealed record EventCalendarSliceItem(NoiseEventQueryItem Item, EventCalendarHourSlice Slice);

    /// <summary>
    /// Emits one entry for every NoiseEventCategory value, in the order Enum.GetValues returns,
    /// including categories with a zero count. Each event gets exactly one assignment, so the
    /// totals add up to the number of input events, and each per-source count breaks a total down
    /// by where its category came from.
    /// </summary>
    private static ImmutableArray<NoiseEventCategoryStatistics> ProjectCategories(
        ImmutableArray<NoiseEventQueryItem> matching,
        ImmutableDictionary<NoiseEventId, EventClassificationRevision> latestRevisions)
    {
        var assignments = matching.Select(item =>
            ResolveCategory(item.Event, latestRevisions.GetValueOrDefault(item.Event.Id))).ToArray();
        var groups = ImmutableArray.CreateBuilder<NoiseEventCategoryStatistics>();
        foreach (var category in Enum.GetValues<NoiseEventCategory>())
        {
            var group = assignments.Where(assignment => assignment.Category == category).ToArray();
            groups.Add(new NoiseEventCategoryStatistics(
                category,
                group.Length,
                group.Count(assignment => assignment.Source == NoiseEventCategorySource.DurableAvailable),
                group.Count(assignment => assignment.Source == NoiseEventCategorySource.DurableUnknown),
                group.Count(assignment => assignment.Source == NoiseEventCategorySource.DurableUnavailable),
                group.Count(assignment => assignment.Source == NoiseEventCategorySource.CaptureSnapshot),
                group.Count(assignment => assignment.Source == NoiseEventCategorySource.NotAnalyzed)));
        }

        return groups.ToImmutable();
    }

    private sealed record CategoryAssignment(NoiseEventCategory Category, NoiseEventCategorySource Source);

    /// <summary>
    /// Precedence: the latest durable revision wins outright. Otherwise the most confident capture
    /// classification that is not unknown is used, with ties broken by ordinal label. Otherwise an
    /// event with no classifications is Unanalyzed/NotAnalyzed, and one whose classifications are
    /// all unknown is Unknown with CaptureSnapshot as its source.
    /// </summary>
    private static CategoryAssignment ResolveCategory(
        NoiseEvent noiseEvent,
        EventClassificationRevision? latestRevision)
    {
        if (latestRevision is not null)
        {
            // A revision whose Availability is not one of the three listed values throws instead
            // of being counted.
            return latestRevision.Availability switch
            {
                ClassificationRevisionAvailability.Available =>
                    new CategoryAssignment(
                        MapProductCategory(latestRevision.Analysis!.Decision.Category),
                        NoiseEventCategorySource.DurableAvailable),
                ClassificationRevisionAvailability.Unknown =>
                    new CategoryAssignment(
                        NoiseEventCategory.Unknown,
                        NoiseEventCategorySource.DurableUnknown),
                ClassificationRevisionAvailability.Unavailable =>
                    new CategoryAssignment(
                        NoiseEventCategory.Unanalyzed,
                        NoiseEventCategorySource.DurableUnavailable),
                _ => throw new ArgumentOutOfRangeException(
                    nameof(latestRevision),
                    latestRevision.Availability,
                    "Unknown durable classification availability.")
            };
        }

        var capture = noiseEvent.Classifications
            .Where(classification => !classification.IsUnknown)
            .OrderByDescending(classification => classification.Confidence)
            .ThenBy(classification => classification.Label, StringComparer.Ordinal)
            .FirstOrDefault();
        if (capture is not null)
        {
            // The capture label is mapped by keyword, so its category can differ from the one a
            // durable revision would give.
            return new CategoryAssignment(MapCaptureLabel(capture.Label), NoiseEventCategorySource.CaptureSnapshot);
        }

        return noiseEvent.Classifications.IsDefaultOrEmpty
            ? new CategoryAssignment(NoiseEventCategory.Unanalyzed, NoiseEventCategorySource.NotAnalyzed)
            : new CategoryAssignment(NoiseEventCategory.Unknown, NoiseEventCategorySource.CaptureSnapshot);
    }

    /// <summary>
    /// Several product categories collapse into Impact or Other; a value not listed throws.
    /// </summary>
    private static NoiseEventCategory MapProductCategory(ProductSoundCategory category)
        => category switch
        {
            ProductSoundCategory.ImpactOrContact or ProductSoundCategory.FootstepsOrMovement =>
                NoiseEventCategory.Impact,
            ProductSoundCategory.VoiceActivity => NoiseEventCategory.Speech,
            ProductSoundCategory.MusicOrTelevision => NoiseEventCategory.Music,
            ProductSoundCategory.Pet => NoiseEventCategory.Animal,
            ProductSoundCategory.ToolsOrConstruction => NoiseEventCategory.Construction,
            ProductSoundCategory.UnknownHighNoise => NoiseEventCategory.Unknown,
            ProductSoundCategory.AlarmOrHorn or ProductSoundCategory.TrafficOrMachinery or
            ProductSoundCategory.HouseholdAppliance or ProductSoundCategory.LowFrequencyContinuous =>
                NoiseEventCategory.Other,
            _ => throw new ArgumentOutOfRangeException(
                nameof(category),
                category,
                "Unknown product sound category.")
        };

    /// <summary>
    /// Matching is case-insensitive substring search, tested in the order Impact, Speech, Music,
    /// Animal, Construction, and the first match wins. For example, a label containing both "talk"
    /// and "tv" maps to Speech. A token inside a longer word also matches. A label with no token is
    /// Unknown, and a null or blank label throws.
    /// </summary>
    private static NoiseEventCategory MapCaptureLabel(string label)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        var normalized = label.Trim();
        return ContainsAny(normalized, "敲", "撞", "击", "knock", "impact", "bang")
            ? NoiseEventCategory.Impact
            : ContainsAny(normalized, "人声", "说话", "语音", "voice", "speech", "talk")
            ? NoiseEventCategory.Speech
            : ContainsAny(normalized, "音乐", "电视", "music", "television", "tv")
            ? NoiseEventCategory.Music
            : ContainsAny(normalized, "动物", "宠物", "狗", "猫", "animal", "pet", "dog", "cat")
            ? NoiseEventCategory.Animal
            : ContainsAny(normalized, "施工", "装修", "工具", "construction", "tool", "drill")
            ? NoiseEventCategory.Construction
            : NoiseEventCategory.Unknown;
    }

    private static bool ContainsAny(string value, params string[] tokens)
        => tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null sequence gives an empty index. The method throws on a null entry, on a repeated
    /// revision id, or when an event's revision numbers are not exactly 1 to n. For example,
    /// revisions 1, 2, 4 fail at the third position because 4 is not 3, and 1, 2, 2 fail the same
    /// way. For each event it keeps the highest-numbered revision.
    /// </summary>
    private static ImmutableDictionary<NoiseEventId, EventClassificationRevision>
        BuildLatestClassificationRevisionIndex(
            IEnumerable<EventClassificationRevision>? classificationRevisions)
    {
        if (classificationRevisions is null)
        {
            return ImmutableDictionary<NoiseEventId, EventClassificationRevision>.Empty;
        }

        var byEvent = new Dictionary<NoiseEventId, List<EventClassificationRevision>>();
        var revisionIds = new HashSet<EventClassificationRevisionId>();
        foreach (var revision in classificationRevisions)
        {
            ArgumentNullException.ThrowIfNull(revision, nameof(classificationRevisions));
            if (!revisionIds.Add(revision.Id))
            {
                throw new ArgumentException(
                    "Classification statistics cannot repeat a revision identifier.",
                    nameof(classificationRevisions));
            }

            if (!byEvent.TryGetValue(revision.EventId, out var revisions) || revisions is null)
            {
                revisions = [];
                byEvent.Add(revision.EventId, revisions);
            }

            revisions.Add(revision);
        }

        var latest = ImmutableDictionary.CreateBuilder<NoiseEventId, EventClassificationRevision>();
        foreach (var (eventId, revisions) in byEvent)
        {
            // Sorting first lets the contiguity check compare each position directly with its
            // expected number.
            var ordered = revisions.OrderBy(revision => revision.RevisionNumber).ToArray();
            for (var index = 0; index < ordered.Length; index++)
            {
                var revision = ordered[index];
                if (revision.EventId != eventId || revision.RevisionNumber != index + 1)
                {
                    throw new ArgumentException(
                        "Classification revisions must form one contiguous event-scoped sequence.",
                        nameof(classificationRevisions));
                }
            }

            latest.Add(eventId, ordered[^1]);
        }

        return latest.ToImmutable();
    }

    /// <summary>
    /// Counts the distinct devices, estimation snapshots and calibration snapshots among the clean
    /// events, using ordinal comparison of the keys built below.
    /// </summary>
    private static NoiseEventSnapshotVariationStatistics ProjectSnapshotVariations(
        ImmutableArray<NoiseEventQueryItem> matching)
    {
        var devices = matching.Select(item => item.Event.Device.Fingerprint.Value).ToHashSet(StringComparer.Ordinal);
        var estimationSnapshots = matching
            .Select(item => CreateEstimationSnapshotKey(item.Event))
            .ToHashSet(StringComparer.Ordinal);
        var calibrationSnapshots = matching
            .Select(item => CreateCalibrationSnapshotKey(item.Event))
            .ToHashSet(StringComparer.Ordinal);
        return new NoiseEventSnapshotVariationStatistics(
            devices.Count,
            estimationSnapshots.Count,
            calibrationSnapshots.Count);
    }

    /// <summary>
    /// The unit separator between fields stops different splits from producing the same key, so
    /// "ab"+"c" and "a"+"bc" stay distinct. Every legacy event shares one key.
    /// </summary>
    private static string CreateEstimationSnapshotKey(NoiseEvent noiseEvent)
        => noiseEvent.Estimation.IsLegacyNotProvided
            ? "legacy-not-provided"
            : string.Concat(
                noiseEvent.Estimation.EstimationProfileId,
                "\u001F",
                noiseEvent.Estimation.EstimationProfileVersion,
                "\u001F",
                noiseEvent.Estimation.MeasurementAlgorithmVersion);

    /// <summary>
    /// Invariant culture, the round-trip "R" format and UTC ticks make the key independent of the
    /// current culture and of the timestamp's offset. A null reference level adds an empty string
    /// after the last separator, and every uncalibrated event shares one key.
    /// </summary>
    private static string CreateCalibrationSnapshotKey(NoiseEvent noiseEvent)
    {
        var record = noiseEvent.Calibration.Record;
        return record is null
            ? "uncalibrated"
            : string.Concat(
                ((int)record.Status).ToString(CultureInfo.InvariantCulture),
                "\u001F",
                record.DeviceChainFingerprint.Value,
                "\u001F",
                record.OffsetDecibels.ToString("R", CultureInfo.InvariantCulture),
                "\u001F",
                record.EstablishedAtUtc.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture),
                "\u001F",
                record.Source,
                "\u001F",
                record.ProfileVersion,
                "\u001F",
                record.ReferenceLevelDecibels?.ToString("R", CultureInfo.InvariantCulture));
    }
}
