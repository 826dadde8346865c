/*
 * Builds a data folder holding a SQLite monitoring database and one finalized event, whose two
 * audio segments sit in the legacy session/event layout under the evidence folder. It then runs
 * SqliteEvidenceLayoutMigrationService over the folder. One test migrates in a single run and
 * checks that a second run finds nothing to do. The other stops at the DatabaseCommitted
 * checkpoint and checks that the next run finishes the move and the cleanup. Both read every
 * segment back through a store that knows the current and legacy roots, and compare each file byte
 * for byte with the original.
 */
using ValdeNo.Adapters.Evidence;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Application.Events;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;

namespace ValdeNo.Tests.Sqlite;

/// <summary>
/// A data folder laid out as MonitoringProductComposition opens it, with one event whose two
/// evidence segments were written by FileEvidenceStore.WriteAsync under the legacy "evidence"
/// folder as {session}/{event}/…_segment-NNNN.wav.
/// </summary>
public sealed class SqliteEvidenceLayoutMigrationTests : IDisposable
{
    private static readonly DateTimeOffset Origin = new(2025, 6, 1, 8, 0, 0, TimeSpan.Zero);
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
    /// Each test instance gets its own root. The database file and both evidence folders are placed
    /// beneath it and deleted on Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("valdeno-layout-").FullName;

    private string LegacyRoot => Path.Combine(_root, "evidence");

    // The composition's current evidence folder.
    private string CurrentRoot => Path.Combine(_root, "已保存的高噪记录");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Legacy_evidence_moves_to_the_date_layout_and_a_second_run_has_nothing_to_do()
    {
        var (session, audio) = await RecordLegacyEventAsync();
        var service = new SqliteEvidenceLayoutMigrationService(new LocalEvidenceFingerprintVerifier());

        var result = await service.MigrateAsync(_root);

        // PlannedFileCount is 2 because the single event carries two segments.
        Assert.Equal((SqliteEvidenceLayoutMigrationStatus.MigratedAndCleaned, 2), (result.Status, result.PlannedFileCount));
        await AssertAudioReadsFromTheDateLayoutAsync(session, audio);
        Assert.Equal(SqliteEvidenceLayoutMigrationStatus.NoMigrationNeeded, (await service.MigrateAsync(_root)).Status);
    }

    [Fact]
    public async Task A_move_interrupted_after_its_database_commit_finishes_the_cleanup_on_the_next_run()
    {
        var (session, audio) = await RecordLegacyEventAsync();
        // The second argument is a checkpoint hook. Throwing at DatabaseCommitted stops the run
        // after its database commit, and the run reports ApplyFailed.
        var interrupted = new SqliteEvidenceLayoutMigrationService(
            new LocalEvidenceFingerprintVerifier(),
            context =>
            {
                if (context.Checkpoint == SqliteEvidenceLayoutMigrationCheckpoint.DatabaseCommitted)
                    throw new IOException("interrupted");
            });
        Assert.Equal(SqliteEvidenceLayoutMigrationStatus.ApplyFailed, (await interrupted.MigrateAsync(_root)).Status);

        // A fresh service with no hook must pick up the half-finished state and complete both the
        // move and the cleanup.
        var result = await new SqliteEvidenceLayoutMigrationService(new LocalEvidenceFingerprintVerifier()).MigrateAsync(_root);

        Assert.Equal(SqliteEvidenceLayoutMigrationStatus.MigratedAndCleaned, result.Status);
        await AssertAudioReadsFromTheDateLayoutAsync(session, audio);
    }

    private async Task AssertAudioReadsFromTheDateLayoutAsync(MonitoringSessionId session, IReadOnlyList<byte[]> audio)
    {
        await using var repository = new SqliteMonitoringRepository(Path.Combine(_root, "monitoring.sqlite3"));
        // The store is given both roots, so a reference still naming a legacy path could resolve.
        // The loop therefore asserts separately that every path is already in the current layout.
        var store = new FileEvidenceStore(CurrentRoot, LegacyRoot);
        var noiseEvent = Assert.Single(await repository.GetEventsAsync(session).ToListAsync());
        Assert.Equal(audio.Count, noiseEvent.Evidence.Length);
        for (int index = 0; index < audio.Count; index++)
        {
            var evidence = noiseEvent.Evidence[index];
            // The path is passed as the assertion message, so a failure shows which reference was
            // left behind.
            Assert.True(EvidenceJournalProtocol.IsCurrentLayoutRelativePath(evidence.RelativePath), evidence.RelativePath);
            Assert.True((await store.VerifyAsync(evidence)).IsValid);
            await using var stream = await store.OpenReadAsync(evidence);
            using var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            Assert.Equal(audio[index], copy.ToArray());
        }

        // This passes when the legacy folder is gone or contains no files at any depth; empty
        // subfolders are tolerated.
        Assert.False(Directory.Exists(LegacyRoot) && Directory.EnumerateFiles(LegacyRoot, "*", SearchOption.AllDirectories).Any());
    }

    // Records the event as the repository accepts it (pending, then finalized) with two
    // segments written in the legacy layout; returns each segment's file bytes.
    private async Task<(MonitoringSessionId Session, IReadOnlyList<byte[]> Audio)> RecordLegacyEventAsync()
    {
        // The legacy store writes directly into the evidence folder, so the relative paths it
        // returns follow the session/event layout.
        Directory.CreateDirectory(LegacyRoot);
        var legacyStore = new FileEvidenceStore(LegacyRoot);
        await using var repository = new SqliteMonitoringRepository(Path.Combine(_root, "monitoring.sqlite3"));
        var session = new MonitoringSession(
            MonitoringSessionId.New(), Origin, new MonotonicTimestamp(TimeSpan.FromSeconds(1)), MonotonicEpochId.New(),
            Device, CalibrationState.Uncalibrated(), Rules, Estimation, "1.0.0");
        var start = new MonotonicTimestamp(TimeSpan.FromSeconds(30));
        var middle = start.Add(TimeSpan.FromSeconds(3));
        var end = start.Add(TimeSpan.FromSeconds(6));
        var eventId = NoiseEventId.New();
        var groupId = new EventGroupId(Guid.NewGuid());
        var started = new EventTimePoint(Origin.AddSeconds(29), start, "UTC", TimeSpan.Zero);
        var evidence = new List<EvidenceReference>();
        foreach (var (ordinal, at) in new[] { (0, start), (1, middle) })
        {
            // 3 × 16,000 bytes is 3 s of 8 kHz mono 16-bit audio, which is 16,000 bytes per
            // second. The segments start at 30 s and 33 s, and each byte is offset by the ordinal
            // so the two files differ.
            var block = new AudioBlock(Format, at, Enumerable.Range(0, 3 * 16_000).Select(i => (byte)(i + ordinal)).ToArray());
            evidence.Add(await legacyStore.WriteAsync(new EvidenceWriteRequest(
                session.Id, eventId, Format, [block], EvidenceJournalProtocol.CreateFileNameHint(started, ordinal))));
        }
        Assert.All(evidence, item => Assert.True(EvidenceJournalProtocol.IsLegacySessionEventRelativePath(item.RelativePath)));

        // A local factory, so the pending and finalized saves share every field except the write
        // snapshot and whether the evidence list is attached.
        NoiseEvent Build(EvidenceWriteSnapshot write, bool withEvidence) => new(
            eventId, session.Id, Origin.AddSeconds(29), Origin.AddSeconds(35), start, end,
            new EventLevelSummary(62, 75, -40, -30, CalibrationStatus.Uncalibrated, 57, 67, 70, 80),
            Device, CalibrationState.Uncalibrated(), Rules, withEvidence ? [.. evidence] : [], [],
            new NoiseEventMetadata(
                groupId,
                new EventTimelineSnapshot(
                    started,
                    new EventTimePoint(Origin.AddSeconds(31), start.Add(TimeSpan.FromSeconds(2)), "UTC", TimeSpan.Zero),
                    started,
                    new EventTimePoint(Origin.AddSeconds(35), end, "UTC", TimeSpan.Zero)),
                new EventTriggerSnapshot(LoudnessTriggerReason.SustainedLoudness, 60),
                EventIntegrityState.None,
                write,
                Estimation,
                [new LevelSample(Origin.AddSeconds(30), start.Add(TimeSpan.FromSeconds(1)), -30, -32, 70, 75,
                    CalibrationStatus.Uncalibrated, 65, 75)]));

        await repository.SaveSessionAsync(session);
        // The event is saved first as pending, with NotAttempted and no evidence, and then again
        // as Succeeded with both references.
        await repository.SaveEventAsync(Build(new EvidenceWriteSnapshot(EvidenceWriteStatus.NotAttempted), false));
        await repository.SaveEventAsync(Build(new EvidenceWriteSnapshot(EvidenceWriteStatus.Succeeded), true));
        // Returns each file's full bytes, including the WAV header, which the migrated files must
        // reproduce exactly.
        return (session.Id, evidence.Select(item => File.ReadAllBytes(Path.Combine(LegacyRoot, item.RelativePath))).ToArray());
    }
}
