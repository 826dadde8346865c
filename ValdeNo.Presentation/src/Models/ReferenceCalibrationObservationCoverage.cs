/*
 * Records the window of a reference-noise observation behind a calibration, in UTC and in
 * monotonic time tied to a clock epoch, and judges whether that window is still current. The
 * constructor rejects non-UTC offsets, an unknown epoch and reversed windows, so later checks can
 * subtract the endpoints directly. The clock overload checks the epoch first and then defers to
 * the explicit overload. The UTC-only check ignores the epoch and monotonic age.
 */
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Presentation.Models;

/// <summary>
/// Describes the source-local reference-noise observation that produced a calibration.
/// Freshness is current only while the same monotonic clock epoch remains in use.
/// </summary>
public sealed record ReferenceCalibrationObservationCoverage
{
    public DateTimeOffset StartedAtUtc { get; }
    public DateTimeOffset EndedAtUtc { get; }
    public MonotonicTimestamp StartedAtMonotonic { get; }
    public MonotonicTimestamp EndedAtMonotonic { get; }
    public MonotonicEpochId MonotonicEpoch { get; }

    public ReferenceCalibrationObservationCoverage(
        DateTimeOffset startedAtUtc,
        DateTimeOffset endedAtUtc,
        MonotonicTimestamp startedAtMonotonic,
        MonotonicTimestamp endedAtMonotonic,
        MonotonicEpochId monotonicEpoch)
    {
        // Only a zero offset is accepted, so the same instant expressed as +02:00 still throws.
        if (startedAtUtc.Offset != TimeSpan.Zero || endedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("Reference-observation UTC coverage must use UTC instants.", nameof(startedAtUtc));
        }

        if (monotonicEpoch.IsUnknown)
        {
            throw new ArgumentException("Reference-observation coverage requires a known monotonic clock epoch.", nameof(monotonicEpoch));
        }

        if (endedAtUtc < startedAtUtc)
        {
            throw new ArgumentOutOfRangeException(nameof(endedAtUtc), endedAtUtc, "Reference-observation UTC coverage cannot end before it starts.");
        }

        // Equal start and end are allowed, giving a zero MonotonicDuration that fails any positive
        // minimum coverage later.
        if (endedAtMonotonic < startedAtMonotonic)
        {
            throw new ArgumentOutOfRangeException(nameof(endedAtMonotonic), endedAtMonotonic, "Reference-observation monotonic coverage cannot end before it starts.");
        }

        StartedAtUtc = startedAtUtc;
        EndedAtUtc = endedAtUtc;
        StartedAtMonotonic = startedAtMonotonic;
        EndedAtMonotonic = endedAtMonotonic;
        MonotonicEpoch = monotonicEpoch;
    }

    /// <summary>
    /// Uses only the monotonic stamps. For example, Elapsed values of 10 s and 40 s give 30 s,
    /// whatever the wall clock did in between.
    /// </summary>
    public TimeSpan MonotonicDuration => EndedAtMonotonic.Elapsed - StartedAtMonotonic.Elapsed;

    /// <summary>
    /// Freshness use must pass the authoritative monotonic clock. UTC fields are retained for
    /// provenance/export, but wall-clock steps are not enough to reconstruct elapsed real time.
    /// </summary>
    public bool IsCurrentAt(
        IClock clock,
        TimeSpan minimumCoverage,
        TimeSpan maximumAge)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ValidateTimeBounds(minimumCoverage, maximumAge);

        // A differing or unknown epoch returns false before any time is read, because monotonic
        // stamps from another epoch are not comparable here.
        if (clock.MonotonicEpoch.IsUnknown || clock.MonotonicEpoch != MonotonicEpoch)
        {
            return false;
        }

        var utcNow = clock.UtcNow;
        var monotonicNow = clock.MonotonicNow;
        return IsCurrentAt(utcNow, monotonicNow, clock.MonotonicEpoch, minimumCoverage, maximumAge);
    }

    public bool IsCurrentAt(
        DateTimeOffset utcNow,
        MonotonicTimestamp monotonicNow,
        MonotonicEpochId monotonicEpoch,
        TimeSpan minimumCoverage,
        TimeSpan maximumAge)
    {
        ValidateTimeBounds(minimumCoverage, maximumAge);
        if (utcNow.Offset != TimeSpan.Zero || monotonicEpoch.IsUnknown || monotonicEpoch != MonotonicEpoch)
        {
            return false;
        }

        // Rejects a window shorter than the minimum, or one that ends after now on either
        // timeline, so both ages computed below are non-negative.
        if (MonotonicDuration < minimumCoverage
            || EndedAtUtc > utcNow
            || EndedAtMonotonic > monotonicNow)
        {
            return false;
        }

        var utcAge = utcNow - EndedAtUtc;
        var monotonicAge = monotonicNow.Elapsed - EndedAtMonotonic.Elapsed;
        // Both ages must pass. With maximumAge at 60 s, a UTC age of 30 s and a monotonic age of
        // 90 s still return false.
        return utcAge <= maximumAge && monotonicAge <= maximumAge;
    }

    /// <summary>
    /// Checks a preserved/export UTC-only record. It is never sufficient for runtime save/preview
    /// gating in the active app.
    /// </summary>
    public bool IsCurrentAtUtc(
        DateTimeOffset utcNow,
        TimeSpan minimumCoverage,
        TimeSpan maximumAge)
    {
        ValidateTimeBounds(minimumCoverage, maximumAge);
        // Coverage still comes from the monotonic stamps, but age is judged on UTC alone.
        return utcNow.Offset == TimeSpan.Zero
            && MonotonicDuration >= minimumCoverage
            && EndedAtUtc <= utcNow
            && utcNow - EndedAtUtc <= maximumAge;
    }

    private static void ValidateTimeBounds(TimeSpan minimumCoverage, TimeSpan maximumAge)
    {
        // Zero or negative bounds throw rather than returning false in every overload.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(minimumCoverage, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maximumAge, TimeSpan.Zero);
    }
}
