/*
 * Implements IClock by passing wall-clock time straight through and measuring monotonic time as
 * the time elapsed since this instance was built. Each instance also carries an epoch id that is
 * known, and new unless one is supplied. Readings from different instances therefore have
 * different origins.
 */
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Time;

/// <summary>
/// Product clock adapter that composes the ambient UTC clock with one monotonic
/// delta measured from this process. Cross-process recovery resets the origin.
/// </summary>
public sealed class SystemClock : IClock
{
    private readonly TimeProvider _timeProvider;
    private readonly long _monotonicOrigin;
    private readonly MonotonicEpochId _monotonicEpoch;

    /// <summary>
    /// Each parameterless construction gets a new epoch id along with the system time provider.
    /// </summary>
    public SystemClock() : this(TimeProvider.System)
    {
    }

    public SystemClock(TimeProvider timeProvider) : this(timeProvider, MonotonicEpochId.New())
    {
    }

    public SystemClock(
        TimeProvider timeProvider,
        MonotonicEpochId monotonicEpoch)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        // An unknown epoch is rejected so that every monotonic reading this clock gives is tied to
        // an identified epoch.
        if (monotonicEpoch.IsUnknown)
            throw new ArgumentException(
                "The product clock requires a known monotonic epoch.",
                nameof(monotonicEpoch));

        _timeProvider = timeProvider;
        // The origin is taken once here, so MonotonicNow starts near zero when the instance is
        // constructed and grows from there.
        _monotonicOrigin = timeProvider.GetTimestamp();
        _monotonicEpoch = monotonicEpoch;
    }

    public DateTimeOffset UtcNow => _timeProvider.GetUtcNow();

    public MonotonicTimestamp MonotonicNow => new(
        _timeProvider.GetElapsedTime(_monotonicOrigin, _timeProvider.GetTimestamp()));

    public MonotonicEpochId MonotonicEpoch => _monotonicEpoch;
}
