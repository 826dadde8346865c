/*
 * Captures which YAMNet classifier produced a result: the model version, the adapter, the
 * inference provenance, the asset snapshot and the label mapping. The constructor rejects blank
 * strings and null objects. It also requires the mapping's source provenance to equal the asset
 * snapshot's mapping provenance, then stores the three strings trimmed.
 * CreateAggregationProvenance turns the adapter and asset provenances into aggregation provenance.
 * HasSameSnapshotAs compares two identities field by field.
 */
namespace ValdeNo.Application.Classification;

/// <summary>The complete immutable YAMNet model/asset/adapter/mapping snapshot.</summary>
public sealed record YamNetFrameClassifierIdentity
{
    public YamNetFrameClassifierIdentity(
        string modelVersion,
        string classifierAdapter,
        string inferenceProvenance,
        ClassificationAssetSnapshot assets,
        ProductLabelMapping mapping)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(classifierAdapter);
        ArgumentException.ThrowIfNullOrWhiteSpace(inferenceProvenance);
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentNullException.ThrowIfNull(mapping);
        // The check is ordinal and runs on the untrimmed values, so a difference in case or a
        // trailing space alone rejects the pair.
        if (!string.Equals(assets.MappingAssetProvenance, mapping.SourceProvenance, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The mapping asset provenance must exactly identify the supplied product-label mapping.",
                nameof(assets));
        }

        // Trimming happens after the whitespace checks above, so " v1 " and "v1" are stored alike
        // and later compare equal in HasSameSnapshotAs.
        ModelVersion = modelVersion.Trim();
        ClassifierAdapter = classifierAdapter.Trim();
        InferenceProvenance = inferenceProvenance.Trim();
        Assets = assets;
        Mapping = mapping;
    }

    /// <summary>The selected model or inference version.</summary>
    public string ModelVersion { get; }

    /// <summary>The raw classifier adapter identifier.</summary>
    public string ClassifierAdapter { get; }

    /// <summary>The inference runtime or deterministic adapter provenance.</summary>
    public string InferenceProvenance { get; }

    /// <summary>The exact model/mapping asset pair insulated from disk.</summary>
    public ClassificationAssetSnapshot Assets { get; }

    /// <summary>The product-label/model-version mapping.</summary>
    public ProductLabelMapping Mapping { get; }

    /// <summary>Creates the non-empty product/run classification provenance for these exact models.</summary>
    public ClassificationProvenance CreateAggregationProvenance() =>
        new(
            "event-classification-aggregation-v3",
            ClassifierAdapter,
            Assets.ModelAssetProvenance,
            Assets.MappingAssetProvenance);

    /// <summary>Determines whether two identities name the same classifier and immutable asset pair.</summary>
    public bool HasSameSnapshotAs(YamNetFrameClassifierIdentity other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // This is ordinal, field-by-field string matching rather than record equality. Two
        // identities with distinct Assets or Mapping objects still match when the listed versions,
        // provenances and SHA-256 values are equal, and members not listed here are ignored.
        return string.Equals(ModelVersion, other.ModelVersion, StringComparison.Ordinal) &&
               string.Equals(ClassifierAdapter, other.ClassifierAdapter, StringComparison.Ordinal) &&
               string.Equals(InferenceProvenance, other.InferenceProvenance, StringComparison.Ordinal) &&
               string.Equals(Assets.ModelAssetSha256, other.Assets.ModelAssetSha256, StringComparison.Ordinal) &&
               string.Equals(Assets.ModelAssetProvenance, other.Assets.ModelAssetProvenance, StringComparison.Ordinal) &&
               string.Equals(Assets.MappingAssetSha256, other.Assets.MappingAssetSha256, StringComparison.Ordinal) &&
               string.Equals(
                   Assets.MappingAssetProvenance,
                   other.Assets.MappingAssetProvenance,
                   StringComparison.Ordinal) &&
               string.Equals(Mapping.MappingVersion, other.Mapping.MappingVersion, StringComparison.Ordinal) &&
               string.Equals(Mapping.SourceProvenance, other.Mapping.SourceProvenance, StringComparison.Ordinal);
    }
}
