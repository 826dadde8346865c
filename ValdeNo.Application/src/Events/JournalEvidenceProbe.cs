using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>
/// The independent result of checking an evidence file without deleting or truncating anything.
/// </summary>
/// <param name="Status">Whether and how the exact promised file is present.</param>
/// <param name="Evidence">Verified metadata only when <paramref name="Status"/> is fully verified.</param>
public sealed record JournalEvidenceProbe(
    JournalEvidenceProbeStatus Status,
    EvidenceReference? Evidence = null)
{
    /// <summary>Gets whether the published final file matches its complete promised fingerprint.</summary>
    public bool IsPublishedAndVerified => Status == JournalEvidenceProbeStatus.PublishedAndVerified;
}
