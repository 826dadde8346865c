using System.Collections.Immutable;

namespace ValdeNo.Application.Classification;

/// <summary>The exact output of one deterministic YAMNet frame classification.</summary>
public sealed record YamNetFrameClassificationResult
{
    /// <summary>
    /// Convenience form with no complete vector; the result then carries only the validated top-k
    /// scores.
    /// </summary>
    public YamNetFrameClassificationResult(
        YamNetFrameClassifierIdentity identity,
        ImmutableArray<RawClassifierScore> rawTopK)
        : this(identity, rawTopK, ImmutableArray<double>.Empty)
    {
    }

    /// <param name="fullClassScores">
    /// The exact src-015-v1 521-value source-index-ordered YAMNet output vector, aligned
    /// one-for-one with the model's label rows and the authoritative classifier asset sidecar.
    /// Every carried <paramref name="rawTopK"/> entry must equal the same source index in this
    /// vector. Supply empty only when an inference adapter intentionally withholds the complete
    /// vector (for example, an unverifiable sidecar/vector pair).
    /// </param>
    public YamNetFrameClassificationResult(
        YamNetFrameClassifierIdentity identity,
        ImmutableArray<RawClassifierScore> rawTopK,
        ImmutableArray<double> fullClassScores)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // A default (uninitialised) ImmutableArray is normalised to empty so the empty check below
        // catches it instead of throwing on enumeration.
        var raw = rawTopK.IsDefault ? ImmutableArray<RawClassifierScore>.Empty : rawTopK;
        if (raw.IsEmpty)
        {
            throw new ArgumentException(
                "A successful YAMNet frame result requires one or more raw scores.",
                nameof(rawTopK));
        }

        // Duplicates are rejected first, so the ordering check never sees two entries with the
        // same index.
        var indexes = new HashSet<int>();
        RawClassifierScore? previous = null;
        foreach (var score in raw)
        {
            ArgumentNullException.ThrowIfNull(score, nameof(rawTopK));
            if (!indexes.Add(score.SourceClassIndex))
            {
                throw new ArgumentException(
                    "A YAMNet raw top-k result cannot repeat a source class index.",
                    nameof(rawTopK));
            }

            // Enforces a strict total order: confidence never rises, and equal confidences need
            // strictly increasing source indexes, e.g. (0.9, 3), (0.9, 7), (0.4, 1) passes while
            // (0.9, 7), (0.9, 3) fails.
            if (previous is not null && (score.Confidence > previous.Confidence ||
                                         (score.Confidence == previous.Confidence &&
                                          score.SourceClassIndex <= previous.SourceClassIndex)))
            {
                throw new ArgumentException(
                    "YAMNet raw top-k scores must use descending confidence and ascending source-class index for ties.",
                    nameof(rawTopK));
            }

            previous = score;
        }

        // Empty means the full vector is withheld; in that case only the top-k checks apply and
        // HasCompleteClassScores reports false.
        var completeScores = fullClassScores.IsDefault ? ImmutableArray<double>.Empty : fullClassScores;
        if (!completeScores.IsEmpty)
        {
            if (completeScores.Length != 521)
            {
                throw new ArgumentException(
                    "A complete YAMNet score vector must contain exactly 521 source-index-ordered values.",
                    nameof(fullClassScores));
            }

            for (var index = 0; index < completeScores.Length; index++)
            {
                var score = completeScores[index];
                // NaN and infinities are rejected explicitly because comparisons with NaN are
                // always false and would slip past the range check.
                if (!double.IsFinite(score) || score < 0.0 || score > 1.0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(fullClassScores),
                        score,
                        $"The complete YAMNet score at source class index {index} must be between zero and one.");
                }
            }

            foreach (var rawScore in raw)
            {
                // Exact double equality is intended: each top-k confidence must be the same value
                // as the vector entry, not a rounded copy. The length guard keeps an out-of-range
                // index from throwing IndexOutOfRange instead of ArgumentException.
                if (rawScore.SourceClassIndex >= completeScores.Length ||
                    rawScore.Confidence != completeScores[rawScore.SourceClassIndex])
                {
                    throw new ArgumentException(
                        "Every raw top-k entry must match the same source index in the complete score vector.",
                        nameof(fullClassScores));
                }
            }
        }

        Identity = identity;
        RawTopK = raw;
        FullClassScores = completeScores;
    }

    /// <summary>The exact model/asset/mapping identity that produced the scores.</summary>
    public YamNetFrameClassifierIdentity Identity { get; }

    /// <summary>The publicly visible top-k attempted/successful raw classifier top-k scores.</summary>
    public ImmutableArray<RawClassifierScore> RawTopK { get; }

    /// <summary>
    /// The private full 521-class YAMNet probability vector, indexed by authoritative source
    /// index. Empty when the producing classifier/sidecar pair could not be verified rather
    /// than substituting heuristic scores.
    /// </summary>
    public ImmutableArray<double> FullClassScores { get; }

    /// <summary>Whether the complete score vector is available for persisted relabeling.</summary>
    public bool HasCompleteClassScores => FullClassScores.Length == 521;
}
