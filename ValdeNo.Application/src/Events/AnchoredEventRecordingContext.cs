using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Events;

/// <summary>Issues monotonic identifiers and session-anchored event time coordinates.</summary>
public sealed class AnchoredEventRecordingContext : IEventRecordingContext, IClockAnomalySource
{
    private readonly IClock _clock;
    private readonly TimeZoneInfo _localTimeZone;
    private int _hasDetectedClockAnomaly;

    /// <summary>Captures one session anchor and the host's current local time zone and UTC offset rule.</summary>
    /// <param name="clock">Monotonic and wall-clock source captured once at session start.</param>
    public AnchoredEventRecordingContext(IClock clock)
        : this(clock, TimeZoneInfo.Local)
    {
    }

    /// <summary>Captures one session anchor from an injectable local-time-zone source.</summary>
    /// <param name="clock">Monotonic and wall-clock source captured once at session start.</param>
    /// <param name="localTimeZone">Local time zone delegated to the platform's UTC-offset computation.</param>
    /// <param name="wallClockJumpThreshold">Optional calibration threshold for clock anomaly detection.</param>
    /// <exception cref="ArgumentNullException">The clock or time zone is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The jump threshold is zero or negative.</exception>
    /// <exception cref="ArgumentException">The local time zone does not expose an identifier.</exception>
    public AnchoredEventRecordingContext(
        IClock clock,
        TimeZoneInfo localTimeZone,
        TimeSpan? wallClockJumpThreshold = null)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(localTimeZone);

        var threshold = wallClockJumpThreshold ?? DefaultWallClockJumpThreshold;
        if (threshold <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(wallClockJumpThreshold),
                threshold,
                "The wall-clock jump threshold must be positive.");
        }

        if (string.IsNullOrWhiteSpace(localTimeZone.Id))
        {
            throw new ArgumentException(
                "The captured local time zone requires an identifier.",
                nameof(localTimeZone));
        }

        _clock = clock;
        _localTimeZone = localTimeZone;
        // The UTC anchor is normalized to offset zero so every projected time point carries a UTC
        // offset rather than the clock's own.
        UtcAnchor = clock.UtcNow.ToUniversalTime();
        // Both anchors are read back to back once; all later UTC values are derived from this
        // pair, so a later wall-clock change never moves them.
        MonotonicAnchor = clock.MonotonicNow;
        WallClockJumpThreshold = threshold;
    }

    /// <summary>Gets the UTC instant captured at session start.</summary>
    public DateTimeOffset UtcAnchor { get; }

    /// <summary>Gets the monotonic instant captured with <see cref="UtcAnchor"/>.</summary>
    public MonotonicTimestamp MonotonicAnchor { get; }

    /// <summary>Gets the host time zone identifier exactly as supplied by its source.</summary>
    /// <remarks>Windows and Unix identifiers are intentionally preserved verbatim without translation.</remarks>
    public string LocalTimeZoneId => _localTimeZone.Id;

    /// <summary>Gets the configured absolute disagreement between monotonic and UTC elapsed time.</summary>
    public TimeSpan WallClockJumpThreshold { get; }

    /// <summary>Gets a value indicating whether a wall-clock anomaly has been detected during time capture.</summary>
    public bool HasDetectedClockAnomaly => Volatile.Read(ref _hasDetectedClockAnomaly) != 0;

    /// <summary>Gets the conservative default threshold used to detect explicit wall-clock adjustments.</summary>
    public static TimeSpan DefaultWallClockJumpThreshold { get; } = TimeSpan.FromSeconds(2);

    /// <summary>Issues a fresh stable identifier for one noise event.</summary>
    public NoiseEventId CreateEventId() => NoiseEventId.New();

    /// <summary>Issues a fresh stable identifier for one event group.</summary>
    public EventGroupId CreateEventGroupId() => EventGroupId.New();

    /// <summary>Creates one multi-clock time point for an observation instant.</summary>
    public EventTimePoint CaptureTime(MonotonicTimestamp observedAt)
    {
        // A detected jump only latches the flag; the returned time is still projected from the
        // anchor, so the event's UTC stays consistent with monotonic order.
        if (DetectWallClockJump().IsClockAnomaly)
        {
            // The flag is sticky: once set it is never cleared for this context.
            Interlocked.Exchange(ref _hasDetectedClockAnomaly, 1);
        }

        // Projection example: anchor 10:00:00Z at monotonic 5s, observation at monotonic 8.5s
        // gives 10:00:03.5Z.
        var observedUtc = ProjectUtc(observedAt);
        // The offset is computed for the projected instant, so an observation across a
        // daylight-saving change gets the offset in force at that instant.
        var utcOffset = _localTimeZone.GetUtcOffset(observedUtc);
        return new EventTimePoint(observedUtc, observedAt, LocalTimeZoneId, utcOffset);
    }

    /// <summary>Projects a monotonic observation instant into UTC wall time without additional clock queries.</summary>
    public DateTimeOffset ProjectUtc(MonotonicTimestamp observedAt) =>
        UtcAnchor.Add(observedAt.Elapsed - MonotonicAnchor.Elapsed);

    /// <summary>Checks the wall clock against the local counter without changing the session anchor.</summary>
    public WallClockJumpAssessment DetectWallClockJump() =>
        DetectWallClockJump(_clock.MonotonicNow, _clock.UtcNow);

    /// <summary>Validates supplied observations against this context's immutable anchor.</summary>
    public WallClockJumpAssessment DetectWallClockJump(
        MonotonicTimestamp observedAt,
        DateTimeOffset observedUtc) =>
        new(observedAt, observedUtc, ProjectUtc(observedAt), WallClockJumpThreshold);
}
