/*
 * Holds a versioned table that turns raw classifier scores into product sound categories, along
 * with the fixed aggregation settings and the provenance strings recorded with a result. The
 * mapping constructor validates its entries and its context-only entries, then indexes both by
 * source class index. TryMap and IsContextOnly look a score up by that index and then require an
 * exact ordinal label match, so a score with the right index but a different label counts as
 * unmapped. The policy record accepts only the 480 ms stride and keeps its smoothing and
 * percentile settings in narrow ranges.
 */
using System.Collections.Immutable;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Immutable, versioned source-label to product-category mapping.
/// </summary>
public sealed record ProductLabelMappingEntry
{
    public ProductLabelMappingEntry(
        int sourceClassIndex,
        string sourceLabel,
        ProductSoundCategory category)
    {
        // Zero is a valid index; only negative values throw.
        ArgumentOutOfRangeException.ThrowIfNegative(sourceClassIndex);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLabel);

        // Enum.IsDefined rejects integers cast to the enum that name no member. UnknownHighNoise
        // is reserved as the value TryMap reports when nothing matches, so it cannot be a mapping
        // target.
        if (!Enum.IsDefined(category) || category == ProductSoundCategory.UnknownHighNoise)
        {
            throw new ArgumentOutOfRangeException(
                nameof(category),
                category,
                "Unknown is a fallback, not a source-label mapping target.");
        }

        SourceClassIndex = sourceClassIndex;
        // The label is stored trimmed, while TryMap compares it ordinally to the score's label as
        // given. An entry built from " Dog " therefore matches only a score labelled exactly
        // "Dog".
        SourceLabel = sourceLabel.Trim();
        Category = category;
    }

    public int SourceClassIndex { get; }

    public string SourceLabel { get; }

    public ProductSoundCategory Category { get; }
}

/// <summary>
/// A raw source class intentionally kept visible but not mapped to a product category.
/// </summary>
public sealed record ProductLabelContextEntry
{
    /// <summary>
    /// This constructor follows the same index and label rules as the mapping entry, but it carries
    /// no category.
    /// </summary>
    public ProductLabelContextEntry(int sourceClassIndex, string sourceLabel)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceClassIndex);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLabel);

        SourceClassIndex = sourceClassIndex;
        SourceLabel = sourceLabel.Trim();
    }

    public int SourceClassIndex { get; }

    public string SourceLabel { get; }
}

/// <summary>
/// Versioned mapping from source labels into the product model.
/// </summary>
public sealed class ProductLabelMapping
{
    /// <summary>
    /// These lookup tables are built once in the constructor, so each lookup by source class index
    /// is a single dictionary hit.
    /// </summary>
    private readonly ImmutableDictionary<int, ProductLabelMappingEntry> _entriesBySourceClassIndex;
    private readonly ImmutableDictionary<int, ProductLabelContextEntry> _contextEntriesBySourceClassIndex;

    public ProductLabelMapping(
        string mappingVersion,
        string sourceProvenance,
        ImmutableArray<ProductLabelMappingEntry> entries,
        ImmutableArray<ProductLabelContextEntry> contextEntries = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mappingVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceProvenance);

        // A default ImmutableArray is replaced with Empty first, because reading IsEmpty on a
        // default array throws. Both a default and an empty input then fail with
        // ArgumentException.
        var mappingItems = entries.IsDefault ? ImmutableArray<ProductLabelMappingEntry>.Empty : entries;
        if (mappingItems.IsEmpty)
        {
            throw new ArgumentException(
                "A product mapping must contain at least one source-label entry.",
                nameof(entries));
        }

        var indexed = new Dictionary<int, ProductLabelMappingEntry>();
        foreach (var entry in mappingItems)
        {
            ArgumentNullException.ThrowIfNull(entry, nameof(entries));

            // A repeated index throws even if the labels differ. For example, entries (12, "Dog")
            // and (12, "Bark") are rejected.
            if (!indexed.TryAdd(entry.SourceClassIndex, entry))
            {
                throw new ArgumentException(
                    "A product mapping cannot repeat a source class index.",
                    nameof(entries));
            }
        }

        // Context entries are optional. Leaving the parameter at its default means there are none.
        var contextItems = contextEntries.IsDefault
            ? ImmutableArray<ProductLabelContextEntry>.Empty
            : contextEntries;
        var indexedContextEntries = new Dictionary<int, ProductLabelContextEntry>();
        foreach (var entry in contextItems)
        {
            ArgumentNullException.ThrowIfNull(entry, nameof(contextEntries));

            // This check uses the mapping index built above, so that loop must run first. It keeps
            // any class from being both mapped and context-only, which means TryMap and
            // IsContextOnly never both return true for one score.
            if (indexed.ContainsKey(entry.SourceClassIndex))
            {
                throw new ArgumentException(
                    "A source class cannot be both a concrete product mapping and a context-only label.",
                    nameof(contextEntries));
            }

            if (!indexedContextEntries.TryAdd(entry.SourceClassIndex, entry))
            {
                throw new ArgumentException(
                    "Context-only labels cannot repeat a source class index.",
                    nameof(contextEntries));
            }
        }

        MappingVersion = mappingVersion.Trim();
        SourceProvenance = sourceProvenance.Trim();
        Entries = mappingItems;
        ContextEntries = contextItems;
        _entriesBySourceClassIndex = indexed.ToImmutableDictionary();
        _contextEntriesBySourceClassIndex = indexedContextEntries.ToImmutableDictionary();
    }

    public string MappingVersion { get; }

    public string SourceProvenance { get; }

    public ImmutableArray<ProductLabelMappingEntry> Entries { get; }

    public ImmutableArray<ProductLabelContextEntry> ContextEntries { get; }

    public bool TryMap(
        RawClassifierScore rawScore,
        out ProductSoundCategory category)
    {
        ArgumentNullException.ThrowIfNull(rawScore);

        // The index alone is not enough, because the label must also match case-sensitively. For
        // example, entry (7, "Dog") against score (7, "dog") falls through and reports
        // UnknownHighNoise with false.
        if (_entriesBySourceClassIndex.TryGetValue(
                rawScore.SourceClassIndex,
                out var entry)
            && entry is not null
            && string.Equals(
                entry.SourceLabel,
                rawScore.SourceLabel,
                StringComparison.Ordinal))
        {
            category = entry.Category;
            return true;
        }

        // Callers always receive a defined out value, even when the method returns false.
        category = ProductSoundCategory.UnknownHighNoise;
        return false;
    }

    /// <summary>
    /// This uses the same index-plus-exact-label rule as TryMap, but checks only the context-only
    /// table.
    /// </summary>
    public bool IsContextOnly(RawClassifierScore rawScore)
    {
        ArgumentNullException.ThrowIfNull(rawScore);

        return _contextEntriesBySourceClassIndex.TryGetValue(
                rawScore.SourceClassIndex,
                out var entry)
            && entry is not null
            && string.Equals(
                entry.SourceLabel,
                rawScore.SourceLabel,
                StringComparison.Ordinal);
    }
}

/// <summary>
/// The default policy uses a 480 ms stride, smoothing over 3 frames, at least 3 smoothed windows, a
/// confidence of 0.35 and the 0.75 percentile.
/// </summary>
public sealed record ClassificationAggregationPolicy
{
    public const double DefaultMinimumEventConfidence = 0.35;

    /// <summary>
    /// This must stay above Default. Static initializers run in textual order, so Default would
    /// otherwise see TimeSpan.Zero, throw in the constructor and fail the type initializer.
    /// </summary>
    public static TimeSpan RequiredFrameStride { get; } = TimeSpan.FromMilliseconds(480);

    public static ClassificationAggregationPolicy Default { get; } = new(
        frameStride: RequiredFrameStride,
        smoothingWindowFrames: 3,
        minimumSmoothedWindows: 3,
        minimumEventConfidence: DefaultMinimumEventConfidence,
        eventHighPercentile: 0.75);

    public ClassificationAggregationPolicy(
        TimeSpan frameStride,
        int smoothingWindowFrames,
        int minimumSmoothedWindows,
        double minimumEventConfidence,
        double eventHighPercentile)
    {
        // Only exactly 480 ms is accepted. For example, 500 ms throws even though the value is
        // passed in.
        if (frameStride != RequiredFrameStride)
        {
            throw new ArgumentOutOfRangeException(
                nameof(frameStride),
                frameStride,
                "Classification frames must use the 0.48-second cadence.");
        }

        // The pattern accepts 3, 4 or 5 frames.
        if (smoothingWindowFrames is < 3 or > 5)
        {
            throw new ArgumentOutOfRangeException(
                nameof(smoothingWindowFrames),
                smoothingWindowFrames,
                "Smoothing must cover three to five windows.");
        }

        // This has a lower bound only. Values above the smoothing window size are not rejected
        // here.
        ArgumentOutOfRangeException.ThrowIfLessThan(
            minimumSmoothedWindows,
            1,
            nameof(minimumSmoothedWindows));

        // IsFinite is needed because NaN fails both comparisons in the range pattern and would
        // otherwise pass. Both 0 and 1 are allowed.
        if (!double.IsFinite(minimumEventConfidence)
            || minimumEventConfidence is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumEventConfidence),
                minimumEventConfidence,
                "The event confidence threshold must be between zero and one.");
        }

        // The bounds are inclusive, so 0.5 (the median) and 1.0 are both accepted, while 0.49
        // throws.
        if (!double.IsFinite(eventHighPercentile)
            || eventHighPercentile is < 0.5 or > 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(eventHighPercentile),
                eventHighPercentile,
                "The event high percentile must be between the median and one.");
        }

        FrameStride = frameStride;
        SmoothingWindowFrames = smoothingWindowFrames;
        MinimumSmoothedWindows = minimumSmoothedWindows;
        MinimumEventConfidence = minimumEventConfidence;
        EventHighPercentile = eventHighPercentile;
    }

    public TimeSpan FrameStride { get; }

    public int SmoothingWindowFrames { get; }

    public int MinimumSmoothedWindows { get; }

    public double MinimumEventConfidence { get; }

    public double EventHighPercentile { get; }
}

/// <summary>
/// Every field must be non-blank and is stored trimmed, so record equality compares the trimmed
/// values.
/// </summary>
public sealed record ClassificationProvenance
{
    public ClassificationProvenance(
        string aggregatorVersion,
        string classifierAdapter,
        string modelAssetProvenance,
        string mappingAssetProvenance)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(aggregatorVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(classifierAdapter);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelAssetProvenance);
        ArgumentException.ThrowIfNullOrWhiteSpace(mappingAssetProvenance);

        AggregatorVersion = aggregatorVersion.Trim();
        ClassifierAdapter = classifierAdapter.Trim();
        ModelAssetProvenance = modelAssetProvenance.Trim();
        MappingAssetProvenance = mappingAssetProvenance.Trim();
    }

    public string AggregatorVersion { get; }

    public string ClassifierAdapter { get; }

    public string ModelAssetProvenance { get; }

    public string MappingAssetProvenance { get; }
}
