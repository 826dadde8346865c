namespace ValdeNo.Application.Storage;

/// <summary>
/// NotDue and SkippedAlreadyInProgress show that no refresh attempt was made.
/// </summary>
public enum StorageAdmissionRefreshAttemptStatus
{
    NotDue,
    SkippedAlreadyInProgress,
    Succeeded,
    Failed,
    Canceled,
    Stopped
}
