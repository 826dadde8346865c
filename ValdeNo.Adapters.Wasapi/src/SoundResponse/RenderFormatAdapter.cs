using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// Adapts application-owned PCM to a device's shared-mode mix format through NAudio
/// sample providers. The source is never disposed here.
/// </summary>
internal static class RenderFormatAdapter {
    public static ISampleProvider Adapt(ISampleProvider source, WaveFormat target) {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        // Both resampling and channel mapping operate on float samples, so any other encoding is
        // rejected before any wrapping happens.
        if (source.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat || source.WaveFormat.BitsPerSample != 32) {
            throw new ArgumentException("The renderer accepts only 32-bit float operation sources.", nameof(source));
        }

        ISampleProvider adapted = source;
        // Resampling runs first at the source channel count, so the resampler never processes the
        // extra channels that upmixing would add.
        if (adapted.WaveFormat.SampleRate != target.SampleRate) {
            adapted = new WdlResamplingSampleProvider(adapted, target.SampleRate);
        }
        if (adapted.WaveFormat.Channels != target.Channels) {
            adapted = new ChannelMatrixSampleProvider(adapted, target.Channels);
        }
        return adapted;
    }
}
