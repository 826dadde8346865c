using System.Collections.Immutable;
using ValdeNo.Core.Audio;

namespace ValdeNo.Application.Events;

/// <summary>
/// One finalized bounded-memory segment of continuous mono PCM awaiting evidence writing.
/// </summary>
public sealed record EvidenceSegment
{
    /// <summary>Creates a segment from contiguous blocks of one immutable PCM format.</summary>
    public EvidenceSegment(ImmutableArray<AudioBlock> blocks)
    {
        // A default array is treated as empty, so both cases produce the same argument error
        // instead of a null reference failure.
        ImmutableArray<AudioBlock> immutableBlocks = blocks.IsDefault ? [] : blocks;
        if (immutableBlocks.IsEmpty)
        {
            throw new ArgumentException(
                "An evidence segment requires at least one audio block.",
                nameof(blocks));
        }

        AudioBlock? previous = null;
        AudioFormat? format = null;
        foreach (AudioBlock? block in immutableBlocks)
        {
            ArgumentNullException.ThrowIfNull(block, nameof(blocks));
            // The first block fixes the format; every later block must match it and start exactly
            // where the previous one ended.
            format ??= block.Format;
            if (block.Format != format || (previous is not null && previous.EndedAt != block.StartedAt))
            {
                throw new ArgumentException(
                    "An evidence segment must contain one continuous PCM format.",
                    nameof(blocks));
            }

            previous = block;
        }

        Blocks = immutableBlocks;
    }

    /// <summary>Gets the immutable ordered blocks.</summary>
    public ImmutableArray<AudioBlock> Blocks { get; }

    /// <summary>Gets the immutable PCM format.</summary>
    public AudioFormat Format => Blocks[0].Format;

    /// <summary>Gets the segment's total monotonic duration.</summary>
    public TimeSpan Duration => Blocks[^1].EndedAt.Elapsed - Blocks[0].StartedAt.Elapsed;
}
