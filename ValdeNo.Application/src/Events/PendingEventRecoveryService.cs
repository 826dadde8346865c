/*
 * Turns events left pending by an earlier runtime into terminal events, or reports why each one is
 * left alone. Legacy and already-terminal events are skipped, though terminal ones first get
 * best-effort cleanup of partial evidence. Pending modern events are finalized from their evidence
 * journal when the repository and evidence store support journals. Per-event work is kept in a
 * lock-guarded dictionary of tasks keyed by event id, so repeated or concurrent RecoverAsync calls
 * for one event await a single shared task instead of probing and committing twice. Any doubt
 * during journal recovery ends as Deferred and drops the task entry so a later pass can retry.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

namespace ValdeNo.Application.Events;

/// <summary>
/// Converts pending records left by an earlier runtime into explicit terminal failures.
/// A monitoring owner must run this after acquiring its single monitoring lease and
/// before creating a new active event or resuming normal monitoring work.
/// </summary>
public sealed class PendingEventRecoveryService
{
    /// <summary>
    /// Detail text placed in the Failed evidence-write snapshot built by CreateFailedRecoveryEvent.
    /// </summary>
    public const string FailureDetail =
        "Evidence writing was unfinished when the previous monitoring runtime stopped.";

    private readonly IMonitoringRepository _repository;
    /// <summary>
    /// Optional capabilities, each null when no supplied object implements it; a null journal
    /// repository or journaled store makes every pending event Deferred.
    /// </summary>
    private readonly IEventEvidenceJournalRepository? _journalRepository;
    private readonly IJournaledEvidenceStore? _journaledEvidenceStore;
    private readonly IPendingEventEvidenceCleaner? _evidenceCleaner;
    private readonly IEventTerminalCommitRepository? _terminalCommitRepository;
    /// <summary>
    /// Guards _recoveryTasks only; no probing or committing runs while it is held.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Successful recoveries stay registered so later lookups report AlreadyRecovered, while
    /// deferred or failed ones are removed so the event can be retried.
    /// </summary>
    private readonly Dictionary<NoiseEventId, Task<JournalRecoveryWorkResult>> _recoveryTasks = [];

    public PendingEventRecoveryService(
        IMonitoringRepository repository,
        IPendingEventEvidenceCleaner? evidenceCleaner = null,
        IJournaledEvidenceStore? journaledEvidenceStore = null)
    {
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
        // Journal reading and atomic terminal commits are found by type tests on the repository,
        // not passed in separately.
        _journalRepository = repository as IEventEvidenceJournalRepository;
        // Either optional argument can fill both roles: one object implementing the store and the
        // cleaner may be passed as just one argument, and an explicitly passed argument wins over
        // the cast.
        _journaledEvidenceStore = journaledEvidenceStore
            ?? evidenceCleaner as IJournaledEvidenceStore;
        _evidenceCleaner = evidenceCleaner
            ?? journaledEvidenceStore as IPendingEventEvidenceCleaner;
        _terminalCommitRepository = repository as IEventTerminalCommitRepository;
    }

    public async ValueTask<ImmutableArray<PendingEventRecoveryResult>> RecoverAsync(
        IEnumerable<NoiseEvent> existingEvents)
    {
        // Only the sequence is checked here; a null element throws inside the loop, after earlier
        // events may already have been committed.
        ArgumentNullException.ThrowIfNull(existingEvents);

        ImmutableArray<PendingEventRecoveryResult>.Builder results =
            ImmutableArray.CreateBuilder<PendingEventRecoveryResult>();

        foreach (NoiseEvent existingEvent in existingEvents)
        {
            ArgumentNullException.ThrowIfNull(existingEvent, nameof(existingEvents));

            // Terminal events, legacy ones included, get partial-evidence cleanup before being
            // classified; cleanup errors are swallowed.
            if (existingEvent.EvidenceWrite.Status != EvidenceWriteStatus.Unattempted)
            {
                await CleanTerminalRecoveryPartialsAsync(
                    existingEvent.SessionId,
                    existingEvent.Id).ConfigureAwait(false);
            }

            // Legacy events are never finalized and are reported as legacy even when their write
            // is still unattempted, so this test must come before the terminal test.
            if (existingEvent.Metadata.Availability == EventMetadataAvailability.CapturedLegacy)
            {
                results.Add(new PendingEventRecoveryResult(
                    existingEvent,
                    PendingEventRecoveryDisposition.SkippedLegacy,
                    FailedRecoveryEvent: null));
                continue;
            }

            if (existingEvent.EvidenceWrite.Status != EvidenceWriteStatus.Unattempted)
            {
                results.Add(new PendingEventRecoveryResult(
                    existingEvent,
                    PendingEventRecoveryDisposition.SkippedTerminal,
                    FailedRecoveryEvent: null));
                continue;
            }

            // Reuses work already registered for this id by this or a concurrent call, before the
            // journal is read again.
            Task<JournalRecoveryWorkResult>? recoveryTask = GetExistingRecovery(existingEvent.Id);
            if (recoveryTask is not null)
            {
                // If the shared task ended with an exception, the await rethrows it and the whole
                // RecoverAsync call stops.
                JournalRecoveryWorkResult workResult = await recoveryTask.ConfigureAwait(false);
                if (workResult.IsDeferred)
                {
                    results.Add(new PendingEventRecoveryResult(
                        existingEvent,
                        PendingEventRecoveryDisposition.Deferred,
                        FailedRecoveryEvent: null));
                    continue;
                }

                // Reported AlreadyRecovered because another call started this recovery.
                NoiseEvent finalizedEvent = workResult.FinalizedEvent
                    ?? throw new InvalidOperationException(
                        "A completed journal recovery must return a terminal event.");

                results.Add(new PendingEventRecoveryResult(
                    existingEvent,
                    PendingEventRecoveryDisposition.AlreadyRecovered,
                    finalizedEvent));
                continue;
            }

            // Without both journal capabilities nothing is written and the event stays pending.
            if (_journalRepository is null || _journaledEvidenceStore is null)
            {
                results.Add(new PendingEventRecoveryResult(
                    existingEvent,
                    PendingEventRecoveryDisposition.Deferred,
                    FailedRecoveryEvent: null));
                continue;
            }

            // Recovery takes no cancellation; every storage call uses CancellationToken.None.
            EvidenceJournal? journal = await _journalRepository
                .GetJournalAsync(existingEvent.Id, CancellationToken.None)
                .ConfigureAwait(false);

            // With no journal there is nothing to verify, so the event is left pending rather than
            // marked failed.
            if (journal is null)
            {
                results.Add(new PendingEventRecoveryResult(
                    existingEvent,
                    PendingEventRecoveryDisposition.Deferred,
                    FailedRecoveryEvent: null));
                continue;
            }

            (Task<JournalRecoveryWorkResult> recovery, bool startsRecovery) = GetOrStartRecovery(
                existingEvent,
                journal);

            // Another caller may have registered a task between the earlier lookup and
            // GetOrStartRecovery, in which case startsRecovery is false and that caller's task is
            // awaited.
            JournalRecoveryWorkResult journalRecovery = await recovery.ConfigureAwait(false);
            if (journalRecovery.IsDeferred)
            {
                results.Add(new PendingEventRecoveryResult(
                    existingEvent,
                    PendingEventRecoveryDisposition.Deferred,
                    FailedRecoveryEvent: null));
                continue;
            }

            NoiseEvent terminalEvent = journalRecovery.FinalizedEvent
                ?? throw new InvalidOperationException(
                    "A completed journal recovery must return a terminal event.");
            // Only the caller that registered the task reports Finalized; every other caller
            // sharing it reports AlreadyRecovered.
            results.Add(new PendingEventRecoveryResult(
                existingEvent,
                startsRecovery
                    ? PendingEventRecoveryDisposition.Finalized
                    : PendingEventRecoveryDisposition.AlreadyRecovered,
                terminalEvent));
        }

        // One result per input event, in input order.
        return results.ToImmutable();
    }

    /// <summary>
    /// Creates the immutable terminal failure state for a pending event.
    /// It is retained for existing contract tests and adapters that only have a repository.
    /// Runtime recovery uses the atomic event-plus-audit path whenever the repository supports it.
    /// </summary>
    public static NoiseEvent CreateFailedRecoveryEvent(NoiseEvent pendingEvent)
    {
        // Accepts only captured, non-legacy events whose evidence write is still unattempted.
        ArgumentNullException.ThrowIfNull(pendingEvent);
        if (pendingEvent.Metadata.Availability != EventMetadataAvailability.Captured ||
            pendingEvent.EvidenceWrite.Status != EvidenceWriteStatus.Unattempted)
        {
            throw new ArgumentException(
                "Only modern events with an unattempted evidence write can be recovered.",
                nameof(pendingEvent));
        }

        // Existing integrity flags are kept and both evidence-failure flags are added.
        EventIntegrityState integrity = pendingEvent.Integrity
            | EventIntegrityState.EvidenceIncomplete
            | EventIntegrityState.EvidenceWriteFailed;

        // Copies the metadata except for integrity and the evidence-write snapshot, which becomes
        // Failed with FailureDetail; a missing event-group id throws.
        NoiseEventMetadata metadata = new(
            pendingEvent.Metadata.EventGroupId
                ?? throw new InvalidOperationException(
                    "Captured event metadata requires an event-group identifier."),
            pendingEvent.Metadata.Timeline,
            pendingEvent.Metadata.Trigger,
            integrity,
            new EvidenceWriteSnapshot(EvidenceWriteStatus.Failed, FailureDetail),
            pendingEvent.Metadata.Estimation,
            pendingEvent.Metadata.LevelSamples);

        // The failed event keeps its identity, timing and measurements but carries no evidence and
        // no classifications.
        return new NoiseEvent(
            pendingEvent.Id,
            pendingEvent.SessionId,
            pendingEvent.StartedAtUtc,
            pendingEvent.EndedAtUtc,
            pendingEvent.StartedAt,
            pendingEvent.EndedAt,
            pendingEvent.Levels,
            pendingEvent.Device,
            pendingEvent.Calibration,
            pendingEvent.Rules,
            ImmutableArray<EvidenceReference>.Empty,
            ImmutableArray<SoundClassification>.Empty,
            metadata);
    }

    private (Task<JournalRecoveryWorkResult> Task, bool StartsRecovery) GetOrStartRecovery(
        NoiseEvent pendingEvent,
        EvidenceJournal journal)
    {
        TaskCompletionSource<JournalRecoveryWorkResult> completion;
        Task<JournalRecoveryWorkResult> task;

        // Lookup and insert share one lock, so only one caller creates the completion source for a
        // given id.
        lock (_sync)
        {
            if (_recoveryTasks.TryGetValue(pendingEvent.Id, out Task<JournalRecoveryWorkResult>? existing))
            {
                return (existing ?? throw new InvalidOperationException(
                    "A recovery task cannot be null."), false);
            }

            // Continuations of awaiting callers are not run inline when PersistRecoveryAsync
            // completes the source.
            completion = new TaskCompletionSource<JournalRecoveryWorkResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            task = completion.Task;
            _recoveryTasks.Add(pendingEvent.Id, task);
        }

        // Started after the lock is released because PersistRecoveryAsync runs synchronously up to
        // its first await; it catches every exception, so its outcome reaches callers only through
        // the completion source.
        _ = PersistRecoveryAsync(pendingEvent, journal, completion);
        return (task, true);
    }

    /// <summary>
    /// Returns a registered task, which is either still running or has completed successfully;
    /// deferred and failed tasks are already removed.
    /// </summary>
    private Task<JournalRecoveryWorkResult>? GetExistingRecovery(NoiseEventId eventId)
    {
        lock (_sync)
        {
            return _recoveryTasks.TryGetValue(eventId, out Task<JournalRecoveryWorkResult>? recovery)
                ? recovery
                : null;
        }
    }

    private async Task PersistRecoveryAsync(
        NoiseEvent pendingEvent,
        EvidenceJournal journal,
        TaskCompletionSource<JournalRecoveryWorkResult> completion)
    {
        try
        {
            // These throws go to the catch below and surface as an exception on the shared task.
            IEventEvidenceJournalRepository journalRepository = _journalRepository
                ?? throw new InvalidOperationException(
                    "Journal recovery requires a journal repository.");
            IJournaledEvidenceStore journaledEvidenceStore = _journaledEvidenceStore
                ?? throw new InvalidOperationException(
                    "Journal recovery requires a journal-aware evidence store.");

            // A journal naming another event or session is not trusted, so the event is deferred.
            if (journal.EventId != pendingEvent.Id ||
                journal.SessionId != pendingEvent.SessionId)
            {
                CompleteDeferred(pendingEvent.Id, completion);
                return;
            }

            ImmutableArray<EvidenceReference>.Builder verifiedEvidence =
                ImmutableArray.CreateBuilder<EvidenceReference>();
            List<string> missingDetails = [];

            // Segments are probed in journal order; a probe exception, an unknown status or a
            // verified result that does not match its segment stops the whole recovery as
            // Deferred, and only Missing is tolerated.
            foreach (EvidenceJournalSegment segment in journal.Segments)
            {
                JournalEvidenceProbe probe;
                try
                {
                    probe = await journaledEvidenceStore
                        .ProbeAsync(segment, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception)
                {
                    CompleteDeferred(pendingEvent.Id, completion);
                    return;
                }

                switch (probe.Status)
                {
                    case JournalEvidenceProbeStatus.Verified:
                        EvidenceReference? probedEvidence = probe.Evidence;
                        if (probedEvidence is null || !MatchesJournalSegment(probedEvidence, segment))
                        {
                            CompleteDeferred(pendingEvent.Id, completion);
                            return;
                        }

                        verifiedEvidence.Add(probedEvidence);
                        break;

                    case JournalEvidenceProbeStatus.Missing:
                        // Falls back to an ordinal-based message when the segment recorded no
                        // failure detail.
                        missingDetails.Add(
                            segment.FailureDetail
                            ?? $"Evidence segment {segment.Ordinal} was missing during journal recovery.");
                        break;

                    default:
                        CompleteDeferred(pendingEvent.Id, completion);
                        return;
                }
            }

            ImmutableArray<EvidenceReference> evidence = verifiedEvidence.ToImmutable();
            // Example: 3 planned, 2 verified and 1 missing gives Partial; 3 planned and all 3
            // missing gives Failed.
            EvidenceWriteSnapshot evidenceWrite = CreateRecoveredEvidenceWrite(
                journal.PlannedSegmentCount,
                evidence.Length,
                missingDetails);
            NoiseEvent recoveredEvent = CreateRecoveryTerminalEvent(
                pendingEvent,
                evidence,
                evidenceWrite);

            if (_terminalCommitRepository is not null)
            {
                // Recovery must use the same storage-enforced all-or-none path as live finalization.
                Core.Monitoring.AuditEntry eventRecordedMetadata =
                    await EventRecordedAuditFactory.CreateAsync(_repository, recoveredEvent)
                        .ConfigureAwait(false);
                // The audit entry and the terminal event are handed to one commit call.
                await _terminalCommitRepository.CommitTerminalEventWithAuditAsync(
                        recoveredEvent,
                        eventRecordedMetadata,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            else
            {
                // Without atomic commit support, the journal repository finalizes the event and no
                // audit entry is built here.
                await journalRepository.FinalizeFromJournalAsync(
                        recoveredEvent,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }

            // Cleanup runs only after the terminal event is durably stored, and its failures are
            // ignored.
            await CleanTerminalRecoveryPartialsAsync(
                pendingEvent.SessionId,
                pendingEvent.Id).ConfigureAwait(false);
            // The task stays registered, so later lookups for this id report AlreadyRecovered
            // instead of recovering again.
            completion.TrySetResult(new JournalRecoveryWorkResult(recoveredEvent, false));
        }
        catch (Exception exception)
        {
            // The entry is removed only if it is still this recovery's task, so a retry can start
            // fresh; every awaiting caller then receives the exception.
            lock (_sync)
            {
                if (_recoveryTasks.TryGetValue(pendingEvent.Id, out Task<JournalRecoveryWorkResult>? task) &&
                    ReferenceEquals(task, completion.Task))
                {
                    _recoveryTasks.Remove(pendingEvent.Id);
                }
            }

            completion.TrySetException(exception);
        }
    }

    private void CompleteDeferred(
        NoiseEventId eventId,
        TaskCompletionSource<JournalRecoveryWorkResult> completion)
    {
        lock (_sync)
        {
            // The reference check keeps a newer recovery registered for the same id from being
            // removed.
            if (_recoveryTasks.TryGetValue(eventId, out Task<JournalRecoveryWorkResult>? task) &&
                ReferenceEquals(task, completion.Task))
            {
                _recoveryTasks.Remove(eventId);
            }
        }

        // A null event with IsDeferred true is the deferred shape that callers test for.
        completion.TrySetResult(new JournalRecoveryWorkResult(null, true));
    }

    private async Task CleanTerminalRecoveryPartialsAsync(
        MonitoringSessionId sessionId,
        NoiseEventId eventId)
    {
        // With no cleaner configured, cleanup is skipped entirely.
        if (_evidenceCleaner is null)
        {
            return;
        }

        try
        {
            await _evidenceCleaner.CleanPendingEventEvidenceAsync(
                sessionId,
                eventId,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Never delay a durably recorded terminal result for cleanup.
        }
    }

    private static EvidenceWriteSnapshot CreateRecoveredEvidenceWrite(
        int plannedSegmentCount,
        int verifiedSegmentCount,
        List<string> missingDetails)
    {
        // A journal planning fewer than one segment throws, and in PersistRecoveryAsync that ends
        // the shared task with the exception.
        ArgumentOutOfRangeException.ThrowIfLessThan(plannedSegmentCount, 1);
        // Completed only when every planned segment was verified and none was missing.
        if (verifiedSegmentCount == plannedSegmentCount && missingDetails.Count == 0)
        {
            return new EvidenceWriteSnapshot(EvidenceWriteStatus.Completed, null);
        }

        // Example: 3 planned, 2 verified and none missing (the journal listed fewer segments)
        // gives Partial with the generic message; missing details are joined with spaces.
        string detail = missingDetails.Count == 0
            ? "Evidence journal recovery did not verify every planned segment."
            : string.Join(" ", missingDetails);
        return verifiedSegmentCount == 0
            ? new EvidenceWriteSnapshot(EvidenceWriteStatus.Failed, detail)
            : new EvidenceWriteSnapshot(EvidenceWriteStatus.Partial, detail);
    }

    private static NoiseEvent CreateRecoveryTerminalEvent(
        NoiseEvent pendingEvent,
        ImmutableArray<EvidenceReference> evidence,
        EvidenceWriteSnapshot evidenceWrite)
    {
        // The same precondition as CreateFailedRecoveryEvent, checked again because this path
        // builds the event from journal results.
        if (pendingEvent.Metadata.Availability != EventMetadataAvailability.Captured ||
            pendingEvent.EvidenceWrite.Status != EvidenceWriteStatus.Unattempted)
        {
            throw new ArgumentException(
                "Only modern pending events can be journal-finalized during recovery.",
                nameof(pendingEvent));
        }

        EventIntegrityState integrity = pendingEvent.Integrity;
        // Failure flags are added only when the snapshot reports a failure, so a Completed
        // recovery keeps the original integrity.
        if (evidenceWrite.HasFailure)
        {
            integrity |= EventIntegrityState.EvidenceIncomplete
                | EventIntegrityState.EvidenceWriteFailed;
        }

        NoiseEventMetadata metadata = new(
            pendingEvent.Metadata.EventGroupId
                ?? throw new InvalidOperationException(
                    "Captured event metadata requires an event-group identifier."),
            pendingEvent.Metadata.Timeline,
            pendingEvent.Metadata.Trigger,
            integrity,
            evidenceWrite,
            pendingEvent.Metadata.Estimation,
            pendingEvent.Metadata.LevelSamples);

        // Keeps only the verified evidence; classifications are always cleared.
        return new NoiseEvent(
            pendingEvent.Id,
            pendingEvent.SessionId,
            pendingEvent.StartedAtUtc,
            pendingEvent.EndedAtUtc,
            pendingEvent.StartedAt,
            pendingEvent.EndedAt,
            pendingEvent.Levels,
            pendingEvent.Device,
            pendingEvent.Calibration,
            pendingEvent.Rules,
            evidence,
            ImmutableArray<SoundClassification>.Empty,
            metadata);
    }

    private static bool MatchesJournalSegment(
        EvidenceReference evidence,
        EvidenceJournalSegment segment)
    {
        // A verified probe counts only when the segment had prepared material and the probe's
        // reference equals the one built from that segment.
        return segment.HasPreparedMaterial && evidence == segment.ToPreparedEvidenceReference();
    }

    /// <summary>finalizedEvent == null, isDeferred == true is a deferred result.</summary>
    private sealed record JournalRecoveryWorkResult(
        NoiseEvent? FinalizedEvent,
        bool IsDeferred);
}
