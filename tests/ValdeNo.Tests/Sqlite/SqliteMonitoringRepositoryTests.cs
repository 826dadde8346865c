/*
 * Tests that the SQLite monitoring repository writes sessions, noise events and audit entries to a
 * file that a second repository instance can read back, and that startup recovery marks a session
 * left open as interrupted. The shared static device, rules and origin feed two builders:
 * OpenSession makes a session, and Event makes one event tied to that session. Each test saves
 * through one repository and disposes it, then reads through a fresh repository on the same path.
 * Dispose clears connection pools before deleting the per-test directory.
 */
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;

namespace ValdeNo.Tests.Sqlite;

public sealed class SqliteMonitoringRepositoryTests : IDisposable
{
    private static readonly DateTimeOffset Origin = new(2025, 6, 1, 8, 0, 0, TimeSpan.Zero);

    private static readonly AudioDeviceSnapshot Device = new(
        "endpoint-1", null, null, "Microphone", AudioDeviceKind.Usb,
        new AudioFormat(48_000, 1, AudioSampleFormat.Pcm16), null,
        BluetoothAudioMode.NotApplicable, DeviceProcessingState.Disabled, RawCaptureState.NotSupported,
        Origin);

    private static readonly NoiseRuleSnapshot Rules = new(
        "v1", 60, TimeSpan.FromSeconds(2), 3, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(10), 10, 3,
        TimeSpan.FromSeconds(10), 0.5);

    /// <summary>
    /// A new GUID for each test instance gives every test its own database file. xUnit builds a new
    /// instance per test and calls Dispose after it.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "valdeno-sqlite-" + Guid.NewGuid().ToString("N"));

    private string DatabasePath => Path.Combine(_directory, "monitoring.sqlite3");

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would block the
        // recursive delete, so the pools are released first.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    private static MonitoringSession OpenSession() => new(
        new MonitoringSessionId(Guid.NewGuid()), Origin, new MonotonicTimestamp(TimeSpan.FromSeconds(1)),
        Device, CalibrationState.Uncalibrated(), Rules, "1.0.0");

    private static NoiseEvent Event(MonitoringSession session)
    {
        // The session starts at monotonic 1 s at Origin, so monotonic 30 s lines up with Origin +
        // 29 s. The end at 36 s lines up with Origin + 35 s, and every time point and level sample
        // below follows the same 1 s offset.
        var start = new MonotonicTimestamp(TimeSpan.FromSeconds(30));
        var levels = new EventLevelSummary(62, 75, -40, -30, CalibrationStatus.Uncalibrated, 57, 67, 70, 80);
        var end = start.Add(TimeSpan.FromSeconds(6));
        var metadata = new NoiseEventMetadata(
            new EventGroupId(Guid.NewGuid()),
            new EventTimelineSnapshot(
                new EventTimePoint(Origin.AddSeconds(29), start, "UTC", TimeSpan.Zero),
                new EventTimePoint(Origin.AddSeconds(31), start.Add(TimeSpan.FromSeconds(2)), "UTC", TimeSpan.Zero),
                new EventTimePoint(Origin.AddSeconds(29), start, "UTC", TimeSpan.Zero),
                new EventTimePoint(Origin.AddSeconds(35), end, "UTC", TimeSpan.Zero)),
            new EventTriggerSnapshot(LoudnessTriggerReason.SustainedLoudness, 60),
            EventIntegrityState.None,
            new EvidenceWriteSnapshot(EvidenceWriteStatus.NotAttempted),
            new EstimationProvenanceSnapshot("profile", "1", "1"),
            [new LevelSample(Origin.AddSeconds(30), start.Add(TimeSpan.FromSeconds(1)), -30, -32, 70, 75,
                CalibrationStatus.Uncalibrated, 65, 75)]);
        return new NoiseEvent(
            new NoiseEventId(Guid.NewGuid()), session.Id, Origin.AddSeconds(29), Origin.AddSeconds(35),
            start, end, levels, Device, CalibrationState.Uncalibrated(), Rules, [], [], metadata);
    }

    [Fact]
    public async Task Session_event_and_audit_entry_round_trip_through_a_new_database_file()
    {
        var session = OpenSession();
        var noiseEvent = Event(session);
        // The operation key is built from the event id, and the lookup below uses this key to find
        // the entry again.
        var audit = new AuditEntry(
            new AuditEntryId(Guid.NewGuid()), Origin.AddSeconds(36), new MonotonicTimestamp(TimeSpan.FromSeconds(37)),
            MonotonicEpochId.Unknown, AuditAction.EventRecorded, "noise-event", noiseEvent.Id.Value.ToString("N"),
            "recorded", "tester", "event-recorded:" + noiseEvent.Id.Value.ToString("N"));

        // This block disposes the first repository before the file is reopened, so the reads below
        // must come from disk rather than from a live connection.
        await using (var repository = new SqliteMonitoringRepository(DatabasePath))
        {
            await repository.SaveSessionAsync(session);
            await repository.SaveEventAsync(noiseEvent);
            await repository.AppendAuditAsync(audit);
        }

        Assert.True(File.Exists(DatabasePath));
        await using var reopened = new SqliteMonitoringRepository(DatabasePath);
        var storedSession = await reopened.GetSessionAsync(session.Id);
        Assert.Equal(session.Id, storedSession.Id);
        Assert.Equal(session.StartedAtUtc, storedSession.StartedAtUtc);
        // The session was saved without being closed, so it has to read back as still open.
        Assert.True(storedSession.IsOpen);

        var events = new List<NoiseEvent>();
        await foreach (var stored in reopened.GetEventsAsync(session.Id))
            events.Add(stored);
        var storedEvent = Assert.Single(events);
        Assert.Equal(noiseEvent.Id, storedEvent.Id);
        Assert.Equal(noiseEvent.EndedAtUtc, storedEvent.EndedAtUtc);
        Assert.Equal(noiseEvent.Levels.PeakDecibelsA, storedEvent.Levels.PeakDecibelsA);

        var storedAudit = await reopened.GetAuditByOperationKeyAsync(audit.OperationKey!);
        // Compares the whole audit entry rather than single fields, so every stored field has to
        // round-trip.
        Assert.Equal(audit, storedAudit);
    }

    [Fact]
    public async Task Startup_recovery_closes_a_session_left_open_by_an_earlier_run()
    {
        var session = OpenSession();
        // Imitates an earlier run that saved a session and stopped without closing it.
        await using (var earlierRun = new SqliteMonitoringRepository(DatabasePath))
        {
            await earlierRun.SaveSessionAsync(session);
        }

        await using var repository = new SqliteMonitoringRepository(DatabasePath);
        // The recovery request carries a wall time one hour later and a fresh monotonic epoch, as
        // a restart would.
        var request = new MonitoringStartupRecoveryRequest(
            Origin.AddHours(1), new MonotonicTimestamp(TimeSpan.FromSeconds(5)), MonotonicEpochId.New(), "startup");

        var result = await new MonitoringStartupRecoveryService(repository).RecoverAsync(request);

        var interrupted = Assert.Single(result.InterruptedSessions);
        Assert.Equal(session.Id, interrupted.Id);
        Assert.True(interrupted.IsInterrupted);
        var open = new List<MonitoringSession>();
        await foreach (var stillOpen in repository.GetOpenSessionsAsync())
            open.Add(stillOpen);
        // Checks the repository and not just the result: no session remains open, and the stored
        // session reads as interrupted, so the change was persisted.
        Assert.Empty(open);
        Assert.True((await repository.GetSessionAsync(session.Id)).IsInterrupted);
    }
}
