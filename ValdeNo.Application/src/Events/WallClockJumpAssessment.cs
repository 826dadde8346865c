using ValdeNo.Core.Time;

namespace ValdeNo.Application.Events;

/// <summary>
/// Compares actual wall-clock progress with the projection expected from a trusted monotonic
/// interval. Exactly at or above the threshold is a clock anomaly.
/// </summary>
public sealed record WallClockJumpAssessment
{
    public WallClockJumpAssessment(
        MonotonicTimestamp observedAt,
        DateTimeOffset observedUtc,
        DateTimeOffset projectedUtc,
        TimeSpan threshold)
    {
        // A zero or negative threshold would make every assessment an anomaly, so it is rejected.
        if (threshold <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(threshold), threshold,
                "The wall-clock jump threshold must be positive.");
        }

        ObservedAt = observedAt;
        // Both instants are normalized to UTC so the difference ignores their offsets.
        ObservedUtc = observedUtc.ToUniversalTime();
        ProjectedUtc = projectedUtc.ToUniversalTime();
        // Example: observed 10:05:00, projected 10:00:00 gives +5 minutes; with a 5-minute
        // threshold that counts as an anomaly.
        Difference = ObservedUtc - ProjectedUtc;
        Threshold = threshold;
    }

    public MonotonicTimestamp ObservedAt { get; }

    public DateTimeOffset ObservedUtc { get; }

    public DateTimeOffset ProjectedUtc { get; }

    /// <summary>Positive when the host clock advanced unexpectedly; negative when it moved backward.</summary>
    public TimeSpan Difference { get; }

    public TimeSpan Threshold { get; }

    /// <summary>
    /// Duration makes forward and backward jumps of the same size count equally.
    /// </summary>
    public bool IsClockAnomaly => Difference.Duration() >= Threshold;
}
