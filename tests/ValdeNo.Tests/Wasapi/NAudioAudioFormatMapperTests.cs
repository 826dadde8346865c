/*
 * Tests that NAudioAudioFormatMapper turns NAudio wave formats into AudioFormat with the matching
 * sample format and frame size. Formats it cannot map throw WasapiCaptureException, classed as an
 * unsupported format with a stream-fault reason.
 */
using NAudio.Wave;
using ValdeNo.Adapters.Wasapi;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Levels;

namespace ValdeNo.Tests.Wasapi;

public class NAudioAudioFormatMapperTests
{
    public static TheoryData<WaveFormat, AudioSampleFormat> Supported => new()
    {
        { new WaveFormat(48000, 8, 1), AudioSampleFormat.Pcm8 },
        { new WaveFormat(44100, 16, 2), AudioSampleFormat.Pcm16 },
        { new WaveFormat(96000, 24, 2), AudioSampleFormat.Pcm24 },
        { WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), AudioSampleFormat.IeeeFloat32 },
        // Shared-mode mix formats arrive as WAVEFORMATEXTENSIBLE; the sub-format decides.
        { new WaveFormatExtensible(48000, 32, 2), AudioSampleFormat.IeeeFloat32 },
        { new WaveFormatExtensible(16000, 16, 1), AudioSampleFormat.Pcm16 },
    };

    [Theory]
    [MemberData(nameof(Supported))]
    public void MapsSupportedFormats(WaveFormat waveFormat, AudioSampleFormat expected)
    {
        var format = NAudioAudioFormatMapper.ToAudioFormat(waveFormat);

        Assert.Equal(new AudioFormat(waveFormat.SampleRate, waveFormat.Channels, expected), format);
        // The frame size must equal NAudio's BlockAlign; for example, 24-bit stereo gives 3 × 2 =
        // 6 bytes.
        Assert.Equal(waveFormat.BlockAlign, format.BytesPerFrame);
    }

    /// <summary>
    /// The refused cases are a 4000 Hz rate, a 384000 Hz float rate, A-law encoding and 64-bit
    /// extensible samples.
    /// </summary>
    public static TheoryData<WaveFormat> Refused => new()
    {
        new WaveFormat(4000, 16, 1),
        WaveFormat.CreateIeeeFloatWaveFormat(384000, 2),
        WaveFormat.CreateALawFormat(8000, 1),
        new WaveFormatExtensible(48000, 64, 2),
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void RefusesUnsupportedFormats_AsUnsupportedFormatFailure(WaveFormat waveFormat)
    {
        var exception = Assert.Throws<WasapiCaptureException>(() => NAudioAudioFormatMapper.ToAudioFormat(waveFormat));

        Assert.Equal(WasapiFailureKind.UnsupportedFormat, exception.Failure.Kind);
        // Besides the failure kind, the exception must carry StreamFault as the reason the input
        // is unavailable.
        Assert.Equal(InputUnavailableReason.StreamFault, exception.Failure.UnavailableReason);
    }
}
