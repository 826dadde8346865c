/*
 * TimedOut equals Canceled and Unavailable equals Stopped, so code cannot tell these names apart.
 */
namespace ValdeNo.Application.Storage;

public enum StorageAdmissionRefreshAttemptStatus
{
    NotDue,
    SkippedAlreadyInProgress,
    Succeeded,
    Failed,
    Canceled,
    Stopped,
    Applied = Succeeded,
    ApplicationPreempted = SkippedAlreadyInProgress,
    ResultRejected = Failed,
    TimedOut = Canceled,
    Unavailable = Stopped
}
