namespace ValdeNo.App.Wpf;

/// <summary>
/// Outcome of binding a calibration profile save to its CalibrationChanged audit entry.
/// </summary>
internal enum CalibrationProfileAuditCommitStatus
{
    /// <summary>No current profile was written, so no audit entry was due.</summary>
    NoChange = 0,
    Appended = 1,
    AlreadyPresent = 2,
    /// <summary>The profile write was a no-op, but its missing audit entry was appended now.</summary>
    BindingRecovered = 3,
    Failed = 4,
    WrittenWithCleanupIssue = 5,
    WrittenWithHistoryHealthWarning = 6,
    Written = Appended,
    Reconciled = BindingRecovered
}
