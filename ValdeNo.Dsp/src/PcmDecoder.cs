/*
 * Turns interleaved PCM bytes into one float per frame in roughly the −1 to 1 range, keeping the
 * signed sample of whichever channel has the largest absolute value in that frame. The public
 * overloads reject input that does not end on a frame boundary. One allocates the result and lists
 * frames that held a NaN or infinity; the other fills a caller buffer without that list and
 * returns the frame count. Both run the same private loop, which decodes each sample through
 * DecodeSample.
 */
using System.Buffers.Binary;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Time;

namespace ValdeNo.Dsp;

public static class PcmDecoder
{
    public static PcmDecodeResult DecodeToMono(AudioBlock block)
    {
        ArgumentNullException.ThrowIfNull(block, nameof(block));
        return DecodeToMono(block.Samples.Span, ToPcmFormat(block.Format));
    }

    /// <summary>
    /// Integer sample formats map to linear PCM and Float32 maps to IEEE float; bits per sample
    /// come from BytesPerSample, so 3 bytes gives 24.
    /// </summary>
    internal static PcmFormat ToPcmFormat(AudioFormat format)
    {
        var encoding = format.SampleFormat switch
        {
            AudioSampleFormat.UnsignedInt8
                or AudioSampleFormat.SignedInt16
                or AudioSampleFormat.SignedInt24
                or AudioSampleFormat.SignedInt32 => PcmSampleEncoding.LinearPcm,
            AudioSampleFormat.Float32 => PcmSampleEncoding.IeeeFloat32,
            _ => throw new ArgumentOutOfRangeException(nameof(format), format.SampleFormat, "Unknown core audio sample format."),
        };

        return new PcmFormat(
            format.SampleRate,
            format.Channels,
            checked(format.BytesPerSample * 8),
            encoding);
    }

    public static PcmDecodeResult DecodeToMono(ReadOnlySpan<byte> pcm, PcmFormat format)
    {
        ArgumentNullException.ThrowIfNull(format, nameof(format));

        if (pcm.Length % format.FrameBytes != 0)
        {
            throw new ArgumentException("PCM block ends with an incomplete interleaved frame.", nameof(pcm));
        }

        var frameCount = pcm.Length / format.FrameBytes;
        var samples = new float[frameCount];
        List<int>? nonFiniteFrameIndices = null;

        DecodeToMono(
            pcm,
            format,
            samples,
            ref nonFiniteFrameIndices);
        // If no frame had a non-finite channel, the list stays null and becomes an empty array.
        return new PcmDecodeResult(samples, nonFiniteFrameIndices?.ToArray() ?? []);
    }

    internal static int DecodeToMono(
        ReadOnlySpan<byte> pcm,
        PcmFormat format,
        Span<float> mono)
    {
        ArgumentNullException.ThrowIfNull(format, nameof(format));

        if (pcm.Length % format.FrameBytes != 0)
        {
            throw new ArgumentException("PCM block ends with an incomplete interleaved frame.", nameof(pcm));
        }

        // The list stays null because recordNonFinite is false.
        List<int>? discardedNonFiniteIndices = null;
        return DecodeToMono(
            pcm,
            format,
            mono,
            ref discardedNonFiniteIndices,
            recordNonFinite: false);
    }

    private static int DecodeToMono(
        ReadOnlySpan<byte> pcm,
        PcmFormat format,
        Span<float> mono,
        ref List<int>? nonFiniteFrameIndices,
        bool recordNonFinite = true)
    {
        var frameCount = pcm.Length / format.FrameBytes;
        // A longer destination is allowed; entries past frameCount are left as they were.
        if (mono.Length < frameCount)
        {
            throw new ArgumentException("The mono destination is shorter than the decoded frame count.", nameof(mono));
        }

        for (var frameIndex = 0; frameIndex < frameCount; frameIndex++)
        {
            var frameOffset = frameIndex * format.FrameBytes;
            var strongest = 0.0f;
            // Starting below zero lets the first finite sample, even 0, become the choice. Later
            // samples replace it only with a strictly larger magnitude, so ties keep the lower
            // channel. E.g. channels 0.2 and −0.5 give −0.5.
            var strongestMagnitude = -1.0f;
            var sawNonFinite = false;

            for (var channel = 0; channel < format.Channels; channel++)
            {
                var sampleOffset = frameOffset + channel * format.BytesPerSample;
                var sample = DecodeSample(
                    pcm.Slice(sampleOffset, format.BytesPerSample),
                    format);
                // Non-finite samples are skipped so they never win; if every channel is
                // non-finite, the frame is written as 0.
                if (!float.IsFinite(sample))
                {
                    sawNonFinite = true;
                    continue;
                }

                var magnitude = Math.Abs(sample);
                if (magnitude > strongestMagnitude)
                {
                    strongest = sample;
                    strongestMagnitude = magnitude;
                }
            }

            mono[frameIndex] = strongest;
            if (sawNonFinite && recordNonFinite)
            {
                nonFiniteFrameIndices ??= [];
                nonFiniteFrameIndices.Add(frameIndex);
            }
        }

        return frameCount;
    }

    internal static float DecodeSample(ReadOnlySpan<byte> bytes, PcmFormat format)
    {
        // Integer codes are divided by 2^(bits−1), so 16-bit −32768 gives −1.0 and 8-bit 255 gives
        // 127/128, with 8-bit data recentred by 128 first. Float data is returned as read, NaN and
        // infinity included.
        return format.Encoding switch
        {
            PcmSampleEncoding.LinearPcm => format.BitsPerSample switch
            {
                8 => (bytes[0] - 128) / 128.0f,
                16 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768.0f,
                24 => DecodeSigned24(bytes) / 8388608.0f,
                32 => (float)(BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648.0),
                _ => throw new NotSupportedException("The PCM format was not validated."),
            },
            PcmSampleEncoding.IeeeFloat32 => format.BitsPerSample switch
            {
                32 => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(bytes)),
                _ => throw new NotSupportedException("The PCM format was not validated."),
            },
            _ => throw new NotSupportedException("The PCM format was not validated."),
        };
    }

    /// <summary>
    /// Sign-extends a little-endian 24-bit value by filling the top byte when bit 23 is set.
    /// </summary>
    private static int DecodeSigned24(ReadOnlySpan<byte> bytes)
    {
        var value = bytes[0]
            | (bytes[1] << 8)
            | (bytes[2] << 16);

        return (value & 0x00800000) == 0
            ? value
            : value | unchecked((int)0xFF000000);
    }
}
