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
    Blocked
}

public enum StorageLocationLoadStatus
{
    Default,
    Loaded,
    InvalidOrUnsupported,
    Error
}
