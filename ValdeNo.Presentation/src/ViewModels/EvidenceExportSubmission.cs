using ValdeNo.Application.Export;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Presentation-owned export request after explicit CreateEvidenceExportCommand.
/// Not VersionArchive assembly, Save-As, or durable package creation (FR-028, FR-034).
/// </summary>
public sealed record EvidenceExportSubmission(
    ExportSnapshotRange Range,
    string DestinationPath,
    bool IncludeCompleteSoundResponseHistory = false,
    bool IncludeSoundResponseContentDisplayNames = false);
