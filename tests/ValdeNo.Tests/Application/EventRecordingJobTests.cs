using ValdeNo.Adapters.Evidence;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Application.Events;
using ValdeNo.Application.Membership;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.Storage;
using ValdeNo.Application.Time;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;
using ValdeNo.Presentation.Models;

namespace ValdeNo.Tests.Application;

/// <summary>
/// The "detect and record a high-noise event" job, wired as MonitoringProductComposition wires it:
/// session runtime, persistence worker and service, SQLite repository and file evidence store.
/// </summary>
public sealed class EventRecordingJobTests : IDisposable
{
    private const int SampleRate = 16_000;
    private static readonly AudioFormat Format = new(SampleRate, 1, AudioSampleFormat.Pcm16);

    private static readonly AudioDeviceSnapshot Device = new(
        "endpoint-1", null, null, "Microphone", AudioDeviceKind.Usb, Format, null,
        BluetoothAudioMode.NotApplicable, DeviceProcessingState.Disabled, RawCaptureState.NotSupported,
        DateTimeOffset.UtcNow);

    private readonly string _directory = Directory.CreateTempSubdirectory("valdeno-recording-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task Loud_then_quiet_input_records_one_event_with_verified_evidence_audio()
    {
        var (events, evidenceStore) = await RunSessionAsync(AllowAllProductFeatureGate.Instance);

        var recorded = Assert.Single(events);
        Assert.Equal(EvidenceWriteStatus.Completed, recorded.EvidenceWrite.Status);
        var evidence = Assert.Single(recorded.Evidence);
        Assert.True((await evidenceStore.VerifyAsync(evidence)).IsValid);
        Assert.True(evidence.ByteLength > 44 + SampleRate * 2 * 4, "the evidence holds at least the loud span");
    }

    [Fact]
    public async Task Without_the_automatic_recording_grant_no_event_is_recorded()
    {
        var (events, _) = await RunSessionAsync(new MutableProductFeatureGate());

        Assert.Empty(events);
    }

    private async Task<(List<NoiseEvent> Events, FileEvidenceStore EvidenceStore)> RunSessionAsync(IProductFeatureGate gate)
    {
        var clock = new SystemClock();
        await using var repository = new SqliteMonitoringRepository(Path.Combine(_directory, "monitoring.sqlite3"));
        await repository.InitializeAsync();
        string evidenceDirectory = Path.Combine(_directory, "evidence");
        Directory.CreateDirectory(evidenceDirectory);
        var evidenceStore = new FileEvidenceStore(evidenceDirectory);
        var retention = new StorageRetentionExecutionService(repository, evidenceStore, clock, new StorageRetentionPlanner());
        var admission = new StorageWriteAdmissionService(new DriveInfoStorageSpaceProbe(evidenceDirectory), retention);
        await using var worker = new EventPersistenceWorker(new EventPersistenceService(repository, evidenceStore, admission), 16);
        await using var runtime = new MonitoringSessionRuntime(clock, repository, worker, null, gate);

        var configuration = MonitoringProductDefaults.FreezeFor(Device, confirmedThresholdDba: 70);
        var start = await runtime.StartAsync(new MonitoringSessionStartRequest(
            configuration.Device, configuration.Calibration, configuration.Rules, configuration.Estimation, "test"));
        Assert.True(start.IsApplied);
        var sessionId = start.Session!.Id;

        var analyzer = new AudioStreamAnalyzer(
            configuration.Device, configuration.Calibration, configuration.EstimateProfile.OffsetDecibels);
        var tickets = new List<EventPersistenceTicket>();
        MonotonicTimestamp at = clock.MonotonicNow;
        // 100 ms blocks: 2 s quiet, 4 s loud (about 116 dBA), 20 s quiet (about 45 dBA).
        for (int block = 0; block < 260; block++)
        {
            double amplitude = block is >= 20 and < 60 ? 0.5 : 0.0001;
            var audio = new AudioBlock(Format, at, Sine(amplitude, SampleRate / 10));
            at = audio.EndedAt;
            var result = await runtime.ProcessAsync(new MonitoringProcessRequest(
                configuration.Device, configuration.Calibration, configuration.Estimation,
                analyzer.Process(AudioInputSignal.FromBlock(audio))));
            Assert.True(result.IsApplied);
            tickets.AddRange(result.AdmittedEventPersistences);
        }

        tickets.AddRange((await runtime.StopAsync()).AdmittedEventPersistences);
        foreach (var ticket in tickets)
        {
            await ticket.Completion;
        }

        await worker.DrainAsync();
        var events = new List<NoiseEvent>();
        await foreach (var noiseEvent in repository.GetEventsAsync(sessionId))
        {
            events.Add(noiseEvent);
        }

        return (events, evidenceStore);
    }

    private static byte[] Sine(double amplitude, int frames)
    {
        var bytes = new byte[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            short sample = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * 1000 * i / SampleRate));
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), sample);
        }

        return bytes;
    }
}
