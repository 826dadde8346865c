namespace ValdeNo.Application.SoundResponseAssets;

/// <summary>
/// A host's private picker result. The source path is consumed by the ingestion contract;
/// it is never passed to JavaScript, written into a profile, or made the durable response target.
/// </summary>
/// <param name="ExistingAssetId">If present, append a revision to this stable asset.</param>
public sealed record SoundResponseFileAssetDraft(
    string DisplayName,
    string SourcePath,
    Guid? ExistingAssetId = null,
    int? ExpectedRevision = null,
    string? ExpectedSha256 = null);
