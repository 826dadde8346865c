namespace ValdeNo.App.Wpf;

internal enum ConfigurationAuditCompletionStatus
{
    /// <summary>No configuration change was waiting for its audit entry.</summary>
    NothingPending = 0,
    Completed = 1,
    Failed = 2
}

/// <summary>
/// Outcome of writing the pending audit entry of one saved setting (threshold or retention).
/// </summary>
internal sealed record ConfigurationAuditCompletion(
    ConfigurationAuditCompletionStatus Status,
    string UserVisibleMessage)
{
    public bool HasFailure => Status == ConfigurationAuditCompletionStatus.Failed;
}
