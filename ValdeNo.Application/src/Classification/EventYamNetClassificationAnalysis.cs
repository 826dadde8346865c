/*
 * Binds one event's classifier analysis to the asset snapshot it was produced with, and refuses
 * any pairing whose model or mapping provenance strings differ. The pair can then be turned into
 * the event's first classification revision.
 */
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Classification;

/// <summary>
/// The immutable classifier analysis of one event, together with the asset snapshot it was produced
/// with and the monotonic epoch of its source audio.
/// </summary>
public sealed record EventYamNetClassificationAnalysis
{
    public EventYamNetClassificationAnalysis(
        ClassificationAnalysisDraft analysis,
        ClassificationAssetSnapshot assets,
        MonotonicEpochId sourceMonotonicEpoch)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentNullException.ThrowIfNull(assets);
        // The comparison is ordinal, so provenance strings that differ only in case still count as
        // a mismatch.
        if (!string.Equals(
                analysis.Request.Provenance.ModelAssetProvenance,
                assets.ModelAssetProvenance,
                StringComparison.Ordinal) ||
            !string.Equals(
                analysis.Request.Provenance.MappingAssetProvenance,
                assets.MappingAssetProvenance,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The analysis provenance must exactly match the immutable classifier asset snapshot.",
                nameof(assets));
        }

        Analysis = analysis;
        Assets = assets;
        SourceMonotonicEpoch = sourceMonotonicEpoch;
    }

    public ClassificationAnalysisDraft Analysis { get; }

    public ClassificationAssetSnapshot Assets { get; }

    public MonotonicEpochId SourceMonotonicEpoch { get; }

    /// <summary>
    /// Always produces revision number 1 with a fresh revision ID, which matches the worker's rule
    /// that an appended result holds revision one. The caller supplies the creation times and
    /// epoch, and the source epoch comes from this analysis.
    /// </summary>
    public EventClassificationRevision CreateInitialRevision(
        DateTimeOffset createdAtUtc,
        MonotonicTimestamp createdAt,
        MonotonicEpochId createdMonotonicEpoch)
    {
        return EventClassificationRevision.FromAnalysis(
            EventClassificationRevisionId.New(),
            revisionNumber: 1,
            createdAtUtc,
            createdAt,
            createdMonotonicEpoch,
            SourceMonotonicEpoch,
            Assets,
            Analysis);
    }
}
