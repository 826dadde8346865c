using ValdeNo.Core.Ports;

namespace ValdeNo.Application.Events;

// The journal owns restart state, path adjacency, and final state transitions; the media
// adapters remain deliberately ignorant of domain detections. A request therefore proves that
// its in-memory PCM matches the immutable segment before the storage port ever sees it.
/// <summary>
/// Pairs a reserved journal segment with blocks already known to occupy that exact interval.
/// </summary>
public sealed record JournaledEvidenceStageRequest
{
    /// <summary>
    /// Creates a request, rejecting PCM belonging to a different clip file or time interval.
    /// </summary>
    public JournaledEvidenceStageRequest(
        EvidenceJournalSegment segment,
        EvidenceWriteRequest writeRequest)
    {
        ArgumentNullException.ThrowIfNull(segment);
        ArgumentNullException.ThrowIfNull(writeRequest);
        // Reading the first and last block assumes the write request never holds an empty block
        // list.
        if (writeRequest.Format != segment.Format ||
            writeRequest.Blocks[0].StartedAt != segment.StartedAt ||
            writeRequest.Blocks[^1].EndedAt != segment.EndedAt)
        {
            throw new ArgumentException(
                "The staged PCM must match the journal segment's immutable format and interval.",
                nameof(writeRequest));
        }

        Segment = segment;
        WriteRequest = writeRequest;
    }

    /// <summary>Gets the durable segment describing the destination file.</summary>
    public EvidenceJournalSegment Segment { get; }

    /// <summary>Gets the immutable PCM to write.</summary>
    public EvidenceWriteRequest WriteRequest { get; }

    /// <summary>Gets the deterministic invisible staged file for this destination.</summary>
    public string PartialRelativePath =>
        EvidenceJournalProtocol.CreatePartialRelativePath(Segment.RelativePath);
}
