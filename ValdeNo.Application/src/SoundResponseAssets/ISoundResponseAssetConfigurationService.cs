/*
 * Lists the latest catalog items and adds assets three ways: from a referenced file, as a managed
 * copy of a file, or as a generated asset. Deletion goes by asset identity. Both file imports take
 * the same SoundResponseFileAssetDraft, so only the method called tells them apart.
 */
namespace ValdeNo.Application.SoundResponseAssets;

public interface ISoundResponseAssetConfigurationService
{
    ValueTask<IReadOnlyList<SoundResponseAssetCatalogItem>> GetLatestAsync(
        CancellationToken cancellationToken = default);

    ValueTask<SoundResponseAssetConfigurationResult> ImportReferencedAsync(
        SoundResponseFileAssetDraft draft,
        CancellationToken cancellationToken = default);

    ValueTask<SoundResponseAssetConfigurationResult> ImportManagedCopyAsync(
        SoundResponseFileAssetDraft draft,
        CancellationToken cancellationToken = default);

    ValueTask<SoundResponseAssetConfigurationResult> CreateGeneratedAsync(
        SoundResponseGeneratedAssetDraft draft,
        CancellationToken cancellationToken = default);

    ValueTask<SoundResponseAssetConfigurationResult> DeleteAsync(
        SoundResponseAssetIdentity identity,
        CancellationToken cancellationToken = default);
}
