/*
 * Stages and outcomes of an evidence export shown in the UI.
 */
namespace ValdeNo.Presentation.ViewModels;

public enum EvidenceExportUiState
{
    Ready,
    ValidationFailed,
    Exporting,
    Succeeded,
    AuditFailed,
    Failed,
    Cancelled
}
