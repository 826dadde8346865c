/*
 * Seeds a real SQLite repository and file evidence store with one recorded event and exports it
 * through EvidenceExportPackageService, as the composition does. The flow takes one snapshot,
 * reconciles contamination for its events, then writes the package. The tests check the zip's
 * entries and audio bytes, and that export refuses tampered evidence or an event whose audio write
 * failed. They check that no partial package is left, and that no missing folder or existing zip
 * is created or replaced. They also drive the retention service by a settable clock, and check
 * locking, recycling, restoring and deleting evidence and how each shows in a later export.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using ValdeNo.Adapters.Evidence;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Core.Ports;
using ValdeNo.Application.Export;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;

namespace ValdeNo.Tests.Application;

public sealed class ExportJobTests : IAsyncLifetime
{
    private static readonly DateTimeOffset Origin = new(2025, 6, 1, 8, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// 8 kHz mono 16-bit is 16,000 bytes per second of audio.
    /// </summary>
    private static readonly AudioFormat Format = new(8_000, 1, AudioSampleFormat.Pcm16);

    private static readonly AudioDeviceSnapshot Device = new(
        "endpoint-1", null, null, "Microphone", AudioDeviceKind.Usb, Format, null,
        BluetoothAudioMode.NotApplicable, DeviceProcessingState.Disabled, RawCaptureState.NotSupported, Origin);

    private static readonly NoiseRuleSnapshot Rules = new(
        "v1", 60, TimeSpan.FromSeconds(2), 3, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(10), 10, 3,
        TimeSpan.FromSeconds(10), 0.5);

    private static readonly EstimationProvenanceSnapshot Estimation = new("profile", "1", "1");
    /// <summary>
    /// Covers the first hour after Origin; the seeded event, at Origin plus 29 to 35 seconds, lies
    /// inside it.
    /// </summary>
    private static readonly ExportSnapshotRange Range = new(Origin, Origin.AddHours(1));

    private readonly string _root = Directory.CreateTempSubdirectory("valdeno-export-").FullName;
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private SqliteMonitoringRepository _repository = null!;
    private FileEvidenceStore _evidenceStore = null!;

    private string Destination => Path.Combine(_root, "out", "evidence.zip");

    /// <summary>
    /// Creates the evidence folder and the export folder up front; the missing-folder test deletes
    /// the export folder itself.
    /// </summary>
    public Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(_root, "evidence"));
        Directory.CreateDirectory(Path.GetDirectoryName(Destination)!);
        _repository = new SqliteMonitoringRepository(Path.Combine(_root, "monitoring.sqlite3"));
        _evidenceStore = new FileEvidenceStore(Path.Combine(_root, "evidence"));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The repository is released before its pools are cleared and the folder deleted, so no
        // open handle blocks the delete.
        await _repository.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    // The composition's ExportFromSnapshotAsync: one snapshot, reconciled contamination, then the package.
    private async Task<ExportPackageResult> ExportAsync()
    {
        var snapshot = await _repository.GetExportSnapshotAsync(Range);
        var eventIds = snapshot.Events.Select(item => item.Id).ToArray();
        // One event with one evidence file gives 1 + 1 = 2. An empty snapshot would give 0, which
        // Math.Max raises to 1.
        int maxRecords = Math.Max(1, eventIds.Length + snapshot.Events.Sum(item => item.Evidence.Length));
        // Runs before the contamination snapshot is read, so the snapshot sees the reconciled
        // state; Origin+2h lies after every seeded time.
        await _repository.ReconcileMissingContaminationQualificationsAsync(eventIds, maxRecords, Origin.AddHours(2));
        var contamination = await _repository.GetExportContaminationSnapshotAsync(eventIds, maxRecords);
        var service = new EvidenceExportPackageService(_evidenceStore);
        return await service.ExportAsync(new ExportPackageRequest(Destination, snapshot) { MonitoringContamination = contamination });
    }

    // Seeds one recorded event the way the repository accepts it: pending first, then finalized.
    private async Task<(NoiseEvent Event, EvidenceReference Evidence)> SeedEventAsync(EvidenceWriteStatus finalStatus)
    {
        var session = new MonitoringSession(
            MonitoringSessionId.New(), Origin, new MonotonicTimestamp(TimeSpan.FromSeconds(1)), MonotonicEpochId.New(),
            Device, CalibrationState.Uncalibrated(), Rules, Estimation, "1.0.0");
        var start = new MonotonicTimestamp(TimeSpan.FromSeconds(30));
        var end = start.Add(TimeSpan.FromSeconds(6));
        var eventId = NoiseEventId.New();
        var groupId = new EventGroupId(Guid.NewGuid());
        // 6 × 16,000 bytes is six seconds at this format, matching the six seconds from start to
        // end.
        var block = new AudioBlock(Format, start, Enumerable.Range(0, 6 * 16_000).Select(i => (byte)i).ToArray());
        // The file is written before any event is saved, so it exists on disk even when the event
        // is finalized as failed.
        var evidence = await _evidenceStore.WriteAsync(new EvidenceWriteRequest(session.Id, eventId, Format, [block], "event"));
        // Every call keeps the same event id, times, group and levels; only the write snapshot and
        // whether the evidence reference is attached vary.
        NoiseEvent Build(EvidenceWriteSnapshot write, bool withEvidence) => new(
            eventId, session.Id, Origin.AddSeconds(29), Origin.AddSeconds(35), start, end,
            new EventLevelSummary(62, 75, -40, -30, CalibrationStatus.Uncalibrated, 57, 67, 70, 80),
            Device, CalibrationState.Uncalibrated(), Rules, withEvidence ? [evidence] : ImmutableArray<EvidenceReference>.Empty, [],
            new NoiseEventMetadata(
                groupId,
                new EventTimelineSnapshot(
                    new EventTimePoint(Origin.AddSeconds(29), start, "UTC", TimeSpan.Zero),
                    new EventTimePoint(Origin.AddSeconds(31), start.Add(TimeSpan.FromSeconds(2)), "UTC", TimeSpan.Zero),
                    new EventTimePoint(Origin.AddSeconds(29), start, "UTC", TimeSpan.Zero),
                    new EventTimePoint(Origin.AddSeconds(35), end, "UTC", TimeSpan.Zero)),
                new EventTriggerSnapshot(LoudnessTriggerReason.SustainedLoudness, 60),
                write.HasFailure ? EventIntegrityState.EvidenceWriteFailed | EventIntegrityState.EvidenceIncomplete : EventIntegrityState.None,
                write,
                Estimation,
                [new LevelSample(Origin.AddSeconds(30), start.Add(TimeSpan.FromSeconds(1)), -30, -32, 70, 75,
                    CalibrationStatus.Uncalibrated, 65, 75)]));

        await _repository.SaveSessionAsync(session);
        // Saved first as pending, with no write attempted and no evidence, then saved again under
        // the same id in its final state.
        await _repository.SaveEventAsync(Build(new EvidenceWriteSnapshot(EvidenceWriteStatus.NotAttempted), false));
        var finalized = finalStatus == EvidenceWriteStatus.Failed
            ? Build(new EvidenceWriteSnapshot(EvidenceWriteStatus.Failed, "disk full"), false)
            : Build(new EvidenceWriteSnapshot(EvidenceWriteStatus.Succeeded), true);
        await _repository.SaveEventAsync(finalized);
        return (finalized, evidence);
    }

    [Fact]
    public async Task Export_writes_a_zip_holding_the_event_and_its_audio()
    {
        var (noiseEvent, evidence) = await SeedEventAsync(EvidenceWriteStatus.Succeeded);

        var result = await ExportAsync();

        // One session, one event, one audio file.
        Assert.Equal((1, 1, 1), (result.SessionCount, result.EventCount, result.AudioFileCount));
        using var archive = ZipFile.OpenRead(Destination);
        using (var events = new StreamReader(archive.GetEntry("events.json")!.Open()))
            Assert.Contains(noiseEvent.Id.Value.ToString(), await events.ReadToEndAsync());
        // Audio sits under the event id and evidence id, both in Guid "N" form, without hyphens.
        var audio = archive.GetEntry($"audio/{noiseEvent.Id.Value:N}/{evidence.Id.Value:N}.wav")!;
        using var copy = new MemoryStream();
        await using (var stream = audio.Open())
            await stream.CopyToAsync(copy);
        // The zipped audio is byte-identical to the stored evidence file.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_root, "evidence", evidence.RelativePath)), copy.ToArray());
        Assert.NotNull(archive.GetEntry("manifest.json"));
        Assert.NotNull(archive.GetEntry("local-playback-contamination.json"));
    }

    [Fact]
    public async Task Export_refuses_tampered_evidence_and_leaves_no_package()
    {
        var (_, evidence) = await SeedEventAsync(EvidenceWriteStatus.Succeeded);
        var path = Path.Combine(_root, "evidence", evidence.RelativePath);
        var bytes = File.ReadAllBytes(path);
        // Inverting the last byte keeps the length but changes the content, so the stored
        // integrity check no longer matches.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(path, bytes);

        await Assert.ThrowsAsync<EvidenceExportIntegrityException>(ExportAsync);

        // The export folder is empty, so the refused export left no partial zip behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(Destination)!));
    }

    [Fact]
    public async Task Export_refuses_an_event_whose_audio_was_not_retained()
    {
        // The write is finalized as failed, so the event references no evidence even though the
        // file exists on disk.
        var (noiseEvent, _) = await SeedEventAsync(EvidenceWriteStatus.Failed);

        var refused = await Assert.ThrowsAsync<EvidenceExportUnavailableException>(ExportAsync);

        // The exception names the event whose audio is unavailable.
        Assert.Equal(noiseEvent.Id, refused.EventId);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(Destination)!));
    }

    [Fact]
    public async Task Export_keeps_the_record_of_an_event_whose_audio_retention_deleted()
    {
        var (noiseEvent, evidence) = await SeedEventAsync(EvidenceWriteStatus.Succeeded);
        // The composition's retention service: aged evidence goes to the recycle bin, then is deleted.
        var clock = new SettableClock { UtcNow = Origin.AddDays(40) };
        var retention = new StorageRetentionExecutionService(_repository, _evidenceStore, clock, new StorageRetentionPlanner());
        // The first pass at day 40 executes one item; the second pass, at day 50, executes one
        // more, after which the file is gone.
        Assert.Equal(1, (await retention.ExecuteAsync(await retention.PlanAsync(100L * StorageRetentionPolicy.BytesPerGiB))).ExecutedCount);
        clock.UtcNow = Origin.AddDays(50);
        Assert.Equal(1, (await retention.ExecuteAsync(await retention.PlanAsync(100L * StorageRetentionPolicy.BytesPerGiB))).ExecutedCount);
        Assert.False(File.Exists(Path.Combine(_root, "evidence", evidence.RelativePath)));

        var result = await ExportAsync();

        // The event is still exported, now with zero audio files.
        Assert.Equal((1, 0), (result.EventCount, result.AudioFileCount));
        using var archive = ZipFile.OpenRead(Destination);
        Assert.DoesNotContain(archive.Entries, entry => entry.FullName.StartsWith("audio/", StringComparison.Ordinal));
        using (var events = new StreamReader(archive.GetEntry("events.json")!.Open()))
            Assert.Contains(noiseEvent.Id.Value.ToString(), await events.ReadToEndAsync());
        using (var manifest = new StreamReader(archive.GetEntry("manifest.json")!.Open()))
            Assert.Contains(noiseEvent.Id.Value.ToString(), await manifest.ReadToEndAsync());
    }

    // The selected event's evidence actions, through the composition's retention service.
    [Fact]
    public async Task Evidence_the_user_locked_is_skipped_by_retention()
    {
        var (noiseEvent, evidence) = await SeedEventAsync(EvidenceWriteStatus.Succeeded);
        var clock = new SettableClock { UtcNow = Origin.AddMinutes(1) };
        var retention = new StorageRetentionExecutionService(_repository, _evidenceStore, clock, new StorageRetentionPlanner());
        // The lock is set at minute 1, while the evidence is still fresh.
        Assert.True(await retention.SetEvidenceLockAsync(noiseEvent.Id, isLocked: true));

        // Day 40 is the age at which an unlocked item was acted on in the retention test above.
        clock.UtcNow = Origin.AddDays(40);
        var result = await retention.ExecuteAsync(await retention.PlanAsync(100L * StorageRetentionPolicy.BytesPerGiB));

        // The plan holds no items, so nothing was recycled or deleted.
        Assert.Empty(result.Items);
        var stored = (await _repository.GetRetentionEventAsync(noiseEvent.Id))!.Candidate;
        Assert.Equal((StorageEvidenceState.Retained, true), (stored.State, stored.IsLocked));
        Assert.True(File.Exists(Path.Combine(_root, "evidence", evidence.RelativePath)));
    }

    [Fact]
    public async Task Evidence_the_user_recycled_then_restored_has_its_audio_back()
    {
        var (noiseEvent, evidence) = await SeedEventAsync(EvidenceWriteStatus.Succeeded);
        var retention = new StorageRetentionExecutionService(
            _repository, _evidenceStore, new SettableClock { UtcNow = Origin.AddMinutes(1) }, new StorageRetentionPlanner());

        Assert.True(await retention.MoveEvidenceToRecycleBinAsync(noiseEvent.Id));
        Assert.Equal(StorageEvidenceState.InRecycleBin, (await _repository.GetRetentionEventAsync(noiseEvent.Id))!.Candidate.State);
        Assert.True(await retention.RestoreEvidenceAsync(noiseEvent.Id));

        var restored = (await _repository.GetRetentionEventAsync(noiseEvent.Id))!;
        Assert.Equal(StorageEvidenceState.Retained, restored.Candidate.State);
        // The restored evidence keeps its original relative path and still verifies, so its bytes
        // came back intact.
        Assert.Equal(evidence.RelativePath, Assert.Single(restored.Evidence).RelativePath);
        Assert.True((await _evidenceStore.VerifyAsync(restored.Evidence[0])).IsValid);
    }

    [Fact]
    public async Task Evidence_the_user_deleted_permanently_loses_its_audio_but_the_event_stays_and_exports()
    {
        var (noiseEvent, evidence) = await SeedEventAsync(EvidenceWriteStatus.Succeeded);
        var retention = new StorageRetentionExecutionService(
            _repository, _evidenceStore, new SettableClock { UtcNow = Origin.AddMinutes(1) }, new StorageRetentionPlanner());

        // Deletion happens at minute 1, with no wait for any retention age.
        Assert.True(await retention.PermanentlyDeleteEvidenceAsync(noiseEvent.Id));

        Assert.False(File.Exists(Path.Combine(_root, "evidence", evidence.RelativePath)));
        Assert.Equal(StorageEvidenceState.PermanentlyDeleted, (await _repository.GetRetentionEventAsync(noiseEvent.Id))!.Candidate.State);
        var listed = new List<NoiseEventId>();
        await foreach (var stored in _repository.GetEventsAsync(noiseEvent.SessionId))
            listed.Add(stored.Id);
        // The event is still listed for its session after its audio is gone.
        Assert.Equal([noiseEvent.Id], listed);
        var result = await ExportAsync();
        Assert.Equal((1, 0), (result.EventCount, result.AudioFileCount));
        using var archive = ZipFile.OpenRead(Destination);
        Assert.DoesNotContain(archive.Entries, entry => entry.FullName.StartsWith("audio/", StringComparison.Ordinal));
        using (var events = new StreamReader(archive.GetEntry("events.json")!.Open()))
            Assert.Contains(noiseEvent.Id.Value.ToString(), await events.ReadToEndAsync());
    }

    [Fact]
    public async Task Export_neither_creates_a_missing_folder_nor_replaces_an_existing_zip()
    {
        await SeedEventAsync(EvidenceWriteStatus.Succeeded);
        string folder = Path.GetDirectoryName(Destination)!;
        // The folder is empty at this point, so a non-recursive delete is enough.
        Directory.Delete(folder);

        await Assert.ThrowsAsync<DirectoryNotFoundException>(ExportAsync);
        // The failed export did not create the missing folder.
        Assert.False(Directory.Exists(folder));

        Directory.CreateDirectory(folder);
        File.WriteAllText(Destination, "kept");
        await Assert.ThrowsAsync<IOException>(ExportAsync);
        Assert.Equal("kept", File.ReadAllText(Destination));
        // Only the kept file is in the folder, so no temporary file was left beside it.
        Assert.Single(Directory.EnumerateFileSystemEntries(folder));
    }

    /// <summary>
    /// UtcNow is set by each test to move retention ages; the monotonic clock stays at one hour
    /// throughout.
    /// </summary>
    private sealed class SettableClock : IClock
    {
        public DateTimeOffset UtcNow { get; set; }

        public MonotonicTimestamp MonotonicNow => new(TimeSpan.FromHours(1));
    }
}
