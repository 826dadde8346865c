/*
 * Converts a run of same-format audio blocks into one 16-bit little-endian sample per frame from a
 * single channel. Convert validates the run and returns it untouched when its format already
 * equals what EvidenceStorageFormat.For gives. Otherwise it picks the channel with the most energy
 * over the whole run and encodes every block from that one channel, so block boundaries never
 * switch channels. Every sample format passes through ConvertSample, which scales to the 16-bit
 * range with rounding and clamping.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using ValdeNo.Core.Audio;

namespace ValdeNo.Dsp;

public static class Pcm16MonoConverter
{
    private const int TargetBytesPerSample = 2;

    public static ImmutableArray<AudioBlock> Convert(ImmutableArray<AudioBlock> blocks)
    {
        if (blocks.IsDefaultOrEmpty)
        {
            throw new ArgumentException("At least one audio block is required.", nameof(blocks));
        }

        // The first block's format is the reference; a null block or any differing format fails
        // the whole run before anything is encoded.
        var sourceFormat = blocks[0].Format;
        foreach (var block in blocks)
        {
            ArgumentNullException.ThrowIfNull(block, nameof(blocks));
            if (block.Format != sourceFormat)
            {
                throw new ArgumentException("Every block in one converted run must share one format.", nameof(blocks));
            }
        }

        var targetFormat = EvidenceStorageFormat.For(sourceFormat);
        if (sourceFormat == targetFormat)
        {
            return blocks;
        }

        var selectedChannel = SelectHighestEnergyChannel(blocks, sourceFormat);
        var builder = ImmutableArray.CreateBuilder<AudioBlock>(blocks.Length);
        foreach (var block in blocks)
        {
            // Two bytes per frame; checked makes an oversized frame count throw OverflowException
            // instead of wrapping.
            var destination = new byte[checked(block.FrameCount * TargetBytesPerSample)];
            EncodeChannel(block.Samples.Span, sourceFormat, selectedChannel, destination);

            // AsImmutableArray wraps destination without copying; the array is not written again
            // after this point.
            var encoded = new AudioBlock(
                targetFormat,
                block.StartedAt,
                ImmutableCollectionsMarshal.AsImmutableArray(destination));
            builder.Add(encoded.WithTimeline(block.StartedAt, block.EndedAt));
        }

        return builder.MoveToImmutable();
    }

    /// <summary>
    /// Examples: an 8-bit byte 0 gives −32768 and 255 gives 32512; 24-bit values drop 8 bits and
    /// 32-bit values 16 bits, rounded away from zero; float 1.0 gives 32768, which is clamped to
    /// 32767.
    /// </summary>
    internal static short ConvertSample(ReadOnlySpan<byte> bytes, AudioSampleFormat sampleFormat) => sampleFormat switch
    {
        AudioSampleFormat.UnsignedInt8 => (short)((bytes[0] - 128) << 8),
        AudioSampleFormat.SignedInt16 => BinaryPrimitives.ReadInt16LittleEndian(bytes),
        AudioSampleFormat.SignedInt24 => RoundToInt16(DecodeSigned24(bytes) / 256.0),
        AudioSampleFormat.SignedInt32 => RoundToInt16(BinaryPrimitives.ReadInt32LittleEndian(bytes) / 65536.0),
        AudioSampleFormat.Float32 => ConvertFloat(BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(bytes))),
        _ => throw new ArgumentOutOfRangeException(nameof(sampleFormat), sampleFormat, "Unknown audio sample format."),
    };

    private static int SelectHighestEnergyChannel(ImmutableArray<AudioBlock> blocks, AudioFormat format)
    {
        if (format.Channels == 1)
        {
            return 0;
        }

        // Energy is the sum of squared 16-bit sample values per channel over every block; ties
        // keep the lower channel index because only a strictly larger sum replaces the choice.
        var channelEnergy = new double[format.Channels];
        foreach (var block in blocks)
        {
            var bytes = block.Samples.Span;
            for (var frameOffset = 0; frameOffset < bytes.Length; frameOffset += format.BytesPerFrame)
            {
                for (var channel = 0; channel < format.Channels; channel++)
                {
                    var sampleOffset = frameOffset + channel * format.BytesPerSample;
                    var sample = ConvertSample(bytes.Slice(sampleOffset, format.BytesPerSample), format.SampleFormat);
                    channelEnergy[channel] += checked((double)sample * sample);
                }
            }
        }

        var selectedChannel = 0;
        for (var channel = 1; channel < channelEnergy.Length; channel++)
        {
            if (channelEnergy[channel] > channelEnergy[selectedChannel])
            {
                selectedChannel = channel;
            }
        }

        return selectedChannel;
    }

    private static void EncodeChannel(
        ReadOnlySpan<byte> pcm,
        AudioFormat format,
        int channel,
        Span<byte> destination)
    {
        var sourceChannelOffset = channel * format.BytesPerSample;
        var destinationOffset = 0;
        // Reads one sample per frame at the chosen channel's byte offset, e.g. channel 1 of 16-bit
        // stereo starts at byte 2 of each 4-byte frame.
        for (var offset = 0; offset < pcm.Length; offset += format.BytesPerFrame)
        {
            var sample = ConvertSample(
                pcm.Slice(offset + sourceChannelOffset, format.BytesPerSample),
                format.SampleFormat);
            BinaryPrimitives.WriteInt16LittleEndian(destination.Slice(destinationOffset), sample);
            destinationOffset += TargetBytesPerSample;
        }
    }

    private static short ConvertFloat(float sample)
    {
        // NaN has no 16-bit value and becomes silence; infinities are clamped by RoundToInt16.
        if (float.IsNaN(sample))
        {
            return 0;
        }

        var scaled = sample * 32768.0;
        return RoundToInt16(scaled);
    }

    private static short RoundToInt16(double value)
    {
        // Clamping after rounding holds out-of-range inputs at the limits, e.g. 32767.996 rounds
        // to 32768 and is stored as 32767.
        var rounded = Math.Round(value, MidpointRounding.AwayFromZero);
        return (short)Math.Clamp(rounded, short.MinValue, short.MaxValue);
    }

    private static int DecodeSigned24(ReadOnlySpan<byte> bytes)
    {
        // Assembles three little-endian bytes and copies bit 23 into the top byte to sign-extend,
        // e.g. FF FF FF becomes −1.
        var value = bytes[0]
            | (bytes[1] << 8)
            | (bytes[2] << 16);

        return (value & 0x00800000) == 0
            ? value
            : value | unchecked((int)0xFF000000);
    }
}
