/*
 * Holds one event's evidence plan: a protocol operation id, the session and event ids, and the
 * ordered segments. The constructor checks everything up front, and after that nothing changes. It
 * rejects empty ids, an empty or default segment list, null segments, and out-of-order ordinals.
 * It also rejects evidence ids not derived from the event id and ordinal, and paths that
 * EvidenceJournalProtocol does not accept.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>
/// 不可變的 evidence preparation plan。Ordinals 自零起連續，
/// 每個 segment 的 identity 與路徑皆為確定性產生。
/// </summary>
public sealed record EvidenceJournal
{
    public EvidenceJournal(
        Guid operationId,
        MonitoringSessionId sessionId,
        NoiseEventId eventId,
        ImmutableArray<EvidenceJournalSegment> segments)
    {
        if (operationId == Guid.Empty)
            throw new ArgumentException("A journal requires a non-empty protocol operation identifier.", nameof(operationId));
        if (sessionId.Value == Guid.Empty)
            throw new ArgumentException("A journal requires a non-empty session identifier.", nameof(sessionId));
        if (eventId.Value == Guid.Empty)
            throw new ArgumentException("A journal requires a non-empty event identifier.", nameof(eventId));

        // A default ImmutableArray is treated as empty, so it fails the emptiness check instead of
        // throwing later on Length.
        var safeSegments = segments.IsDefault ? ImmutableArray<EvidenceJournalSegment>.Empty : segments;
        if (safeSegments.IsEmpty)
            throw new ArgumentException("A journal requires at least one planned evidence segment.", nameof(segments));

        for (var index = 0; index < safeSegments.Length; index++)
        {
            var segment = safeSegments[index]
                ?? throw new ArgumentException("A journal cannot contain a null segment.", nameof(segments));
            // Each ordinal must equal its position, so the third segment must have Ordinal 2; this
            // is what lets GetSegment index the array by ordinal directly.
            if (segment.Ordinal != index)
                throw new ArgumentException("Journal segment ordinals must be contiguous and start at zero.", nameof(segments));
            var expectedEvidenceId = EvidenceJournalProtocol.CreateEvidenceId(eventId, index);
            // A path passes in three cases: the legacy session/event path for this exact segment,
            // any dated current-layout path, or the session/event timestamped name ending in
            // segment number index + 1.
            if (segment.EvidenceId != expectedEvidenceId
                || !EvidenceJournalProtocol.IsExpectedRelativePath(
                    segment.RelativePath,
                    sessionId,
                    eventId,
                    index,
                    expectedEvidenceId))
            {
                throw new ArgumentException("Journal segment identities and paths must be deterministic.", nameof(segments));
            }
        }

        OperationId = operationId;
        SessionId = sessionId;
        EventId = eventId;
        Segments = safeSegments;
    }

    public Guid OperationId { get; }
    public MonitoringSessionId SessionId { get; }
    public NoiseEventId EventId { get; }
    public int PlannedSegmentCount => Segments.Length;
    public ImmutableArray<EvidenceJournalSegment> Segments { get; }

    public EvidenceJournalSegment GetSegment(int ordinal)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);
        // Valid ordinals run from 0 to PlannedSegmentCount - 1; anything outside that range throws
        // ArgumentOutOfRangeException.
        if (ordinal >= Segments.Length)
            throw new ArgumentOutOfRangeException(nameof(ordinal));
        return Segments[ordinal];
    }
}
