/*
 * Turns analyzer level windows from the primary route into per-minute UTC aggregates, which stay
 * in memory until storage confirms them. Observe splits each usable window across the wall-clock
 * minutes it spans and merges the slices into cloned minute states. It then gives every changed
 * minute a fresh revision from one shared counter and returns its snapshot. AcknowledgePersisted
 * records the highest stored revision for each minute. Using the newest time Observe has seen, it
 * drops older minutes whose stored copy is current and raises a boundary that Observe enforces.
 * One lock guards all mutable state.
 */
using System.Collections.Immutable;
using ValdeNo.Application.Events;
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Rules;

namespace ValdeNo.Application.Statistics;

/// <summary>
/// Accumulates complete ordinary-monitoring level windows into UTC wall-clock minute aggregates.
/// </summary>
public sealed class MonitoredLevelMinuteAccumulator
{
    /// <summary>
    /// Observe uses this to place each reading's observation time on the UTC timeline, where it is
    /// taken as the window's end.
    /// </summary>
    private readonly AnchoredEventRecordingContext _timeAnchor;
    private readonly object _gate = new();
    /// <summary>
    /// Live minute states keyed by minute start. An entry is stored only after at least one Add, so
    /// ToSnapshot never meets an empty bucket here.
    /// </summary>
    private readonly Dictionary<DateTimeOffset, BucketState> _buckets = [];
    /// <summary>
    /// Highest revision acknowledged for each minute. A missing minute reads as 0, which is below
    /// any issued revision, so an unacknowledged minute is never released.
    /// </summary>
    private readonly Dictionary<DateTimeOffset, long> _persistedRevisions = [];
    /// <summary>
    /// Last revision handed out. Observe pre-increments it, so the first issued revision is 1, and
    /// revisions rise across all minutes rather than per minute.
    /// </summary>
    private long _nextRevision;
    /// <summary>
    /// Newest window end seen by Observe. It stays null until a batch contains a usable window, and
    /// it sets where AcknowledgePersisted may release minutes.
    /// </summary>
    private DateTimeOffset? _latestObservedUtc;
    /// <summary>
    /// Minutes starting before this instant have been released. MinValue means nothing is rejected
    /// until the first release.
    /// </summary>
    private DateTimeOffset _releasedBeforeUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Creates an accumulator with a newly generated durable series identity.
    /// </summary>
    /// <param name="clock">The core clock used to project observation times onto the UTC timeline.</param>
    public MonitoredLevelMinuteAccumulator(Core.Ports.IClock clock) : this(Guid.NewGuid(), clock)
    {
    }

    /// <summary>
    /// Creates an accumulator that continues an existing durable ordinary-monitoring series.
    /// </summary>
    /// <param name="seriesId">The durable identity of the monitored input and primary configuration pair.</param>
    /// <param name="clock">The core clock used to project observation times onto the UTC timeline.</param>
    public MonitoredLevelMinuteAccumulator(Guid seriesId, Core.Ports.IClock clock)
    {
        if (seriesId == Guid.Empty)
        {
            throw new ArgumentException(
                "An ordinary-monitoring accumulator requires a non-empty series identifier.",
                nameof(seriesId));
        }

        ArgumentNullException.ThrowIfNull(clock);
        SeriesId = seriesId;
        _timeAnchor = new AnchoredEventRecordingContext(clock);
    }

    /// <summary>
    /// Gets the durable identity of the contiguous ordinary-monitoring series.
    /// </summary>
    public Guid SeriesId { get; }

    /// <summary>
    /// Adds all complete A-weighted readable windows in the batch and returns changed minute snapshots in deterministic UTC order.
    /// </summary>
    /// <param name="routeIdentity">The immutable identity of the analyzed primary input route.</param>
    /// <param name="primaryRouteIdentity">The identity of the current analyzer's primary input route.</param>
    /// <param name="rules">The immutable rules that were active while the batch was analyzed.</param>
    /// <param name="batch">The ordered analyzer output to incorporate.</param>
    /// <returns>The changed minute snapshots ordered by minute.</returns>
    public ImmutableArray<MonitoredLevelMinuteAggregateSnapshot> Observe(
        string routeIdentity,
        string primaryRouteIdentity,
        NoiseRuleSnapshot rules,
        AudioAnalysisBatch batch)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryRouteIdentity);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(batch);

        // A batch from a route other than the primary one, or one without a source block,
        // contributes nothing and leaves all state untouched.
        if (!string.Equals(routeIdentity, primaryRouteIdentity, StringComparison.Ordinal) ||
            batch.SourceBlock is null)
        {
            return [];
        }

        // A default ImmutableArray throws when enumerated, so it is treated as an empty batch.
        var windows = batch.Windows.IsDefault ? ImmutableArray<AnalyzedLevelWindow>.Empty : batch.Windows;
        if (windows.IsEmpty)
        {
            return [];
        }

        var touchedContributions = new Dictionary<DateTimeOffset, List<Contribution>>();
        DateTimeOffset? latestObservedUtc = null;
        foreach (var window in windows)
        {
            if (window is null)
            {
                throw new ArgumentException(
                    "An ordinary-monitoring batch cannot contain a null level window.",
                    nameof(batch));
            }

            // Muted, unreadable or unweighted windows are skipped before the duration check, so
            // their duration is never validated.
            if (window.IsProvisionalInputMute ||
                !window.Reading.IsAvailable ||
                window.Reading.DecibelsA is not { } decibelsA)
            {
                continue;
            }

            if (window.Duration <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(batch),
                    "An available ordinary-monitoring window requires a positive duration.");
            }

            // The latest end is tracked locally and is only committed under the lock after the
            // batch passes the release check.
            var windowEndUtc = _timeAnchor.ProjectUtc(window.Reading.ObservedAt);
            if (latestObservedUtc is null || windowEndUtc > latestObservedUtc)
            {
                latestObservedUtc = windowEndUtc;
            }

            DateTimeOffset windowStartUtc;
            try
            {
                // Subtract throws when the start would fall before DateTimeOffset.MinValue; that
                // is reported as a bad batch.
                windowStartUtc = windowEndUtc.Subtract(window.Duration);
            }
            catch (ArgumentOutOfRangeException exception)
            {
                throw new ArgumentException(
                    "The ordinary-monitoring window exceeds the supported UTC timeline.",
                    nameof(batch),
                    exception);
            }

            // Splits the window at minute boundaries. For example, a 40-second window ending
            // 12:01:20 gives 20 s to minute 12:00 (12:00:40–12:01:00) and 20 s to minute 12:01.
            for (var cursor = windowStartUtc; cursor < windowEndUtc;)
            {
                var minuteStartUtc = FloorToUtcMinute(cursor);
                // Inside the final representable minute, adding one minute would throw, so the
                // boundary is clamped to MaxValue.
                var nextMinuteUtc = minuteStartUtc > DateTimeOffset.MaxValue.AddMinutes(-1)
                    ? DateTimeOffset.MaxValue
                    : minuteStartUtc.AddMinutes(1);
                var nextCursor = windowEndUtc < nextMinuteUtc ? windowEndUtc : nextMinuteUtc;
                var contributionTicks = nextCursor.Ticks - cursor.Ticks;
                if (contributionTicks <= 0)
                {
                    throw new InvalidOperationException(
                        "An ordinary-monitoring window could not be partitioned into positive UTC-minute contributions.");
                }

                // Slices from several windows can land in the same minute; each stays a separate
                // contribution until it is folded into the bucket.
                if (!touchedContributions.TryGetValue(minuteStartUtc, out var bucketContributions))
                {
                    bucketContributions = [];
                    touchedContributions.Add(minuteStartUtc, bucketContributions);
                }

                bucketContributions.Add(new Contribution(
                    contributionTicks,
                    decibelsA,
                    rules.TriggerThresholdDecibelsA));
                cursor = nextCursor;
            }
        }

        if (touchedContributions.Count == 0)
        {
            return [];
        }

        // Sorting makes the returned snapshots and their revisions ascend by minute, and it puts
        // the earliest touched minute at index 0 for the release check.
        var orderedContributions = touchedContributions
            .OrderBy(static item => item.Key)
            .ToArray();
        lock (_gate)
        {
            // If any slice reaches a released minute, the whole batch is rejected and no minute
            // changes.
            if (orderedContributions[0].Key < _releasedBeforeUtc)
            {
                throw new InvalidOperationException(
                    "An ordinary-monitoring window arrived after its finalized minute was released.");
            }

            if (latestObservedUtc is { } candidateLatestObservedUtc &&
                (_latestObservedUtc is null || candidateLatestObservedUtc > _latestObservedUtc))
            {
                _latestObservedUtc = candidateLatestObservedUtc;
            }

            // Each touched minute uses one revision, so the whole range is checked before any
            // revision is issued.
            if (_nextRevision > long.MaxValue - orderedContributions.Length)
            {
                throw new OverflowException("The ordinary-monitoring aggregate revision space is exhausted.");
            }

            // Build every new immutable minute value before publishing any part of the batch to the live accumulator.
            var rebuiltBuckets = new List<(DateTimeOffset MinuteStartUtc, BucketState State)>(orderedContributions.Length);
            foreach (var (minuteStartUtc, bucketContributions) in orderedContributions)
            {
                // Adding to a clone means an overflow thrown by Add leaves the live bucket and the
                // revision counter as they were.
                var rebuiltBucket = _buckets.TryGetValue(minuteStartUtc, out var existingBucket)
                    ? existingBucket.Clone()
                    : new BucketState();
                foreach (var contribution in bucketContributions)
                {
                    rebuiltBucket.Add(contribution);
                }

                rebuiltBuckets.Add((minuteStartUtc, rebuiltBucket));
            }

            var builder = ImmutableArray.CreateBuilder<MonitoredLevelMinuteAggregateSnapshot>(rebuiltBuckets.Count);
            foreach (var (minuteStartUtc, bucketState) in rebuiltBuckets)
            {
                var publishedBucket = bucketState;
                // publishedBucket is the same object as bucketState, so the revision lands on the
                // stored bucket. With _nextRevision at 7, two touched minutes get revisions 8 and
                // 9.
                publishedBucket.Revision = ++_nextRevision;
                _buckets[minuteStartUtc] = bucketState;
                builder.Add(bucketState.ToSnapshot(SeriesId, minuteStartUtc));
            }

            return builder.MoveToImmutable();
        }
    }

    /// <summary>
    /// Captures an immutable copy of every currently retained current-series minute aggregate.
    /// </summary>
    /// <returns>The retained aggregate snapshots ordered by UTC minute.</returns>
    public ImmutableArray<MonitoredLevelMinuteAggregateSnapshot> CaptureSnapshots()
    {
        lock (_gate)
        {
            // Snapshots are built while the lock is held, so a capture never mixes minutes from
            // before and after a concurrent Observe.
            return
            [
                .. _buckets
                    .OrderBy(static item => item.Key)
                    .Select(item => item.Value.ToSnapshot(SeriesId, item.Key))
            ];
        }
    }

    /// <summary>
    /// Records a persisted minute revision and releases already persisted historic minutes.
    /// </summary>
    /// <param name="persisted">The immutable aggregate snapshot returned by repository storage.</param>
    public void AcknowledgePersisted(MonitoredLevelMinuteAggregateSnapshot persisted)
    {
        ArgumentNullException.ThrowIfNull(persisted);
        if (persisted.SeriesId != SeriesId)
        {
            throw new ArgumentException(
                "A persisted ordinary-monitoring aggregate belongs to a different series.",
                nameof(persisted));
        }

        lock (_gate)
        {
            // Max keeps an out-of-order acknowledgement from lowering the record. If revision 9 is
            // acknowledged and then a late 8 arrives, 9 stays.
            _persistedRevisions[persisted.MinuteStartUtc] = Math.Max(
                _persistedRevisions.GetValueOrDefault(persisted.MinuteStartUtc),
                persisted.Revision);

            // Before any observation there is no release boundary, but the acknowledgement has
            // already been recorded.
            if (_latestObservedUtc is not { } latestObservedUtc)
            {
                return;
            }

            // Retain the two full minutes before the newest observed minute and release only older minutes whose
            // persisted revision is at least as new as the live one.
            var latestMinuteStartUtc = FloorToUtcMinute(latestObservedUtc);
            // Near DateTimeOffset.MinValue, subtracting two minutes would throw, so every minute
            // is kept instead.
            var keepFromUtc = latestMinuteStartUtc < DateTimeOffset.MinValue.AddMinutes(2)
                ? DateTimeOffset.MinValue
                : latestMinuteStartUtc.AddMinutes(-2);
            // For example, if the newest observation is 12:05:30, keepFromUtc is 12:03. Minute
            // 12:02 is released only if its acknowledged revision is at least its live revision. A
            // minute changed by Observe after its last acknowledgement stays.
            var releasable = _buckets
                .Where(item =>
                    item.Key < keepFromUtc &&
                    _persistedRevisions.GetValueOrDefault(item.Key) >= item.Value.Revision)
                .Select(static item => item.Key)
                .ToArray();
            foreach (var minuteStartUtc in releasable)
            {
                _buckets.Remove(minuteStartUtc);
                _persistedRevisions.Remove(minuteStartUtc);
            }

            // The boundary only moves forward, and only when something was released. Observe then
            // rejects windows that touch any minute before it, including an older minute still
            // retained because it was not yet acknowledged.
            if (releasable.Length > 0 && keepFromUtc > _releasedBeforeUtc)
            {
                _releasedBeforeUtc = keepFromUtc;
            }
        }
    }

    private static DateTimeOffset FloorToUtcMinute(DateTimeOffset value)
    {
        // Observe depends on this guard to refuse window times whose offset is not zero.
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "The ordinary-monitoring timeline must remain in UTC.",
                nameof(value));
        }

        const long ticksPerMinute = TimeSpan.TicksPerSecond * 60;
        // DateTimeOffset ticks are never negative, so subtracting the remainder floors the value.
        // For example, 12:03:45.5 becomes 12:03:00.
        return new DateTimeOffset(value.Ticks - (value.Ticks % ticksPerMinute), TimeSpan.Zero);
    }

    /// <summary>
    /// One slice of one window: its length within the minute, its A-weighted level and the trigger
    /// threshold that was in force.
    /// </summary>
    private readonly record struct Contribution(
        long DurationTicks,
        double DecibelsA,
        double ThresholdDecibelsA);

    /// <summary>
    /// Running state for one minute. It holds total valid duration, an energy sum scaled to a
    /// reference level, and the highest threshold seen.
    /// </summary>
    private sealed class BucketState
    {
        private bool _hasContribution;
        private long _validDurationTicks;

        // Maintain LAeq as a running energy reduction. The scaled energy is kept relative to the largest contributing
        // level, which avoids scalar overflow and yields the energy-average dB(A).
        private double _energyReferenceDecibelsA;
        /// <summary>
        /// Equals the sum of each slice's seconds times 10^((level − reference)/10), so the
        /// minute's LAeq is reference + 10·log10(this / total seconds).
        /// </summary>
        private double _scaledEnergyDurationSeconds;
        /// <summary>
        /// Negative infinity ensures the first contribution's threshold always becomes the maximum.
        /// </summary>
        private double _maximumThresholdDecibelsA = double.NegativeInfinity;

        internal long Revision { get; set; }

        internal void Add(Contribution contribution)
        {
            // The checked sum throws on tick overflow before any field is changed.
            var updatedValidDuration = checked(_validDurationTicks + contribution.DurationTicks);
            var durationSeconds = TimeSpan.FromTicks(contribution.DurationTicks).TotalSeconds;
            var referenceDecibelsA = _energyReferenceDecibelsA;
            var scaledEnergyDuration = _scaledEnergyDurationSeconds;

            // The first contribution sets the reference, so its scaled energy is just its duration
            // in seconds.
            if (!_hasContribution)
            {
                referenceDecibelsA = contribution.DecibelsA;
                scaledEnergyDuration = durationSeconds;
            }
            else if (contribution.DecibelsA > referenceDecibelsA)
            {
                // A louder slice becomes the new reference, and the existing sum is scaled down to
                // it. Example: 30 s at 60 dB, then 30 s at 70 dB gives 30·0.1 + 30 = 33 with
                // reference 70, and 70 + 10·log10(33/60) ≈ 67.4 dB.
                scaledEnergyDuration = scaledEnergyDuration * Math.Pow(
                    10.0,
                    (referenceDecibelsA - contribution.DecibelsA) / 10.0) + durationSeconds;
                referenceDecibelsA = contribution.DecibelsA;
            }
            else
            {
                // A quieter or equal slice is scaled down relative to the reference, so each term
                // stays at most its own duration.
                scaledEnergyDuration += durationSeconds * Math.Pow(
                    10.0,
                    (contribution.DecibelsA - referenceDecibelsA) / 10.0);
            }

            // Rejects NaN or infinite sums (from non-finite levels, for example) and non-positive
            // sums. The fields are only updated after this passes.
            if (!double.IsFinite(scaledEnergyDuration) || scaledEnergyDuration <= 0.0)
            {
                throw new OverflowException(
                    "Ordinary-monitoring acoustic exposure exceeded the supported range.");
            }

            _validDurationTicks = updatedValidDuration;
            _energyReferenceDecibelsA = referenceDecibelsA;
            _scaledEnergyDurationSeconds = scaledEnergyDuration;
            _maximumThresholdDecibelsA = Math.Max(
                _maximumThresholdDecibelsA,
                contribution.ThresholdDecibelsA);
            _hasContribution = true;
        }

        /// <summary>
        /// The revision is copied as well, but Observe overwrites it before the clone is stored.
        /// </summary>
        internal BucketState Clone()
        {
            return new BucketState
            {
                _hasContribution = _hasContribution,
                _validDurationTicks = _validDurationTicks,
                _energyReferenceDecibelsA = _energyReferenceDecibelsA,
                _scaledEnergyDurationSeconds = _scaledEnergyDurationSeconds,
                _maximumThresholdDecibelsA = _maximumThresholdDecibelsA,
                Revision = Revision
            };
        }

        internal MonitoredLevelMinuteAggregateSnapshot ToSnapshot(Guid seriesId, DateTimeOffset minuteStartUtc)
        {
            if (!_hasContribution)
            {
                throw new InvalidOperationException(
                    "An empty ordinary-monitoring minute cannot produce an aggregate snapshot.");
            }

            return new MonitoredLevelMinuteAggregateSnapshot(
                seriesId,
                minuteStartUtc,
                Revision,
                _validDurationTicks,
                _energyReferenceDecibelsA,
                _scaledEnergyDurationSeconds,
                _maximumThresholdDecibelsA);
        }
    }
}
