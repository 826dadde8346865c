namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// RerunNeeded means the move must run again before use.
/// </summary>
public enum SqliteEvidenceLayoutMigrationStatus
{
    ReadySupported,
    RerunNeeded
}

/// <summary>
/// PlannedFileCount is how many stored evidence files the layout move covers.
/// </summary>
public sealed record SqliteEvidenceLayoutMigrationResult(
    SqliteEvidenceLayoutMigrationStatus Status,
    int PlannedFileCount,
    string UserVisibleMessage);
