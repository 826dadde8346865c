using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Events;
using ValdeNo.Application.Ports.Evidence;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// PlannedFileCount is how many stored evidence files the layout move covers.
/// </summary>
public sealed record SqliteEvidenceLayoutMigrationResult(
    SqliteEvidenceLayoutMigrationStatus Status,
    int PlannedFileCount,
    string UserVisibleMessage);

/// <summary>One evidence file of the move, with the fingerprint stored for it.</summary>
internal sealed record SqliteEvidenceLayoutMigrationEntry(
    Guid EvidenceId,
    string LegacyRelativePath,
    string CurrentRelativePath,
    long ByteLength,
    string Sha256);

/// <summary>
/// The durable record of one move, saved beside the database at each checkpoint; the entries are
/// fixed when the move begins, so a restart resumes with the same current paths.
/// </summary>
internal sealed record SqliteEvidenceLayoutMigrationJournal(
    Guid MigrationId,
    SqliteEvidenceLayoutMigrationCheckpoint Checkpoint,
    int DeferredEventCount,
    int BlockedFileCount,
    IReadOnlyList<SqliteEvidenceLayoutMigrationEntry> Entries);

/// <summary>
/// Startup move of evidence from the legacy "evidence" folder, stored as
/// {session}/{event}/…_segment-NNNN.wav, to the date layout of the current evidence folder, run
/// before the store opens. Each file is copied and verified against its stored fingerprint, the
/// new paths are committed in one transaction, and only then are the legacy copies deleted. A
/// journal beside the database lets a restart resume from the last checkpoint. Events whose
/// evidence journal is still open, and files that no longer match their fingerprint, stay where
/// they are; the file evidence store still reads them there.
/// </summary>
public sealed class SqliteEvidenceLayoutMigrationService
{
    private const string DatabaseFileName = "monitoring.sqlite3";
    private const string EvidenceDirectoryName = "已保存的高噪记录";
    private const string LegacyEvidenceDirectoryName = "evidence";
    private const string JournalFileName = "evidence-layout-migration.json";

    private readonly IEvidenceFingerprintVerifierPort _fingerprints;
    /// <summary>
    /// Invoked at each checkpoint, after the journal was saved for those it records. It is only set
    /// through the internal constructor.
    /// </summary>
    private readonly Action<SqliteEvidenceLayoutMigrationCheckpointContext>? _checkpointObserver;

    public SqliteEvidenceLayoutMigrationService(IEvidenceFingerprintVerifierPort fingerprints)
        : this(fingerprints, null)
    {
    }

    internal SqliteEvidenceLayoutMigrationService(
        IEvidenceFingerprintVerifierPort fingerprints,
        Action<SqliteEvidenceLayoutMigrationCheckpointContext>? checkpointObserver)
    {
        ArgumentNullException.ThrowIfNull(fingerprints);
        _fingerprints = fingerprints;
        _checkpointObserver = checkpointObserver;
    }

    public async Task<SqliteEvidenceLayoutMigrationResult> MigrateAsync(
        string dataDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        cancellationToken.ThrowIfCancellationRequested();
        var dataRoot = Path.GetFullPath(dataDirectory);
        var legacyRoot = Path.Combine(dataRoot, LegacyEvidenceDirectoryName);
        var currentRoot = Path.Combine(dataRoot, EvidenceDirectoryName);
        var databasePath = Path.Combine(dataRoot, DatabaseFileName);
        var journalPath = Path.Combine(dataRoot, JournalFileName);
        try
        {
            var journal = File.Exists(journalPath)
                ? JsonSerializer.Deserialize<SqliteEvidenceLayoutMigrationJournal>(File.ReadAllText(journalPath))
                    ?? throw new InvalidDataException("旧高噪录音的迁移日志无法读取。")
                : null;
            // Without a journal and without legacy files or a database there is nothing to move,
            // and the database is not opened.
            if (journal is null
                && (!File.Exists(databasePath)
                    || !Directory.Exists(legacyRoot)
                    || !Directory.EnumerateFiles(legacyRoot, "*", SearchOption.AllDirectories).Any()))
            {
                return Outcome(0, 0, 0);
            }

            await using var repository = new SqliteMonitoringRepository(databasePath);
            if (journal is null)
            {
                journal = await PlanAsync(repository, legacyRoot, currentRoot, cancellationToken).ConfigureAwait(false);
                if (journal.Entries.Count == 0)
                {
                    return Outcome(0, journal.BlockedFileCount, journal.DeferredEventCount);
                }
                journal = Save(dataRoot, journal, SqliteEvidenceLayoutMigrationCheckpoint.JournalPrepared);
            }

            if (journal.Checkpoint < SqliteEvidenceLayoutMigrationCheckpoint.FilesVerified)
            {
                foreach (var entry in journal.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var targetPath = Resolve(currentRoot, entry.CurrentRelativePath);
                    // A copy moved into place before an interruption is kept; the verification
                    // below decides whether it is intact.
                    if (!File.Exists(targetPath))
                    {
                        var partialPath = Resolve(currentRoot, EvidenceJournalProtocol.CreatePartialRelativePath(entry.CurrentRelativePath));
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                        File.Copy(Resolve(legacyRoot, entry.LegacyRelativePath), partialPath, overwrite: true);
                        File.Move(partialPath, targetPath, overwrite: false);
                    }
                    Notify(SqliteEvidenceLayoutMigrationCheckpoint.FileCopied, dataRoot, journal, entry.CurrentRelativePath);
                }

                foreach (var entry in journal.Entries)
                {
                    var verification = _fingerprints.Verify(currentRoot, entry.CurrentRelativePath, entry.ByteLength, entry.Sha256);
                    if (!verification.IsValid)
                    {
                        throw new IOException($"迁移后的高噪录音“{entry.CurrentRelativePath}”校验失败：{verification.Detail}");
                    }
                }
                journal = Save(dataRoot, journal, SqliteEvidenceLayoutMigrationCheckpoint.FilesVerified);
            }

            if (journal.Checkpoint < SqliteEvidenceLayoutMigrationCheckpoint.DatabaseCommitted)
            {
                await repository.CommitEvidenceRelativePathsAsync(journal.Entries, cancellationToken).ConfigureAwait(false);
                journal = Save(dataRoot, journal, SqliteEvidenceLayoutMigrationCheckpoint.DatabaseCommitted);
            }

            journal = Save(dataRoot, journal, SqliteEvidenceLayoutMigrationCheckpoint.BeforeCleanup);
            try
            {
                foreach (var entry in journal.Entries.Where(entry => File.Exists(Resolve(legacyRoot, entry.LegacyRelativePath))))
                {
                    File.Delete(Resolve(legacyRoot, entry.LegacyRelativePath));
                }
                foreach (var eventDirectory in journal.Entries
                    .Select(entry => Path.GetDirectoryName(Resolve(legacyRoot, entry.LegacyRelativePath))!)
                    .Distinct())
                {
                    DeleteIfEmpty(eventDirectory);
                    DeleteIfEmpty(Path.GetDirectoryName(eventDirectory)!);
                }
                DeleteIfEmpty(legacyRoot);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The new paths are committed, so the store opens; the next start deletes the rest.
                return new SqliteEvidenceLayoutMigrationResult(
                    SqliteEvidenceLayoutMigrationStatus.CleanupPending,
                    journal.Entries.Count,
                    $"旧高噪录音已迁移到新的日期目录，旧目录清理将在下次启动时继续：{exception.Message}");
            }

            Notify(SqliteEvidenceLayoutMigrationCheckpoint.CleanupCompleted, dataRoot, journal, string.Empty);
            File.Delete(journalPath);
            return Outcome(journal.Entries.Count, journal.BlockedFileCount, journal.DeferredEventCount);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or SqliteException)
        {
            return new SqliteEvidenceLayoutMigrationResult(
                SqliteEvidenceLayoutMigrationStatus.ApplyFailed, 0, exception.Message);
        }
    }

    /// <summary>
    /// Fixes the move: every legacy file that still matches its stored fingerprint gets the first
    /// run of free current-layout sequence numbers for its event, as new recordings do.
    /// </summary>
    private async Task<SqliteEvidenceLayoutMigrationJournal> PlanAsync(
        SqliteMonitoringRepository repository,
        string legacyRoot,
        string currentRoot,
        CancellationToken cancellationToken)
    {
        var (events, deferredEventCount) = await repository.GetLegacyLayoutEvidenceEventsAsync(cancellationToken).ConfigureAwait(false);
        var entries = new List<SqliteEvidenceLayoutMigrationEntry>();
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var blockedFileCount = 0;
        foreach (var noiseEvent in events)
        {
            var movable = new List<EvidenceReference>();
            foreach (var evidence in noiseEvent.Evidence.Where(evidence => EvidenceJournalProtocol.IsLegacySessionEventRelativePath(evidence.RelativePath)))
            {
                var source = _fingerprints.Verify(legacyRoot, evidence.RelativePath, evidence.ByteLength, evidence.Sha256);
                // A file missing from the legacy folder has nothing to move; one that no longer
                // matches its fingerprint is left in place.
                if (source.IsValid)
                    movable.Add(evidence);
                else if (source.Failure != EvidenceFingerprintFailure.FileMissing)
                    blockedFileCount++;
            }
            if (movable.Count == 0)
                continue;

            // A legacy event has no confirmation time, so its start names the file.
            var confirmedAt = noiseEvent.Timeline.Confirmed ?? noiseEvent.Timeline.Started;
            for (var firstFileSequence = 1; ; firstFileSequence = checked(firstFileSequence + 1))
            {
                var paths = movable
                    .Select((_, index) => EvidenceJournalProtocol.CreateCurrentRelativePath(
                        confirmedAt, noiseEvent.Levels.PeakDecibelsA, firstFileSequence + index))
                    .ToArray();
                if (paths.Any(path => reserved.Contains(path)
                    || File.Exists(Resolve(currentRoot, path))
                    || File.Exists(Resolve(currentRoot, EvidenceJournalProtocol.CreatePartialRelativePath(path)))))
                {
                    continue;
                }
                reserved.UnionWith(paths);
                entries.AddRange(movable.Select((evidence, index) => new SqliteEvidenceLayoutMigrationEntry(
                    evidence.Id.Value, evidence.RelativePath, paths[index], evidence.ByteLength, evidence.Sha256)));
                break;
            }
        }

        return new SqliteEvidenceLayoutMigrationJournal(
            Guid.NewGuid(),
            SqliteEvidenceLayoutMigrationCheckpoint.JournalPrepared,
            deferredEventCount,
            blockedFileCount,
            entries);
    }

    /// <summary>
    /// Written through a temporary file and a rename, so an interruption leaves the previous
    /// checkpoint readable.
    /// </summary>
    private SqliteEvidenceLayoutMigrationJournal Save(
        string dataRoot,
        SqliteEvidenceLayoutMigrationJournal journal,
        SqliteEvidenceLayoutMigrationCheckpoint checkpoint)
    {
        journal = journal with { Checkpoint = checkpoint };
        var journalPath = Path.Combine(dataRoot, JournalFileName);
        var temporaryPath = journalPath + ".tmp";
        using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, journal);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporaryPath, journalPath, overwrite: true);
        Notify(checkpoint, dataRoot, journal, string.Empty);
        return journal;
    }

    private void Notify(
        SqliteEvidenceLayoutMigrationCheckpoint checkpoint,
        string dataRoot,
        SqliteEvidenceLayoutMigrationJournal journal,
        string relativePath) =>
        _checkpointObserver?.Invoke(new SqliteEvidenceLayoutMigrationCheckpointContext(
            checkpoint, dataRoot, journal.MigrationId, relativePath));

    private static SqliteEvidenceLayoutMigrationResult Outcome(int movedFileCount, int blockedFileCount, int deferredEventCount) =>
        blockedFileCount > 0
            ? new(SqliteEvidenceLayoutMigrationStatus.Blocked, movedFileCount,
                "部分旧高噪录音未通过保存时的校验，已保留在原目录中，仍可读取。")
            : deferredEventCount > 0
                ? new(SqliteEvidenceLayoutMigrationStatus.DeferredPendingEvidenceJournal, movedFileCount,
                    "部分旧高噪录音仍在写入中，将在写入完成后的下次启动时迁移。")
                : new(movedFileCount > 0
                        ? SqliteEvidenceLayoutMigrationStatus.MigratedAndCleaned
                        : SqliteEvidenceLayoutMigrationStatus.NoMigrationNeeded,
                    movedFileCount,
                    string.Empty);

    private static string Resolve(string root, string relativePath) =>
        Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));

    private static void DeleteIfEmpty(string directory)
    {
        if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            Directory.Delete(directory);
    }
}
