using ValdeNo.Application.Storage;

namespace ValdeNo.App.Wpf.Services;

/// <summary>
/// Bundles one checkpoint with the paths of the move it belongs to.
/// </summary>
internal sealed record StorageDirectoryMigrationCheckpointContext(
    StorageDirectoryMigrationCheckpoint Checkpoint,
    Guid MigrationId,
    string SourceDirectory,
    string TargetDirectory,
    string StagingDirectory,
    string? RelativePath);
