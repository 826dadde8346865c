/*
 * Requests to import a sound asset under an id and revision. Only the managed form can carry an
 * expected SHA-256, which defaults to null.
 */
namespace ValdeNo.Application.SoundResponseAssets;

public sealed record SoundResponseManagedImportRequest(
    Guid AssetId,
    int Revision,
    string DisplayName,
    string SourcePath,
    DateTimeOffset AddedAtUtc,
    string? ExpectedSha256 = null);

public sealed record SoundResponseReferencedImportRequest(
    Guid AssetId,
    int Revision,
    string DisplayName,
    string SourcePath,
    DateTimeOffset AddedAtUtc);
