/*
 * Defines the data a contamination qualification worker reports: counters for accepted, completed,
 * retried, failed and rejected work, and event arguments for a failed target, carrying its
 * exception and a full-reconciliation flag, or for a rejected target, flagged as stopped or not.
 */
namespace ValdeNo.Application.Monitoring;

public sealed record MonitoringContaminationQualificationWorkerStatistics(
    long AcceptedWorkItems,
    long CompletedWorkItems,
    long RetriedAttempts,
    long FailedWorkItems,
    long RejectedQueueFull,
    long RejectedStopped);

public sealed class MonitoringContaminationQualificationFailedEventArgs : EventArgs
{
    public MonitoringContaminationQualificationFailedEventArgs(
        string target,
        Exception exception,
        bool requiresFullReconciliation = false)
    {
        // Null, empty or whitespace-only targets throw before any property is set.
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        ArgumentNullException.ThrowIfNull(exception);

        // The whitespace check runs first, so a padded target such as " a " is stored as "a".
        Target = target.Trim();
        Exception = exception;
        RequiresFullReconciliation = requiresFullReconciliation;
    }

    public string Target { get; }

    public Exception Exception { get; }

    public bool RequiresFullReconciliation { get; }
}

public sealed class MonitoringContaminationQualificationRejectedEventArgs : EventArgs
{
    public MonitoringContaminationQualificationRejectedEventArgs(
        string target,
        bool stopped)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        Target = target.Trim();
        Stopped = stopped;
    }

    public string Target { get; }

    public bool Stopped { get; }
}
