using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponseAssets;

/// <summary>
/// Persists all start-gate-relevant asset properties atomically.  Database commit precedes
/// publication; file cleanup happens only after a transaction that persists the unreachable
/// state and never reloads user data into a mutable domain entity through EF Core.
/// </summary>
public interface ISoundResponseAssetStore
{
    /// <summary>
    /// Admission and freezing happen in one call, so the asset cannot change between the check and
    /// use.
    /// </summary>
    ValueTask<SoundResponseAssetFreezeResult> AdmitAndFreezeAsync(
        SoundResponseAsset asset,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Compatibility hook for entry/revision memory.  It never reads or executes the
    /// caller-supplied file and is intentionally marked unusable in the database.
    /// </summary>
    ValueTask<SoundResponseAsset> ImportReferencedAsync(
        SoundResponseReferencedImportRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores a managed copy of the file, so playback does not depend on the original path.
    /// </summary>
    ValueTask<SoundResponseAsset> ImportManagedCopyAsync(
        SoundResponseManagedImportRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A generated asset has its definition stored instead of a source file.
    /// </summary>
    ValueTask<SoundResponseAsset> CreateGeneratedAsync(
        SoundResponseGeneratedAssetRequest request,
        CancellationToken cancellationToken = default);
}
