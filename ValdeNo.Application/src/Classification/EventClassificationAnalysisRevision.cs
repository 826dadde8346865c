using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Classification;

/// <summary>
/// One explicitly recomputed analysis revision for an existing monitoring event.
/// Calling analysis services never derives the revision number from history;
/// callers must reserve and supply the monotonically increasing value.
/// </summary>
public sealed record EventClassificationAnalysisRevision
{
    public EventClassificationAnalysisRevision(
        int revisionNumber,
        ClassificationAnalysisDraft analysis)
    {
        // Revision numbers start at 1; zero and negatives are rejected here rather than
        // renumbered.
        ArgumentOutOfRangeException.ThrowIfLessThan(revisionNumber, 1, nameof(revisionNumber));
        ArgumentNullException.ThrowIfNull(analysis);

        RevisionNumber = revisionNumber;
        Analysis = analysis;
    }

    public int RevisionNumber { get; }
    public ClassificationAnalysisDraft Analysis { get; }

    /// <summary>
    /// These pass through to the wrapped draft, so a revision can never disagree with its analysis.
    /// </summary>
    public NoiseEventId EventId => Analysis.EventId;
    public EventClassificationDecision Decision => Analysis.Decision;
    public string ModelVersion => Analysis.ModelVersion;
    public string MappingVersion => Analysis.MappingVersion;
}
