/*
 * Builds a real on-disk monitoring stack in the given directory, starts one session at a 70 dBA
 * threshold and feeds it 260 synthetic blocks. It then stops the session and hands the stores and
 * all admitted tickets to the caller's inspect callback. The repository and persistence worker are
 * disposed by await using, and classification is disposed in a finally block only after the
 * runtime's scope has ended. Block timestamps are advanced from audio length, not wall time, so
 * the event timeline does not depend on how fast the test runs.
 */
using ValdeNo.Adapters.Evidence;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Application.Classification;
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
/// Wires the session runtime, persistence worker and service, SQLite repository and file evidence
/// store as MonitoringProductComposition does, and feeds 100 ms blocks of a 1 kHz tone: 2 s quiet,
/// 4 s loud (about 116 dBA), 20 s quiet (about 45 dBA).
/// </summary>
internal static class RecordedSession
{
    /// <summary>
    /// At 16 kHz each 100 ms block is SampleRate / 10 = 1600 frames, or 3200 bytes of mono PCM16.
    /// </summary>
    internal const int SampleRate = 16_000;
    private static readonly AudioFormat Format = new(SampleRate, 1, AudioSampleFormat.Pcm16);

    /// <summary>
    /// ObservedAtUtc is taken once, when the type is first used; Reobserve derives later
    /// observations from it.
    /// </summary>
    private static readonly AudioDeviceSnapshot Device = new(
        "endpoint-1", null, null, "Microphone", AudioDeviceKind.Usb, Format, null,
        BluetoothAudioMode.NotApplicable, DeviceProcessingState.Disabled, RawCaptureState.NotSupported,
        DateTimeOffset.UtcNow);

    /// <summary>
    /// Runs one session; <paramref name="inspect"/> sees the stores and the admitted persistence
    /// tickets after the session stopped, before they are disposed. At <paramref name="reopenAtBlock"/>
    /// capture reopens as RealtimeAudioInputHost does: a new observation of the same device, a
    /// configuration frozen for it and a new analyser.
    /// </summary>
    internal static async Task RunAsync(
        string directory,
        IProductFeatureGate gate,
        Func<IClock, SqliteMonitoringRepository, EventClassificationWorker?> createClassification,
        Func<SqliteMonitoringRepository, FileEvidenceStore, MonitoringSessionId, List<EventPersistenceTicket>, Task> inspect,
        int? reopenAtBlock = null)
    {
        var clock = new SystemClock();
        await using var repository = new SqliteMonitoringRepository(Path.Combine(directory, "monitoring.sqlite3"));
        // The schema is set up before any service below touches the repository.
        await repository.InitializeAsync();
        string evidenceDirectory = Path.Combine(directory, "evidence");
        Directory.CreateDirectory(evidenceDirectory);
        var evidenceStore = new FileEvidenceStore(evidenceDirectory);
        var retention = new StorageRetentionExecutionService(repository, evidenceStore, clock, new StorageRetentionPlanner());
        var admission = new StorageWriteAdmissionService(new DriveInfoStorageSpaceProbe(evidenceDirectory), retention);
        await using var worker = new EventPersistenceWorker(new EventPersistenceService(repository, evidenceStore, admission), 16);
        // The factory may return null, which runs the session without classification.
        EventClassificationWorker? classification = createClassification(clock, repository);
        try
        {
            await using var runtime = new MonitoringSessionRuntime(clock, repository, worker, classification, gate);

            // The 70 dBA threshold sits between the quiet level of about 45 dBA and the loud level
            // of about 116 dBA, so only the loud stretch should qualify.
            var configuration = MonitoringProductDefaults.FreezeFor(Device, confirmedThresholdDba: 70);
            var start = await runtime.StartAsync(new MonitoringSessionStartRequest(
                configuration.Device, configuration.Calibration, configuration.Rules, configuration.Estimation, "test"));
            Assert.True(start.IsApplied);

            var analyzer = new AudioStreamAnalyzer(
                configuration.Device, configuration.Calibration, configuration.EstimateProfile.OffsetDecibels);
            var tickets = new List<EventPersistenceTicket>();
            // The first block starts at the clock's monotonic now; each later block starts at the
            // previous block's EndedAt, so blocks are contiguous.
            MonotonicTimestamp at = clock.MonotonicNow;
            // 260 blocks of 100 ms make 26 s: 2 s quiet, 4 s loud, 20 s quiet.
            for (int block = 0; block < 260; block++)
            {
                // With reopenAtBlock null this never matches, so capture is not reopened.
                if (block == reopenAtBlock)
                {
                    // Both the configuration and the analyser are replaced, so the blocks that
                    // follow carry the reobserved device and an analyser with fresh state.
                    configuration = MonitoringProductDefaults.FreezeFor(Reobserve(Device), confirmedThresholdDba: 70);
                    analyzer = new AudioStreamAnalyzer(
                        configuration.Device, configuration.Calibration, configuration.EstimateProfile.OffsetDecibels);
                }

                // Blocks 20 to 59 are 40 blocks, the 4 s loud stretch at amplitude 0.5; all others
                // use 0.0001.
                double amplitude = block is >= 20 and < 60 ? 0.5 : 0.0001;
                var audio = new AudioBlock(Format, at, Sine(amplitude, SampleRate / 10));
                at = audio.EndedAt;
                var result = await runtime.ProcessAsync(new MonitoringProcessRequest(
                    configuration.Device, configuration.Calibration, configuration.Estimation,
                    analyzer.Process(AudioInputSignal.FromBlock(audio))));
                Assert.True(result.IsApplied);
                // Tickets are collected as each block admits them, because inspect receives only
                // this list.
                tickets.AddRange(result.AdmittedEventPersistences);
            }

            // Stopping can admit further persistences, so they are appended too.
            tickets.AddRange((await runtime.StopAsync()).AdmittedEventPersistences);
            // Session is dereferenced without a check because the start was asserted as applied
            // above.
            await inspect(repository, evidenceStore, start.Session!.Id, tickets);
        }
        finally
        {
            if (classification is not null)
            {
                await classification.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Copies every field but moves ObservedAtUtc one second later, so it is the same device under
    /// a newer observation.
    /// </summary>
    private static AudioDeviceSnapshot Reobserve(AudioDeviceSnapshot device) => new(
        device.EndpointId, device.ContainerId, device.HardwareId, device.DisplayName, device.Kind, device.Format,
        device.InputGainPercent, device.BluetoothMode, device.Enhancements, device.RawCapture,
        device.ObservedAtUtc.AddSeconds(1), device.SensitivityInDbfs2);

    /// <summary>
    /// A 1 kHz tone at 16 kHz has 16 samples per cycle, so 1600 frames hold exactly 100 cycles and
    /// each block starts and ends at phase zero.
    /// </summary>
    private static byte[] Sine(double amplitude, int frames)
    {
        var bytes = new byte[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            // At amplitude 0.5 the peak sample is about 16383; the cast truncates toward zero.
            short sample = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * 1000 * i / SampleRate));
            // Writes each sample in the machine's native byte order.
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), sample);
        }

        return bytes;
    }
}
