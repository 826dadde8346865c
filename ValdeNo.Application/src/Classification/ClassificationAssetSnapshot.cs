/*
 * Validates and normalizes the digests and provenance labels of a model asset and a mapping asset
 * into one immutable record. Any malformed value throws ArgumentException during construction, so
 * no instance holds one.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Trusted pipeline evidence. Raw rank and confidence are trusted only when paired
/// with verified production model and mapping asset digests.
/// </summary>
public sealed record ClassificationAssetSnapshot
{
    public ClassificationAssetSnapshot(
        string modelAssetSha256,
        string modelAssetProvenance,
        string mappingAssetSha256,
        string mappingAssetProvenance)
    {
        // Digests are checked before provenance, so a caller passing both a bad digest and a blank
        // provenance gets the digest error first.
        ModelAssetSha256 = NormalizeSha256(modelAssetSha256, nameof(modelAssetSha256));
        MappingAssetSha256 = NormalizeSha256(mappingAssetSha256, nameof(mappingAssetSha256));
        ArgumentException.ThrowIfNullOrWhiteSpace(modelAssetProvenance);
        ArgumentException.ThrowIfNullOrWhiteSpace(mappingAssetProvenance);
        ModelAssetProvenance = modelAssetProvenance.Trim();
        MappingAssetProvenance = mappingAssetProvenance.Trim();
    }

    public string ModelAssetSha256 { get; }
    public string ModelAssetProvenance { get; }
    public string MappingAssetSha256 { get; }
    public string MappingAssetProvenance { get; }

    private static string NormalizeSha256(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        var normalized = value.Trim();
        // Length is checked on the trimmed text, so surrounding whitespace is tolerated. A 63- or
        // 65-character value is rejected, as is any value containing a non-hex character.
        if (normalized.Length != 64 || normalized.Any(character =>
                !char.IsAsciiHexDigit(character)))
        {
            throw new ArgumentException("A SHA-256 value must contain exactly 64 hexadecimal characters.", parameterName);
        }

        // Lowercasing makes digests that differ only in letter case store the same value, so they
        // compare equal under ordinal comparison.
        return normalized.ToLowerInvariant();
    }
}
