using ValdeNo.Adapters.Evidence;
using ValdeNo.Application.Membership;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Tests.Application;

/// <summary>
/// The "detect and record a high-noise event" job, wired as MonitoringProductComposition wires it:
/// session runtime, persistence worker and service, SQLite repository and file evidence store.
/// </summary>
public sealed class EventRecordingJobTests : IDisposable
{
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
        Assert.True(evidence.ByteLength > 44 + RecordedSession.SampleRate * 2 * 4, "the evidence holds at least the loud span");
    }

    [Fact]
    public async Task Without_the_automatic_recording_grant_no_event_is_recorded()
    {
        var (events, _) = await RunSessionAsync(new MutableProductFeatureGate());

        Assert.Empty(events);
    }

    [Fact]
    public async Task A_capture_reopen_of_the_same_device_keeps_detecting_and_records_the_event()
    {
        var (events, _) = await RunSessionAsync(AllowAllProductFeatureGate.Instance, reopenAtBlock: 10);

        Assert.Single(events);
    }

    private async Task<(List<NoiseEvent> Events, FileEvidenceStore EvidenceStore)> RunSessionAsync(
        IProductFeatureGate gate,
        int? reopenAtBlock = null)
    {
        var events = new List<NoiseEvent>();
        FileEvidenceStore? evidenceStore = null;
        await RecordedSession.RunAsync(_directory, gate, (_, _) => null, async (repository, store, sessionId, tickets) =>
        {
            evidenceStore = store;
            foreach (var ticket in tickets)
            {
                await ticket.Completion;
            }

            await foreach (var noiseEvent in repository.GetEventsAsync(sessionId))
            {
                events.Add(noiseEvent);
            }
        }, reopenAtBlock);

        return (events, evidenceStore!);
    }
}
