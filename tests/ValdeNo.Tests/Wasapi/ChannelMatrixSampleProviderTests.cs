/*
 * Tests ChannelMatrixSampleProvider, which turns interleaved float samples from a source provider
 * into a different channel count. A local buffer-backed provider feeds fixed arrays and can cap
 * each read, imitating a source that returns less than asked. The tests cover the channel mapping,
 * long reads, misaligned counts, partial source frames and out-of-range channel counts.
 */
using NAudio.Wave;
using ValdeNo.Adapters.Wasapi.SoundResponse;

namespace ValdeNo.Tests.Wasapi;

public class ChannelMatrixSampleProviderTests
{
    private sealed class BufferSampleProvider(float[] samples, int channels, int? samplesPerRead = null) : ISampleProvider
    {
        private int _position;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, channels);

        public int Read(float[] buffer, int offset, int count)
        {
            // Returns the smallest of the requested count, the optional per-read cap and the
            // samples left. It returns 0 once the array is used up, which marks the end of the
            // stream.
            var n = Math.Min(Math.Min(count, samplesPerRead ?? count), samples.Length - _position);
            Array.Copy(samples, _position, buffer, offset, n);
            _position += n;
            return n;
        }
    }

    [Theory]
    // Mono to stereo copies the one channel into both.
    [InlineData(new float[] { 1, 2 }, 1, 2, new float[] { 1, 1, 2, 2 })]
    // Six channels down to two keep channels 0 and 1.
    [InlineData(new float[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, 6, 2, new float[] { 1, 2, 7, 8 })]
    // Extra output channels repeat the last source channel.
    [InlineData(new float[] { 1, 2, 3, 4 }, 2, 4, new float[] { 1, 2, 2, 2, 3, 4, 4, 4 })]
    public void MapsEachOutputChannelFromTheSameOrLastSourceChannel(float[] source, int sourceChannels, int outputChannels, float[] expected)
    {
        var provider = new ChannelMatrixSampleProvider(new BufferSampleProvider(source, sourceChannels), outputChannels);
        // The buffer has one spare output frame before and after the data. Reading at offset
        // outputChannels and asking for one frame more than exists checks that the provider
        // honours the offset and stops at the end of the source.
        var buffer = new float[expected.Length + 2 * outputChannels];

        var read = provider.Read(buffer, outputChannels, expected.Length + outputChannels);

        Assert.Equal(expected.Length, read);
        Assert.Equal(expected, buffer.AsSpan(outputChannels, read).ToArray());
        Assert.Equal(WaveFormat.CreateIeeeFloatWaveFormat(48000, outputChannels), provider.WaveFormat);
        // Once the source is drained, another read returns 0.
        Assert.Equal(0, provider.Read(buffer, 0, outputChannels));
    }

    [Fact]
    public void ReadsMoreThanOneStagingPass_WhenTheRequestExceedsIt()
    {
        // 5000 mono samples become 10000 stereo samples. The last frame copies source value 4999
        // into both channels, at indices 9998 and 9999.
        var source = Enumerable.Range(0, 5000).Select(i => (float)i).ToArray();
        var provider = new ChannelMatrixSampleProvider(new BufferSampleProvider(source, 1), 2);
        var buffer = new float[10000];

        Assert.Equal(10000, provider.Read(buffer, 0, 10000));
        Assert.Equal(4999f, buffer[9998]);
        Assert.Equal(4999f, buffer[9999]);
    }

    [Fact]
    public void RefusesPartialFrames_AndOutOfRangeChannelCounts()
    {
        var provider = new ChannelMatrixSampleProvider(new BufferSampleProvider([1, 2, 3, 4], 2), 2);
        // A count of 3 is not a whole number of 2-channel frames, so the read is rejected.
        Assert.Throws<ArgumentException>(() => provider.Read(new float[3], 0, 3));

        // The source hands back 3 samples, which is one and a half stereo frames, so the provider
        // reports bad data.
        var partialSource = new ChannelMatrixSampleProvider(new BufferSampleProvider([1, 2, 3], 2, samplesPerRead: 3), 2);
        Assert.Throws<InvalidDataException>(() => partialSource.Read(new float[4], 0, 4));

        // Output channel counts of 0 and 9 are both refused in the constructor.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ChannelMatrixSampleProvider(new BufferSampleProvider([], 1), 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ChannelMatrixSampleProvider(new BufferSampleProvider([], 1), 9));
    }
}
