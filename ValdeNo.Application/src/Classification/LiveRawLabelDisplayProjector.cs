namespace ValdeNo.Application.Classification;

/// <summary>The Top-1 raw class of one live frame, offered as transient display state.</summary>
public sealed record LiveRawLabelDisplayProjection(int SourceClassIndex, string SourceLabel, double Confidence);

/// <summary>
/// Projects a single raw live frame onto its Top-1 class while the smoothing window is still
/// filling. Below the display confidence floor no label is projected.
/// </summary>
public static class LiveRawLabelDisplayProjector
{
    public static LiveRawLabelDisplayProjection? TryProject(RawClassificationFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // RawTopK is never empty and is ordered by descending confidence, so index 0 is Top-1.
        RawClassifierScore top = frame.RawTopK[0];
        return top.Confidence < RawLabelDisplayProjector.MinimumDisplayConfidence
            ? null
            : new LiveRawLabelDisplayProjection(top.SourceClassIndex, top.SourceLabel, top.Confidence);
    }
}
