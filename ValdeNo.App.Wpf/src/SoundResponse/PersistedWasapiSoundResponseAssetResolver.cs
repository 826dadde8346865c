/*
 * Resolves WASAPI sound-response assets from persisted revision snapshots. A string identity is
 * parsed into an asset reference, which is screened and then looked up in the revision provider by
 * id and revision. The asset comes back only if the reference still matches it. If the same
 * provider also implements the playback-library interface, it supplies the current library as
 * references; otherwise that list is empty.
 */
using ValdeNo.Adapters.Wasapi.SoundResponse;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponseAssets;

namespace ValdeNo.App.Wpf.SoundResponse;

public sealed class PersistedWasapiSoundResponseAssetResolver(
    ISoundResponseAssetRevisionSnapshotProvider revisions)
    : IWasapiSoundResponseAssetResolver, IWasapiSoundResponsePlaybackLibraryResolver
{
    private readonly ISoundResponseAssetRevisionSnapshotProvider _revisions = revisions
        ?? throw new ArgumentNullException(nameof(revisions));
    /// <summary>
    /// The `as` cast gives null when the provider has no playback library, and
    /// GetCurrentPlaybackLibraryReferencesAsync then returns an empty list.
    /// </summary>
    private readonly ISoundResponsePlaybackLibrarySnapshotProvider? _playbackLibrary =
        revisions as ISoundResponsePlaybackLibrarySnapshotProvider;

    /// <summary>
    /// A null catalog throws before the cast, so the primary constructor's null check never sees
    /// it. Library support is still decided by the same `as` test.
    /// </summary>
    public PersistedWasapiSoundResponseAssetResolver(
        PersistedSoundResponseConfigurationCatalog catalog)
        : this((ISoundResponseAssetRevisionSnapshotProvider)(catalog
            ?? throw new ArgumentNullException(nameof(catalog))))
    {
    }

    public ValueTask<SoundResponseAsset?> ResolveAsync(
        string assetIdentity,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An identity that does not parse yields null without querying the provider.
        return !WasapiSoundResponseAssetReference.TryParse(assetIdentity, out var reference)
            ? ValueTask.FromResult<SoundResponseAsset?>(null)
            : ResolveAsync(reference, cancellationToken);
    }

    public async ValueTask<SoundResponseAsset?> ResolveAsync(
        WasapiSoundResponseAssetReference reference,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty asset id or a revision below 1, such as 0, is rejected here without any lookup.
        if (reference.AssetId == Guid.Empty || reference.Revision < 1)
            return null;

        var asset = await _revisions.ResolveAsync(
            reference.AssetId,
            reference.Revision,
            cancellationToken).ConfigureAwait(false);
        // An asset the provider returns is still discarded unless reference.Matches accepts it, so
        // callers get null rather than a mismatched asset.
        return asset is not null && reference.Matches(asset) ? asset : null;
    }

    public async ValueTask<IReadOnlyList<WasapiSoundResponseAssetReference>> GetCurrentPlaybackLibraryReferencesAsync(
        CancellationToken cancellationToken = default)
    {
        ISoundResponsePlaybackLibrarySnapshotProvider? library = _playbackLibrary;
        if (library is null)
            return [];
        // Each library entry becomes a reference carrying its asset id and revision, copied into
        // an array.
        return (await library.GetCurrentPlaybackLibraryAsync(cancellationToken).ConfigureAwait(false))
            .Assets.Select(identity => new WasapiSoundResponseAssetReference(identity.AssetId, identity.Revision))
            .ToArray();
    }
}
