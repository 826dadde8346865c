/*
 * Checks the streaming level analyzer, the PCM sample decoder and the YamNet input preprocessor
 * using generated sine waves and hand-built sample bytes. Sine16 writes interleaved little-endian
 * 16-bit PCM that both the analyzer and preprocessor tests feed in. Decoder tests give exact byte
 * patterns and compare the normalised value each format yields.
 */
using System.Buffers.Binary;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Time;
using ValdeNo.Dsp;
using ValdeNo.Dsp.ClassificationInput;

namespace ValdeNo.Tests.Dsp;

public class LevelAndDecodingTests
{
    /// <summary>
    /// Peaks are scaled by 32767, and every channel of a frame gets the same value.
    /// </summary>
    private static byte[] Sine16(int sampleRate, double frequency, double amplitude, int frames, int channels = 1)
    {
        var bytes = new byte[frames * channels * 2];
        for (var i = 0; i < frames; i++)
        {
            var value = (short)Math.Round(amplitude * 32767 * Math.Sin(2 * Math.PI * frequency * i / sampleRate));
            for (var c = 0; c < channels; c++)
            {
                BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan((i * channels + c) * 2), value);
            }
        }

        return bytes;
    }

    [Fact]
    public void FullScaleSine_ReadsItsKnownLevel_AndAWeightingCutsLowFrequencies()
    {
        var format = new PcmFormat(48000, 1, 16, PcmSampleEncoding.LinearPcm);
        var analyzer = new StreamingLevelAnalyzer(format, MeasurementProfile.Uncalibrated(100));

        // One second at 48 kHz gives 10 windows. A full-scale sine has an RMS of 1/√2, which is
        // −3.01 dBFS, and A-weighting is near 0 dB at 1 kHz. The profile's 100 dB offset turns
        // that A-weighted dBFS into the center dBA.
        var windows = analyzer.Process(Sine16(48000, 1000, 1.0, 48000));

        Assert.Equal(10, windows.Count);
        var last = windows[^1];
        Assert.Equal(-3.01, last.Unweighted.Dbfs!.Value, 1);
        Assert.Equal(-3.01, last.AWeighted.Dbfs!.Value, 0);
        Assert.Equal(last.AWeighted.Dbfs!.Value + 100, last.Measurement.CenterDba!.Value, 6);

        var lowAnalyzer = new StreamingLevelAnalyzer(format, MeasurementProfile.Uncalibrated(0));
        var low = lowAnalyzer.Process(Sine16(48000, 100, 1.0, 48000))[^1];
        // A-weighting is about -19.1 dB at 100 Hz.
        Assert.InRange(low.AWeighted.Dbfs!.Value - low.Unweighted.Dbfs!.Value, -20.5, -18);
    }

    [Fact]
    public void Analyzer_WindowsDoNotDependOnBlockSize_AndRejectPartialFrames()
    {
        var format = new PcmFormat(44100, 2, 16, PcmSampleEncoding.LinearPcm);
        var pcm = Sine16(44100, 440, 0.5, 8820, channels: 2);
        var whole = new StreamingLevelAnalyzer(format, MeasurementProfile.Uncalibrated(0)).Process(pcm);
        var split = new StreamingLevelAnalyzer(format, MeasurementProfile.Uncalibrated(0));
        // The split falls at byte 1000, which is 250 whole stereo 16-bit frames, so the pieces
        // must give the same windows as one call over 8820 frames (0.2 s, two windows).
        var pieces = split.Process(pcm.AsSpan(0, 1000)).Concat(split.Process(pcm.AsSpan(1000))).ToList();

        Assert.Equal(2, whole.Count);
        Assert.Equal(whole.Select(w => w.AWeighted.Dbfs), pieces.Select(w => w.AWeighted.Dbfs));
        // Three bytes are not a whole 4-byte stereo frame.
        Assert.Throws<ArgumentException>(() => split.Process(new byte[3]));
    }

    [Theory]
    [InlineData(AudioSampleFormat.Pcm8, new byte[] { 0x00 }, -1.0)]
    [InlineData(AudioSampleFormat.Pcm8, new byte[] { 0x80 }, 0.0)]
    [InlineData(AudioSampleFormat.Pcm16, new byte[] { 0x00, 0x80 }, -1.0)]
    [InlineData(AudioSampleFormat.Pcm16, new byte[] { 0xFF, 0x7F }, 32767 / 32768.0)]
    [InlineData(AudioSampleFormat.Pcm24, new byte[] { 0x00, 0x00, 0x80 }, -1.0)]
    [InlineData(AudioSampleFormat.Pcm24, new byte[] { 0xFF, 0xFF, 0x7F }, 8388607 / 8388608.0)]
    [InlineData(AudioSampleFormat.Pcm32, new byte[] { 0x00, 0x00, 0x00, 0x80 }, -1.0)]
    [InlineData(AudioSampleFormat.IeeeFloat32, new byte[] { 0x00, 0x00, 0x80, 0x3F }, 1.0)]
    public void Decoder_MapsEachFormatsExtremes(AudioSampleFormat sampleFormat, byte[] sample, double expected)
    {
        var format = PcmDecoder.ToPcmFormat(new AudioFormat(16000, 1, sampleFormat));

        // Pcm8 is unsigned, with 0x80 as zero. The wider integer formats are little-endian signed,
        // so 0x80 in the top byte is −1, and 3F800000 is IEEE 1.0f.
        Assert.Equal(expected, PcmDecoder.DecodeSample(sample, format), 6);
    }

    [Fact]
    public void Decoder_KeepsTheStrongestChannel_AndFlagsNonFiniteFrames()
    {
        var format = new PcmFormat(16000, 2, 32, PcmSampleEncoding.IeeeFloat32);
        // Two stereo frames: frame 0 holds 0.25 and −0.5, and frame 1 holds NaN and 0.1.
        var pcm = new byte[16];
        BinaryPrimitives.WriteSingleLittleEndian(pcm.AsSpan(0), 0.25f);
        BinaryPrimitives.WriteSingleLittleEndian(pcm.AsSpan(4), -0.5f);
        BinaryPrimitives.WriteSingleLittleEndian(pcm.AsSpan(8), float.NaN);
        BinaryPrimitives.WriteSingleLittleEndian(pcm.AsSpan(12), 0.1f);

        var result = PcmDecoder.DecodeToMono(pcm, format);

        // The channel with the larger magnitude wins, sign kept, so frame 0 gives −0.5; frame 1
        // still yields 0.1 but is listed as non-finite.
        Assert.Equal(new[] { -0.5f, 0.1f }, result.MonoSamples);
        Assert.Equal(new[] { 1 }, result.NonFiniteFrameIndices);
    }

    [Theory]
    [InlineData(16000)]
    [InlineData(48000)]
    public void YamNetPreprocessor_EmitsHalfOverlappingWindowsAtTheModelRate(int sampleRate)
    {
        var preprocessor = new YamNetInputPreprocessor();
        var format = new AudioFormat(sampleRate, 1, AudioSampleFormat.Pcm16);
        // Two seconds of audio: 32000 samples at 16 kHz give windows at 0, 7680, 15360.
        var block = new AudioBlock(format, MonotonicTimestamp.Zero, Sine16(sampleRate, 440, 0.5, sampleRate * 2));

        // Complete flushes the windows still held back. Both input rates give three windows at the
        // target rate, so 48 kHz input is brought down to the model rate.
        var windows = preprocessor.Process(block).Concat(preprocessor.Complete()).ToList();

        Assert.Equal(3, windows.Count);
        Assert.All(windows, w => Assert.Equal(YamNetInputSpecification.WindowSampleCount, w.SampleCount));
        Assert.All(windows, w => Assert.Equal(YamNetInputSpecification.TargetSampleRate, w.SampleRate));
        Assert.Equal(YamNetInputSpecification.HopDuration, windows[1].StartedAt.Elapsed - windows[0].StartedAt.Elapsed);
        var peak = windows[1].Samples.ToArray().Max(Math.Abs);
        // The middle window's peak stays near the 0.5 source amplitude through the rate change.
        Assert.InRange(peak, 0.45f, 0.55f);
    }
}
