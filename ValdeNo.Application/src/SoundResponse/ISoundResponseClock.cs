/*
 * Supplies a monotonic timestamp with its epoch, alongside wall-clock UTC time.
 */
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse;

public interface ISoundResponseClock
{
    MonotonicEpochId Epoch { get; }

    MonotonicTimestamp Now { get; }

    DateTimeOffset UtcNow { get; }
}
