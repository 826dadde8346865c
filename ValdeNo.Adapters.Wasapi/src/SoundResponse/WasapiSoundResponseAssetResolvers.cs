using System.Collections.Immutable;
using System.Security.Cryptography;
using NAudio.Wave;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

public interface IWasapiSoundResponseAssetResolver
{
    /// <summary>
    /// Turns a reference into a full asset; can be cancelled.
    /// </summary>
    ValueTask<SoundResponseAsset> ResolveAsync(WasapiSoundResponseAssetReference reference, CancellationToken cancellationToken = default);
}

public interface IWasapiSoundResponsePlaybackLibraryResolver
{
    /// <summary>
    /// Returns the references in the current playback library.
    /// </summary>
    ValueTask<IReadOnlyList<WasapiSoundResponseAssetReference>> GetCurrentPlaybackLibraryReferencesAsync(CancellationToken cancellationToken = default);
}
