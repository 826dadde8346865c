/*
 * Describes how an evidence export ended: one of five outcome kinds, plus a record naming the
 * stage screen to show, which controls take focus, and optional success summary or recovery text.
 */
using ValdeNo.Application.Export;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>Outcome of an evidence export.</summary>
public enum EvidenceExportOutcomeKind
{
    /// <summary>
    /// Explicit numbers pin each kind's integer value, so reordering members keeps it unchanged.
    /// </summary>
    Success = 0,
    Cancelled = 1,
    UserRecoverableFailure = 2,
    MissingInputsBeforePackageMutation = 3,
    OperationalFault = 4,
}

/// <summary>Export completion payload (screens, focus, announcements).</summary>
public sealed record EvidenceExportOutcome(
    EvidenceExportOutcomeKind Kind,
    EvidenceExportProgressStage ScreenStage,
    bool FocusPrimaryAction,
    bool FocusRecoveryChoices,
    EvidenceExportSuccessSummary? SuccessSummary,
    string? RecoveryText);
