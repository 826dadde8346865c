/*
 * Provides one process-wide product-label mapping, built lazily from an embedded JSON asset. Load
 * reads the resource, checks its SHA-256 against a compiled constant, decodes it, and compares the
 * decoded version and provenance with the constants here. It then requires the entries to cover
 * every concrete product category and adds a fixed list of context-only rows. Instance is the only
 * way in, and the first access does all of this work.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using ValdeNo.Application.Classification;

namespace ValdeNo.Adapters.Onnx;

/// <summary>
/// The immutable compiled v1 YAMNet household product-label mapping.
/// </summary>
public static class YamNetHouseholdProductMapping
{
    public const string MappingVersion = "yamnet-household-product-map-v1";
    public const string TensorFlowModelsCommit = "c14bf9ad91962cf189f9f58db2132c06247fcd53";
    public const string SourceClassMapPath = "research/audioset/yamnet/yamnet_class_map.csv";
    public const string SourceClassMapSha256 =
        "CDF24D193E196D9E95912A2667051AE203E92A2BA09449218CCB40EF787C6DF2";
    /// <summary>
    /// This is compared ordinally with the decoded provenance in Load, so every separator and space
    /// in this concatenation must match the asset text.
    /// </summary>
    public const string SourceProvenance =
        "google/yamnet/1; tensorflow/models@" + TensorFlowModelsCommit + ":" +
        SourceClassMapPath + "; class-map-sha256=" + SourceClassMapSha256;
    public const string MappingAssetSha256 =
        "E435A8BA627A3D5956A7EF07AD97996F7A6D6956904B1D8928B2EE4D1418CBCD";
    private const string ResourceName =
        "ValdeNo.Adapters.Onnx.Assets.yamnet-household-product-map-v1.json";
    /// <summary>
    /// ExecutionAndPublication runs Load at most once, even when several threads hit the first
    /// access together. If Load throws, Lazy caches that exception and rethrows it on every later
    /// access to Instance.
    /// </summary>
    private static readonly Lazy<ProductLabelMapping> Mapping = new(
        Load, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Load reads this field even though it is declared after Mapping. This works because Load runs
    /// only through Instance, after all of the type's static initializers have completed.
    /// </summary>
    private static readonly ImmutableArray<ProductLabelContextEntry> ContextOnlyEntries =
        [
            new ProductLabelContextEntry(498, "Sound effect"),
            new ProductLabelContextEntry(500, "Inside, small room"),
            new ProductLabelContextEntry(501, "Inside, large room or hall"),
            new ProductLabelContextEntry(502, "Inside, public space"),
            new ProductLabelContextEntry(503, "Outside, urban or manmade"),
            new ProductLabelContextEntry(504, "Outside, rural or natural"),
            new ProductLabelContextEntry(505, "Reverberation"),
            new ProductLabelContextEntry(506, "Echo"),
            new ProductLabelContextEntry(507, "Noise"),
            new ProductLabelContextEntry(508, "Environmental noise"),
            new ProductLabelContextEntry(520, "Field recording")
        ];

    public static ProductLabelMapping Instance => Mapping.Value;

    private static ProductLabelMapping Load()
    {
        using var stream = typeof(YamNetHouseholdProductMapping).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded product-label mapping asset '{ResourceName}' was not found.");
        // The resource is buffered so that the same bytes can be hashed and then decoded.
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);

        // Reject accidental regeneration even when the embedded text remains
        // internally well-formed.
        var asset = bytes.GetBuffer().AsSpan(0, checked((int)bytes.Length));
        // GetBuffer can be longer than the data written, so the span is cut to Length before
        // hashing. ToHexString yields uppercase hex, which matches the uppercase constant under
        // ordinal comparison.
        var actualHash = Convert.ToHexString(SHA256.HashData(asset));
        if (!string.Equals(actualHash, MappingAssetSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"The embedded household mapping SHA-256 is {actualHash}, expected {MappingAssetSha256}.");
        }

        // CopyTo left the position at the end, so without this rewind the reader would start after
        // the last byte.
        bytes.Position = 0;
        var decoded = YamNetProductLabelMappingAssetReader.Read(bytes);
        // The version check uses string equality, which is ordinal like the provenance comparison.
        if (decoded.MappingVersion != MappingVersion ||
            !string.Equals(decoded.SourceProvenance, SourceProvenance, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The embedded household mapping metadata does not match its compiled identity.");
        }

        // Both sides are sorted and distinct, so this is set equality. Every category except
        // UnknownHighNoise must be mapped at least once, and an entry using
        // UnknownHighNoise also fails.
        var concreteCategories = Enum.GetValues<ProductSoundCategory>()
            .Where(category => category != ProductSoundCategory.UnknownHighNoise)
            .OrderBy(category => category).ToArray();
        // For example, if one concrete category has no entry, this array is one element shorter
        // and SequenceEqual fails.
        var representedCategories = decoded.Entries
            .Select(entry => entry.Category)
            .Distinct().OrderBy(category => category).ToArray();
        if (!concreteCategories.SequenceEqual(representedCategories))
        {
            throw new InvalidDataException(
                "The embedded household mapping must represent every concrete product category.");
        }

        // The checked entries and the fixed context list together become the single cached
        // instance.
        return new ProductLabelMapping(
            decoded.MappingVersion, decoded.SourceProvenance, decoded.Entries,
            ContextOnlyEntries);
    }
}
