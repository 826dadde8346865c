/*
 * Stages of building and exporting a diagnostics package in the UI.
 */
namespace ValdeNo.Presentation.ViewModels;

public enum DiagnosticsPackageUiState
{
    NeedsPreview,
    PreviewReady,
    ValidationFailed,
    Exporting,
    Succeeded,
    Failed,
    Cancelled
}
