/*
 * Decides whether a sound-response asset may be used for playback, returning a verdict, the
 * validation state to report and a readable reason. Generated assets are judged only by their
 * stored validation state. Stored content is first checked against the caller's observed
 * existence, readability, size and SHA-256 hash, and its stored state is consulted only after
 * that.
 */
namespace ValdeNo.Application.SoundResponseAssets;

public sealed record SoundResponseGeneratedAssetRequest(
    Guid AssetId,
    int Revision,
    string DisplayName,
    string Kind,
    ulong Seed,
    int SampleRate,
    int Channels,
    TimeSpan Duration,
    DateTimeOffset AddedAtUtc);

public sealed record SoundResponseAssetAdmissionResult(
    SoundResponseAssetAdmission Admission,
    SoundResponseAssetValidationState State,
    string Reason);

public static class SoundResponseAssetPolicy
{
    public static SoundResponseAssetAdmissionResult Evaluate(
        SoundResponseAsset asset,
        bool exists,
        bool isReadable,
        long observedSizeBytes,
        string? observedSha256)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // Deletion is checked first, so a deleted asset is rejected whatever its storage mode or
        // the observed file facts.
        if (asset.ValidationState == SoundResponseAssetValidationState.Deleted)
            return new(SoundResponseAssetAdmission.Rejected,
                SoundResponseAssetValidationState.Deleted,
                "The selected response content was removed from the playback library.");

        // Generated assets are judged without their file, so the exists, readability, size and
        // hash arguments are ignored for them.
        if (asset.StorageMode == SoundResponseAssetStorageMode.Generated)
        {
            if (asset.ValidationState != SoundResponseAssetValidationState.Validated)
                return new(SoundResponseAssetAdmission.Rejected, asset.ValidationState,
                    "Generated asset definition is not validated.");
            return new(SoundResponseAssetAdmission.Allowed,
                asset.ValidationState,
                "Generated asset identity is validated.");
        }

        // A missing file asks for reconfirmation rather than rejection and reports Missing
        // regardless of the stored state.
        if (!exists)
            return new(SoundResponseAssetAdmission.RequiresReconfirmation,
                SoundResponseAssetValidationState.Missing,
                "The selected response content is missing and must be confirmed again.");
        // A null hash is treated like an unreadable file, because no fingerprint comparison is
        // possible.
        if (!isReadable || observedSha256 is null)
            return new(SoundResponseAssetAdmission.Rejected,
                SoundResponseAssetValidationState.Unreadable,
                "The selected response content cannot be read safely.");
        if (!asset.HasSameFrozenContent(observedSizeBytes, observedSha256))
            return new(SoundResponseAssetAdmission.RequiresReconfirmation,
                SoundResponseAssetValidationState.Changed,
                "The selected response content changed and must be confirmed again.");
        // Because the stored state is checked only after the content matches, an unvalidated asset
        // whose file changed reports Changed rather than its stored state.
        if (asset.ValidationState != SoundResponseAssetValidationState.Validated)
            return new(SoundResponseAssetAdmission.Rejected,
                asset.ValidationState,
                "The selected response content has not passed validation.");
        return new(SoundResponseAssetAdmission.Allowed,
            SoundResponseAssetValidationState.Validated,
            "The selected response content matches its frozen fingerprint.");
    }
}
