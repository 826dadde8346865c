/*
 * Describes a validated PCM layout: sample rate, channel count and sample encoding, plus the byte
 * sizes derived from them. AudioBlock uses BytesPerFrame to check frame boundaries. Record
 * equality compares all three values, and EvidenceStorageFormat relies on that.
 */
namespace ValdeNo.Core.Audio;

public sealed record AudioFormat
{
    public AudioFormat(int sampleRate, int channels, AudioSampleFormat sampleFormat)
    {
        if (sampleRate is < 1 or > 384_000)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "Sample rate must be between 1 and 384000 Hz.");
        }

        if (channels is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(channels), channels, "Channel count must be between 1 and 32.");
        }

        // Alias names share values with the main members, so any of them passes this check.
        if (!Enum.IsDefined(sampleFormat))
        {
            throw new ArgumentOutOfRangeException(nameof(sampleFormat), sampleFormat, "Unknown audio sample format.");
        }

        SampleRate = sampleRate;
        Channels = channels;
        SampleFormat = sampleFormat;
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public AudioSampleFormat SampleFormat { get; }

    public int BytesPerSample => SampleFormat switch
    {
        AudioSampleFormat.Pcm8 => 1,
        AudioSampleFormat.Pcm16 => 2,
        AudioSampleFormat.Pcm24 => 3,
        AudioSampleFormat.Pcm32 => 4,
        AudioSampleFormat.IeeeFloat32 => 4,
        _ => throw new InvalidOperationException("Unknown audio sample format.")
    };

    /// <summary>
    /// For example, Pcm16 stereo gives 2 × 2 = 4 bytes.
    /// </summary>
    public int BytesPerFrame => checked(BytesPerSample * Channels);
}
