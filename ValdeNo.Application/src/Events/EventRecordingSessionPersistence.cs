/*
 * Defines a factory that builds an evidence journal plan from a session and a draft, and a
 * repository for that journal. The repository saves a pending event with its journal, records a
 * prepared evidence reference or a failure message for a segment, reads the journal back, and
 * finalizes an event. Per-segment calls identify a segment by event id plus ordinal.
 */
namespace ValdeNo.Application.Events;

public interface IEventEvidenceJournalPlanFactory
{
    EvidenceJournal CreatePlan(
        ValdeNo.Core.Monitoring.MonitoringSessionId sessionId,
        EventRecordingDraft draft);
}

public interface IEventEvidenceJournalRepository
{
    ValueTask SavePendingWithJournalAsync(
        ValdeNo.Core.Monitoring.NoiseEvent pendingEvent,
        EvidenceJournal journal,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the prepared evidence for the segment identified by event id and ordinal.
    /// </summary>
    ValueTask RecordPreparedAsync(
        ValdeNo.Core.Monitoring.NoiseEventId eventId,
        int ordinal,
        ValdeNo.Core.Monitoring.EvidenceReference preparedEvidence,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the failure message for the same event-and-ordinal segment.
    /// </summary>
    ValueTask RecordAttemptFailureAsync(
        ValdeNo.Core.Monitoring.NoiseEventId eventId,
        int ordinal,
        string failureDetail,
        CancellationToken cancellationToken = default);

    ValueTask<EvidenceJournal> GetJournalAsync(
        ValdeNo.Core.Monitoring.NoiseEventId eventId,
        CancellationToken cancellationToken = default);

    ValueTask FinalizeFromJournalAsync(
        ValdeNo.Core.Monitoring.NoiseEvent finalizedEvent,
        CancellationToken cancellationToken = default);
}
