/*
 * Runs a monitoring session through the RecordedSession harness, with no classification worker,
 * and reads back the recorded events. Loud then quiet input must yield one event whose audio
 * evidence verifies. A gate without the automatic-recording grant must yield none, and reopening
 * capture mid-session must still yield one. A separate check splits three 10 ms blocks at 44.1 kHz
 * under a 17 ms ceiling. It confirms the planner drops and duplicates no frames where a cut leaves
 * a tick of rounding.
 */
using System.Collections.Immutable;
using ValdeNo.Adapters.Evidence;
using ValdeNo.Application.Events;
using ValdeNo.Application.Membership;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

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
        // Beyond the 44-byte WAV header the file must hold more than SampleRate × 2 × 4 bytes,
        // which at two bytes per frame is four seconds of audio.
        Assert.True(evidence.ByteLength > 44 + RecordedSession.SampleRate * 2 * 4, "the evidence holds at least the loud span");
    }

    [Fact]
    public async Task Without_the_automatic_recording_grant_no_event_is_recorded()
    {
        // A MutableProductFeatureGate constructed like this grants nothing, so detection runs but
        // nothing is recorded.
        var (events, _) = await RunSessionAsync(new MutableProductFeatureGate());

        Assert.Empty(events);
    }

    [Fact]
    public void Evidence_split_at_44100_Hz_keeps_a_whole_block_after_a_cut_one_in_the_same_segment()
    {
        // 10 ms blocks; a 17 ms ceiling cuts the second block and leaves the third whole in the
        // second segment, where the cut piece's end may differ by a tick from the block's start.
        var format = new AudioFormat(44100, 1, AudioSampleFormat.Pcm16);
        // Each block is 441 frames (10 ms at 44,100 Hz) of 16-bit mono, so 882 bytes. Each next
        // block starts at the previous EndedAt, so the three are contiguous.
        var blocks = ImmutableArray.CreateBuilder<AudioBlock>();
        var startedAt = new MonotonicTimestamp(TimeSpan.Zero);
        for (var index = 0; index < 3; index++)
        {
            blocks.Add(new AudioBlock(format, startedAt, new byte[441 * 2].ToImmutableArray()));
            startedAt = blocks[^1].EndedAt;
        }

        // 17 ms at 44.1 kHz is 749.7 frames, so the ceiling falls inside a frame of the second
        // block.
        var segments = EvidenceSegmentPlanner.Split(blocks.ToImmutable(), TimeSpan.FromMilliseconds(17));

        Assert.Equal(2, segments.Length);
        // 3 × 441 = 1,323 frames in total, so the cut neither lost nor duplicated frames.
        Assert.Equal(3 * 441, segments.Sum(segment => segment.Blocks.Sum(block => block.FrameCount)));
    }

    [Fact]
    public async Task A_capture_reopen_of_the_same_device_keeps_detecting_and_records_the_event()
    {
        // The harness reopens capture of the same device at block 10, partway through the run.
        var (events, _) = await RunSessionAsync(AllowAllProductFeatureGate.Instance, reopenAtBlock: 10);

        Assert.Single(events);
    }

    private async Task<(List<NoiseEvent> Events, FileEvidenceStore EvidenceStore)> RunSessionAsync(
        IProductFeatureGate gate,
        int? reopenAtBlock = null)
    {
        var events = new List<NoiseEvent>();
        FileEvidenceStore? evidenceStore = null;
        // The factory returns null, so no classification worker runs in these sessions.
        await RecordedSession.RunAsync(_directory, gate, (_, _) => null, async (repository, store, sessionId, tickets) =>
        {
            evidenceStore = store;
            // Each ticket's completion is awaited so every event is persisted before the
            // repository is read.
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
