/*
 * Holds a sample rate, channel count, bit width and encoding that the constructor has checked. It
 * derives the byte sizes that decoders use to slice interleaved data.
 */
using ValdeNo.Core.Audio;

namespace ValdeNo.Dsp;

/// <summary>Validated PCM description independent of its byte storage.</summary>
public sealed class PcmFormat
{
    public PcmFormat(int sampleRate, int channels, int bitsPerSample, PcmSampleEncoding encoding)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "Sample rate must be positive.");
        }

        if (channels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channels), channels, "Channel count must be positive.");
        }

        if (!IsSupported(bitsPerSample, encoding))
        {
            throw new ArgumentOutOfRangeException(
                nameof(bitsPerSample),
                bitsPerSample,
                "Supported integer widths are 8, 16, 24 and 32 bits. IEEE float requires 32 bits.");
        }

        SampleRate = sampleRate;
        Channels = channels;
        BitsPerSample = bitsPerSample;
        Encoding = encoding;
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public int BitsPerSample { get; }
    public PcmSampleEncoding Encoding { get; }
    /// <summary>
    /// Validation leaves only multiples of 8, so this division is exact: 24 bits gives 3 bytes.
    /// </summary>
    public int BytesPerSample => BitsPerSample / 8;

    /// <summary>Byte span of one multi-channel frame.</summary>
    public int FrameBytes => checked(Channels * BytesPerSample);

    /// <summary>
    /// Integer PCM accepts 8, 16, 24 or 32 bits and float accepts only 32. Any other encoding value
    /// is rejected.
    /// </summary>
    private static bool IsSupported(int bitsPerSample, PcmSampleEncoding encoding) => encoding switch
    {
        PcmSampleEncoding.LinearPcm => bitsPerSample is 8 or 16 or 24 or 32,
        PcmSampleEncoding.IeeeFloat32 => bitsPerSample == 32,
        _ => false
    };
}
