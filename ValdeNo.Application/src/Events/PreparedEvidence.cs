using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>
/// A flushed staged media file and durable evidence fingerprint awaiting an explicit publish or abort.
/// </summary>
public sealed record PreparedEvidence
{
    /// <summary>Creates a prepared record for one invisible adjacent staged file.</summary>
    public PreparedEvidence(EvidenceReference evidence, string partialRelativePath)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The safety check runs first so an unsafe path is reported as such rather than as a
        // non-adjacent one.
        if (!EvidenceJournalProtocol.IsRelativePath(partialRelativePath))
        {
            throw new ArgumentException(
                "A staged partial path must be relative and safe.",
                nameof(partialRelativePath));
        }

        // Ordinal comparison keeps the staged path byte-for-byte identical to the derived one, so
        // a case variant cannot name a different file on case-sensitive storage.
        if (!string.Equals(
                partialRelativePath,
                EvidenceJournalProtocol.CreatePartialRelativePath(evidence.RelativePath),
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A staged partial path must be adjacent to its final evidence path.",
                nameof(partialRelativePath));
        }

        Evidence = evidence;
        PartialRelativePath = partialRelativePath;
    }

    /// <summary>Gets the completed metadata of the staged file.</summary>
    public EvidenceReference Evidence { get; }

    /// <summary>Gets the hidden file path to pass to an explicit media port rollback if abort is chosen.</summary>
    public string PartialRelativePath { get; }
}
