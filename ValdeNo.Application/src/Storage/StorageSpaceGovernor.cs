using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Storage;

/// <summary>
/// Immutable result of one background admission attempt.
/// </summary>
public sealed record StorageAdmissionRefreshAttempt(
    StorageAdmissionRefreshAttemptStatus Status,
    StorageWriteAdmissionResult? Admission = null,
    Exception? Failure = null)
{
    /// <summary>
    /// Both conditions are required: a success status without an admission, or an admission
    /// attached to another status, does not count.
    /// </summary>
    public bool HasAdmission =>
        Status == StorageAdmissionRefreshAttemptStatus.Succeeded && Admission is not null;
}

/// <summary>
/// Carries a newly accepted background admission without exposing scheduler state.
/// </summary>
public sealed class StorageAdmissionRefreshSucceededEventArgs : EventArgs
{
    public StorageAdmissionRefreshSucceededEventArgs(
        StorageWriteAdmissionResult admission)
    {
        // A null admission throws, so handlers can always read Admission.
        Admission = admission ?? throw new ArgumentNullException(nameof(admission));
    }

    public StorageWriteAdmissionResult Admission { get; }
}

/// <summary>
/// Carries one background-admission failure. No partial policy is emitted.
/// </summary>
public sealed class StorageAdmissionRefreshFailedEventArgs : EventArgs
{
    public StorageAdmissionRefreshFailedEventArgs(Exception exception)
    {
        // A null exception throws, so every failure event carries its cause.
        Exception = exception
            ?? throw new ArgumentNullException(nameof(exception));
    }

    public Exception Exception { get; }
}
