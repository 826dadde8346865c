/*
 * Pairs the outcome of a calibration profile save with the status of its audit write, so callers
 * can tell whether a save was also audited.
 */
using ValdeNo.Application.Calibration;

namespace ValdeNo.App.Wpf;

internal sealed record CalibrationProfileChangeCommitResult(
    CalibrationProfileSaveResult ProfileSave,
    CalibrationProfileAuditCommitStatus AuditStatus,
    string? AuditFailureText = null)
{
    public bool IsProfileSaved => ProfileSave.IsSaved;
    public bool HasCurrentProfile => ProfileSave.HasCurrentProfile;

    public bool AuditWritten => AuditStatus is
        CalibrationProfileAuditCommitStatus.Written or
        CalibrationProfileAuditCommitStatus.WrittenWithCleanupIssue or
        CalibrationProfileAuditCommitStatus.WrittenWithHistoryHealthWarning;

    /// <summary>
    /// Checks HasCurrentProfile, not IsSaved, and also needs one of the three written statuses.
    /// </summary>
    public bool IsAuditedSave => HasCurrentProfile && AuditWritten;
}
