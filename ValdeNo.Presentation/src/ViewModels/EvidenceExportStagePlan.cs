/*
 * Builds an ordered list of export progress stages once, at construction, and answers whether the
 * user may still cancel at a given stage.
 */
namespace ValdeNo.Presentation.ViewModels;

/// <summary>Deterministic stage order for an Evidence Export sprint.</summary>
public sealed class EvidenceExportStagePlan
{
    public EvidenceExportStagePlan(bool includeSoundResponseHistory, bool includePreparingContent)
    {
        var list = new List<EvidenceExportProgressStage>();
        // This optional stage comes first when included, ahead of reading saved observations.
        if (includePreparingContent)
            list.Add(EvidenceExportProgressStage.PreparingIncludedContent);

        list.Add(EvidenceExportProgressStage.ReadingSavedObservations);
        // With both flags true the list has seven stages; with both false it has five, running
        // from ReadingSavedObservations to Verifying.
        if (includeSoundResponseHistory)
            list.Add(EvidenceExportProgressStage.ReadingSoundResponseHistory);

        list.Add(EvidenceExportProgressStage.PreparingPackage);
        // Cancellation is refused from this stage on, because IsCancellationAllowed accepts only
        // the four stages before it.
        list.Add(EvidenceExportProgressStage.CreatingArchive);
        list.Add(EvidenceExportProgressStage.SavingPackage);
        list.Add(EvidenceExportProgressStage.Verifying);
        Stages = list;
    }

    public IReadOnlyList<EvidenceExportProgressStage> Stages { get; }

    /// <summary>User may cancel before package archive / export-package mutation begins.</summary>
    public bool IsCancellationAllowed(EvidenceExportProgressStage stage) =>
        stage is EvidenceExportProgressStage.PreparingIncludedContent
            or EvidenceExportProgressStage.ReadingSavedObservations
            or EvidenceExportProgressStage.ReadingSoundResponseHistory
            or EvidenceExportProgressStage.PreparingPackage;
}
