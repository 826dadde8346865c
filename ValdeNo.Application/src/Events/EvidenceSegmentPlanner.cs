/*
 * Cuts a chronological run of PCM blocks into evidence segments that each hold at most a fixed
 * number of frames, and can convert finished segments to the storage PCM format. Split first
 * checks that every block shares one format and follows the previous block with no gap, then fills
 * segments piece by piece, closing each one exactly when it reaches the frame ceiling. CreatePiece
 * either reuses a whole block or slices its sample bytes, stamping each piece so it starts where
 * the previous piece in the segment ended. A short final segment keeps whatever frames remain.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Time;
using ValdeNo.Dsp;

namespace ValdeNo.Application.Events;

/// <summary>
/// Deterministically slices already-chronological blocks at a hard duration ceiling without allocation-heavy combining.
/// </summary>
public static class EvidenceSegmentPlanner
{
    /// <summary>
    /// Splits continuous mono PCM into one or more contiguous segments, preserving frames exactly.
    /// </summary>
    /// <exception cref="ArgumentException">The input has a null block, mixed format, or a chronological gap.</exception>
    public static ImmutableArray<EvidenceSegment> Split(
        ImmutableArray<AudioBlock> blocks,
        TimeSpan maximumDuration)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(
            maximumDuration,
            TimeSpan.Zero);
        ImmutableArray<AudioBlock> input = blocks.IsDefault ? [] : blocks;
        if (input.IsEmpty)
        {
            return [];
        }

        AudioFormat format = (input[0] ?? throw new ArgumentException(
            "Evidence blocks cannot contain null entries.",
            nameof(blocks))).Format;
        ValidateContinuous(input, format);
        // The ceiling is counted in frames and rounded down, so a segment never exceeds the
        // requested duration; 10 seconds at 48000 Hz gives 480000 frames.
        long maximumFrames = (long)Math.Floor(maximumDuration.TotalSeconds * format.SampleRate);
        // A duration shorter than one frame period rounds to zero, for example 10 microseconds at
        // 48000 Hz gives 0.48 and then 0, which could never fill a segment.
        if (maximumFrames < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumDuration),
                maximumDuration,
                "Maximum evidence duration must contain at least one audio frame.");
        }

        ImmutableArray<EvidenceSegment>.Builder segments = ImmutableArray.CreateBuilder<EvidenceSegment>();
        ImmutableArray<AudioBlock>.Builder current = ImmutableArray.CreateBuilder<AudioBlock>();
        long currentFrames = 0;

        foreach (AudioBlock block in input)
        {
            int consumed = 0;
            while (consumed < block.FrameCount)
            {
                // Takes the smaller of the space left in the segment and the frames left in the
                // block; with a 1000-frame ceiling and 600-frame blocks, the second block gives
                // 400 frames to close the first segment and 200 to open the next. The value never
                // exceeds the block's int frame count.
                int take = checked((int)Math.Min(maximumFrames - currentFrames, block.FrameCount - consumed));
                AudioBlock piece = CreatePiece(block, consumed, take, current);
                current.Add(piece);
                consumed += take;
                currentFrames += take;

                if (currentFrames == maximumFrames)
                {
                    segments.Add(new EvidenceSegment(current.ToImmutable()));
                    current.Clear();
                    currentFrames = 0;
                }
            }
        }

        // Frames left after the last full segment form one shorter final segment; an input with no
        // frames left over adds nothing here.
        if (current.Count > 0)
        {
            segments.Add(new EvidenceSegment(current.ToImmutable()));
        }

        return segments.ToImmutable();
    }

    /// <summary>
    /// Converts segment blocks to 16-bit mono PCM before WAV persistence, leaving MP3 using its mono float path.
    /// </summary>
    public static ImmutableArray<EvidenceSegment> ToStorageFormat(
        ImmutableArray<EvidenceSegment> segments)
    {
        ImmutableArray<EvidenceSegment> input = segments.IsDefault ? [] : segments;
        ImmutableArray<EvidenceSegment>.Builder result = ImmutableArray.CreateBuilder<EvidenceSegment>(input.Length);
        foreach (EvidenceSegment? segment in input)
        {
            ArgumentNullException.ThrowIfNull(segment, nameof(segments));
            result.Add(new EvidenceSegment(Pcm16MonoConverter.Convert(segment.Blocks)));
        }

        // Every input segment adds exactly one result or throws, so the count matches the
        // builder's capacity as MoveToImmutable requires.
        return result.MoveToImmutable();
    }

    private static AudioBlock CreatePiece(
        AudioBlock source,
        int consumedFrames,
        int takeFrames,
        ImmutableArray<AudioBlock>.Builder currentSegment)
    {
        // A block that fits whole into the current segment and lines up exactly with the previous
        // piece is reused untouched, avoiding a slice.
        if (consumedFrames == 0 && takeFrames == source.FrameCount
            && (currentSegment.Count == 0 || currentSegment[^1].EndedAt == source.StartedAt))
        {
            return source;
        }

        // Offsets are frames times bytes per frame; 400 consumed frames of a 2-byte frame start at
        // byte 800.
        int byteOffset = checked(consumedFrames * source.Format.BytesPerFrame);
        int byteLength = checked(takeFrames * source.Format.BytesPerFrame);
        // Chaining from the previous piece's end keeps the segment contiguous for
        // EvidenceSegment's continuity check, rather than relying on an offset recomputed from a
        // division.
        MonotonicTimestamp timestamp = currentSegment.Count > 0
            ? currentSegment[^1].EndedAt
            : source.StartedAt.Add(TimeSpan.FromSeconds((double)consumedFrames / source.Format.SampleRate));
        return new AudioBlock(source.Format, timestamp, source.Samples.Slice(byteOffset, byteLength));
    }

    private static void ValidateContinuous(ImmutableArray<AudioBlock> blocks, AudioFormat format)
    {
        AudioBlock? previous = null;
        foreach (AudioBlock? block in blocks)
        {
            ArgumentNullException.ThrowIfNull(block, nameof(blocks));
            if (block.Format != format)
            {
                throw new ArgumentException("Evidence cannot combine different PCM formats.", nameof(blocks));
            }

            if (previous is not null && previous.EndedAt != block.StartedAt)
            {
                throw new ArgumentException("Evidence cannot cross an input gap.", nameof(blocks));
            }

            previous = block;
        }
    }
}
