/*
 * Turns little-endian interleaved PCM bytes into normalized floats and averages each frame's
 * channels into one mono value. ToPcmFormat maps a block's declared WAVE encoding onto the
 * validated PcmFormat that every decode method takes. DecodeToMono and
 * DecodeMonoWithNonFiniteFrameList share one frame loop that zeroes non-finite samples before
 * averaging, and the latter also records which frames held them. DecodeMono returns only that
 * loop's samples. DecodeStereoFrameToMono decodes one frame and throws on non-finite samples
 * instead of zeroing them.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using ValdeNo.Core.Audio;

namespace ValdeNo.Dsp;

/// <summary>Exact PCM decoding for the formats admitted by the capture contract.</summary>
public static class PcmDecoder
{
    /// <summary>
    /// Signed integers are divided by 2^(bits-1), so 16-bit -32768 becomes -1 and 32767 becomes
    /// about 0.99997.
    /// </summary>
    private const float Int8FullScale = 128f;
    private const float Int16FullScale = 32768f;
    private const float Int32FullScale = 2147483648f;
    /// <summary>
    /// 24-bit samples use 2^23 - 1 instead, so 0x7FFFFF decodes to exactly 1.0.
    /// </summary>
    private const float Int24PositiveFullScale = 8388607f;

    /// <summary>Converts an asynchronous block's declared WAVE layout into the core PCM metadata.</summary>
    public static PcmFormat ToPcmFormat(AudioFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);

        // Only integer PCM and 32-bit float are mapped, and any other encoding throws. The
        // PcmFormat constructor then checks rate, channels and bit width.
        PcmSampleEncoding encoding = format.Encoding switch
        {
            AudioSampleEncoding.WaveIntegerPcm => PcmSampleEncoding.LinearPcm,
            AudioSampleEncoding.WaveIeeeFloat32 => PcmSampleEncoding.IeeeFloat32,
            var unsupported => throw new ArgumentOutOfRangeException(
                nameof(format),
                unsupported,
                "Only admitted windowed WAVE encodings can enter the offline PCM decoder.")
        };

        return new PcmFormat(format.SampleRate, format.Channels, format.BitsPerSample, encoding);
    }

    /// <summary>Decodes admitted mono or stereo frames from block-aligned little-endian PCM bytes.</summary>
    public static float[] DecodeMono(ReadOnlySpan<byte> pcm, PcmFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        // Frames are never split. With 16-bit stereo (4-byte frames), a 10-byte block throws
        // rather than dropping the last 2 bytes.
        if (pcm.Length % format.FrameBytes != 0)
        {
            throw new ArgumentException("PCM block ends with an incomplete interleaved frame.", nameof(pcm));
        }

        return DecodeMonoWithNonFiniteFrameList(pcm, format).MonoSamples;
    }

    /// <summary>Decodes admitted PCM without copying interleaved channels into a multi-channel buffer.</summary>
    public static int DecodeToMono(ReadOnlySpan<byte> pcm, PcmFormat format, Span<float> destination)
    {
        ArgumentNullException.ThrowIfNull(format);
        if (pcm.Length % format.FrameBytes != 0)
        {
            throw new ArgumentException("PCM block ends with an incomplete interleaved frame.", nameof(pcm));
        }

        // The caller gets the frame count, which tells how much of a larger destination was
        // written. Non-finite frames are zeroed here but not reported.
        return DecodeIntoMono(pcm, format, destination).FrameCount;
    }

    /// <summary>
    /// Decodes exactly one complete two-channel frame to mono. Streaming analyzers use this entry point to
    /// avoid retaining an allocation-backed chunk of every channel before accumulating window statistics.
    /// </summary>
    public static float DecodeStereoFrameToMono(ReadOnlySpan<byte> frame, PcmFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentOutOfRangeException.ThrowIfNotEqual(format.Channels, 2, nameof(format));
        if (frame.Length != format.FrameBytes)
        {
            throw new ArgumentException(
                $"Expected exactly {format.FrameBytes} bytes for one stereo PCM frame.",
                nameof(frame));
        }

        // Left is the first BytesPerSample bytes and right is the rest. The length check makes the
        // rest exactly one sample.
        int referencePosition = format.BytesPerSample;
        float left = DecodeSample(frame[..referencePosition], format);
        float right = DecodeSample(frame[referencePosition..], format);
        // Only IEEE float input can produce NaN or infinity here, because integer widths always
        // decode to finite values.
        if (!float.IsFinite(left) || !float.IsFinite(right))
        {
            throw new ArgumentException(
                "PCM frame contains a non-finite sample. Use PcmDecoder.DecodeMono with an explicit non-finite policy.",
                nameof(frame));
        }

        // Summing in double and then dividing by the channel count, which is always 2 here,
        // averages the two channels.
        double averageData = left;
        averageData += right;
        return (float)(averageData / format.Channels);
    }

    /// <summary>
    /// Decodes mono or stereo PCM and names each analyzed frame that contains one or more non-finite samples.
    /// Broadcast-streaming captures use this before writing a window to preserve the exact defect location.
    /// </summary>
    public static PcmDecodeResult DecodeMonoWithNonFiniteFrameList(ReadOnlySpan<byte> pcm, PcmFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        if (pcm.Length % format.FrameBytes != 0)
        {
            throw new ArgumentException("PCM block ends with an incomplete interleaved frame.", nameof(pcm));
        }

        float[] monoSamples = new float[pcm.Length / format.FrameBytes];
        // Sized for the worst case, where every frame is non-finite. The range below then copies
        // only the first nonFiniteFrameCount entries.
        int[] nonFiniteFrameIndices = new int[monoSamples.Length];
        int nonFiniteFrameCount = DecodeIntoMono(
            pcm,
            format,
            monoSamples,
            nonFiniteFrameIndices).NonFiniteFrameCount;
        return new PcmDecodeResult(monoSamples, nonFiniteFrameIndices[..nonFiniteFrameCount]);
    }

    /// <summary>Decodes one PCM sample to a normalized floating-point value.</summary>
    public static float DecodeSample(ReadOnlySpan<byte> sample, PcmFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        if (sample.Length != format.BytesPerSample)
        {
            throw new ArgumentException(
                $"Expected {format.BytesPerSample} bytes for a {format.BitsPerSample}-bit sample.",
                nameof(sample));
        }

        return format.Encoding switch
        {
            PcmSampleEncoding.LinearPcm => format.BitsPerSample switch
            {
                8 => DecodeSigned(sample[0] - 128, Int8FullScale),
                16 => DecodeSigned(BinaryPrimitives.ReadInt16LittleEndian(sample), Int16FullScale),
                24 => DecodeSigned((sample[2] << 24 | sample[1] << 16 | sample[0] << 8) >> 8, Int24PositiveFullScale),
                32 => DecodeSigned(BinaryPrimitives.ReadInt32LittleEndian(sample), Int32FullScale),
                _ => throw new UnreachableException("PcmFormat already rejected unsupported integer widths.")
            },
            PcmSampleEncoding.IeeeFloat32 => BinaryPrimitives.ReadSingleLittleEndian(sample),
            var encoding => throw new ArgumentOutOfRangeException(nameof(format), encoding, "Unsupported PCM encoding.")
        };
    }

    private static float DecodeSigned(int value, float fullScale) => (float)(value / fullScale);

    private static PcmDecodeCounts DecodeIntoMono(
        ReadOnlySpan<byte> pcm,
        PcmFormat format,
        Span<float> destination,
        Span<int> nonFiniteFrameIndices = default)
    {
        int frameCount = pcm.Length / format.FrameBytes;
        // A larger destination is allowed, and only its first frameCount entries are written.
        if (destination.Length < frameCount)
        {
            throw new ArgumentException("Destination is smaller than the decoded PCM frame count.", nameof(destination));
        }

        int nonFiniteFrameCount = 0;
        for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
        {
            int frameOrigin = frameIndex * format.FrameBytes;
            bool frameContainsNonFiniteSample = false;
            double averageData = 0;
            for (int channel = 0; channel < format.Channels; channel++)
            {
                int sampleOrigin = frameOrigin + channel * format.BytesPerSample;
                float sample = DecodeSample(pcm.Slice(sampleOrigin, format.BytesPerSample), format);
                // A non-finite channel counts as zero in the average, so a stereo frame of NaN and
                // 0.5 decodes to 0.25.
                if (!float.IsFinite(sample))
                {
                    frameContainsNonFiniteSample = true;
                    sample = 0;
                }

                averageData += sample;
            }

            destination[frameIndex] = (float)(averageData / format.Channels);
            if (frameContainsNonFiniteSample)
            {
                // When no index buffer is passed (the DecodeToMono path) this span is empty, and the
                // frame is zeroed without being named.
                if (!nonFiniteFrameIndices.IsEmpty)
                {
                    nonFiniteFrameIndices[nonFiniteFrameCount] = frameIndex;
                }

                // A frame is counted once, however many of its channels were non-finite.
                nonFiniteFrameCount++;
            }
        }

        return new PcmDecodeCounts(frameCount, nonFiniteFrameCount);
    }

    private readonly record struct PcmDecodeCounts(int FrameCount, int NonFiniteFrameCount);
}
