/*
 * Checks that a retention candidate agrees with the evidence references it lists before building
 * the event. The constructor first treats an uninitialised reference array as empty and sums the
 * reference lengths. It then rejects the candidate when its reported size or its has-references
 * flag disagrees with that list. It keeps the candidate, the normalised array and the summed byte
 * count.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Storage;

/// <summary>
/// Exact lifecycle transition computed from physically-ready immutable evidence.
/// </summary>
public sealed record StorageRetentionEvent
{
    public StorageRetentionEvent(
        StorageRetentionCandidate candidate,
        ImmutableArray<EvidenceReference> evidence)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // A default ImmutableArray throws on enumeration and on IsEmpty, so it is replaced by
        // Empty before either is used.
        var normalizedEvidence = evidence.IsDefault
            ? ImmutableArray<EvidenceReference>.Empty
            : evidence;
        long observedEvidenceBytes = 0;
        foreach (var reference in normalizedEvidence)
        {
            ArgumentNullException.ThrowIfNull(reference, nameof(evidence));
            // The checked sum throws OverflowException rather than wrapping to a negative total.
            observedEvidenceBytes = checked(observedEvidenceBytes + reference.ByteLength);
        }

        // For example, references of 1000 and 2500 bytes require EvidenceBytes to be 3500. A
        // permanently deleted candidate skips this check, but StoredEvidenceBytes still records
        // the reference total.
        if (candidate.State != StorageEvidenceState.PermanentlyDeleted
            && candidate.EvidenceBytes != observedEvidenceBytes)
            throw new ArgumentException(
                "The current physical evidence size must equal the immutable evidence-reference total.",
                nameof(candidate));

        // The flag must be true exactly when at least one reference is present.
        if (candidate.HasEvidenceReferences != !normalizedEvidence.IsEmpty)
            throw new ArgumentException(
                "The lifecycle candidate must report whether immutable evidence references exist.",
                nameof(candidate));

        Candidate = candidate;
        Evidence = normalizedEvidence;
        StoredEvidenceBytes = observedEvidenceBytes;
    }

    public StorageRetentionCandidate Candidate { get; }

    /// <summary>
    /// References of the evidence represented by <see cref="Candidate"/>.
    /// </summary>
    public ImmutableArray<EvidenceReference> Evidence { get; }

    public long StoredEvidenceBytes { get; }
}
