using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Events;

/// <summary>
/// The immutable description of one reserved evidence file keyed by the identifier used by events and clips.
/// </summary>
public sealed record EvidenceJournalSegment
{
    /// <summary>Creates a journal segment, optionally with its staged PCM byte length and SHA-256.</summary>
    public EvidenceJournalSegment(
        int ordinal,
        EvidenceId evidenceId,
        string relativePath,
        AudioFormat format,
        MonotonicTimestamp startedAt,
        MonotonicTimestamp endedAt,
        long? byteLength = null,
        string? sha256 = null,
        EvidenceJournalSegmentState state = EvidenceJournalSegmentState.Planned,
        string? failureDetail = null)
    {
        // A zero ordinal is accepted, so ordinals count from zero as the first chronological
        // segment of an event.
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);
        if (evidenceId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A journal segment requires a non-empty evidence identifier.",
                nameof(evidenceId));
        }

        ArgumentNullException.ThrowIfNull(format);
        if (!EvidenceJournalProtocol.IsRelativePath(relativePath))
        {
            throw new ArgumentException(
                "A journal segment requires a safe relative evidence path.",
                nameof(relativePath));
        }

        // Equal start and end is allowed, so an empty interval can be journaled; only a reversed
        // one is rejected.
        if (endedAt < startedAt)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endedAt),
                "A journal segment cannot end before it starts.");
        }

        if (!Enum.IsDefined(state))
        {
            throw new ArgumentOutOfRangeException(nameof(state));
        }

        // Length and hash arrive together from one flush and fingerprint, so a record holding only
        // one of them is refused rather than half-trusted on resume.
        bool hasWriteResult = byteLength.HasValue;
        bool hasHash = !string.IsNullOrWhiteSpace(sha256);
        if (hasWriteResult != hasHash)
        {
            throw new ArgumentException(
                "Prepared evidence length and hash must be recorded together.",
                nameof(byteLength));
        }

        if (hasWriteResult && byteLength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(byteLength));
        }

        // Only the published path needs the write result; Planned and AttemptFailed segments may
        // still carry one from an earlier attempt.
        if (state == EvidenceJournalSegmentState.PreparedForPublish && !hasWriteResult)
        {
            throw new ArgumentException(
                "A prepared journal segment requires a length and hash.",
                nameof(state));
        }

        // Whitespace-only detail counts as absent, so it cannot satisfy the failed-state rule and
        // is not kept on other states.
        string? normalizedFailureDetail = string.IsNullOrWhiteSpace(failureDetail)
            ? null
            : failureDetail.Trim();
        if (state == EvidenceJournalSegmentState.AttemptFailed
            && normalizedFailureDetail is null)
        {
            throw new ArgumentException(
                "A failed journal segment requires a diagnostic detail.",
                nameof(failureDetail));
        }

        if (state != EvidenceJournalSegmentState.AttemptFailed
            && normalizedFailureDetail is not null)
        {
            throw new ArgumentException(
                "Only failed journal segments may carry a diagnostic detail.",
                nameof(failureDetail));
        }

        // Building an EvidenceReference up front applies its own checks to the tuple, so
        // ToPreparedEvidenceReference later cannot throw from that constructor for a value
        // accepted here.
        if (hasWriteResult)
        {
            _ = new EvidenceReference(
                evidenceId,
                relativePath,
                format,
                byteLength!.Value,
                sha256!,
                startedAt,
                endedAt);
        }

        Ordinal = ordinal;
        EvidenceId = evidenceId;
        RelativePath = relativePath;
        Format = format;
        StartedAt = startedAt;
        EndedAt = endedAt;
        ByteLength = byteLength;
        // The hash is stored upper-cased so two segments or probes with the same digest compare
        // equal whatever case the caller supplied.
        Sha256 = hasHash ? sha256!.ToUpperInvariant() : null;
        State = state;
        FailureDetail = normalizedFailureDetail;
    }

    /// <summary>Gets the durable chronological order within the event.</summary>
    public int Ordinal { get; }

    /// <summary>Gets the stable event/clip identity of the file.</summary>
    public EvidenceId EvidenceId { get; }

    /// <summary>Gets the relative media path under the capture evidence root.</summary>
    public string RelativePath { get; }

    /// <summary>Gets the immutable PCM frame description.</summary>
    public AudioFormat Format { get; }

    /// <summary>Gets the first captured frame in the segment.</summary>
    public MonotonicTimestamp StartedAt { get; }

    /// <summary>Gets the exclusive end of the segment.</summary>
    public MonotonicTimestamp EndedAt { get; }

    /// <summary>Gets the recorded staged file length in bytes; null before a successful flush and fingerprint.</summary>
    public long? ByteLength { get; }

    /// <summary>Gets the recorded staged file hash; null before a successful flush and fingerprint.</summary>
    public string? Sha256 { get; }

    /// <summary>Gets the durable state used to resume or replay this segment.</summary>
    public EvidenceJournalSegmentState State { get; }

    /// <summary>Gets the redacted diagnostic recorded when a transient attempt failed.</summary>
    public string? FailureDetail { get; }

    /// <summary>Gets whether this segment can be reconstructed as verifiable evidence.</summary>
    public bool HasPreparedMaterial => ByteLength is not null && Sha256 is not null;

    /// <summary>
    /// Converts the durable tuple into immutable evidence metadata, rejecting an incomplete attempt.
    /// </summary>
    /// <exception cref="InvalidOperationException">The segment was planned but no PCM was prepared.</exception>
    public EvidenceReference ToPreparedEvidenceReference()
    {
        // HasPreparedMaterial follows the state-independent pair, so a Planned or failed segment
        // with a recorded write result can still be converted.
        if (!HasPreparedMaterial)
        {
            throw new InvalidOperationException(
                "The journal segment has no durable prepared evidence fingerprint.");
        }

        return new EvidenceReference(
            EvidenceId,
            RelativePath,
            Format,
            ByteLength!.Value,
            Sha256!,
            StartedAt,
            EndedAt);
    }
}
