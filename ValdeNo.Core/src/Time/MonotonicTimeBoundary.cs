/*
 * Models monotonic time: an epoch identifier, where an empty Guid means unknown, and a
 * non-negative elapsed-time timestamp that can be offset and ordered. Timestamps carry no epoch,
 * so comparisons look only at Elapsed.
 */
namespace ValdeNo.Core.Time;

public readonly record struct MonotonicEpochId
{
    public MonotonicEpochId(Guid value)
    {
        if (value == Guid.Empty)
        {
            throw new ArgumentException(
                "A known monotonic epoch identifier cannot be empty.",
                nameof(value));
        }

        Value = value;
    }

    public Guid Value { get; }

    /// <summary>
    /// The default struct skips the constructor's empty-Guid check, so Value stays Guid.Empty and
    /// IsUnknown reports true.
    /// </summary>
    public static MonotonicEpochId Unknown => default;

    public bool IsUnknown => Value == Guid.Empty;

    public static MonotonicEpochId New()
    {
        return new MonotonicEpochId(Guid.NewGuid());
    }
}

public readonly record struct MonotonicTimestamp : IComparable<MonotonicTimestamp>
{
    public static MonotonicTimestamp Zero { get; } = new(TimeSpan.Zero);

    public MonotonicTimestamp(TimeSpan elapsed)
    {
        // This non-negative rule also covers Add, since Add builds its result through this
        // constructor.
        if (elapsed < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(elapsed),
                elapsed,
                "A monotonic timestamp cannot be negative.");
        }

        Elapsed = elapsed;
    }

    public TimeSpan Elapsed { get; }

    /// <summary>
    /// A negative duration may be passed while the sum stays non-negative: 5s plus -3s gives 2s,
    /// but 5s plus -7s throws ArgumentOutOfRangeException.
    /// </summary>
    public MonotonicTimestamp Add(TimeSpan duration)
    {
        return new MonotonicTimestamp(Elapsed + duration);
    }

    public int CompareTo(MonotonicTimestamp other)
    {
        return Elapsed.CompareTo(other.Elapsed);
    }

    public static bool operator <(MonotonicTimestamp left, MonotonicTimestamp right)
    {
        return left.CompareTo(right) < 0;
    }

    public static bool operator >(MonotonicTimestamp left, MonotonicTimestamp right)
    {
        return left.CompareTo(right) > 0;
    }

    public static bool operator <=(MonotonicTimestamp left, MonotonicTimestamp right)
    {
        return left.CompareTo(right) <= 0;
    }

    public static bool operator >=(MonotonicTimestamp left, MonotonicTimestamp right)
    {
        return left.CompareTo(right) >= 0;
    }
}
