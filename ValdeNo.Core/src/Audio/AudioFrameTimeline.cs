using ValdeNo.Core.Time;

namespace ValdeNo.Core.Audio;

/// <summary>
/// Computes exact timeline positions for complete local PCM frames.
/// Fractional <see cref="TimeSpan"/> ticks are intentionally discarded for this
/// local audio role: structural metric frames are integer tick-length spans.
/// </summary>
public static class AudioFrameTimeline
{
    /// <summary>
    /// Truncates toward zero; for example, 1 frame at 44100 Hz gives 10,000,000 / 44100 = 226
    /// ticks, losing about 0.76 of a tick.
    /// </summary>
    public static TimeSpan DurationForFrames(long frameCount, int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frameCount);
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 1);

        // Frames * ticks-per-second can exceed Int64 for extreme local keep
        // limits and sample rates. Use an exact wide intermediate; practical
        // two-hour signals are far below the TimeSpan ceiling.
        Int128 ticks = checked((Int128)frameCount * TimeSpan.TicksPerSecond) / sampleRate;
        // Compare in the wide domain before narrowing.
        if (ticks > TimeSpan.MaxValue.Ticks)
        {
            throw new ArgumentOutOfRangeException(nameof(frameCount), frameCount, "The PCM frame position exceeds the TimeSpan timeline range.");
        }
        return TimeSpan.FromTicks((long)ticks);
    }

    /// <summary>
    /// Offsets are measured from the origin rather than summed per block, so rounding does not
    /// build up over time.
    /// </summary>
    public static MonotonicTimestamp AtFrameOffset(
        MonotonicTimestamp origin,
        long frameOffset,
        int sampleRate) =>
        origin.Add(DurationForFrames(frameOffset, sampleRate));
}
