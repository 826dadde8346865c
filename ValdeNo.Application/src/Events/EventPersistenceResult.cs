using System.Collections.Immutable;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>
/// Reports the ledger-committed event and the storage evidence outcome by named views.
/// </summary>
/// <remarks>
/// <see cref="PersistedEvent"/> owns the terminal evidence state and zero, partial, or complete
/// evidence list. This type deliberately does not add a second mutable copy of that state.
/// </remarks>
public sealed record EventPersistenceResult
{
    /// <summary>Creates a persistence result whose terminal evidence outcome matches the planned segment count.</summary>
    /// <param name="persistedEvent">The event record returned by the storage ledger.</param>
    /// <param name="plannedEvidenceSegmentCount">The finalized segment count planned before writing began.</param>
    /// <param name="wasCanceled">Whether user cancellation requested an in-progress evidence write to stop.</param>
    /// <param name="storageWriteAdmission">
    /// The immutable evidence-storage admission decision, when ledger-owned admission was required.
    /// </param>
    /// <param name="eventRecordedAuditAndOutboxCommittedAtomically">
    /// Whether the event ledger row, its redacted History-center audit row, and its deferred
    /// relay/diagnostics outbox row were committed by one durable ledger transaction.
    /// </param>
    public EventPersistenceResult(
        NoiseEvent persistedEvent,
        int plannedEvidenceSegmentCount,
        bool wasCanceled,
        StorageWriteAdmissionResult? storageWriteAdmission = null,
        bool eventRecordedAuditAndOutboxCommittedAtomically = false)
    {
        // At least one segment must always be planned, so a Failed outcome means that nothing from
        // a non-empty plan was written.
        ArgumentNullException.ThrowIfNull(persistedEvent);
        ArgumentOutOfRangeException.ThrowIfLessThan(plannedEvidenceSegmentCount, 1);
        EvidenceWriteStatus status = persistedEvent.EvidenceWrite.Status;
        int writtenCount = persistedEvent.Evidence.Length;
        // Each terminal status must match the written count. Completed needs exactly the planned
        // count. Partial needs a count strictly between 0 and the plan; with 3 planned, only 1 or
        // 2 qualify. Failed needs zero. Any other status counts as non-terminal and is rejected.
        bool consistent = status switch
        {
            EvidenceWriteStatus.Completed => writtenCount == plannedEvidenceSegmentCount,
            EvidenceWriteStatus.Partial => writtenCount > 0 && writtenCount < plannedEvidenceSegmentCount,
            EvidenceWriteStatus.Failed => writtenCount == 0,
            _ => false,
        };
        // Rejecting here means every constructed result holds counts that agree with the event's
        // own evidence state.
        if (!consistent)
        {
            throw new ArgumentException(
                "A persistence result requires a terminal evidence outcome consistent with the planned segment count.",
                nameof(persistedEvent));
        }

        PersistedEvent = persistedEvent;
        PlannedEvidenceSegmentCount = plannedEvidenceSegmentCount;
        // This is a snapshot of the evidence length at construction. Evidence and EvidenceWrite
        // below read through to PersistedEvent, so that state is not copied again.
        WrittenEvidenceSegmentCount = writtenCount;
        // Cancellation is recorded separately from the status. It is not checked against the
        // status, so a canceled write may still end as Completed, Partial or Failed.
        WasCanceled = wasCanceled;
        StorageWriteAdmission = storageWriteAdmission;
        EventRecordedAuditAndOutboxCommittedAtomically = eventRecordedAuditAndOutboxCommittedAtomically;
    }

    /// <summary>Gets the event record returned by the storage ledger.</summary>
    public NoiseEvent PersistedEvent { get; }

    /// <summary>Gets the finalized segment count planned before writing began.</summary>
    public int PlannedEvidenceSegmentCount { get; }

    /// <summary>Gets the number of evidence segments committed by the storage boundary.</summary>
    public int WrittenEvidenceSegmentCount { get; }

    /// <summary>Gets whether user cancellation requested an in-progress evidence write to stop.</summary>
    public bool WasCanceled { get; }

    /// <summary>Gets the evidence-storage admission decision, when one was required.</summary>
    public StorageWriteAdmissionResult? StorageWriteAdmission { get; }

    /// <summary>Gets whether the event, audit and outbox rows were committed in one ledger transaction.</summary>
    public bool EventRecordedAuditAndOutboxCommittedAtomically { get; }

    /// <summary>Gets the named evidence-write snapshot from the persisted event.</summary>
    public EvidenceWriteSnapshot EvidenceWrite => PersistedEvent.EvidenceWrite;

    /// <summary>Gets the named evidence-segment list from the persisted event.</summary>
    public ImmutableArray<EvidenceReference> Evidence => PersistedEvent.Evidence;
}
