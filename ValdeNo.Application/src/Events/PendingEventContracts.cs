/*
 * Declares the contracts for event evidence. A journaled store stages evidence into a
 * PreparedEvidence, publishes that same object, and later probes a journal segment. A cleaner
 * removes one pending event's evidence, and two enums name the probe and recovery outcomes.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

#region EvidenceWrite

public interface IPendingEventEvidenceCleaner
{
    ValueTask CleanPendingEventEvidenceAsync(
        MonitoringSessionId sessionId,
        NoiseEventId eventId,
        CancellationToken cancellationToken = default);
}

public interface IJournaledEvidenceStore
{
    ValueTask<PreparedEvidence> StageAsync(
        JournaledEvidenceStageRequest request,
        CancellationToken cancellationToken = default);

    ValueTask PublishAsync(
        PreparedEvidence preparedEvidence,
        CancellationToken cancellationToken = default);

    ValueTask<JournalEvidenceProbe> ProbeAsync(
        EvidenceJournalSegment segment,
        CancellationToken cancellationToken = default);
}

public enum JournalEvidenceProbeStatus
{
    PublishedAndVerified,
    Missing,
    PublishedUnverifiable,
    Mismatch,
    Unsafe,
    ReadFailed,
    /// <summary>
    /// This has the same value as PublishedAndVerified, which is also the enum's default of 0.
    /// </summary>
    Verified = PublishedAndVerified
}
#endregion
#region Recovery

public enum PendingEventRecoveryDisposition
{
    Recovered,
    AlreadyRecovered,
    SkippedTerminal,
    SkippedLegacy,
    Deferred,
    /// <summary>
    /// This is an alias of Recovered, so a switch cannot list both names as separate cases.
    /// </summary>
    Finalized = Recovered
}
#endregion
