/*
 * Records one loud event through the shared RecordedSession harness, classifies it with a scripted
 * frame classifier, and reads back the stored classification revision. FakeClassifier counts its
 * calls, so the number of input windows is known. It can fail the second window, give it a
 * different model identity, or fail every window. The tests check that failed windows become
 * recorded failures, that the remaining windows still decide the category, and that an event whose
 * windows all failed still gets a revision marked unavailable.
 */
using ValdeNo.Application.Classification;
using ValdeNo.Application.Membership;
using ValdeNo.Core.Monitoring;
using ValdeNo.Dsp.ClassificationInput;

namespace ValdeNo.Tests.Application;

/// <summary>
/// The "classify a recorded event" job, wired as MonitoringProductComposition wires it: the session
/// runtime hands each admitted event to the persistence worker and to the EventClassificationWorker
/// over EventYamNetClassificationPipeline, with SQLite and file evidence stores in a temp folder.
/// Only the YAMNet model is replaced, by a fake frame classifier.
/// </summary>
public sealed class ClassificationJobTests : IDisposable
{
    /// <summary>
    /// The mapping and the fake's top score share this index, so every window that succeeds maps to
    /// the Pet category.
    /// </summary>
    private const int DogIndex = 69;

    private readonly string _directory = Directory.CreateTempSubdirectory("valdeno-classification-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make the
        // recursive delete fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// Public because it is a parameter type of a public theory method, where a less accessible
    /// type would not compile.
    /// </summary>
    public enum Fault { None, SecondWindowThrows, SecondWindowFromOtherModel, EveryWindowThrows }

    [Fact]
    public async Task A_recorded_event_gets_a_classification_revision_with_its_product_category()
    {
        var (revision, windows) = await RecordAndClassifyAsync(Fault.None);

        // A first classification of an event is revision 1.
        Assert.Equal(1, revision.RevisionNumber);
        Assert.Equal(ClassificationRevisionAvailability.Available, revision.Availability);
        Assert.Equal(ClassificationAvailability.Classified, revision.Analysis.Decision.Availability);
        Assert.Equal(ProductSoundCategory.Pet, revision.Analysis.Decision.Category);
        // One raw frame per window the classifier was asked about, and none missing when no fault
        // is set.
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
        // The failed window yields no raw frame, yet the surviving frames still settle on Pet.
        Assert.Equal(windows - 1, revision.Analysis.RawFrames.Length);
        Assert.DoesNotContain(revision.Analysis.RawFrames, frame => frame.FrameId == failure.FrameId);
        Assert.Equal(ProductSoundCategory.Pet, revision.Analysis.Decision.Category);
    }

    [Fact]
    public async Task When_every_window_fails_the_event_still_gets_an_unavailable_revision()
    {
        var (revision, windows) = await RecordAndClassifyAsync(Fault.EveryWindowThrows);

        Assert.Equal(ClassificationRevisionAvailability.Unavailable, revision.Availability);
        // With no frames at all the decision falls to UnknownHighNoise instead of the mapped
        // category.
        Assert.Equal(ProductSoundCategory.UnknownHighNoise, revision.Analysis.Decision.Category);
        Assert.Equal(windows, revision.Analysis.Failures.Length);
        Assert.False(string.IsNullOrWhiteSpace(revision.FailureReason));
    }

    /// <summary>
    /// The harness calls the factory with its clock and repository, and the worker it builds is
    /// captured for the later drain. The returned window count is classifier.Calls, which counts
    /// failing calls too.
    /// </summary>
    private async Task<(EventClassificationRevision Revision, int Windows)> RecordAndClassifyAsync(Fault fault)
    {
        var classifier = new FakeClassifier(fault);
        EventClassificationWorker? classification = null;
        EventClassificationRevision? revision = null;
        await RecordedSession.RunAsync(
            _directory,
            AllowAllProductFeatureGate.Instance,
            (clock, repository) => classification = new EventClassificationWorker(
                new EventYamNetClassificationPipeline(classifier, clock, null), repository, 4),
            async (repository, _, _, tickets) =>
            {
                var ticket = Assert.Single(tickets);
                // The evidence must be completed first; only then is the worker drained, so every
                // queued classification has finished before revisions are read.
                Assert.Equal(EvidenceWriteStatus.Completed, (await ticket.Completion).PersistedEvent.EvidenceWrite.Status);
                await classification!.DrainAsync();

                var revisions = new List<EventClassificationRevision>();
                await foreach (var stored in repository.GetEventClassificationRevisionsAsync(ticket.EventId))
                    revisions.Add(stored);
                // Exactly one revision is expected for the single event.
                revision = Assert.Single(revisions);
            });

        return (revision!, classifier.Calls);
    }

    private sealed class FakeClassifier(Fault fault) : IYamNetFrameClassifier
    {
        /// <summary>
        /// Maps only the dog label to Pet, so any other label index has no category.
        /// </summary>
        private static readonly ProductLabelMapping Mapping = new(
            "test-mapping-v1", "test-mapping", [new ProductLabelMappingEntry(DogIndex, "Dog", ProductSoundCategory.Pet)]);

        public int Calls { get; private set; }

        public YamNetFrameClassifierIdentity Identity { get; } = CreateIdentity("yamnet-test-1");

        public ValueTask<YamNetFrameClassificationResult> ClassifyAsync(
            YamNetInputWindow window, CancellationToken cancellationToken = default)
        {
            // Incremented before any throw, so a failing window still counts toward the window
            // total.
            Calls++;
            if (fault == Fault.EveryWindowThrows || (fault == Fault.SecondWindowThrows && Calls == 2))
                throw new InvalidOperationException("inference failed");
            // Only the second call reports a different model version, which the pipeline treats as
            // a changed classifier snapshot and records as a failure for that window.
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
