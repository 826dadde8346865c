namespace ValdeNo.Application.Classification;

/// <summary>
/// One raw model observation retained for review. Its source identity is copied,
/// but no production-authority finality is implied by this application type.
/// </summary>
/// <param name="SourceClassIndex">Zero-based model output index.</param>
/// <param name="SourceLabel">Model or taxonomy-pack label.</param>
/// <param name="Confidence">A finite value in the inclusive range zero to one.</param>
public sealed record RawClassifierScore
{
    public RawClassifierScore(int sourceClassIndex, string sourceLabel, double confidence)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceClassIndex);
        // The range is inclusive, so both 0 and 1 are accepted, and NaN is rejected before the
        // range test.
        if (!double.IsFinite(confidence) || confidence is < 0 or > 1)
            throw new ArgumentOutOfRangeException(
                nameof(confidence),
                confidence,
                "Confidence must be a finite value between zero and one.");

        // Whitespace-only labels are rejected before trimming, so a stored label is never empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLabel);

        SourceClassIndex = sourceClassIndex;
        SourceLabel = sourceLabel.Trim();
        Confidence = confidence;
    }

    /// <summary>Zero-based raw model output index.</summary>
    public int SourceClassIndex { get; }

    /// <summary>Trimmed raw model label.</summary>
    public string SourceLabel { get; }

    /// <summary>Raw confidence in the range zero to one.</summary>
    public double Confidence { get; }
}
