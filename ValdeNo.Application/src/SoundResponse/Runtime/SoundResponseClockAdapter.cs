/*
 * Exposes the core clock through the sound-response clock interface, passing the epoch and
 * monotonic time through unchanged.
 */
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse.Runtime;

public sealed class SoundResponseClockAdapter : ISoundResponseClock
{
    private readonly IClock _clock;

    public SoundResponseClockAdapter(IClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public MonotonicEpochId Epoch => _clock.MonotonicEpoch;

    public MonotonicTimestamp Now => _clock.MonotonicNow;

    /// <summary>
    /// Converting to UTC keeps the same instant with a zero offset.
    /// </summary>
    public DateTimeOffset UtcNow => _clock.UtcNow.ToUniversalTime();
}
