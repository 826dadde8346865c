/*
 * Defines the string form of one exact asset revision and parses it back, and also supplies the
 * cryptographic random index source. ToString and Format produce the prefix, the asset ID as 32
 * hex digits, a slash and the decimal revision. TryParse accepts only that shape, so any ToString
 * output parses back to an equal reference. Both the constructor and TryParse reject an empty ID
 * and revisions below 1.
 */
using System.Globalization;
using ValdeNo.Application.SoundResponseAssets;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// Stable adapter-owned wire format for an exact persisted asset revision. Application code keeps
/// passing an opaque string; only the Application/Adapter composition boundary interprets it.
/// </summary>
public readonly record struct WasapiSoundResponseAssetReference {
    private const string Prefix = "sound-response-asset/";

    public WasapiSoundResponseAssetReference(Guid assetId, int revision) {
        if (assetId == Guid.Empty || revision < 1) {
            throw new ArgumentException("An asset reference requires a non-empty asset ID and a positive revision.");
        }
        AssetId = assetId;
        Revision = revision;
    }

    public Guid AssetId { get; }

    public int Revision { get; }

    public override string ToString() => Prefix + AssetId.ToString("N") + "/" + Revision.ToString(CultureInfo.InvariantCulture);

    public static string Format(SoundResponseAsset asset) {
        ArgumentNullException.ThrowIfNull(asset);
        return new WasapiSoundResponseAssetReference(asset.AssetId, asset.Revision).ToString();
    }

    public static bool TryParse(string? assetIdentity, out WasapiSoundResponseAssetReference reference) {
        reference = default;
        if (string.IsNullOrWhiteSpace(assetIdentity) || !assetIdentity.StartsWith(Prefix, StringComparison.Ordinal)) {
            return false;
        }

        string[] parts = assetIdentity[Prefix.Length..].Split('/');
        // Example: a valid identity with revision 3 ends in "/3". A sign, whitespace, an extra
        // segment or a hyphenated GUID makes parsing fail, leaving reference at its default.
        if (parts.Length != 2 || !Guid.TryParseExact(parts[0], "N", out Guid assetId)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int revision)
            || assetId == Guid.Empty || revision < 1) {
            return false;
        }

        reference = new WasapiSoundResponseAssetReference(assetId, revision);
        return true;
    }

    /// <summary>
    /// Compares only ID and revision; a null asset never matches.
    /// </summary>
    public bool Matches(SoundResponseAsset asset) => asset is not null && asset.AssetId == AssetId && asset.Revision == Revision;
}

/// <summary>Cryptographically random selector retained by the standard WASAPI composition.</summary>
public sealed class CryptographicSoundResponseRandomIndexSource : ISoundResponseRandomIndexSource {
    public static CryptographicSoundResponseRandomIndexSource Instance { get; } = new();

    private CryptographicSoundResponseRandomIndexSource() {
    }

    /// <summary>
    /// Returns a uniformly distributed value from 0 up to exclusiveUpperBound minus 1. A bound of 1
    /// always yields 0, and a bound below 1 throws.
    /// </summary>
    public int NextIndex(int exclusiveUpperBound) {
        ArgumentOutOfRangeException.ThrowIfLessThan(exclusiveUpperBound, 1);
        return System.Security.Cryptography.RandomNumberGenerator.GetInt32(exclusiveUpperBound);
    }
}
