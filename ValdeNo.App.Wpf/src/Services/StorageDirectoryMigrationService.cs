/*
 * Moves the application's data root from a source directory to a target directory in stages that
 * survive a crash, recording progress in a migration journal that the location store saves.
 * MigratePendingAsync reads the stored location and picks one path: report a fallback to the
 * default directory, resume cleanup of an old root, delete a finished journal, or run a requested
 * migration. A new migration hashes the source into a sorted manifest, copies each file into a
 * staging directory inside the target, moves the staged files into the target, re-verifies target
 * and source, switches the directory pointer, and only then deletes source files that are
 * manifest-listed or named as migration temporaries. Each stage change is saved to the journal
 * before the next step, so a restart continues from the last saved stage. Filesystem failures
 * become Blocked or CrashRecoverableCleanupPending results rather than exceptions, and both roots
 * stay locked by exclusive lease files while work runs.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security;
using ValdeNo.Application.Storage;

namespace ValdeNo.App.Wpf.Services;

/// <summary>
/// Holds only its constructor dependencies; every call re-reads the location and the journal from
/// the store, so state is carried between runs by those records alone.
/// </summary>
public sealed class StorageDirectoryMigrationService : IStorageDirectoryMigrationService
{
    /// <summary>
    /// Lease file kept open in each root while work runs; it is left out of manifests, accepted in
    /// ownership checks and skipped by every delete loop. Only an exact root-level match counts, so
    /// "sub\monitoring.instance.lock" is migrated like any other file.
    /// </summary>
    private const string InstanceLeaseFileName = "monitoring.instance.lock";
    /// <summary>
    /// Any path segment starting with this prefix marks a temporary path in
    /// IsMigrationTemporaryPath, so staging content is never put into a manifest.
    /// </summary>
    private const string StagingDirectoryPrefix = ".valdeno-storage-migration-";
    private const string StagingDirectorySuffix = ".staging";
    /// <summary>
    /// Any file name containing this text counts as a migration temporary, so leftover partial
    /// copies are excluded from manifests and may be deleted from the source during cleanup.
    /// </summary>
    private const string CopyPartialSuffixPrefix = ".valdeno-copy-";
    private const string CopyPartialSuffix = ".partial";
    /// <summary>
    /// One case-insensitive ordinal comparer for every path set, dictionary key and sort, so "A.db"
    /// and "a.db" count as the same entry; manifest duplicate checks depend on this.
    /// </summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    private readonly StorageLocationStore _locations;
    private readonly StorageDirectoryPathPolicy _paths;
    /// <summary>
    /// Called at each checkpoint with a snapshot of the journal's ids and paths; set only through
    /// the internal constructor, and null from the public one, so Notify then does nothing.
    /// </summary>
    private readonly Action<StorageDirectoryMigrationCheckpointContext>? _checkpointObserver;

    /// <summary>
    /// Runs without a checkpoint observer.
    /// </summary>
    public StorageDirectoryMigrationService(StorageLocationStore locations)
        : this(locations, null)
    {
    }

    /// <summary>
    /// Throws for a null store and caches its path policy once; the observer may be null.
    /// </summary>
    internal StorageDirectoryMigrationService(
        StorageLocationStore locations,
        Action<StorageDirectoryMigrationCheckpointContext>? checkpointObserver)
    {
        ArgumentNullException.ThrowIfNull(locations);
        _locations = locations;
        _paths = locations.PathPolicy;
        _checkpointObserver = checkpointObserver;
    }

    /// <summary>
    /// Checks run in a fixed order: a recovery notice takes priority, a pending cleanup beats a
    /// pending migration, and only when neither is pending is a leftover journal considered.
    /// Cancellation is checked before any store access.
    /// </summary>
    public async ValueTask<StorageDirectoryMigrationResult> MigratePendingAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var location = _locations.Load();
        // The stored pointer could not be honoured, so this path only calls
        // EnsureDefaultDataDirectoryIsSafe and reports FellBackToDefault with the store's message;
        // no journal or file work runs.
        if (location.RequiresVisibleRecoveryNotice)
        {
            _locations.EnsureDefaultDataDirectoryIsSafe();
            return Result(
                StorageDirectoryMigrationStatus.FellBackToDefault,
                _locations.DefaultDataDirectory,
                false,
                false,
                location.UserVisibleMessage);
        }

        // An interrupted cleanup is finished before any new migration starts, so at most one old
        // root is ever waiting to be removed.
        if (location.CleanupPending is not null)
            return await ResumeCleanupAsync(location.CleanupPending, cancellationToken).ConfigureAwait(false);

        // Nothing is pending, so the only possible work left is deleting a journal that a previous
        // run could not remove.
        if (location.PendingMigration is null)
            return await RemoveCompletedJournalIfPresentAsync(location, cancellationToken).ConfigureAwait(false);

        return await MigrateRequestedRootAsync(
                location.PendingMigration,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the journal only when it loads, is well formed, is at PointerSwitched and names the
    /// active directory as its target. A missing journal gives NotNeeded; an unreadable one gives
    /// Blocked and is kept. The work is synchronous and is wrapped with ValueTask.FromResult.
    /// </summary>
    private ValueTask<StorageDirectoryMigrationResult> RemoveCompletedJournalIfPresentAsync(
        StorageLocationLoadResult location,
        CancellationToken cancellationToken)
    {
        var journalLoad = _locations.LoadMigrationJournal();
        if (journalLoad.Status == StorageDirectoryMigrationJournalLoadStatus.Missing)
            return ValueTask.FromResult(Result(
                StorageDirectoryMigrationStatus.NotNeeded,
                location.ActiveDataDirectory));

        if (journalLoad.Status != StorageDirectoryMigrationJournalLoadStatus.Loaded ||
            journalLoad.Journal is null)
            return ValueTask.FromResult(Result(
                StorageDirectoryMigrationStatus.Blocked,
                location.ActiveDataDirectory,
                false,
                false,
                journalLoad.UserVisibleMessage ??
                "检测到无法验证的迁移日志；所有数据目录保持不变。"));

        var journal = journalLoad.Journal;
        try
        {
            EnsureJournalIsWellFormed(journal);
        }
        catch (Exception exception) when (IsRecoverableFileSystemFailure(exception))
        {
            return ValueTask.FromResult(Result(
                StorageDirectoryMigrationStatus.Blocked,
                location.ActiveDataDirectory,
                false,
                false,
                $"迁移日志无法安全验证，未删除恢复信息：{DescribeException(exception)}。"));
        }

        // A journal that has not reached PointerSwitched, or that points at another target, is
        // kept untouched and reported as Blocked; the cross-volume flag still comes from the
        // journal's own roots.
        if (journal.Stage != StorageDirectoryMigrationStage.PointerSwitched ||
            !PathEquals(journal.Request.TargetDirectory, location.ActiveDataDirectory))
            return ValueTask.FromResult(Result(
                StorageDirectoryMigrationStatus.Blocked,
                location.ActiveDataDirectory,
                false,
                StorageDirectoryPathPolicy.AreOnDifferentVolumes(
                    journal.Request.SourceDirectory,
                    journal.Request.TargetDirectory),
                "迁移日志与当前目录指针不一致；为保护数据，已停止自动处理。"));

        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // If the delete fails, the result stays NotNeeded but carries a message; the journal
            // is left in place, so the next start reaches this method again and retries.
            _locations.DeleteMigrationJournalAfterCleanup();
            return ValueTask.FromResult(Result(
                StorageDirectoryMigrationStatus.NotNeeded,
                location.ActiveDataDirectory,
                false,
                StorageDirectoryPathPolicy.AreOnDifferentVolumes(
                    journal.Request.SourceDirectory,
                    journal.Request.TargetDirectory)));
        }
        catch (Exception exception) when (IsRecoverableFileSystemFailure(exception))
        {
            return ValueTask.FromResult(Result(
                StorageDirectoryMigrationStatus.NotNeeded,
                location.ActiveDataDirectory,
                false,
                StorageDirectoryPathPolicy.AreOnDifferentVolumes(
                    journal.Request.SourceDirectory,
                    journal.Request.TargetDirectory),
                $"源目录已完成清理，但迁移日志暂时无法删除：{DescribeException(exception)}。下次启动会重试日志清理。"));
        }
    }

    /// <summary>
    /// Runs or resumes one migration under both leases. A missing journal starts fresh at Prepared,
    /// a loaded journal is checked against the request and resumed at its stage, and an unreadable
    /// journal blocks without copying anything. Any recoverable failure before the pointer commit
    /// leaves the source active and returns Blocked.
    /// </summary>
    private async ValueTask<StorageDirectoryMigrationResult> MigrateRequestedRootAsync(
        StorageDirectoryMigrationRequest request,
        CancellationToken cancellationToken)
    {
        var crossVolume = StorageDirectoryPathPolicy.AreOnDifferentVolumes(
            request.SourceDirectory,
            request.TargetDirectory);

        try
        {
            // The using scope covers the whole try block, including cleanup in FinishCleanupAsync,
            // so both roots stay locked until this method returns. Passing true makes a missing
            // source fail before any target content is created.
            using var leases = AcquireRootLeases(
                request.SourceDirectory,
                request.TargetDirectory,
                true);

            cancellationToken.ThrowIfCancellationRequested();

            var journalLoad = _locations.LoadMigrationJournal();
            StorageDirectoryMigrationJournal journal;
            if (journalLoad.Status == StorageDirectoryMigrationJournalLoadStatus.Missing)
            {
                // AcquireRootLeases has just created the lease file, so a fresh target must hold
                // that file and nothing else; any existing file or subdirectory aborts instead of
                // being merged.
                EnsureNewTargetContainsOnlyItsLease(request.TargetDirectory);
                var manifest = await BuildManifestAsync(request.SourceDirectory, cancellationToken)
                    .ConfigureAwait(false);
                journal = new StorageDirectoryMigrationJournal(
                    request,
                    GetExpectedStagingDirectory(request),
                    StorageDirectoryMigrationStage.Prepared,
                    manifest);
                // Saved at Prepared before any copy begins, so a crash from here on resumes with
                // the same manifest and staging directory instead of starting over.
                _locations.SaveMigrationJournal(journal);
                Notify(StorageDirectoryMigrationCheckpoint.JournalPrepared, journal, null);
            }
            else if (journalLoad.Status == StorageDirectoryMigrationJournalLoadStatus.Loaded &&
                     journalLoad.Journal is not null)
            {
                journal = journalLoad.Journal;
                // The journal must carry the same migration id and roots as the pending request. A
                // journal already at PointerSwitched while the pointer still says pending is
                // inconsistent; the throw is an IOException and ends in the Blocked result below.
                EnsureJournalMatchesRequest(journal, request);
                EnsureJournalIsWellFormed(journal);
                if (journal.Stage == StorageDirectoryMigrationStage.PointerSwitched)
                    throw new IOException("迁移日志显示目录指针已切换，但控制指针仍标记为待迁移；已停止以保护数据。");

                // If source files changed since the manifest was built, this returns a rebuilt
                // journal reset to Prepared; otherwise the loaded journal comes back unchanged.
                journal = await RebuildJournalIfSourceChangedAsync(
                        journal,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                return Result(
                    StorageDirectoryMigrationStatus.Blocked,
                    request.SourceDirectory,
                    false,
                    crossVolume,
                    journalLoad.UserVisibleMessage ??
                    "迁移日志无法验证；源目录保持活动状态，未复制或删除数据。");
            }

            // The stages advance Prepared, Staged, Publishing, Verified. A crash while publishing
            // leaves the journal at Publishing, so on restart staging is skipped and
            // PublishFilesAsync continues, skipping files already in the target.
            if (journal.Stage == StorageDirectoryMigrationStage.Prepared)
                journal = await StageFilesAsync(journal, cancellationToken).ConfigureAwait(false);
            if (journal.Stage is StorageDirectoryMigrationStage.Staged or StorageDirectoryMigrationStage.Publishing)
                journal = await PublishFilesAsync(journal, cancellationToken).ConfigureAwait(false);
            // Only a Verified journal may reach the pointer switch; any other stage here aborts as
            // Blocked.
            if (journal.Stage != StorageDirectoryMigrationStage.Verified)
                throw new IOException("迁移日志未到达可安全切换目录指针的验证阶段。");

            // Target and source are both checked against the manifest once more directly before
            // the commit, so data changed since publishing stops the switch.
            await VerifyReadyToSwitchAsync(journal, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // 只有此处前置条件已全部逐字节/文件清单经过验证。
            _locations.CommitVerifiedMigration(
                request,
                DateTimeOffset.UtcNow);
            // The journal moves to PointerSwitched only after the commit has returned.
            journal = journal.WithStage(StorageDirectoryMigrationStage.PointerSwitched);
            try
            {
                _locations.SaveMigrationJournal(journal);
            }
            catch (Exception exception) when (IsRecoverableFileSystemFailure(exception))
            {
                // The pointer may already be committed while the journal save failed. If the store
                // reports pending cleanup for this migration id with the target active, the switch
                // counts as done and cleanup is left for the next start; otherwise the exception
                // is rethrown to the outer handler.
                var location = _locations.Load();
                if (location.CleanupPending is not null &&
                    location.CleanupPending.MigrationId == request.MigrationId &&
                    PathEquals(location.ActiveDataDirectory, request.TargetDirectory))
                    return Result(
                        StorageDirectoryMigrationStatus.CrashRecoverableCleanupPending,
                        request.TargetDirectory,
                        true,
                        crossVolume,
                        $"目标目录已验证并启用，但未能更新迁移日志：{DescribeException(exception)}。旧目录仍完整保留，下次启动会继续恢复清理。");
                throw;
            }

            Notify(StorageDirectoryMigrationCheckpoint.PointerSwitched, journal, null);

            // Built locally with the current time instead of being read back from the store;
            // wasNewMigration true makes a full success report Migrated.
            var cleanup = new StorageDirectoryCleanupPending(
                request.MigrationId,
                request.SourceDirectory,
                request.TargetDirectory,
                DateTimeOffset.UtcNow);
            return await FinishCleanupAsync(
                cleanup,
                journal,
                crossVolume,
                true,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsRecoverableFileSystemFailure(exception))
        {
            // The same store check tells apart a failure after the commit (target active, cleanup
            // pending) from one before it (source still active, Blocked).
            // OperationCanceledException is not among the caught types and propagates to the
            // caller.
            var location = _locations.Load();
            if (location.CleanupPending is not null &&
                location.CleanupPending.MigrationId == request.MigrationId &&
                PathEquals(location.ActiveDataDirectory, request.TargetDirectory))
            {
                return Result(
                    StorageDirectoryMigrationStatus.CrashRecoverableCleanupPending,
                    request.TargetDirectory,
                    true,
                    crossVolume,
                    $"目标目录已启用，但旧目录清理尚待恢复：{DescribeException(exception)}。");
            }

            return Result(
                StorageDirectoryMigrationStatus.Blocked,
                request.SourceDirectory,
                false,
                crossVolume,
                $"存储目录迁移未完成，源目录仍保持活动状态：{DescribeException(exception)}。未切换目录指针，也未删除源数据。");
        }
    }

    /// <summary>
    /// Deletes nothing unless the journal loads, is well formed, names the same migration id and
    /// roots, and is at Verified or PointerSwitched. Every failure path returns
    /// CrashRecoverableCleanupPending with the target as the active directory, so the pending
    /// cleanup is retried on a later start.
    /// </summary>
    private async ValueTask<StorageDirectoryMigrationResult> ResumeCleanupAsync(
        StorageDirectoryCleanupPending cleanup,
        CancellationToken cancellationToken)
    {
        var crossVolume = StorageDirectoryPathPolicy.AreOnDifferentVolumes(
            cleanup.SourceDirectory,
            cleanup.ActiveDirectory);
        // Without a readable journal there is no manifest to show which source files were copied,
        // so nothing is deleted.
        var journalLoad = _locations.LoadMigrationJournal();
        if (journalLoad.Status != StorageDirectoryMigrationJournalLoadStatus.Loaded ||
            journalLoad.Journal is null)
            return Result(
                StorageDirectoryMigrationStatus.CrashRecoverableCleanupPending,
                cleanup.ActiveDirectory,
                true,
                crossVolume,
                journalLoad.UserVisibleMessage ??
                "旧目录仍待清理，但迁移日志不可用；为保护数据，未执行删除。");

        var journal = journalLoad.Journal;
        try
        {
            EnsureJournalIsWellFormed(journal);
        }
        catch (Exception exception) when (IsRecoverableFileSystemFailure(exception))
        {
            return Result(
                StorageDirectoryMigrationStatus.CrashRecoverableCleanupPending,
                cleanup.ActiveDirectory,
                true,
                crossVolume,
                $"旧目录仍待清理，但迁移日志无法安全验证：{DescribeException(exception)}。未执行删除。");
        }

        if (!JournalMatchesCleanup(journal, cleanup) ||
            journal.Stage is not (StorageDirectoryMigrationStage.Verified or StorageDirectoryMigrationStage.PointerSwitched))
            return Result(
                StorageDirectoryMigrationStatus.CrashRecoverableCleanupPending,
                cleanup.ActiveDirectory,
                true,
                crossVolume,
                "旧目录仍待清理，但迁移日志与当前使用的目录不一致；为保护数据，未执行删除。");

        try
        {
            // Verified is accepted because the pointer commit can succeed while the
            // PointerSwitched journal save fails; the stage is completed here before any deletion.
            if (journal.Stage == StorageDirectoryMigrationStage.Verified)
            {
                journal = journal.WithStage(StorageDirectoryMigrationStage.PointerSwitched);
                _locations.SaveMigrationJournal(journal);
            }

            // Passing false lets the lease step go ahead when an earlier partial cleanup already
            // removed the source root; the target is then the only root locked.
            using var leases = AcquireRootLeases(
                cleanup.SourceDirectory,
                cleanup.ActiveDirectory,
                false);
            // wasNewMigration false reports RecoveredAfterCrash on success.
            return await FinishCleanupAsync(
                cleanup,
                journal,
                crossVolume,
                false,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsRecoverableFileSystemFailure(exception))
        {
            return Result(
                StorageDirectoryMigrationStatus.CrashRecoverableCleanupPending,
                cleanup.ActiveDirectory,
                true,
                crossVolume,
                $"旧目录仍待清理：{DescribeException(exception)}。旧数据仍完整保留，下次启动会重试。");
        }
    }

    /// <summary>
    /// Steps run in order: clean the source, clear the store's pending cleanup, delete the journal.
    /// If clearing fails, cleanup stays pending and the journal is kept, so the next start resumes
    /// here and TryCleanSourceAsync returns Success for a source that is already gone.
    /// </summary>
    private async ValueTask<StorageDirectoryMigrationResult> FinishCleanupAsync(
        StorageDirectoryCleanupPending cleanup,
        StorageDirectoryMigrationJournal journal,
        bool crossVolume,
        bool wasNewMigration,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The BeforeCleanup checkpoint fires before the first source deletion.
        Notify(StorageDirectoryMigrationCheckpoint.BeforeCleanup, journal, null);

        var cleanupResult = await TryCleanSourceAsync(cleanup, journal, cancellationToken)
            .ConfigureAwait(false);
        // A pending attempt keeps the store's cleanup marker and the journal, leaving old data in
        // place for a retry.
        if (!cleanupResult.Succeeded)
            return Result(
                StorageDirectoryMigrationStatus.CrashRecoverableCleanupPending,
                cleanup.ActiveDirectory,
                true,
                crossVolume,
                cleanupResult.UserVisibleMessage ??
                "旧目录仍待清理；旧数据已保留，稍后会安全重试。");

        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            _locations.CompleteCleanup(cleanup);
        }
        catch (Exception exception) when (IsRecoverableFileSystemFailure(exception))
        {
            return Result(
                StorageDirectoryMigrationStatus.CrashRecoverableCleanupPending,
                cleanup.ActiveDirectory,
                true,
                crossVolume,
                $"旧目录数据已经安全清理，但待清理状态暂时无法更新：{DescribeException(exception)}。下次启动会再次确认。");
        }

        try
        {
            // The journal is deleted only after the store's cleanup marker is cleared, so a
            // surviving journal is at PointerSwitched with its target active, which
            // RemoveCompletedJournalIfPresentAsync deletes on a later start.
            _locations.DeleteMigrationJournalAfterCleanup();
        }
        catch (Exception exception) when (IsRecoverableFileSystemFailure(exception))
        {
            // Deleting the journal is the last step; a failure still reports full success with no
            // cleanup pending, only adding a message.
            return Result(
                wasNewMigration ? StorageDirectoryMigrationStatus.Migrated : StorageDirectoryMigrationStatus.RecoveredAfterCrash,
                cleanup.ActiveDirectory,
                false,
                crossVolume,
                $"源目录已安全清理；迁移日志暂时无法删除：{DescribeException(exception)}。下次启动会重试日志清理。");
        }

        return Result(
            wasNewMigration ? StorageDirectoryMigrationStatus.Migrated : StorageDirectoryMigrationStatus.RecoveredAfterCrash,
            cleanup.ActiveDirectory,
            false,
            crossVolume);
    }

    /// <summary>
    /// Copies each manifest file into the staging directory one at a time, so it can rerun after a
    /// crash. Per entry: recheck the source, keep a staged file that already matches, otherwise
    /// delete this migration's stale partial, copy into a new partial, verify it, move it to the
    /// staged name without overwrite, and verify again. Ends by verifying the whole staging root
    /// and saving Staged.
    /// </summary>
    private async ValueTask<StorageDirectoryMigrationJournal> StageFilesAsync(
        StorageDirectoryMigrationJournal journal,
        CancellationToken cancellationToken)
    {
        EnsureJournalIsWellFormed(journal);
        // False means published names are not yet allowed; at this stage the target may hold only
        // the lease file, staged files and this migration's partials.
        EnsureTargetContentsAreOwned(journal, false);
        // CreateDirectory does nothing when the directory exists, so the reparse-point checks run
        // after it to cover a staging directory left from an earlier attempt.
        Directory.CreateDirectory(journal.StagingDirectory);
        _paths.EnsureExistingPathIsNotReparsePoint(
            journal.StagingDirectory,
            nameof(journal.StagingDirectory));
        _paths.EnsureNoReparsePointInExistingAncestors(
            journal.StagingDirectory,
            nameof(journal.StagingDirectory));

        foreach (var entry in journal.Manifest)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sourcePath = CombineUnderRoot(journal.Request.SourceDirectory, entry.RelativePath);
            // The source is checked right before copying; a mismatch here is a plain IOException,
            // not SourceManifestMismatchException, so it aborts as Blocked without rebuilding the
            // manifest.
            await RequireManifestMatchAsync(sourcePath, entry, cancellationToken).ConfigureAwait(false);
            var stagedPath = CombineUnderRoot(journal.StagingDirectory, entry.RelativePath);
            if (Directory.Exists(stagedPath))
                throw new IOException("暂存目标路径意外成为目录，已停止以避免覆盖数据。");

            // A staged file from an earlier attempt is kept only if its length and hash match; a
            // differing file throws rather than being overwritten.
            if (File.Exists(stagedPath))
            {
                await RequireManifestMatchAsync(stagedPath, entry, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The partial name carries this migration's id, so a file at that name can only be an
            // interrupted copy from this migration and is deleted before recopying; a directory at
            // that name aborts.
            var partialPath = GetPartialPath(stagedPath, journal.Request.MigrationId);
            if (File.Exists(partialPath))
            {
                _paths.EnsureExistingPathIsNotReparsePoint(partialPath, nameof(partialPath));
                File.Delete(partialPath);
            }
            else if (Directory.Exists(partialPath))
            {
                throw new IOException("暂存临时文件路径意外成为目录，已停止以避免覆盖数据。");
            }

            // Path.GetDirectoryName yields null for a root path; without a parent there is nowhere
            // to create the file.
            var parent = Path.GetDirectoryName(stagedPath);
            if (string.IsNullOrWhiteSpace(parent))
                throw new IOException("无法确定暂存文件的父目录。");
            // Creates nested folders such as the staging root plus "db" for the entry
            // "db\a.sqlite".
            Directory.CreateDirectory(parent);
            _paths.EnsureNoReparsePointInExistingAncestors(parent, "parentDirectory");
            await CopyIntoNewFileAsync(sourcePath, partialPath, cancellationToken).ConfigureAwait(false);
            await RequireManifestMatchAsync(partialPath, entry, cancellationToken).ConfigureAwait(false);

            // 只发布长度与哈希已验证的临时文件；若崩溃发生在这里，下一次启动会重试。
            File.Move(partialPath, stagedPath, false);
            // Rechecked after the rename so that what now sits at the staged name is confirmed to
            // match.
            await RequireManifestMatchAsync(stagedPath, entry, cancellationToken).ConfigureAwait(false);
            Notify(StorageDirectoryMigrationCheckpoint.FileCopied, journal, entry.RelativePath);
        }

        // A full pass after the loop also catches staged files from earlier entries that changed
        // while later entries were copied.
        await VerifyManifestAtRootAsync(
                journal.StagingDirectory,
                journal.Manifest,
                cancellationToken)
            .ConfigureAwait(false);
        journal = journal.WithStage(StorageDirectoryMigrationStage.Staged);
        // Saved as Staged only after every staged file is verified, so a crash before this point
        // reruns the loop and keeps the files already staged.
        _locations.SaveMigrationJournal(journal);
        Notify(StorageDirectoryMigrationCheckpoint.StagingVerified, journal, null);
        return journal;
    }

    /// <summary>
    /// Moves staged files to their final paths inside the target. Publishing is saved before the
    /// first move, so a crash mid-publish resumes here, where a file already at its target path is
    /// verified and skipped. A file present at both paths, or a directory at a target path, aborts
    /// rather than choosing one.
    /// </summary>
    private async ValueTask<StorageDirectoryMigrationJournal> PublishFilesAsync(
        StorageDirectoryMigrationJournal journal,
        CancellationToken cancellationToken)
    {
        EnsureJournalIsWellFormed(journal);
        if (journal.Stage == StorageDirectoryMigrationStage.Staged)
        {
            journal = journal.WithStage(StorageDirectoryMigrationStage.Publishing);
            _locations.SaveMigrationJournal(journal);
            Notify(StorageDirectoryMigrationCheckpoint.PublishingStarted, journal, null);
        }

        if (journal.Stage != StorageDirectoryMigrationStage.Publishing)
            throw new IOException("迁移日志不在可发布阶段。");
        // True allows published paths, since earlier runs may already have moved some files.
        EnsureTargetContentsAreOwned(journal, true);

        foreach (var entry in journal.Manifest)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var stagedPath = CombineUnderRoot(journal.StagingDirectory, entry.RelativePath);
            var targetPath = CombineUnderRoot(journal.Request.TargetDirectory, entry.RelativePath);

            // A target file alone means an earlier run moved it; a copy still in staging as well
            // means the two states conflict.
            if (File.Exists(targetPath))
            {
                if (File.Exists(stagedPath))
                    throw new IOException("发布目录和暂存目录同时包含同一文件，已停止以避免覆盖数据。");
                await RequireManifestMatchAsync(targetPath, entry, cancellationToken).ConfigureAwait(false);
                continue;
            }
            if (Directory.Exists(targetPath))
                throw new IOException("发布目标路径意外成为目录，已停止以避免覆盖数据。");

            await RequireManifestMatchAsync(stagedPath, entry, cancellationToken).ConfigureAwait(false);
            var parent = Path.GetDirectoryName(targetPath);
            if (string.IsNullOrWhiteSpace(parent))
                throw new IOException("无法确定发布文件的父目录。");
            Directory.CreateDirectory(parent);
            _paths.EnsureNoReparsePointInExistingAncestors(parent, "parentDirectory");
            // Staging sits inside the target root, so this move stays within that root; overwrite
            // is false, so a file appearing at the target path throws instead of being replaced.
            File.Move(stagedPath, targetPath, false);
            await RequireManifestMatchAsync(targetPath, entry, cancellationToken).ConfigureAwait(false);
        }

        // Every manifest entry is rechecked at the target after all moves.
        await VerifyManifestAtRootAsync(
                journal.Request.TargetDirectory,
                journal.Manifest,
                cancellationToken)
            .ConfigureAwait(false);
        // Deletes every subdirectory under staging deepest first and then staging itself; each
        // delete is non-recursive, so any leftover file throws and the journal stays at
        // Publishing.
        DeleteEmptyDirectoriesBelowRoot(journal.StagingDirectory);
        DeleteEmptyStagingDirectory(journal.StagingDirectory);

        journal = journal.WithStage(StorageDirectoryMigrationStage.Verified);
        // Saved as Verified only after the target matches and staging is gone; this is the only
        // stage from which the pointer switch may start.
        _locations.SaveMigrationJournal(journal);
        Notify(StorageDirectoryMigrationCheckpoint.TargetVerified, journal, null);
        return journal;
    }

    /// <summary>
    /// Hashes every source file except the lease and migration temporaries and sorts the entries
    /// case-insensitively. An empty source gives an empty manifest.
    /// </summary>
    private async ValueTask<IReadOnlyList<StorageDirectoryMigrationManifestEntry>> BuildManifestAsync(
        string sourceDirectory,
        CancellationToken cancellationToken)
    {
        var manifest = new List<StorageDirectoryMigrationManifestEntry>();
        foreach (var file in EnumerateSafeFiles(sourceDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsExcludedFromMigration(file.RelativePath))
                continue;

            // Reads the whole file; the length check inside throws if the file grows or shrinks
            // while it is hashed.
            var (length, hash) = await CalculateLengthAndSha256Async(file.FullPath, cancellationToken)
                .ConfigureAwait(false);
            manifest.Add(new StorageDirectoryMigrationManifestEntry(
                file.RelativePath,
                length,
                hash));
        }

        return manifest
            .OrderBy(static entry => entry.RelativePath, PathComparer)
            .ToArray();
    }

    /// <summary>
    /// Returns the journal unchanged when the source still matches its manifest. Only
    /// SourceManifestMismatchException triggers a rebuild; other IOExceptions, such as a length
    /// change during hashing, propagate and end as Blocked.
    /// </summary>
    private async ValueTask<StorageDirectoryMigrationJournal> RebuildJournalIfSourceChangedAsync(
        StorageDirectoryMigrationJournal journal,
        CancellationToken cancellationToken)
    {
        try
        {
            await VerifySourceMatchesManifestAsync(
                    journal.Request.SourceDirectory,
                    journal.Manifest,
                    cancellationToken)
                .ConfigureAwait(false);
            return journal;
        }
        catch (SourceManifestMismatchException)
        {
            // 只有自动删除本次迁移拥有的临时目标文件后才重建清单；未知目标文件保留现场，绝不再与已变化的源合并。
            cancellationToken.ThrowIfCancellationRequested();
            // The target is emptied first; if it holds content this migration cannot prove it
            // created, the throw leaves the old journal and the target as they were.
            await ResetOwnedTargetForManifestRebuildAsync(journal, cancellationToken).ConfigureAwait(false);
            var manifest = await BuildManifestAsync(
                    journal.Request.SourceDirectory,
                    cancellationToken)
                .ConfigureAwait(false);
            var rebuilt = new StorageDirectoryMigrationJournal(
                journal.Request,
                journal.StagingDirectory,
                StorageDirectoryMigrationStage.Prepared,
                manifest);
            // The rebuilt journal keeps the request and staging directory but returns to Prepared
            // with the new manifest, and is saved before copying starts again.
            _locations.SaveMigrationJournal(rebuilt);
            Notify(StorageDirectoryMigrationCheckpoint.JournalPrepared, rebuilt, null);
            return rebuilt;
        }
    }

    /// <summary>
    /// Deletes files from the target that the old manifest accounts for: published and staged
    /// copies only after they match their entries, partials by name alone. Any other file except
    /// the lease aborts before it can be deleted. Afterwards every subdirectory is removed and the
    /// target must hold only its lease.
    /// </summary>
    private async ValueTask ResetOwnedTargetForManifestRebuildAsync(
        StorageDirectoryMigrationJournal journal,
        CancellationToken cancellationToken)
    {
        EnsureJournalIsWellFormed(journal);
        EnsureTargetContentsAreOwned(journal, true);

        // The staging directory always lies directly under the target, so this is its
        // single-segment name. Example: ".valdeno-storage-migration-<32 hex digits>.staging".
        var stagingRelative = Path.GetRelativePath(journal.Request.TargetDirectory, journal.StagingDirectory);
        // ToDictionary throws on duplicate keys, but EnsureJournalIsWellFormed has already
        // rejected duplicates under the same comparer.
        var publishedFiles = journal.Manifest.ToDictionary(
            static entry => entry.RelativePath,
            PathComparer);
        // Keys are full paths relative to the target, such as the staging name followed by
        // "\db\a.sqlite", so they compare directly with enumerated relative paths.
        var stagedFiles = journal.Manifest.ToDictionary(
            entry => CombineRelative(stagingRelative, entry.RelativePath),
            PathComparer);
        var copyPartials = journal.Manifest
            .Select(entry => GetPartialRelativePath(
                CombineRelative(stagingRelative, entry.RelativePath),
                journal.Request.MigrationId))
            .ToHashSet(PathComparer);

        foreach (var file in EnumerateSafeFiles(journal.Request.TargetDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PathComparer.Equals(file.RelativePath, InstanceLeaseFileName))
                continue;

            // A published or staged file is deleted only if it still matches what was copied; a
            // differing file throws and stays.
            if (publishedFiles.TryGetValue(file.RelativePath, out var publishedEntry))
                await RequireManifestMatchAsync(file.FullPath, publishedEntry, cancellationToken).ConfigureAwait(false);
            else if (stagedFiles.TryGetValue(file.RelativePath, out var stagedEntry))
                await RequireManifestMatchAsync(file.FullPath, stagedEntry, cancellationToken).ConfigureAwait(false);
            else if (!copyPartials.Contains(file.RelativePath))
                throw new IOException("目标目录包含无法证明由本次迁移创建的内容，已保留现场并停止重建。");

            _paths.EnsureExistingPathIsNotReparsePoint(file.FullPath, nameof(file.FullPath));
            File.Delete(file.FullPath);
        }

        // Non-recursive deletes, deepest first; this also removes the staging directory once its
        // files are gone.
        DeleteEmptyDirectoriesBelowRoot(journal.Request.TargetDirectory);
        EnsureNewTargetContainsOnlyItsLease(journal.Request.TargetDirectory);
    }

    /// <summary>
    /// Checks that the roots are separate from each other and from the control directory and free
    /// of reparse points, creates the target if missing, then opens the lease file in each root
    /// with FileShare.None. Another open handle on a lease makes the open fail with IOException.
    /// Roots are opened in sorted order.
    /// </summary>
    private StorageRootLeaseSet AcquireRootLeases(
        string sourceDirectory,
        string targetDirectory,
        bool requireSourceDirectory)
    {
        _paths.EnsureMigrationRootsAreSeparate(sourceDirectory, targetDirectory, _locations.ControlDirectory);
        _paths.EnsureNoReparsePointInExistingAncestors(sourceDirectory, nameof(sourceDirectory));
        _paths.EnsureNoReparsePointInExistingAncestors(targetDirectory, nameof(targetDirectory));
        var sourceExists = Directory.Exists(sourceDirectory);
        if (!sourceExists && File.Exists(sourceDirectory))
            throw new IOException("源目录路径已经是文件，不能安全迁移或清理。");

        // With true, a missing source stops here before the target directory is created.
        if (requireSourceDirectory && !sourceExists)
            throw new IOException("源数据目录不存在，未创建或切换任何目标目录。");

        // 新目标由本次迁移创建。老的从未被应用写入过的根目录若已经存在，
        // 也允许在持有全部锁之后作为全新的空白目标使用，随后仍会验证它确实为空。
        if (!Directory.Exists(targetDirectory))
        {
            if (File.Exists(targetDirectory))
                throw new IOException("目标目录路径已经是文件，不能安全迁移。");
            // The target must exist before its lease file can be opened inside it.
            Directory.CreateDirectory(targetDirectory);
        }

        _paths.EnsureExistingPathIsNotReparsePoint(targetDirectory, nameof(targetDirectory));
        _paths.EnsureNoReparsePointInExistingAncestors(targetDirectory, nameof(targetDirectory));
        // A missing source is allowed only for cleanup resumes and then gets no lease of its own.
        if (sourceExists)
            _paths.EnsureExistingPathIsNotReparsePoint(sourceDirectory, nameof(sourceDirectory));

        var lockPaths = new List<string> { targetDirectory };
        if (sourceExists)
            lockPaths.Add(sourceDirectory);

        // Distinct with the shared comparer keeps one lease file from being opened twice when the
        // roots differ only in case; sorting gives a fixed opening order.
        var orderedPaths = lockPaths
            .Distinct(PathComparer)
            .OrderBy(static path => path, PathComparer)
            .ToList();
        var streams = new List<FileStream>();
        try
        {
            foreach (var root in orderedPaths)
            {
                var leasePath = Path.Combine(root, InstanceLeaseFileName);
                if (Directory.Exists(leasePath))
                    throw new IOException("单实例租约路径意外成为目录，已停止迁移。");
                if (File.Exists(leasePath))
                    _paths.EnsureExistingPathIsNotReparsePoint(leasePath, "leasePath");
                // OpenOrCreate makes the lease file on first use; buffer size 1 and WriteThrough
                // apply to the stream while the exclusive share mode holds the lock.
                streams.Add(new FileStream(
                    leasePath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    1,
                    FileOptions.WriteThrough));
            }

            return new StorageRootLeaseSet(streams);
        }
        catch
        {
            foreach (var stream in streams)
                stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Compares the migration id and both roots case-insensitively; a mismatch throws an
    /// IOException that callers turn into a Blocked result.
    /// </summary>
    private static void EnsureJournalMatchesRequest(
        StorageDirectoryMigrationJournal journal,
        StorageDirectoryMigrationRequest request)
    {
        if (journal.Request.MigrationId != request.MigrationId ||
            !PathEquals(journal.Request.SourceDirectory, request.SourceDirectory) ||
            !PathEquals(journal.Request.TargetDirectory, request.TargetDirectory))
            throw new IOException("迁移日志与待执行的目录指针不一致，已停止以保护数据。");
    }

    /// <summary>
    /// Checks a loaded journal before it is trusted: the stage must be a defined value, the staging
    /// directory must be the one derived from the request, and each manifest path must be unique,
    /// not reserved, and resolve under source, target and staging. Failures are IOExceptions; a
    /// null journal raises ArgumentNullException, which the recoverable-failure filters do not
    /// catch.
    /// </summary>
    private static void EnsureJournalIsWellFormed(StorageDirectoryMigrationJournal journal)
    {
        ArgumentNullException.ThrowIfNull(journal);
        if (!Enum.IsDefined(journal.Stage))
            throw new IOException("迁移日志包含未知阶段，已停止恢复。");

        // Recomputing the path from the request means a journal cannot point staging anywhere
        // except the migration's own folder inside the target.
        var expectedStaging = GetExpectedStagingDirectory(journal.Request);
        if (!PathEquals(journal.StagingDirectory, expectedStaging))
            throw new IOException("迁移日志中的暂存目录不是此迁移拥有的同目录 staging 路径。");

        var manifestPaths = new HashSet<string>(PathComparer);
        foreach (var entry in journal.Manifest)
        {
            if (!manifestPaths.Add(entry.RelativePath) || IsExcludedFromMigration(entry.RelativePath))
                throw new IOException("迁移日志包含重复或保留的文件路径，已停止恢复。");

            // 这会同时拒绝绝对路径、../ 与在各自根目录之外的相对路径。
            _ = CombineUnderRoot(journal.Request.SourceDirectory, entry.RelativePath);
            _ = CombineUnderRoot(journal.Request.TargetDirectory, entry.RelativePath);
            _ = CombineUnderRoot(journal.StagingDirectory, entry.RelativePath);
        }
    }

    /// <summary>
    /// The cleanup's active directory must be the journal's target; ids and paths compare exactly
    /// apart from case.
    /// </summary>
    private static bool JournalMatchesCleanup(
        StorageDirectoryMigrationJournal journal,
        StorageDirectoryCleanupPending cleanup)
    {
        return journal.Request.MigrationId == cleanup.MigrationId &&
               PathEquals(journal.Request.SourceDirectory, cleanup.SourceDirectory) &&
               PathEquals(journal.Request.TargetDirectory, cleanup.ActiveDirectory);
    }

    /// <summary>
    /// Checks that every manifest entry exists as a matching file under the root. Extra files are
    /// not rejected here; the enumeration result is discarded and the call runs only for its
    /// existence, reparse-point and escape checks.
    /// </summary>
    private async ValueTask VerifyManifestAtRootAsync(
        string rootDirectory,
        IReadOnlyList<StorageDirectoryMigrationManifestEntry> manifest,
        CancellationToken cancellationToken)
    {
        _paths.EnsureNoReparsePointInExistingAncestors(rootDirectory, nameof(rootDirectory));
        _ = EnumerateSafeFiles(rootDirectory);
        foreach (var entry in manifest)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await RequireManifestMatchAsync(
                    CombineUnderRoot(rootDirectory, entry.RelativePath),
                    entry,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Target ownership and contents are checked, then the source, then the target again; the
    /// second target pass catches target changes made while the source was being hashed.
    /// </summary>
    private async ValueTask VerifyReadyToSwitchAsync(
        StorageDirectoryMigrationJournal journal,
        CancellationToken cancellationToken)
    {
        EnsureJournalIsWellFormed(journal);
        EnsureTargetContentsAreOwned(journal, true);
        // 扩展属性等元数据不在本应用的可读取 API 中；这些比对覆盖当前应用可验证的完整文件清单。
        await VerifyManifestAtRootAsync(
                journal.Request.TargetDirectory,
                journal.Manifest,
                cancellationToken)
            .ConfigureAwait(false);
        await VerifySourceMatchesManifestAsync(
                journal.Request.SourceDirectory,
                journal.Manifest,
                cancellationToken)
            .ConfigureAwait(false);
        EnsureTargetContentsAreOwned(journal, true);
        await VerifyManifestAtRootAsync(
                journal.Request.TargetDirectory,
                journal.Manifest,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Two passes: every source file other than the lease or temporaries must be in the manifest
    /// and match it, and every manifest entry must still exist in the source. The second pass
    /// catches deletions the first cannot see. Manifest files are hashed in both passes.
    /// </summary>
    private async ValueTask VerifySourceMatchesManifestAsync(
        string sourceDirectory,
        IReadOnlyList<StorageDirectoryMigrationManifestEntry> manifest,
        CancellationToken cancellationToken)
    {
        _paths.EnsureNoReparsePointInExistingAncestors(sourceDirectory, nameof(sourceDirectory));
        var sourceFiles = EnumerateSafeFiles(sourceDirectory);
        var manifestByPath = manifest.ToDictionary(
            static entry => entry.RelativePath,
            PathComparer);
        // 不允许当作迁移完整性处理的源目录中无清单文件；“无未来继续写入”不属于此文件系统钩子可证明的范围。
        foreach (var file in sourceFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsExcludedFromMigration(file.RelativePath))
                continue;
            if (!manifestByPath.TryGetValue(file.RelativePath, out var entry))
                throw new SourceManifestMismatchException("源目录在迁移期间出现了未列入清单的文件；目录指针不会切换，避免启用不完整目标。");
            await RequireSourceManifestMatchAsync(file.FullPath, entry, cancellationToken).ConfigureAwait(false);
        }

        foreach (var entry in manifest)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sourcePath = CombineUnderRoot(sourceDirectory, entry.RelativePath);
            await RequireSourceManifestMatchAsync(sourcePath, entry, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same checks as RequireManifestMatchAsync but throws SourceManifestMismatchException, which
    /// lets RebuildJournalIfSourceChangedAsync tell a changed source apart from other failures.
    /// </summary>
    private async ValueTask RequireSourceManifestMatchAsync(
        string filePath,
        StorageDirectoryMigrationManifestEntry entry,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
            throw new SourceManifestMismatchException(
                Directory.Exists(filePath) ? "源目录中的清单文件路径已变为目录。" : "源目录中的清单文件已不存在。");

        _paths.EnsureExistingPathIsNotReparsePoint(filePath, nameof(filePath));
        var (length, hash) = await CalculateLengthAndSha256Async(filePath, cancellationToken)
            .ConfigureAwait(false);
        // Convert.ToHexString writes uppercase digits, and the comparison ignores case, so a
        // stored hash differing only in letter case still matches.
        if (length != entry.Length ||
            !string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new SourceManifestMismatchException("源目录文件已在上次迁移尝试后发生变化。");
    }

    /// <summary>
    /// Requires a regular file at the path whose length and SHA-256 equal the manifest entry; a
    /// missing file, a directory or a mismatch throws IOException.
    /// </summary>
    private async ValueTask RequireManifestMatchAsync(
        string filePath,
        StorageDirectoryMigrationManifestEntry entry,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
        {
            if (Directory.Exists(filePath))
                throw new IOException("迁移清单中的文件路径意外成为目录。");
            throw new IOException("迁移清单中的文件不存在，已停止以保护数据。");
        }

        _paths.EnsureExistingPathIsNotReparsePoint(filePath, nameof(filePath));
        var (length, hash) = await CalculateLengthAndSha256Async(filePath, cancellationToken)
            .ConfigureAwait(false);
        if (length != entry.Length ||
            !string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("迁移文件的长度或 SHA-256 校验不匹配，目录指针没有切换。");
    }

    /// <summary>
    /// Opens with FileShare.Read, so other readers may share the file but no writer can hold it
    /// while hashing. The length is read before and after hashing and must match. Returns the
    /// length and the digest as a 64-character uppercase hex string.
    /// </summary>
    private async ValueTask<(long Length, string Sha256)> CalculateLengthAndSha256Async(
        string filePath,
        CancellationToken cancellationToken)
    {
        _paths.EnsureExistingPathIsNotReparsePoint(filePath, nameof(filePath));
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var lengthBefore = stream.Length;
        using var sha256 = SHA256.Create();
        var hash = await sha256.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        var lengthAfter = stream.Length;
        if (lengthBefore != lengthAfter)
            throw new IOException("迁移期间文件长度发生变化，已停止以保护一致性。");
        return (lengthBefore, Convert.ToHexString(hash));
    }

    private async ValueTask CopyIntoNewFileAsync(
        string sourcePath,
        string partialPath,
        CancellationToken cancellationToken)
    {
        _paths.EnsureExistingPathIsNotReparsePoint(sourcePath, nameof(sourcePath));
        using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // CreateNew throws if the partial already exists, so an existing partial is never appended
        // to or overwritten; StageFilesAsync deletes any stale one first.
        using var destination = new FileStream(
            partialPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough);
        await source.CopyToAsync(destination, 81920, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);

        // 在发布到暂存文件名之前才真正落盘；之后立即用固定来源的长度与 SHA-256 验证临时文件。
        destination.Flush(true);
    }

    /// <summary>
    /// Lists every file below the root, recursively, sorted case-insensitively; throws if the root
    /// is missing.
    /// </summary>
    private StorageDirectoryFileEntry[] EnumerateSafeFiles(string rootDirectory)
    {
        var files = new List<StorageDirectoryFileEntry>();
        EnumerateSafeTree(rootDirectory, files, null);
        return files.OrderBy(static entry => entry.RelativePath, PathComparer).ToArray();
    }

    /// <summary>
    /// Lists every subdirectory below the root, not the root itself, sorted case-insensitively.
    /// </summary>
    private StorageDirectoryDirectoryEntry[] EnumerateSafeDirectories(string rootDirectory)
    {
        var directories = new List<StorageDirectoryDirectoryEntry>();
        EnumerateSafeTree(rootDirectory, null, directories);
        return directories.OrderBy(static entry => entry.RelativePath, PathComparer).ToArray();
    }

    /// <summary>
    /// Walks the tree once and fills whichever list is not null. Each entry is checked for a
    /// reparse point before its attributes are read, and its relative path must be non-empty, not
    /// rooted and not start with "..". Directories are recorded, then descended into.
    /// </summary>
    private void EnumerateSafeTree(
        string rootDirectory,
        List<StorageDirectoryFileEntry>? files,
        List<StorageDirectoryDirectoryEntry>? directories)
    {
        if (!Directory.Exists(rootDirectory))
            throw new IOException("预期的迁移根目录不存在。");

        // 先验证整个祖先链和根本身；GetAttributes 不能跟随目录 reparse point，迭代到的也只是这条普通子路径。
        _paths.EnsureNoReparsePointInExistingAncestors(rootDirectory, nameof(rootDirectory));
        _paths.EnsureExistingPathIsNotReparsePoint(rootDirectory, nameof(rootDirectory));
        Walk(rootDirectory);
        return;

        void Walk(string currentDirectory)
        {
            _paths.EnsureExistingPathIsNotReparsePoint(currentDirectory, nameof(currentDirectory));
            foreach (var path in Directory.EnumerateFileSystemEntries(currentDirectory).OrderBy(static path => path, PathComparer))
            {
                _paths.EnsureExistingPathIsNotReparsePoint(path, "childPath");
                var attributes = File.GetAttributes(path);
                // With root "C:\r" and entry "C:\r\db\a.sqlite" this yields "db\a.sqlite", the
                // form used as manifest keys.
                var relative = Path.GetRelativePath(rootDirectory, path);
                if (!StorageDirectoryPathPolicy.IsSameOrDescendant(path, rootDirectory) ||
                    PathEquals(relative, ".") ||
                    Path.IsPathRooted(relative) ||
                    relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
                    relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal))
                    throw new IOException("文件系统枚举试图离开受控迁移根目录。");

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    directories?.Add(new StorageDirectoryDirectoryEntry(path, relative));
                    Walk(path);
                }
                else
                {
                    files?.Add(new StorageDirectoryFileEntry(path, relative));
                }
            }
        }
    }

    /// <summary>
    /// A missing staging directory is fine, since an earlier run may have removed it; one that
    /// still has content throws and stops the pointer switch.
    /// </summary>
    private void DeleteEmptyStagingDirectory(string stagingDirectory)
    {
        if (!Directory.Exists(stagingDirectory))
            return;

        _paths.EnsureExistingPathIsNotReparsePoint(stagingDirectory, nameof(stagingDirectory));
        using var enumerator = Directory.EnumerateFileSystemEntries(stagingDirectory).GetEnumerator();
        if (enumerator.MoveNext())
            throw new IOException("所有文件已发布前暂存目录仍有内容，目录指针不会切换。");
        Directory.Delete(stagingDirectory, false);
    }

    /// <summary>
    /// Deepest paths go first so children are removed before their parents; "a\b" (depth 1) goes
    /// before "a" (depth 0). Deletes are non-recursive, so a directory still holding a file throws.
    /// The root itself is kept.
    /// </summary>
    private void DeleteEmptyDirectoriesBelowRoot(string rootDirectory)
    {
        var directoriesFromDeepestToRoot = EnumerateSafeDirectories(rootDirectory)
            .OrderByDescending(static entry => PathDepth(entry.RelativePath))
            .ThenByDescending(static entry => entry.RelativePath, PathComparer);
        foreach (var entry in directoriesFromDeepestToRoot)
        {
            _paths.EnsureExistingPathIsNotReparsePoint(entry.FullPath, nameof(entry.FullPath));
            Directory.Delete(entry.FullPath, false);
        }
    }

    /// <summary>
    /// Counts separators, so "a\b\c" has depth 2 and a top-level entry depth 0.
    /// </summary>
    private static int PathDepth(string relativePath)
    {
        return relativePath.Count(character =>
            character == Path.DirectorySeparatorChar ||
            character == Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Returns Pending instead of throwing for recoverable failures. The target is verified first;
    /// a missing source counts as cleaned; a source file at the root path stays pending. Every
    /// source file must be the lease, a temporary, or a matching manifest file before anything is
    /// deleted. Success requires that only the lease is left.
    /// </summary>
    private async ValueTask<CleanupAttempt> TryCleanSourceAsync(
        StorageDirectoryCleanupPending cleanup,
        StorageDirectoryMigrationJournal journal,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The active target is re-verified before any deletion, so source data is removed only
            // while a full matching copy exists.
            await VerifyManifestAtRootAsync(
                    cleanup.ActiveDirectory,
                    journal.Manifest,
                    cancellationToken)
                .ConfigureAwait(false);

            FileAttributes sourceAttributes;
            try
            {
                // A source that no longer exists counts as cleaned; this covers a previous run
                // that removed it before the store was updated.
                sourceAttributes = File.GetAttributes(cleanup.SourceDirectory);
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                return CleanupAttempt.Success();
            }

            _paths.EnsureNoReparsePointInExistingAncestors(cleanup.SourceDirectory, nameof(cleanup.SourceDirectory));
            if ((sourceAttributes & FileAttributes.Directory) == 0)
            {
                _paths.EnsureExistingPathIsNotReparsePoint(cleanup.SourceDirectory, nameof(cleanup.SourceDirectory));
                return CleanupAttempt.Pending("旧目录路径意外成为文件，已保留待清理状态；不会把未验证的路径视为已清理。");
            }

            _paths.EnsureExistingPathIsNotReparsePoint(cleanup.SourceDirectory, nameof(cleanup.SourceDirectory));
            var sourceFiles = EnumerateSafeFiles(cleanup.SourceDirectory);
            var manifestByPath = journal.Manifest.ToDictionary(
                static entry => entry.RelativePath,
                PathComparer);
            foreach (var sourceFile in sourceFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (PathComparer.Equals(sourceFile.RelativePath, InstanceLeaseFileName))
                    continue;
                // Temporary names are not checked against the manifest; they are deleted in the
                // loop below.
                if (IsMigrationTemporaryPath(sourceFile.RelativePath))
                    continue;
                if (!manifestByPath.TryGetValue(sourceFile.RelativePath, out var manifestEntry))
                    return CleanupAttempt.Pending("旧目录包含未列入迁移清单的文件；为避免跨目录或误删数据，已保留待清理状态并等待人工处理。");
                // A manifest file that now differs throws, which becomes Pending, so changed data
                // is never deleted.
                await RequireManifestMatchAsync(sourceFile.FullPath, manifestEntry, cancellationToken).ConfigureAwait(false);
            }

            // 先用迁移开始时锁定的同一份清单确认整个已迁移集合完整无缺，然后才允许删除。
            // 若清单条目在目标中只剩目录、符号链接或非文件占位，也绝不能计入“已迁移文件”；
            // 其路径因永不参与清理而会让根目录安全保持不空。
            foreach (var entry in journal.Manifest)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sourcePath = CombineUnderRoot(cleanup.SourceDirectory, entry.RelativePath);
                // A missing source entry is skipped: after a crash midway, files deleted by the
                // earlier run are simply gone. A directory at that path is not a copied file and
                // stops the cleanup.
                if (!File.Exists(sourcePath))
                {
                    if (Directory.Exists(sourcePath))
                        return CleanupAttempt.Pending("旧目录中的一个已迁移文件路径意外成为目录，已保留待清理状态以避免误删。");
                    continue;
                }
                await RequireManifestMatchAsync(
                        sourcePath,
                        entry,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // 仍只删除枚举到的普通文件；未知文件始终保留，使“不删除未列入清单的内容”成为执行约束。
            foreach (var sourceFile in sourceFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The lease file is still held open by this process and stays in the root.
                if (PathComparer.Equals(sourceFile.RelativePath, InstanceLeaseFileName))
                    continue;
                if (!manifestByPath.ContainsKey(sourceFile.RelativePath))
                {
                    // 保守路径：迁移临时文件可在验证后清理；任何非本应用临时名称的未知文件都保留。
                    if (!IsMigrationTemporaryPath(sourceFile.RelativePath))
                        return CleanupAttempt.Pending("旧目录包含未知文件，已保留待清理状态，不会删除未列入清单的内容。");
                }

                _paths.EnsureExistingPathIsNotReparsePoint(sourceFile.FullPath, nameof(sourceFile.FullPath));
                // Files are deleted one by one; a crash midway leaves a partly cleaned source,
                // which a later run handles by skipping entries already gone.
                File.Delete(sourceFile.FullPath);
            }

            // Removes the emptied subdirectories; the root keeps its lease file.
            DeleteEmptyDirectoriesBelowRoot(cleanup.SourceDirectory);
            var remaining = EnumerateSafeFiles(cleanup.SourceDirectory)
                .Any(file => !PathComparer.Equals(file.RelativePath, InstanceLeaseFileName));
            // Any remaining file other than the lease keeps cleanup pending.
            if (remaining)
                return CleanupAttempt.Pending("旧目录仍有未删除文件，已保留待清理状态；不会将迁移静默标记为完成。");

            return CleanupAttempt.Success();
        }
        catch (Exception exception) when (IsRecoverableFileSystemFailure(exception))
        {
            // A recoverable failure at any step becomes Pending with its message; files already
            // deleted stay deleted and the rest are retried.
            return CleanupAttempt.Pending($"旧目录清理未完成：{DescribeException(exception)}。旧数据已保留，稍后会安全重试。");
        }
    }

    /// <summary>
    /// The only accepted content is the lease file at the root; any other file or any subdirectory
    /// throws.
    /// </summary>
    private void EnsureNewTargetContainsOnlyItsLease(string targetDirectory)
    {
        foreach (var file in EnumerateSafeFiles(targetDirectory))
        {
            if (!PathComparer.Equals(file.RelativePath, InstanceLeaseFileName))
                throw new IOException("目标目录在迁移开始前已出现内容，迁移绝不会覆盖或合并已有文件。");
        }

        if (EnumerateSafeDirectories(targetDirectory).Length != 0)
            throw new IOException("目标目录在迁移开始前已包含子目录，迁移只接受不存在或完全为空的新目录，绝不会合并已有内容。");
    }

    /// <summary>
    /// Builds the set of names this migration may have created: the lease, each staged path and its
    /// partial, and the published path when allowed. Every target file must be in that set. Every
    /// subdirectory other than the staging root must be a parent of some owned path, so an
    /// unrelated subtree aborts.
    /// </summary>
    private void EnsureTargetContentsAreOwned(
        StorageDirectoryMigrationJournal journal,
        bool allowPublishedFiles)
    {
        var files = EnumerateSafeFiles(journal.Request.TargetDirectory);
        var owned = new HashSet<string>(PathComparer) { InstanceLeaseFileName };
        var stagingRelative = Path.GetRelativePath(journal.Request.TargetDirectory, journal.StagingDirectory);
        foreach (var entry in journal.Manifest)
        {
            var stagedRelative = CombineRelative(stagingRelative, entry.RelativePath);
            owned.Add(stagedRelative);
            owned.Add(GetPartialRelativePath(stagedRelative, journal.Request.MigrationId));
            if (allowPublishedFiles)
                owned.Add(entry.RelativePath);
        }

        foreach (var file in files)
        {
            if (!owned.Contains(file.RelativePath))
                throw new IOException("目标目录包含未由本次迁移拥有的文件，已停止以避免覆盖或误用已有内容。");
        }

        // 每个子目录都必须是某个已拥有文件路径的前缀，不能凭空出现别的子树。
        foreach (var directory in EnumerateSafeDirectories(journal.Request.TargetDirectory))
        {
            // With an empty manifest no owned path begins with the staging name, so without this
            // skip an empty staging directory would be rejected.
            if (PathComparer.Equals(directory.RelativePath, stagingRelative))
                continue;
            // The trailing separator keeps "db" from counting as a parent of an owned path such as
            // "dbx\a".
            var directoryPrefix = EnsureTrailingDirectorySeparator(directory.RelativePath);
            var allowed = owned.Any(path => path.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase));
            if (!allowed)
                throw new IOException("目标目录包含未由本次迁移拥有的目录，已停止以避免跨目录操作。");
        }
    }

    /// <summary>
    /// Staging lies directly inside the target and is named by the migration id in "N" format, so
    /// each migration gets its own folder.
    /// </summary>
    private static string GetExpectedStagingDirectory(StorageDirectoryMigrationRequest request)
    {
        return Path.Combine(
            request.TargetDirectory,
            $"{StagingDirectoryPrefix}{request.MigrationId:N}{StagingDirectorySuffix}");
    }

    /// <summary>
    /// The partial name appends to the staged name without replacing its extension. Example: "x.db"
    /// becomes "x.db.valdeno-copy-" followed by 32 hex digits and ".partial". The "N" format
    /// writes the Guid with no hyphens or braces.
    /// </summary>
    private static string GetPartialPath(string stagedPath, Guid migrationId)
    {
        return $"{stagedPath}{CopyPartialSuffixPrefix}{migrationId:N}{CopyPartialSuffix}";
    }

    /// <summary>
    /// Same naming as GetPartialPath applied to a target-relative path, so results compare directly
    /// with enumerated relative paths.
    /// </summary>
    private static string GetPartialRelativePath(string stagedRelativePath, Guid migrationId)
    {
        return $"{stagedRelativePath}{CopyPartialSuffixPrefix}{migrationId:N}{CopyPartialSuffix}";
    }

    private static string CombineUnderRoot(string root, string relativePath)
    {
        // Combine 会接受绝对相对段、../ 等写法；此处在最终路径层再验证一次。
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        // A path resolving to the root itself is also rejected, so an empty or "." entry cannot
        // stand for a file.
        if (!StorageDirectoryPathPolicy.IsSameOrDescendant(fullPath, root) ||
            PathEquals(fullPath, root))
            throw new IOException("迁移清单路径试图离开其受控根目录。");
        return fullPath;
    }

    /// <summary>
    /// Path.GetRelativePath returns "." when both paths are equal, and this treats it like an empty
    /// prefix.
    /// </summary>
    private static string CombineRelative(string first, string second)
    {
        return string.IsNullOrWhiteSpace(first) || first == "."
            ? second
            : Path.Combine(first, second);
    }

    private static string EnsureTrailingDirectorySeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar) ||
               path.EndsWith(Path.AltDirectorySeparatorChar)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Names that are never copied: the root-level lease file and any migration temporary.
    /// </summary>
    private static bool IsExcludedFromMigration(string relativePath)
    {
        return PathComparer.Equals(relativePath, InstanceLeaseFileName) ||
               IsMigrationTemporaryPath(relativePath);
    }

    /// <summary>
    /// A path counts as temporary if any segment starts with the staging prefix, or if the file
    /// name contains the copy prefix. Example: "db/a.sqlite.valdeno-copy-&lt;id&gt;.partial" and
    /// ".valdeno-storage-migration-&lt;id&gt;.staging/a.sqlite" both match.
    /// </summary>
    private static bool IsMigrationTemporaryPath(string relativePath)
    {
        // Splits on both separator characters and drops empty pieces, so a doubled separator does
        // not create an empty segment.
        var segments = relativePath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        var fileName = Path.GetFileName(relativePath);
        return segments.Any(segment => segment.StartsWith(
                   StagingDirectoryPrefix,
                   StringComparison.OrdinalIgnoreCase)) ||
               fileName.Contains(
                   CopyPartialSuffixPrefix,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A plain case-insensitive string compare with no normalization; "C:\a" and "C:\a\" are not
    /// equal here.
    /// </summary>
    private static bool PathEquals(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only these three types are turned into results; OperationCanceledException,
    /// ArgumentNullException and any other exception propagate to the caller.
    /// </summary>
    private static bool IsRecoverableFileSystemFailure(Exception exception)
    {
        return exception is IOException or
               UnauthorizedAccessException or
               SecurityException;
    }

    /// <summary>
    /// Falls back to the type name when the message is blank, so user messages always carry some
    /// cause.
    /// </summary>
    private static string DescribeException(Exception exception)
    {
        return string.IsNullOrWhiteSpace(exception.Message)
            ? exception.GetType().Name
            : exception.Message.Trim();
    }

    /// <summary>
    /// Defaults describe a run with no cleanup pending, no cross-volume copy and no message.
    /// </summary>
    private static StorageDirectoryMigrationResult Result(
        StorageDirectoryMigrationStatus status,
        string activeDirectory,
        bool cleanupPending = false,
        bool usedCrossVolumeCopy = false,
        string? userVisibleMessage = null)
    {
        return new StorageDirectoryMigrationResult(
            status,
            activeDirectory,
            cleanupPending,
            usedCrossVolumeCopy,
            userVisibleMessage);
    }

    private void Notify(
        StorageDirectoryMigrationCheckpoint checkpoint,
        StorageDirectoryMigrationJournal journal,
        string? relativePath)
    {
        // The relative path is filled in only for FileCopied; other checkpoints pass null.
        _checkpointObserver?.Invoke(new StorageDirectoryMigrationCheckpointContext(
            checkpoint,
            journal.Request.MigrationId,
            journal.Request.SourceDirectory,
            journal.Request.TargetDirectory,
            journal.StagingDirectory,
            relativePath));
    }

    /// <summary>
    /// Full path plus path relative to the enumerated root.
    /// </summary>
    private sealed record StorageDirectoryFileEntry(string FullPath, string RelativePath);
    private sealed record StorageDirectoryDirectoryEntry(string FullPath, string RelativePath);
    /// <summary>
    /// Outcome of a source cleanup; Pending carries the message returned to the user.
    /// </summary>
    private sealed record CleanupAttempt(bool Succeeded, string? UserVisibleMessage)
    {
        public static CleanupAttempt Success() => new(true, null);

        public static CleanupAttempt Pending(string message) => new(false, message);
    }

    /// <summary>
    /// Derives from IOException, so the general handlers still treat it as recoverable; only
    /// RebuildJournalIfSourceChangedAsync catches it by type to rebuild the manifest.
    /// </summary>
    private sealed class SourceManifestMismatchException : IOException
    {
        public SourceManifestMismatchException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Owns the lease streams handed over by AcquireRootLeases; disposing closes each one and
    /// releases the roots.
    /// </summary>
    private sealed class StorageRootLeaseSet : IDisposable
    {
        private readonly List<FileStream> _streams;

        public StorageRootLeaseSet(List<FileStream> streams)
        {
            _streams = streams;
        }

        public void Dispose()
        {
            foreach (var stream in _streams)
                stream.Dispose();
        }
    }
}
