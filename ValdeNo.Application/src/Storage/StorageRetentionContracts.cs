/*
 * Models evidence retention. Evidence moves between retained, recycle-bin, pending-deletion and
 * deleted states through a Try transition that names the expected state and lock flag and carries
 * an audit entry. Locking is set by a separate audited call, and a file store deletes the evidence
 * itself.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Storage;

public enum StorageEvidenceState
{
    Retained,
    InRecycleBin,
    PermanentlyDeleted,
    DeletionPending,
    /// <summary>
    /// Six aliases share the four states' values; for example, Trashed and RecycleBin both equal
    /// InRecycleBin.
    /// </summary>
    Active = Retained,
    RecycleBin = InRecycleBin,
    Trashed = InRecycleBin,
    Deleted = PermanentlyDeleted,
    DeletionClaimed = DeletionPending,
    PendingPermanentDelete = DeletionPending
}

public enum StorageRetentionActionKind
{
    MoveToRecycleBin,
    PermanentlyDelete
}

/// <summary>
/// Reasons combine as bits; for example, RetentionPeriodElapsed with CapacityLimitExceeded is 1 | 4
/// = 5.
/// </summary>
[Flags]
public enum StorageRetentionActionReason
{
    None = 0,
    RetentionPeriodElapsed = 1 << 0,
    RecycleBinRetentionPeriodElapsed = 1 << 1,
    CapacityLimitExceeded = 1 << 2,
    RecoveryResume = 1 << 3
}

public enum StorageRetentionExecutionStatus
{
    Executed,
    SkippedStale,
    SkippedLocked,
    Failed
}

public interface IEvidenceRetentionFileStore
{
    ValueTask DeleteAsync(
        EvidenceReference evidence,
        CancellationToken cancellationToken = default);
}

public interface IStorageRetentionRepository
{
    IAsyncEnumerable<StorageRetentionEvent> GetRetentionEventsAsync(
        CancellationToken cancellationToken = default);

    ValueTask<StorageRetentionEvent?> GetRetentionEventAsync(
        NoiseEventId eventId,
        CancellationToken cancellationToken = default);

    ValueTask<bool> TrySetEvidenceLockAsync(
        NoiseEventId eventId,
        bool isLocked,
        AuditEntry auditEntry,
        CancellationToken cancellationToken = default);

    ValueTask<bool> TryTransitionEvidenceStateAsync(
        NoiseEventId eventId,
        StorageEvidenceState expectedState,
        bool expectedIsLocked,
        StorageEvidenceState nextState,
        DateTimeOffset? recycleBinEnteredAtUtc,
        AuditEntry auditEntry,
        CancellationToken cancellationToken = default);
}
