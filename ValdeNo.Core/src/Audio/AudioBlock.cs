/*
 * Holds one immutable block of PCM bytes together with its format and a monotonic start and end
 * time. Every constructor funnels into one private constructor, which requires a non-empty whole
 * number of frames and an end that lies within one tick of the start plus the frame-count
 * duration. WithTimeline gives the same bytes a new time span without copying them. Slice copies a
 * frame subrange into a new block with its own buffer.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Audio;

public sealed record AudioBlock
{
    private readonly ImmutableArray<byte> _samples;

    /// <summary>
    /// Copies the caller's memory, so later writes to that source cannot change the block; empty
    /// memory becomes an empty array and is rejected.
    /// </summary>
    public AudioBlock(
        AudioFormat format,
        MonotonicTimestamp startedAt,
        ReadOnlyMemory<byte> samples)
        : this(format, startedAt, CopyToImmutable(samples), endedAt: null)
    {
    }

    /// <summary>
    /// Uses the immutable array as given, with no copy.
    /// </summary>
    public AudioBlock(
        AudioFormat format,
        MonotonicTimestamp startedAt,
        ImmutableArray<byte> samples)
        : this(format, startedAt, samples, endedAt: null)
    {
    }

    /// <summary>
    /// A null endedAt means the end is computed from the frame count; a supplied end is kept but
    /// still checked against it.
    /// </summary>
    private AudioBlock(
        AudioFormat format,
        MonotonicTimestamp startedAt,
        ImmutableArray<byte> samples,
        MonotonicTimestamp? endedAt)
    {
        ArgumentNullException.ThrowIfNull(format);
        // IsDefaultOrEmpty also catches an uninitialized default array, which would otherwise fail
        // on Length.
        if (samples.IsDefaultOrEmpty)
        {
            throw new ArgumentException(
                "An audio block must contain at least one complete frame. Use an explicit unavailable input signal when no input exists.",
                nameof(samples));
        }
        // For example, 16-bit stereo has 4 bytes per frame, so 10 bytes are rejected.
        if (samples.Length % format.BytesPerFrame != 0)
        {
            throw new ArgumentException(
                "PCM byte length must contain a whole number of frames for the supplied format.",
                nameof(samples));
        }

        Format = format;
        StartedAt = startedAt;
        _samples = samples;
        // For example, 480 frames at 48000 Hz give 480 × 10,000,000 / 48000 = 100,000 ticks, which
        // is 10 ms.
        var modeledDuration = AudioFrameTimeline.DurationForFrames(
            samples.Length / format.BytesPerFrame,
            format.SampleRate);
        EndedAt = endedAt ?? startedAt.Add(modeledDuration);

        long timelineTicks = (EndedAt.Elapsed - StartedAt.Elapsed).Ticks;
        // The one-tick tolerance covers truncation: 1 frame at 44100 Hz models 226 ticks, so
        // supplied spans of 225 to 227 ticks pass.
        if (timelineTicks <= 0 || Math.Abs(timelineTicks - modeledDuration.Ticks) > 1)
        {
            throw new ArgumentException(
                "An audio-block timeline must represent its PCM frame count to TimeSpan precision.",
                nameof(endedAt));
        }
    }

    public AudioFormat Format { get; }
    public MonotonicTimestamp StartedAt { get; }
    public ReadOnlyMemory<byte> Samples => _samples.AsMemory();
    public int FrameCount => _samples.Length / Format.BytesPerFrame;
    /// <summary>
    /// Taken from the timestamps, not the frame count, so after WithTimeline it reflects the
    /// supplied span.
    /// </summary>
    public TimeSpan Duration => EndedAt.Elapsed - StartedAt.Elapsed;
    public MonotonicTimestamp EndedAt { get; }

    /// <summary>
    /// Reassigns the already-captured PCM block to the platform acquisition
    /// interval without copying or modifying the sample buffer.
    /// </summary>
    public AudioBlock WithTimeline(
        MonotonicTimestamp startedAt,
        MonotonicTimestamp endedAt) => new(Format, startedAt, _samples, endedAt);

    /// <summary>
    /// Returns an immutable PCM slice whose timeline is a contiguous subrange
    /// of the original block.
    /// </summary>
    public AudioBlock Slice(
        int offsetFrames,
        int frameCount,
        MonotonicTimestamp startedAt,
        MonotonicTimestamp endedAt)
    {
        if (offsetFrames < 0 || frameCount <= 0 || offsetFrames + frameCount > FrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(frameCount));
        }
        // A slice that starts at frame 0 must keep StartedAt, and one that reaches the last frame
        // must keep EndedAt. In a 100-frame block, offset 60 with count 40 must end exactly at
        // EndedAt.
        if (startedAt < StartedAt || endedAt > EndedAt || endedAt <= startedAt ||
            (offsetFrames == 0 && startedAt != StartedAt) ||
            (offsetFrames + frameCount == FrameCount && endedAt != EndedAt))
        {
            throw new ArgumentException(
                "An audio-block slice must stay inside and preserve the covered source timeline.",
                nameof(startedAt));
        }

        // An unchanged full range returns this instance and skips the copy.
        if (offsetFrames == 0 && frameCount == FrameCount &&
            startedAt == StartedAt && endedAt == EndedAt)
        {
            return this;
        }

        // Turns an overflowing frame-to-byte product into an OverflowException instead of a
        // wrapped offset.
        checked
        {
            int byteOffset = offsetFrames * Format.BytesPerFrame;
            int byteCount = frameCount * Format.BytesPerFrame;
            return new AudioBlock(
                Format,
                startedAt,
                CopyToImmutable(Samples.Slice(byteOffset, byteCount)),
                endedAt);
        }
    }

    /// <summary>
    /// An empty input returns an empty array, which the constructor then rejects.
    /// </summary>
    private static ImmutableArray<byte> CopyToImmutable(ReadOnlyMemory<byte> samples)
    {
        if (samples.IsEmpty)
        {
            return ImmutableArray<byte>.Empty;
        }

        // The immediately preceding copy is the single owned, unshared buffer.
        // Transfer it without a second allocation/copy on every read-only frame.
        return ImmutableCollectionsMarshal.AsImmutableArray(samples.ToArray());
    }
}
