using ValdeNo.Application.Export;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>Outcome after an Evidence Export sprint.</summary>
public enum EvidenceExportOutcomeKind
{
    Success = 0,
    Cancelled = 1,
    UserRecoverableFailure = 2,
    /// <summary>
    /// Missing inputs are reported before any package change, unlike OperationalFault.
    /// </summary>
    MissingInputsBeforePackageMutation = 3,
    OperationalFault = 4,
}

/// <summary>Sprint completion payload (screens, focus, announcements).</summary>
public sealed record EvidenceExportSprintOutcome(
    EvidenceExportOutcomeKind Kind,
    EvidenceExportProgressStage ScreenStage,
    bool FocusPrimaryAction,
    bool FocusRecoveryChoices,
    EvidenceExportSuccessSummary? SuccessSummary,
    string? RecoveryText);
