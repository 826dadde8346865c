/*
 * Keeps a gapless tail of PCM audio blocks spanning at most a fixed duration, measured back from
 * the end of the newest block. Append fixes the stream format on first use and rejects any block
 * whose format differs or whose start is not exactly the previous block's end. After each append
 * the front is trimmed: blocks ending at or before the cutoff are dropped, and a block straddling
 * it is sliced from its first frame at or after the cutoff. Clear resets format and continuity so
 * a new stream can begin. Snapshot and SnapshotSince copy the current blocks into immutable
 * arrays.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Audio;

public sealed class AudioBlockRingBuffer
{
    /// <summary>
    /// Positive, as the constructor enforces; it sets the trim cutoff at the newest block's end
    /// minus this span.
    /// </summary>
    private readonly TimeSpan _capacity;
    private readonly List<AudioBlock> _blocks = [];
    private AudioFormat? _format;
    /// <summary>
    /// Newest appended block, kept unsliced so the continuity check and the trim cutoff always use
    /// its end time.
    /// </summary>
    private AudioBlock? _lastBlock;

    public AudioBlockRingBuffer(TimeSpan capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(capacity, TimeSpan.Zero);
        _capacity = capacity;
    }

    /// <summary>
    /// Counts blocks, not frames.
    /// </summary>
    public int Count => _blocks.Count;

    public AudioFormat? Format => _format;

    /// <summary>
    /// Spans the first retained block's start to the newest block's end. With a 10 s capacity and
    /// blocks 0–4, 4–8 and 8–12 s, the first block is sliced at 2 s, giving 10 s.
    /// </summary>
    public TimeSpan BufferedDuration =>
        _blocks.Count == 0
            ? TimeSpan.Zero
            : _lastBlock!.EndedAt.Elapsed - _blocks[0]!.StartedAt.Elapsed;

    public void Append(AudioBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);

        // The first append after construction or Clear sets the format that later blocks must
        // match.
        if (_format is null)
        {
            _format = block.Format;
        }
        else if (_format != block.Format)
        {
            throw new InvalidOperationException(
                "A format change ends PCM continuity; clear the ring buffer before appending the new stream.");
        }

        // Requires exact timestamp equality, so any gap or overlap throws and the block is not
        // added.
        if (_lastBlock is not null && _lastBlock.EndedAt != block.StartedAt)
        {
            throw new InvalidOperationException(
                "A timestamp discontinuity ends PCM continuity; clear the ring buffer and record a system gap.");
        }

        _blocks.Add(block);
        _lastBlock = block;
        TrimToCapacity();
    }

    private void TrimToCapacity()
    {
        var lastBlock = _lastBlock ?? throw new InvalidOperationException(
            "A buffered PCM tail must have a final block.");
        // Example: newest block ends at 12 s with a 10 s capacity, so audio before 2 s is no
        // longer needed.
        var earliestRequired = lastBlock.EndedAt.Elapsed - _capacity;

        // A block ending exactly at the cutoff holds no needed audio, so it is dropped. The newest
        // block ends after the cutoff because capacity is positive.
        while (_blocks.Count > 0 && _blocks[0].EndedAt.Elapsed <= earliestRequired)
        {
            _blocks.RemoveAt(0);
        }

        // Nothing to slice when the first remaining block starts at or after the cutoff.
        if (_blocks.Count == 0 || _blocks[0].StartedAt.Elapsed >= earliestRequired)
        {
            return;
        }

        var first = _blocks[0];
        // Rounding up to a whole frame means the kept audio can be slightly shorter than the
        // capacity.
        var offset = FrameIndexAtOrAfter(first, new MonotonicTimestamp(earliestRequired));
        // The offset equals FrameCount when the cutoff rounds to the block's end, so the whole
        // block goes.
        if (offset >= first.FrameCount)
        {
            _blocks.RemoveAt(0);
            return;
        }

        _blocks[0] = Slice(first, offset, first.FrameCount - offset);
    }

    private static int FrameIndexAtOrAfter(
        AudioBlock block,
        MonotonicTimestamp boundary)
    {
        if (boundary <= block.StartedAt)
        {
            return 0;
        }

        if (boundary >= block.EndedAt)
        {
            return block.FrameCount;
        }

        // Decimal keeps the tick-times-rate product exact. Example: 48000 Hz with the boundary
        // 0.25 s (2,500,000 ticks) after the start gives 12000 frames; a boundary 1 tick in gives
        // 0.0048, which rounds up to 1.
        var elapsedFrames =
            (decimal)(boundary.Elapsed - block.StartedAt.Elapsed).Ticks *
            block.Format.SampleRate /
            TimeSpan.TicksPerSecond;
        return decimal.ToInt32(decimal.Ceiling(elapsedFrames));
    }

    private static AudioBlock Slice(AudioBlock source, int offsetFrames, int frameCount)
    {
        // The slice must be non-empty and lie within the source block's frames.
        if (offsetFrames < 0 ||
            frameCount <= 0 ||
            offsetFrames + frameCount > source.FrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(frameCount));
        }

        // A full-range slice returns the same block instead of building a new one.
        if (offsetFrames == 0 && frameCount == source.FrameCount)
        {
            return source;
        }

        // Checked arithmetic throws OverflowException rather than wrapping for very large frame
        // offsets.
        var byteOffset = checked(offsetFrames * source.Format.BytesPerFrame);
        var byteCount = checked(frameCount * source.Format.BytesPerFrame);
        // The slice starts later by the duration of the skipped frames, so later blocks stay
        // contiguous with it.
        var startedAt = source.StartedAt.Add(DurationForFrames(offsetFrames, source.Format));
        return new AudioBlock(
            source.Format,
            startedAt,
            source.Samples.Slice(byteOffset, byteCount));
    }

    /// <summary>
    /// Copies the list, so later appends and trims do not change the returned array.
    /// </summary>
    public ImmutableArray<AudioBlock> Snapshot() => _blocks.ToArray().ToImmutableArray();

    public ImmutableArray<AudioBlock> SnapshotSince(MonotonicTimestamp earliest)
    {
        // Before the first append, or after Clear, the result is empty.
        if (_blocks.Count == 0)
        {
            return ImmutableArray<AudioBlock>.Empty;
        }

        var builder = ImmutableArray.CreateBuilder<AudioBlock>(_blocks.Count);
        foreach (var block in _blocks)
        {
            // A block ending at or before the timestamp contains nothing requested.
            if (block.EndedAt <= earliest)
            {
                continue;
            }

            // Only a block straddling the timestamp is sliced; blocks wholly after it are added
            // unchanged.
            if (block.StartedAt < earliest)
            {
                var offset = FrameIndexAtOrAfter(block, earliest);
                if (offset < block.FrameCount)
                {
                    builder.Add(Slice(block, offset, block.FrameCount - offset));
                }
            }
            else
            {
                builder.Add(block);
            }
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Needed before a stream with a new format, or after a timestamp gap, since Append rejects
    /// both.
    /// </summary>
    public void Clear()
    {
        _blocks.Clear();
        _format = null;
        _lastBlock = null;
    }

    /// <summary>
    /// Example: 24000 frames at 48000 Hz is 0.5 s.
    /// </summary>
    private static TimeSpan DurationForFrames(int frames, AudioFormat format) =>
        TimeSpan.FromSeconds((double)frames / format.SampleRate);
}
