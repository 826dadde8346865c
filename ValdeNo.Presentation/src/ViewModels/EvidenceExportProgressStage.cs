namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// One step of an Evidence Export sprint, in the order EvidenceExportStagePlan lists them.
/// </summary>
public enum EvidenceExportProgressStage
{
    PreparingIncludedContent,
    ReadingSavedObservations,
    ReadingSoundResponseHistory,
    PreparingPackage,
    CreatingArchive,
    SavingPackage,
    Verifying
}
