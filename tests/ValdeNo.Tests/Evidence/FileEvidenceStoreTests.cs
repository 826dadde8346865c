/*
 * Exercises FileEvidenceStore against a temporary root created for each test instance and removed
 * recursively on Dispose. Each test writes a two-block request and then checks one thing: the WAV
 * bytes read back, how verification reports a changed, shortened or deleted file, the refusal of a
 * path that leaves the root, or the journaled path where StageAsync and PublishAsync are followed
 * by ProbeAsync on a segment record.
 */
using System.Collections.Immutable;
using ValdeNo.Adapters.Evidence;
using ValdeNo.Application.Events;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Tests.Evidence;

public sealed class FileEvidenceStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdeno-evidence-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static EvidenceWriteRequest Request()
    {
        var format = new AudioFormat(8000, 1, AudioSampleFormat.Pcm16);
        // Each block holds 160 bytes of 8 kHz mono 16-bit audio, which is 80 samples. The second
        // block starts at the first block's EndedAt, so the two blocks are contiguous.
        var first = new AudioBlock(format, MonotonicTimestamp.Zero, Enumerable.Range(0, 160).Select(i => (byte)i).ToArray());
        // This block's bytes run from 255 down to 96, so its half of the file cannot be confused
        // with the first block's 0 to 159.
        var second = new AudioBlock(format, first.EndedAt, Enumerable.Range(0, 160).Select(i => (byte)(255 - i)).ToArray());
        return new EvidenceWriteRequest(MonitoringSessionId.New(), NoiseEventId.New(), format, [first, second], "event");
    }

    [Fact]
    public async Task WrittenEvidence_VerifiesAndReadsBackAsWave()
    {
        var store = new FileEvidenceStore(_root);
        var request = Request();

        var evidence = await store.WriteAsync(request);

        // A standard PCM WAV header is 44 bytes, and two 160-byte blocks add 320 data bytes,
        // giving 364 in total.
        Assert.Equal(44 + 320, evidence.ByteLength);
        Assert.True((await store.VerifyAsync(evidence)).IsValid);
        await using var stream = await store.OpenReadAsync(evidence);
        var bytes = new byte[evidence.ByteLength];
        await stream.ReadExactlyAsync(bytes);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        // Bytes 44 to 204 must equal the first block and bytes 204 to the end the second. This
        // shows the blocks are written in order, directly after the header, with no padding
        // between them.
        Assert.Equal(request.Blocks[0].Samples.ToArray(), bytes[44..204]);
        Assert.Equal(request.Blocks[1].Samples.ToArray(), bytes[204..]);
    }

    [Theory]
    [InlineData("flip", EvidenceVerificationFailure.HashMismatch)]
    [InlineData("truncate", EvidenceVerificationFailure.LengthMismatch)]
    [InlineData("delete", EvidenceVerificationFailure.FileMissing)]
    public async Task TamperedEvidence_IsRejected(string tampering, EvidenceVerificationFailure expected)
    {
        var store = new FileEvidenceStore(_root);
        var evidence = await store.WriteAsync(Request());
        var path = Path.Combine(_root, evidence.RelativePath);
        var bytes = File.ReadAllBytes(path);
        switch (tampering)
        {
            case "flip":
                // Inverting the last byte keeps the file length unchanged, so only the hash can
                // reveal the change.
                bytes[^1] ^= 0xFF;
                File.WriteAllBytes(path, bytes);
                break;
            case "truncate":
                // Cutting two bytes changes the length, and the test expects this to be reported
                // as LengthMismatch rather than HashMismatch.
                File.WriteAllBytes(path, bytes[..^2]);
                break;
            default:
                File.Delete(path);
                break;
        }

        var result = await store.VerifyAsync(evidence);

        Assert.False(result.IsValid);
        Assert.Equal(expected, result.Failure);
    }

    [Fact]
    public async Task EvidenceOutsideTheRoot_IsRejected()
    {
        var store = new FileEvidenceStore(_root);
        var evidence = await store.WriteAsync(Request());
        // This reference matches a valid one except that its relative path starts with ../, which
        // resolves above the root. Verification must report PathOutsideRoot, and OpenReadAsync
        // must throw instead of opening a file.
        var escaping = new EvidenceReference(
            evidence.Id, "../" + evidence.RelativePath, evidence.Format, evidence.ByteLength,
            evidence.Sha256, evidence.StartedAt, evidence.EndedAt);

        Assert.Equal(EvidenceVerificationFailure.PathOutsideRoot, (await store.VerifyAsync(escaping)).Failure);
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await store.OpenReadAsync(escaping));
    }

    [Fact]
    public async Task JournaledEvidence_IsStagedPublishedAndProbed()
    {
        var store = new FileEvidenceStore(_root);
        var request = Request();
        // The id and the relative path both come from the journal protocol, built from the event
        // id and segment ordinal 0, so the segment names the same file the store will stage.
        var evidenceId = EvidenceJournalProtocol.CreateEvidenceId(request.EventId, 0);
        var segment = new EvidenceJournalSegment(
            0,
            evidenceId,
            EvidenceJournalProtocol.CreateRelativePath(request.SessionId, request.EventId, 0, evidenceId),
            request.Format,
            request.Blocks[0].StartedAt,
            request.Blocks[^1].EndedAt);

        // Staging and publishing are separate calls. The probe afterwards uses a segment record
        // that carries the prepared length and hash in the PreparedForPublish state.
        var prepared = await store.StageAsync(new JournaledEvidenceStageRequest(segment, request));
        await store.PublishAsync(prepared);
        var published = new EvidenceJournalSegment(
            0, evidenceId, segment.RelativePath, segment.Format, segment.StartedAt, segment.EndedAt,
            prepared.Evidence.ByteLength, prepared.Evidence.Sha256, EvidenceJournalSegmentState.PreparedForPublish);

        var probe = await store.ProbeAsync(published);
        Assert.True(probe.IsPublishedAndVerified);
        Assert.Equal(prepared.Evidence, probe.Evidence);

        var path = Path.Combine(_root, segment.RelativePath);
        var bytes = File.ReadAllBytes(path);
        // Byte 50 lies in the audio data, past the 44-byte header. Flipping one bit there turns
        // the probe result into Mismatch.
        bytes[50] ^= 0x01;
        File.WriteAllBytes(path, bytes);
        Assert.Equal(JournalEvidenceProbeStatus.Mismatch, (await store.ProbeAsync(published)).Status);
    }
}
