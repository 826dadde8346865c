namespace ValdeNo.Application.Storage;

public interface IStorageDirectoryMigrationService
{
    ValueTask<StorageDirectoryMigrationResult> MigratePendingAsync(
        CancellationToken cancellationToken = default);
}

/// <summary>
/// MigratedCleanupPending means the data is copied but the old location still holds a copy.
/// </summary>
public enum StorageDirectoryMigrationStatus
{
    NoPendingMigration,
    PointerInvalidUsingDefault,
    MigratedAndCleaned,
    MigratedCleanupPending,
    CleanupCompleted,
    /// <summary>
    /// The move stopped on a condition that a later start may clear; the pending move is kept.
    /// </summary>
    Blocked,
    NotNeeded = NoPendingMigration,
    FellBackToDefault = PointerInvalidUsingDefault,
    Migrated = MigratedAndCleaned,
    CrashRecoverableCleanupPending = MigratedCleanupPending,
    RecoveredAfterCrash = CleanupCompleted,
    BlockedByUnsafeState = Blocked,
    FailedRetryable = Blocked
}

/// <summary>
/// The outcome of a startup migration pass; <see cref="ActiveDataDirectory"/> is the folder the
/// program must open afterwards.
/// </summary>
public sealed record StorageDirectoryMigrationResult(
    StorageDirectoryMigrationStatus Status,
    string ActiveDataDirectory,
    bool CleanupPending = false,
    bool UsedCrossVolumeCopy = false,
    string? UserVisibleMessage = null);

public enum StorageLocationLoadStatus
{
    Default,
    Loaded,
    InvalidOrUnsupported,
    Error
}
