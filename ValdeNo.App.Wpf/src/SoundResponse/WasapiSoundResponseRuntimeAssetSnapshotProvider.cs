using ValdeNo.Adapters.Wasapi.SoundResponse;
using ValdeNo.Application.SoundResponse.Rendering;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.SoundResponseAssets;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// Freezes persisted asset revisions for the runtime: the identity is resolved to its stored
/// revision, admitted by the asset store, and its open frozen content is wrapped for the Wasapi
/// renderer. An identity that cannot be resolved or admitted freezes to null.
/// </summary>
public sealed class WasapiSoundResponseRuntimeAssetSnapshotProvider : ISoundResponseRuntimeAssetSnapshotProvider
{
    private readonly PersistedWasapiSoundResponseAssetResolver _resolver;
    private readonly ISoundResponseAssetStore _store;

    public WasapiSoundResponseRuntimeAssetSnapshotProvider(
        PersistedWasapiSoundResponseAssetResolver resolver,
        ISoundResponseAssetStore store)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async ValueTask<ISoundResponseFrozenAsset> FreezeAsync(
        string assetIdentity,
        CancellationToken cancellationToken = default)
    {
        SoundResponseAsset? asset = await _resolver.ResolveAsync(assetIdentity, cancellationToken).ConfigureAwait(false);
        if (asset is null)
            return null!;
        SoundResponseAssetFreezeResult freeze = await _store.AdmitAndFreezeAsync(asset, cancellationToken).ConfigureAwait(false);
        if (freeze.Admission.Admission != SoundResponseAssetAdmission.Allowed || freeze.Handle is null)
        {
            if (freeze.Handle is not null)
                await freeze.Handle.DisposeAsync().ConfigureAwait(false);
            return null!;
        }

        return WasapiFrozenSoundResponseAsset.Create(
            assetIdentity,
            freeze.Handle);
    }

    public async ValueTask<SoundResponseRandomAssetFreezeResult> FreezeRandomFromLibraryAsync(
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<WasapiSoundResponseAssetReference> library =
            await _resolver.GetCurrentPlaybackLibraryReferencesAsync(cancellationToken).ConfigureAwait(false);
        return await FreezeRandomAsync(
            library.Select(static reference => reference.ToString()).ToArray(),
            cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<SoundResponseRandomAssetFreezeResult> FreezeRandomFromCandidatesAsync(
        IReadOnlyList<string> candidateAssetIdentities,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidateAssetIdentities);
        return FreezeRandomAsync(candidateAssetIdentities, cancellationToken);
    }

    /// <summary>One uniformly random identity is chosen; when it cannot be frozen, none other is tried.</summary>
    private async ValueTask<SoundResponseRandomAssetFreezeResult> FreezeRandomAsync(
        IReadOnlyList<string> identities,
        CancellationToken cancellationToken)
    {
        if (identities.Count == 0)
            return SoundResponseRandomAssetFreezeResult.Empty();
        string selected = identities[Random.Shared.Next(identities.Count)];
        ISoundResponseFrozenAsset? frozen = await FreezeAsync(selected, cancellationToken).ConfigureAwait(false);
        return frozen is null
            ? SoundResponseRandomAssetFreezeResult.SelectedUnavailable(selected)
            : SoundResponseRandomAssetFreezeResult.FromFrozen(frozen);
    }
}
