/*
 * Defines validated, immutable lifecycle times for one detected event. Each EventTimePoint holds a
 * UTC instant, a monotonic timestamp, and either captured local-clock context or an explicit
 * legacy marker. The public constructor and the LegacyNotProvided factory both go through one
 * private constructor that enforces this all-or-nothing rule. EventTimelineSnapshot builds on
 * these points: a captured timeline needs all four points, each carrying provided context, while
 * the legacy factory keeps only start and end, built as legacy points. Ordering is checked only on
 * the monotonic clock, never on the UTC values.
 */
using ValdeNo.Core.Primitives;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Monitoring;

/// <summary>
/// One event lifecycle instant in UTC, monotonic, and optional local-clock form.
/// </summary>
public sealed record EventTimePoint
{
    /// <summary>
    /// Creates a captured event time with local-clock context.
    /// </summary>
    public EventTimePoint(
        DateTimeOffset occurredAtUtc,
        MonotonicTimestamp occurredAt,
        string localTimeZoneId,
        TimeSpan localUtcOffset)
        : this(
            occurredAtUtc,
            occurredAt,
            EventLocalTimeContextStatus.Provided,
            DomainGuard.Required(localTimeZoneId, nameof(localTimeZoneId)),
            localUtcOffset)
    {
    }

    /// <summary>
    /// Single validation path for both creation routes; the status decides whether the zone
    /// identifier and offset must both be present or both be absent.
    /// </summary>
    private EventTimePoint(
        DateTimeOffset occurredAtUtc,
        MonotonicTimestamp occurredAt,
        EventLocalTimeContextStatus localTimeContextStatus,
        string? localTimeZoneId,
        TimeSpan? localUtcOffset)
    {
        // Rejects status values cast from integers that are not declared members of the enum.
        if (!Enum.IsDefined(localTimeContextStatus))
        {
            throw new ArgumentOutOfRangeException(
                nameof(localTimeContextStatus),
                localTimeContextStatus,
                "Unknown local time context status.");
        }

        if (localTimeContextStatus == EventLocalTimeContextStatus.Provided)
        {
            // A captured point needs both halves of the local context; a zone identifier without
            // an offset, or the reverse, is refused.
            if (localTimeZoneId is null || localUtcOffset is null)
            {
                throw new ArgumentException(
                    "Captured event times require a local time-zone identifier and UTC offset.");
            }

            // The offset is range-checked only when context is provided, because legacy points
            // carry no offset.
            ValidateUtcOffset(localUtcOffset.Value, nameof(localUtcOffset));
        }
        else if (localTimeZoneId is not null || localUtcOffset is not null)
        {
            // Legacy points must leave both context fields null rather than carry a guessed zone
            // or offset.
            throw new ArgumentException(
                "Legacy event times must not invent a local time-zone context.");
        }

        // The UTC instant is checked only after the context rules, so a context error is reported
        // first.
        OccurredAtUtc = DomainGuard.Utc(occurredAtUtc, nameof(occurredAtUtc));
        OccurredAt = occurredAt;
        LocalTimeContextStatus = localTimeContextStatus;
        LocalTimeZoneId = localTimeZoneId;
        LocalUtcOffset = localUtcOffset;
    }

    /// <summary>
    /// Creates an event time explicitly marked as unavailable from retired data.
    /// </summary>
    public static EventTimePoint LegacyNotProvided(
        DateTimeOffset occurredAtUtc,
        MonotonicTimestamp occurredAt) => new(
            occurredAtUtc,
            occurredAt,
            EventLocalTimeContextStatus.LegacyNotProvided,
            localTimeZoneId: null,
            localUtcOffset: null);

    /// <summary>
    /// When the controller processed the committed frame.
    /// </summary>
    public DateTimeOffset OccurredAtUtc { get; }

    /// <summary>
    /// Monotonic timestamp inherited from the committed frame.
    /// </summary>
    public MonotonicTimestamp OccurredAt { get; }

    /// <summary>
    /// Whether local clock context was captured.
    /// </summary>
    public EventLocalTimeContextStatus LocalTimeContextStatus { get; }

    /// <summary>
    /// Captured local time-zone identifier.
    /// </summary>
    public string? LocalTimeZoneId { get; }

    /// <summary>
    /// Captured local UTC offset.
    /// </summary>
    public TimeSpan? LocalUtcOffset { get; }

    /// <summary>
    /// Accepts offsets from -14:00 through +14:00 inclusive, in whole minutes.
    /// </summary>
    private static void ValidateUtcOffset(TimeSpan value, string parameterName)
    {
        // Example: +05:30 passes; +05:30:30 fails because its ticks are not a multiple of
        // TicksPerMinute; +14:01 fails the upper bound.
        if (value < TimeSpan.FromHours(-14) ||
            value > TimeSpan.FromHours(14) ||
            value.Ticks % TimeSpan.TicksPerMinute != 0)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "A local UTC offset must be a whole number of minutes from -14 through +14 hours.");
        }
    }
}

/// <summary>
/// Complete timeline for one detected event.
/// </summary>
public sealed record EventTimelineSnapshot
{
    /// <summary>
    /// Creates a captured timeline whose points are ordered by monotonic time.
    /// </summary>
    public EventTimelineSnapshot(
        EventTimePoint firstThresholdCrossed,
        EventTimePoint confirmed,
        EventTimePoint started,
        EventTimePoint ended)
        : this(firstThresholdCrossed, confirmed, started, ended, isLegacyNotProvided: false)
    {
    }

    /// <summary>
    /// Shared constructor for captured and legacy timelines; only start and end may never be null.
    /// </summary>
    private EventTimelineSnapshot(
        EventTimePoint? firstThresholdCrossed,
        EventTimePoint? confirmed,
        EventTimePoint started,
        EventTimePoint ended,
        bool isLegacyNotProvided)
    {
        ArgumentNullException.ThrowIfNull(started);
        ArgumentNullException.ThrowIfNull(ended);

        if (isLegacyNotProvided)
        {
            // A legacy timeline carries no threshold or confirmation point, and its start and end
            // must themselves be legacy points.
            if (firstThresholdCrossed is not null || confirmed is not null ||
                started.LocalTimeContextStatus != EventLocalTimeContextStatus.LegacyNotProvided ||
                ended.LocalTimeContextStatus != EventLocalTimeContextStatus.LegacyNotProvided)
            {
                throw new ArgumentException(
                    "Legacy timelines may contain only legacy start and end points.");
            }
        }
        else
        {
            // Captured timelines need every lifecycle point, and each must carry provided local
            // context.
            ArgumentNullException.ThrowIfNull(firstThresholdCrossed);
            ArgumentNullException.ThrowIfNull(confirmed);
            if (firstThresholdCrossed.LocalTimeContextStatus != EventLocalTimeContextStatus.Provided ||
                confirmed.LocalTimeContextStatus != EventLocalTimeContextStatus.Provided ||
                started.LocalTimeContextStatus != EventLocalTimeContextStatus.Provided ||
                ended.LocalTimeContextStatus != EventLocalTimeContextStatus.Provided)
            {
                throw new ArgumentException(
                    "Captured timelines require local time context at every lifecycle point.");
            }
        }

        // The first three checks chain started ≤ firstThresholdCrossed ≤ confirmed ≤ ended. The
        // fourth, started ≤ ended, is the only check that still runs for legacy timelines, because
        // ValidateOrder skips null points. Example: a legacy start at monotonic 10 with an end at
        // 8 throws, naming ended.
        ValidateOrder(started, firstThresholdCrossed, nameof(firstThresholdCrossed));
        ValidateOrder(firstThresholdCrossed, confirmed, nameof(confirmed));
        ValidateOrder(confirmed, ended, nameof(ended));
        ValidateOrder(started, ended, nameof(ended));

        FirstThresholdCrossed = firstThresholdCrossed;
        Confirmed = confirmed;
        Started = started;
        Ended = ended;
        IsLegacyNotProvided = isLegacyNotProvided;
    }

    /// <summary>
    /// Creates an unavailable-only timeline from retired start/end metadata.
    /// </summary>
    public static EventTimelineSnapshot LegacyNotProvided(
        DateTimeOffset startedAtUtc,
        MonotonicTimestamp startedAt,
        DateTimeOffset endedAtUtc,
        MonotonicTimestamp endedAt) => new(
            firstThresholdCrossed: null,
            confirmed: null,
            EventTimePoint.LegacyNotProvided(startedAtUtc, startedAt),
            EventTimePoint.LegacyNotProvided(endedAtUtc, endedAt),
            isLegacyNotProvided: true);

    /// <summary>
    /// First committed frame at or above the active threshold.
    /// </summary>
    public EventTimePoint? FirstThresholdCrossed { get; }

    /// <summary>
    /// Event confirmation time.
    /// </summary>
    public EventTimePoint? Confirmed { get; }

    /// <summary>
    /// Actual event start.
    /// </summary>
    public EventTimePoint Started { get; }

    /// <summary>
    /// Event termination time.
    /// </summary>
    public EventTimePoint Ended { get; }

    /// <summary>
    /// Whether timing came from retired event metadata.
    /// </summary>
    public bool IsLegacyNotProvided { get; }

    /// <summary>
    /// Skips the comparison when either point is null, which lets the same call sequence serve
    /// legacy timelines.
    /// </summary>
    private static void ValidateOrder(
        EventTimePoint? earlier,
        EventTimePoint? later,
        string laterParameterName)
    {
        if (earlier is null || later is null)
        {
            return;
        }

        // Only a strictly earlier later point fails, so two lifecycle points may share the same
        // monotonic timestamp.
        if (later.OccurredAt < earlier.OccurredAt)
        {
            throw new ArgumentOutOfRangeException(
                laterParameterName,
                later.OccurredAt,
                "Event lifecycle points must be ordered on the monotonic clock.");
        }
    }
}
