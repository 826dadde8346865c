using System.Collections.Immutable;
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
using ValdeNo.Dsp.ClassificationInput;
using ValdeNo.Presentation.Models;

namespace ValdeNo.Tests.Application;

/// <summary>
/// The "classify a recorded event" job, wired as MonitoringProductComposition wires it: the session
/// runtime hands each admitted event to the persistence worker and to the EventClassificationWorker
/// over EventYamNetClassificationPipeline, with SQLite and file evidence stores in a temp folder.
/// Only the YAMNet model is replaced, by a fake frame classifier.
/// </summary>
public sealed class ClassificationJobTests : IDisposable
{
    private const int SampleRate = 16_000;
    private const int DogIndex = 69;
    private static readonly AudioFormat Format = new(SampleRate, 1, AudioSampleFormat.Pcm16);

    private static readonly AudioDeviceSnapshot Device = new(
        "endpoint-1", null, null, "Microphone", AudioDeviceKind.Usb, Format, null,
        BluetoothAudioMode.NotApplicable, DeviceProcessingState.Disabled, RawCaptureState.NotSupported,
        DateTimeOffset.UtcNow);

    private readonly string _directory = Directory.CreateTempSubdirectory("valdeno-classification-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    public enum Fault { None, SecondWindowThrows, SecondWindowFromOtherModel, EveryWindowThrows }

    [Fact]
    public async Task A_recorded_event_gets_a_classification_revision_with_its_product_category()
    {
        var (revision, windows) = await RecordAndClassifyAsync(Fault.None);

        Assert.Equal(1, revision.RevisionNumber);
        Assert.Equal(ClassificationRevisionAvailability.Available, revision.Availability);
        Assert.Equal(ClassificationAvailability.Classified, revision.Analysis.Decision.Availability);
        Assert.Equal(ProductSoundCategory.Pet, revision.Analysis.Decision.Category);
        Assert.Equal(windows, revision.Analysis.RawFrames.Length);
        Assert.Empty(revision.Analysis.Failures);
    }

    [Theory]
    [InlineData(Fault.SecondWindowThrows, "inference-failed: InvalidOperationException")]
    [InlineData(Fault.SecondWindowFromOtherModel, "classifier-snapshot-changed")]
    public async Task A_failing_window_is_kept_as_a_failure_and_the_rest_still_classify(Fault fault, string reason)
    {
        var (revision, windows) = await RecordAndClassifyAsync(fault);

        var failure = Assert.Single(revision.Analysis.Failures);
        Assert.Equal(reason, failure.FailureReason);
        Assert.Equal(windows - 1, revision.Analysis.RawFrames.Length);
        Assert.DoesNotContain(revision.Analysis.RawFrames, frame => frame.FrameId == failure.FrameId);
        Assert.Equal(ProductSoundCategory.Pet, revision.Analysis.Decision.Category);
    }

    [Fact]
    public async Task When_every_window_fails_the_event_still_gets_an_unavailable_revision()
    {
        var (revision, windows) = await RecordAndClassifyAsync(Fault.EveryWindowThrows);

        Assert.Equal(ClassificationRevisionAvailability.Unavailable, revision.Availability);
        Assert.Equal(ProductSoundCategory.UnknownHighNoise, revision.Analysis.Decision.Category);
        Assert.Equal(windows, revision.Analysis.Failures.Length);
        Assert.False(string.IsNullOrWhiteSpace(revision.FailureReason));
    }

    private async Task<(EventClassificationRevision Revision, int Windows)> RecordAndClassifyAsync(Fault fault)
    {
        var clock = new SystemClock();
        await using var repository = new SqliteMonitoringRepository(Path.Combine(_directory, "monitoring.sqlite3"));
        await repository.InitializeAsync();
        string evidenceDirectory = Path.Combine(_directory, "evidence");
        Directory.CreateDirectory(evidenceDirectory);
        var evidenceStore = new FileEvidenceStore(evidenceDirectory);
        var retention = new StorageRetentionExecutionService(repository, evidenceStore, clock, new StorageRetentionPlanner());
        var admission = new StorageWriteAdmissionService(new DriveInfoStorageSpaceProbe(evidenceDirectory), retention);
        await using var persistence = new EventPersistenceWorker(new EventPersistenceService(repository, evidenceStore, admission), 16);
        var classifier = new FakeClassifier(fault);
        await using var classification = new EventClassificationWorker(
            new EventYamNetClassificationPipeline(classifier, clock, null), repository, 4);
        await using var runtime = new MonitoringSessionRuntime(
            clock, repository, persistence, classification, AllowAllProductFeatureGate.Instance);

        var configuration = MonitoringProductDefaults.FreezeFor(Device, confirmedThresholdDba: 70);
        var start = await runtime.StartAsync(new MonitoringSessionStartRequest(
            configuration.Device, configuration.Calibration, configuration.Rules, configuration.Estimation, "test"));
        Assert.True(start.IsApplied);
        var analyzer = new AudioStreamAnalyzer(
            configuration.Device, configuration.Calibration, configuration.EstimateProfile.OffsetDecibels);
        var tickets = new List<EventPersistenceTicket>();
        MonotonicTimestamp at = clock.MonotonicNow;
        // 100 ms blocks: 2 s quiet, 4 s loud, 20 s quiet, so the runtime records one event.
        for (int block = 0; block < 260; block++)
        {
            double amplitude = block is >= 20 and < 60 ? 0.5 : 0.0001;
            var audio = new AudioBlock(Format, at, Sine(amplitude, SampleRate / 10));
            at = audio.EndedAt;
            var result = await runtime.ProcessAsync(new MonitoringProcessRequest(
                configuration.Device, configuration.Calibration, configuration.Estimation,
                analyzer.Process(AudioInputSignal.FromBlock(audio))));
            tickets.AddRange(result.AdmittedEventPersistences);
        }

        tickets.AddRange((await runtime.StopAsync()).AdmittedEventPersistences);
        var ticket = Assert.Single(tickets);
        Assert.Equal(EvidenceWriteStatus.Completed, (await ticket.Completion).PersistedEvent.EvidenceWrite.Status);
        await classification.DrainAsync();

        var revisions = new List<EventClassificationRevision>();
        await foreach (var stored in repository.GetEventClassificationRevisionsAsync(ticket.EventId))
            revisions.Add(stored);
        return (Assert.Single(revisions), classifier.Calls);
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

    private sealed class FakeClassifier(Fault fault) : IYamNetFrameClassifier
    {
        private static readonly ProductLabelMapping Mapping = new(
            "test-mapping-v1", "test-mapping", [new ProductLabelMappingEntry(DogIndex, "Dog", ProductSoundCategory.Pet)]);

        public int Calls { get; private set; }

        public YamNetFrameClassifierIdentity Identity { get; } = CreateIdentity("yamnet-test-1");

        public ValueTask<YamNetFrameClassificationResult> ClassifyAsync(
            YamNetInputWindow window, CancellationToken cancellationToken = default)
        {
            Calls++;
            if (fault == Fault.EveryWindowThrows || (fault == Fault.SecondWindowThrows && Calls == 2))
                throw new InvalidOperationException("inference failed");
            var identity = fault == Fault.SecondWindowFromOtherModel && Calls == 2 ? CreateIdentity("yamnet-test-2") : Identity;
            return ValueTask.FromResult(new YamNetFrameClassificationResult(
                identity, [new RawClassifierScore(DogIndex, "Dog", 0.9), new RawClassifierScore(0, "Speech", 0.05)]));
        }

        private static YamNetFrameClassifierIdentity CreateIdentity(string modelVersion) => new(
            modelVersion, "fake-yamnet", "test-double",
            new ClassificationAssetSnapshot(new string('a', 64), "test-model", new string('b', 64), "test-mapping"),
            Mapping);
    }
}
