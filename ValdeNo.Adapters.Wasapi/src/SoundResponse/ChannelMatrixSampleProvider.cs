/*
 * Changes the channel count of a float stream while keeping its sample rate. Read pulls whole
 * source frames in passes of at most 4096 frames. Each output channel copies the source channel
 * with the same index, or the last source channel once the output has more channels than the
 * source. A pass that reads nothing ends the loop, so Read can return fewer samples than
 * requested, and zero once the source runs dry.
 */
using NAudio.Wave;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

internal sealed class ChannelMatrixSampleProvider : ISampleProvider {
    private readonly ISampleProvider _source;
    private readonly float[] _sourceBuffer;

    public ChannelMatrixSampleProvider(ISampleProvider source, int outputChannels) {
        ArgumentNullException.ThrowIfNull(source);
        if (outputChannels < 1 || outputChannels > 8) {
            throw new ArgumentOutOfRangeException(nameof(outputChannels));
        }
        _source = source;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, outputChannels);
        // Holds exactly 4096 source frames, the same cap that each pass in Read applies.
        _sourceBuffer = new float[4096 * source.WaveFormat.Channels];
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count) {
        // A count that is not a multiple of the output channel count would leave a partial frame
        // at the end, so it is rejected up front.
        if (count % WaveFormat.Channels != 0) {
            throw new ArgumentException("Whole output frames are required.", nameof(count));
        }

        int framesNeeded = count / WaveFormat.Channels;
        int framesWritten = 0;
        while (framesWritten < framesNeeded) {
            int framesToRead = Math.Min(framesNeeded - framesWritten, 4096);
            int sourceSamples = _source.Read(_sourceBuffer, 0, framesToRead * _source.WaveFormat.Channels);
            if (sourceSamples == 0) {
                break;
            }
            if (sourceSamples % _source.WaveFormat.Channels != 0) {
                throw new InvalidDataException("Source emitted partial frames.");
            }

            int sourceFrames = sourceSamples / _source.WaveFormat.Channels;
            for (int frame = 0; frame < sourceFrames; frame++) {
                int sourceFrame = frame * _source.WaveFormat.Channels;
                int outputFrame = offset + (framesWritten + frame) * WaveFormat.Channels;
                for (int channel = 0; channel < WaveFormat.Channels; channel++) {
                    // Example: mono into stereo writes source sample 0 to both outputs; six
                    // channels into stereo keep channels 0 and 1 and drop the other four.
                    buffer[outputFrame + channel] = _sourceBuffer[
                        sourceFrame + Math.Min(channel, _source.WaveFormat.Channels - 1)];
                }
            }
            framesWritten += sourceFrames;
        }

        return framesWritten * WaveFormat.Channels;
    }
}
