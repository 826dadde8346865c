namespace ValdeNo.Application.Classification;

/// <summary>
/// A trusted presentation candidate derived from three consecutive raw YAMNet
/// frames. The projection names a source class only; it does not know whether
/// the name is a speaker, and it does not change the probabilistic owner's
/// identity-relevant vocabulary or permission.
/// </summary>
public sealed record RawLabelDisplayProjection
{
    /// <summary>
    /// Rejects any input outside these ranges, so a constructed projection always holds a
    /// non-negative class index, a non-blank label, a finite confidence in [0, 1] and 0 &lt;
    /// supporting ≤ evaluated windows.
    /// </summary>
    public RawLabelDisplayProjection(
        int sourceClassIndex,
        string sourceLabel,
        double medianConfidence,
        int supportingWindowCount,
        int windowCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceClassIndex);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLabel);
        // NaN fails every comparison, so it would pass the range check alone; the IsFinite test is
        // what rejects NaN and infinities.
        if (!double.IsFinite(medianConfidence) || medianConfidence is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(medianConfidence),
                medianConfidence,
                "The display-label confidence must be a finite value between zero and one.");
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(supportingWindowCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(windowCount);
        // Supporting windows are a subset of evaluated windows, so 3 of 2 is rejected here rather
        // than shown as a ratio above one.
        if (supportingWindowCount > windowCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(supportingWindowCount),
                "A display label cannot have more supporting windows than evaluated windows.");
        }

        SourceClassIndex = sourceClassIndex;
        // Stored trimmed so that labels differing only in outer whitespace display the same way.
        SourceLabel = sourceLabel.Trim();
        MedianConfidence = medianConfidence;
        SupportingWindowCount = supportingWindowCount;
        WindowCount = windowCount;
    }

    /// <summary>The immutable YAMNet class index this presentation label names.</summary>
    public int SourceClassIndex { get; }

    /// <summary>The loaded model's stock class label.</summary>
    public string SourceLabel { get; }

    /// <summary>The median raw confidence across the bounded adjacent-window evaluation.</summary>
    public double MedianConfidence { get; }

    /// <summary>The number of bounded adjacent windows in which this class was raw Top-K.</summary>
    public int SupportingWindowCount { get; }

    /// <summary>The number of bounded adjacent windows examined; always three.</summary>
    public int WindowCount { get; }
}
