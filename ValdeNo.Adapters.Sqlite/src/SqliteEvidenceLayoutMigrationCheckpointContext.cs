/*
 * Bundles a checkpoint with its data root, migration id and relative path.
 */
namespace ValdeNo.Adapters.Sqlite;

internal sealed record SqliteEvidenceLayoutMigrationCheckpointContext(
    SqliteEvidenceLayoutMigrationCheckpoint Checkpoint,
    string DataRoot,
    Guid MigrationId,
    string RelativePath);
