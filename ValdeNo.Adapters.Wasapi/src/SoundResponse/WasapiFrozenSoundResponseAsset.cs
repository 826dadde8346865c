/*
 * Wraps a frozen asset handle after checking that it matches a requested asset identity and is
 * internally consistent. It then holds the handle until exactly one consumer either takes it for
 * rendering or disposes it. Create owns the handle from the call onward and disposes it if
 * validation fails. The render source factory takes the handle out of the wrapper and opens a
 * frozen source from it. After that, disposing the wrapper does nothing. Generated assets and
 * file-backed assets follow different validation rules and expose different identity properties.
 */
using ValdeNo.Application.SoundResponse.Rendering;
using ValdeNo.Application.SoundResponseAssets;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

public sealed class WasapiFrozenSoundResponseAsset :
    ISoundResponseFrozenAsset,
    IAsyncDisposable {
    /// <summary>
    /// Becomes null once the handle is taken or disposed. Every path clears it with
    /// Interlocked.Exchange, so only one caller ever receives it.
    /// </summary>
    private IFrozenSoundResponseAssetHandle? _handle;

    private WasapiFrozenSoundResponseAsset(string assetIdentity, IFrozenSoundResponseAssetHandle handle) {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetIdentity);
        ArgumentNullException.ThrowIfNull(handle);
        // The identity string must parse as an asset reference whose ID and revision equal the
        // handle's asset, even for generated assets.
        if (!WasapiSoundResponseAssetReference.TryParse(assetIdentity, out WasapiSoundResponseAssetReference reference)
            || !reference.Matches(handle.Asset)) {
            throw new ArgumentException("The frozen handle does not match the requested immutable asset revision.", nameof(assetIdentity));
        }
        ValidateHandle(handle);

        AssetIdentity = assetIdentity;
        ContentFingerprint = handle.Inspection.ContentFingerprint;
        Inspection = handle.Inspection;
        // Generated assets expose only the generator revision, with AssetId and Revision null.
        // File-backed assets expose the ID and revision instead.
        if (handle.Asset.StorageMode == SoundResponseAssetStorageMode.Generated) {
            AssetId = null;
            Revision = null;
            // ValidateHandle has already rejected a generated handle without a definition, so this
            // value is present.
            GeneratorVersion = handle.GeneratedDefinition!.AlgorithmRevision;
        } else {
            AssetId = handle.Asset.AssetId;
            Revision = handle.Asset.Revision;
            GeneratorVersion = null;
        }
        _handle = handle;
    }

    public Guid? AssetId { get; }

    public int? Revision { get; }

    public string? GeneratorVersion { get; }

    public string AssetIdentity { get; }

    public string ContentFingerprint { get; }

    public SoundResponseAssetInspection Inspection { get; }

    /// <summary>
    /// The handle is disposed before rethrowing on any constructor failure, so callers must not
    /// dispose it after a failed call. A null handle throws before the try.
    /// </summary>
    public static WasapiFrozenSoundResponseAsset Create(string assetIdentity, IFrozenSoundResponseAssetHandle handle) {
        ArgumentNullException.ThrowIfNull(handle);
        try {
            return new WasapiFrozenSoundResponseAsset(assetIdentity, handle);
        } catch {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A second call, or a call after disposal, throws instead of returning a handle that someone
    /// else now owns.
    /// </summary>
    internal IFrozenSoundResponseAssetHandle TakeHandleForRenderer()
        => Interlocked.Exchange(ref _handle, null)
            ?? throw new InvalidOperationException("The frozen asset handle was already transferred or disposed.");

    public void Dispose() => Interlocked.Exchange(ref _handle, null)?.Dispose();

    public async ValueTask DisposeAsync() {
        IFrozenSoundResponseAssetHandle? handle = Interlocked.Exchange(ref _handle, null);
        if (handle is not null) {
            await handle.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static void ValidateHandle(IFrozenSoundResponseAssetHandle handle) {
        SoundResponseAsset asset = handle.Asset;
        SoundResponseAssetInspection inspection = handle.Inspection;
        // Fingerprints compare case-insensitively, and an empty inspection fingerprint is always
        // rejected.
        if (string.IsNullOrWhiteSpace(inspection.ContentFingerprint)
            || !string.Equals(asset.ContentFingerprint, inspection.ContentFingerprint, StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException("The frozen handle inspection does not match the selected asset fingerprint.", nameof(handle));
        }

        // A generated handle must have no content stream, a generated inspection, and a definition
        // whose fingerprint matches both the inspection and the asset. Its persistent key must
        // also equal the asset location with exact case.
        if (asset.StorageMode == SoundResponseAssetStorageMode.Generated) {
            SoundResponseGeneratedNoiseDefinition definition = handle.GeneratedDefinition
                ?? throw new ArgumentException("A generated frozen asset requires its exact generator definition.", nameof(handle));
            if (handle.FrozenContentStream is not null
                || !inspection.IsGenerated
                || !string.Equals(definition.Fingerprint, inspection.ContentFingerprint, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(definition.ToPersistentKey(), asset.Location, StringComparison.Ordinal)
                || !string.Equals(definition.Fingerprint, asset.ContentFingerprint, StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("The generated frozen handle drifted from its immutable generator identity.", nameof(handle));
            }
            return;
        }

        // A file-backed handle needs an open stream, no definition and a non-generated inspection.
        // Its asset's Sha256 must also equal the inspection fingerprint, so together with the
        // first check both Sha256 and ContentFingerprint must match it.
        if (handle.GeneratedDefinition is not null
            || handle.FrozenContentStream is null
            || inspection.IsGenerated
            || !string.Equals(asset.Sha256, inspection.ContentFingerprint, StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException("A file-backed frozen asset must retain exactly one matching open content stream.", nameof(handle));
        }
    }
}

public sealed class WasapiSoundResponseRenderSourceFactory : ISoundResponseRenderSourceFactory {
    public ValueTask<ISoundResponseRenderSource> CreateAsync(
        ISoundResponseFrozenAsset asset,
        CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        // Only the adapter's own wrapper is accepted, because only it can hand over the underlying
        // handle.
        if (asset is not WasapiFrozenSoundResponseAsset frozenAsset) {
            throw new ArgumentException("Wasapi rendering requires its own one-shot frozen asset wrapper.", nameof(asset));
        }

        // From here the wrapper no longer owns the handle, so a second CreateAsync on the same
        // asset throws InvalidOperationException.
        IFrozenSoundResponseAssetHandle handle = frozenAsset.TakeHandleForRenderer();
        try {
            FrozenSoundResponseSource frozenSource = FrozenSoundResponseSourceFactory.Open(handle);
            try {
                // The result is produced synchronously. If building the render source throws, the
                // opened frozen source is disposed.
                return ValueTask.FromResult<ISoundResponseRenderSource>(new WasapiSoundResponseRenderSource(frozenSource));
            } catch {
                frozenSource.Dispose();
                throw;
            }
        } catch {
            throw;
        }
    }
}
