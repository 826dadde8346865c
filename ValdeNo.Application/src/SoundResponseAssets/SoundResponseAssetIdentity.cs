using System.Globalization;

namespace ValdeNo.Application.SoundResponseAssets;

/// <summary>
/// The immutable reference that automation stores for an Audio/Sound response.
/// The stable asset identity and revision travel together; paths and editable labels do not.
/// </summary>
public readonly record struct SoundResponseAssetIdentity
{
    private const string Prefix = "sound-response-asset/";

    public SoundResponseAssetIdentity(Guid assetId, int revision)
    {
        if (assetId == Guid.Empty || revision < 1)
        {
            throw new ArgumentException(
                "An asset identity requires a non-empty asset ID and a positive revision.");
        }

        AssetId = assetId;
        Revision = revision;
    }

    public Guid AssetId { get; }
    public int Revision { get; }

    /// <summary>
    /// "N" formats the GUID as 32 hex digits with no hyphens, and the revision is formatted with
    /// the invariant culture, so the same identity always yields the same string.
    /// </summary>
    public override string ToString()
        => Prefix + AssetId.ToString("N") + "/" + Revision.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the ID and revision are kept, so a display-name or path change in a later revision does
    /// not alter a stored reference.
    /// </summary>
    public static SoundResponseAssetIdentity FromAsset(SoundResponseAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        return new(asset.AssetId, asset.Revision);
    }
}
