using NAudio.Wave;
using ValdeNo.Application.SoundResponseAssets;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

public static class FrozenSoundResponseSourceFactory
{
    /// <summary>
    /// Takes ownership of the handle; if building the provider or source fails, the handle is
    /// disposed here before the exception propagates.
    /// </summary>
    public static FrozenSoundResponseSource Open(IFrozenSoundResponseAssetHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        try
        {
            return new FrozenSoundResponseSource(handle, CreateProvider(handle));
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    private static ISampleProvider CreateProvider(IFrozenSoundResponseAssetHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        var generated = handle.GeneratedDefinition;
        if (generated is not null)
        {
            // Kind names must match exactly; any other string, including different casing, is
            // rejected as invalid data.
            var kind = generated.Kind switch
            {
                "White" => GeneratedNoiseKind.White,
                "Pink" => GeneratedNoiseKind.Pink,
                "Brown" => GeneratedNoiseKind.Brown,
                _ => throw new InvalidDataException("The frozen generated asset kind is not supported.")
            };
            // Wraps the generator so playback ends after the inspected duration instead of
            // producing noise indefinitely.
            return new FiniteGeneratedNoiseSampleProvider(new GeneratedNoiseSampleProvider(
                    kind,
                    generated.SampleRate,
                    generated.Channels,
                    generated.Seed,
                    generated.AlgorithmRevision),
                handle.Inspection.Duration);
        }

        var stream = handle.FrozenContentStream ?? throw new InvalidOperationException("A file asset requires its frozen open stream.");
        // Rewinds first because the frozen stream may already have been read, for example during
        // inspection.
        _ = stream.Seek(0, SeekOrigin.Begin);
        // The reader takes ownership of the stream, so disposing the provider also closes it.
        return new PcmWavStreamReader(stream, ownsStream: true);
    }
}
