namespace ValdeNo.App.Wpf.Services;

/// <summary>
/// A move of the whole data folder, recorded in the control pointer before the next start performs
/// it. The source is the folder active when the move was requested.
/// </summary>
public sealed record StorageDirectoryMigrationRequest(
    Guid MigrationId,
    string SourceDirectory,
    string TargetDirectory,
    DateTimeOffset RequestedAtUtc);

/// <summary>
/// Written once the pointer names the new folder; the old folder still holds its copy until
/// cleanup verifies and deletes it.
/// </summary>
public sealed record StorageDirectoryCleanupPending(
    Guid MigrationId,
    string SourceDirectory,
    string ActiveDirectory,
    DateTimeOffset SwitchedAtUtc);

/// <summary>One file of the migrated set, relative to the data folder root.</summary>
public sealed record StorageDirectoryMigrationManifestEntry(
    string RelativePath,
    long Length,
    string Sha256);

/// <summary>The stages are saved in this order; a restart resumes from the last saved one.</summary>
public enum StorageDirectoryMigrationStage
{
    Prepared,
    Staged,
    Publishing,
    Verified,
    PointerSwitched
}

/// <summary>The points at which the migration service reports progress to its observer.</summary>
public enum StorageDirectoryMigrationCheckpoint
{
    JournalPrepared,
    FileCopied,
    StagingVerified,
    PublishingStarted,
    TargetVerified,
    PointerSwitched,
    BeforeCleanup
}

/// <summary>
/// The durable record of one move: the request, the staging folder inside the target, the stage
/// reached and the manifest fixed when the move began.
/// </summary>
public sealed record StorageDirectoryMigrationJournal(
    StorageDirectoryMigrationRequest Request,
    string StagingDirectory,
    StorageDirectoryMigrationStage Stage,
    IReadOnlyList<StorageDirectoryMigrationManifestEntry> Manifest)
{
    public StorageDirectoryMigrationJournal WithStage(StorageDirectoryMigrationStage stage) =>
        this with { Stage = stage };
}

public enum StorageDirectoryMigrationJournalLoadStatus
{
    Missing,
    Loaded,
    InvalidOrUnsupported,
    Error
}

/// <summary>Journal is set only when Status is Loaded.</summary>
public sealed record StorageDirectoryMigrationJournalLoadResult(
    StorageDirectoryMigrationJournalLoadStatus Status,
    StorageDirectoryMigrationJournal? Journal = null,
    string? UserVisibleMessage = null);

/// <summary>
/// The control pointer as read at one moment. A pointer that cannot be read or trusted falls back
/// to the default folder and asks for a visible recovery notice.
/// </summary>
public sealed record StorageLocationLoadResult(
    ValdeNo.Application.Storage.StorageLocationLoadStatus Status,
    string ActiveDataDirectory,
    StorageDirectoryMigrationRequest? PendingMigration = null,
    StorageDirectoryCleanupPending? CleanupPending = null,
    string? UserVisibleMessage = null)
{
    public bool RequiresVisibleRecoveryNotice =>
        Status is ValdeNo.Application.Storage.StorageLocationLoadStatus.InvalidOrUnsupported
            or ValdeNo.Application.Storage.StorageLocationLoadStatus.Error;
}
