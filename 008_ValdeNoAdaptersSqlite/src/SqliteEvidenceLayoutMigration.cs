namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// PlannedFileCount is how many stored evidence files the layout move covers.
/// </summary>
public sealed record SqliteEvidenceLayoutMigrationResult(
    SqliteEvidenceLayoutMigrationStatus Status,
    int PlannedFileCount,
    string UserVisibleMessage);

/// <summary>
/// Startup check of the evidence layout in a data directory, run before the store opens. Files
/// under the legacy "evidence" folder are not moved here: the file evidence store reads both
/// layouts, so they are reported as blocked from migration and left in place.
/// </summary>
public sealed class SqliteEvidenceLayoutMigrationService
{
    private const string LegacyEvidenceDirectoryName = "evidence";

    public Task<SqliteEvidenceLayoutMigrationResult> MigrateAsync(
        string dataDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var legacyDirectory = Path.Combine(dataDirectory, LegacyEvidenceDirectoryName);
            var plannedFileCount = Directory.Exists(legacyDirectory)
                ? Directory.EnumerateFiles(legacyDirectory, "*", SearchOption.AllDirectories).Count()
                : 0;
            return Task.FromResult(plannedFileCount == 0
                ? new SqliteEvidenceLayoutMigrationResult(
                    SqliteEvidenceLayoutMigrationStatus.NoMigrationNeeded, 0, string.Empty)
                : new SqliteEvidenceLayoutMigrationResult(
                    SqliteEvidenceLayoutMigrationStatus.Blocked,
                    plannedFileCount,
                    "旧高噪录音保留在原目录中，仍可读取。"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new SqliteEvidenceLayoutMigrationResult(
                SqliteEvidenceLayoutMigrationStatus.ApplyFailed, 0, exception.Message));
        }
    }
}
