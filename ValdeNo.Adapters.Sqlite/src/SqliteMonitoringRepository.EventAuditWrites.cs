/*
 * Writes system gaps, noise events, audit entries, event outbox rows and lifecycle-audit operation
 * rows inside a caller-supplied SQLite connection and transaction. Each write tries its insert
 * first; an insert that affects no rows is treated as a clash with a stored row, which is then
 * re-read and reconciled. Reconciliation accepts an identical replay, applies the one forward
 * transition it permits (an open gap becoming closed or interrupted, or a pending event getting
 * its finalized evidence), or else throws. The validators require lifecycle and EventRecorded
 * audit entries to match the exact timestamps, epoch, subject and deterministic operation key of
 * the change they record. No method here commits or rolls back, so when a method throws, the
 * caller must deal with the transaction.
 */
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository
    : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository,
        IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository,
        IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository,
        IEventClassificationRevisionRepository, IEventReviewRevisionRepository,
        IHomeActivityDeclarationRepository, IExportSnapshotRepository,
        IMonitoringContaminationPersistenceRepository,
        ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger,
        IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool,
        IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Reads before inserting so that a gap already stored skips the parent check. A new gap is
    /// validated against its parent and inserted. A stored gap may only move from open to one
    /// terminal state, or be replayed unchanged. The open-state check runs after the insert, so a
    /// closed gap that gets inserted leads to a throw, and the caller must discard the transaction.
    /// </summary>
    private static async Task SaveSystemGapWithinTransactionAsync(SqliteConnection connection, SqliteTransaction transaction, SystemGap gap, CancellationToken cancellationToken)
    {
        var existing = await ReadSystemGapAsync(connection, transaction, gap.Id, cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            await ValidateNewSystemGapParentAsync(connection, transaction, gap, cancellationToken).ConfigureAwait(false);
            var inserted = await ExecuteNonQueryAsync(connection, transaction, InsertSystemGapSql, command =>
            {
                BindSystemGap(command, gap);
            }, cancellationToken).ConfigureAwait(false);
            if (inserted == 1)
            {
                if (!gap.IsOpen)
                {
                    throw new InvalidOperationException("A system gap must be inserted in its open lifecycle state.");
                }

                return;
            }

            // The first read found nothing, yet the insert affected no rows, so a clashing row now
            // exists. Re-reading it lets the shared reconciliation below judge it like any other
            // stored gap.
            existing = await ReadSystemGapAsync(connection, transaction, gap.Id, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("A conflicting system-gap insert did not produce a readable gap.");
        }

        var persistedGap = existing;
        // The origin fields must match whatever the lifecycle state, so a replay can never
        // retarget an existing gap id.
        if (!HasSameSystemGapOrigin(persistedGap, gap))
        {
            throw new InvalidOperationException("System gaps are immutable after their initial insert.");
        }

        // This is the only permitted change. For example, a stored Active gap with an incoming
        // ClosedNormally gap runs CloseSystemGapSql, and an incoming InterruptedUncleanly gap runs
        // InterruptSystemGapSql. Any other non-open incoming state throws.
        if (persistedGap.IsOpen && !gap.IsOpen)
        {
            int updated;
            if (gap.LifecycleState == MonitoringLifecycleState.ClosedNormally)
            {
                updated = await ExecuteNonQueryAsync(connection, transaction, CloseSystemGapSql, command =>
                {
                    BindSystemGapClose(command, gap);
                }, cancellationToken).ConfigureAwait(false);
            }
            else if (gap.LifecycleState == MonitoringLifecycleState.InterruptedUncleanly)
            {
                updated = await ExecuteNonQueryAsync(connection, transaction, InterruptSystemGapSql, command =>
                {
                    BindSystemGapInterrupted(command, gap);
                }, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                throw new InvalidOperationException("An active system gap can only move to one terminal lifecycle state.");
            }

            // An update count other than one means the stored row did not accept the transition
            // from its open state. An unknown-epoch gap gets its own message, because such a gap
            // must be marked interrupted by startup recovery and cannot be closed normally.
            if (updated != 1)
            {
                if (persistedGap.MonotonicEpoch.IsUnknown && gap.LifecycleState == MonitoringLifecycleState.ClosedNormally)
                {
                    throw new InvalidOperationException("An unknown-epoch system gap migrated before v6 cannot be normally closed; startup recovery must mark it interrupted.");
                }

                throw new InvalidOperationException("The system gap could not transition from its open lifecycle state.");
            }

            return;
        }

        // This point is reached when both gaps are open or the stored gap is already closed. An
        // exact replay passes, but reopening a closed gap or changing how it closed throws.
        if (!SystemGapsAreEquivalent(persistedGap, gap))
        {
            throw new InvalidOperationException("A closed system gap cannot be modified or reopened.");
        }
    }

    /// <summary>
    /// Inserts a new pending event, or reconciles an incoming snapshot with the stored one.
    /// Reconciliation either accepts an identical replay or finalizes the evidence by adding only
    /// the new rows.
    /// </summary>
    private static async Task SaveEventWithinTransactionAsync(SqliteConnection connection, SqliteTransaction transaction, NoiseEvent noiseEvent, CancellationToken cancellationToken)
    {
        var inserted = await ExecuteNonQueryAsync(connection, transaction, InsertEventSql, command =>
        {
            BindEvent(command, noiseEvent);
        }, cancellationToken).ConfigureAwait(false);
        // A fresh row must be a pending event with no evidence or classifications. Its child rows
        // and its high-noise occurrence link are written in the same transaction.
        if (inserted == 1)
        {
            ValidateNewEventInsert(noiseEvent);
            await InsertEventChildrenAsync(connection, transaction, noiseEvent, cancellationToken).ConfigureAwait(false);
            await EnsureEventOccurrenceLinkWithinTransactionAsync(connection, transaction, noiseEvent, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The insert clashed, so the stored event decides the outcome. ValidateEventWrite either
        // throws or returns Idempotent or FinalizeEvidenceWrite.
        var existing = await ReadEventAsync(connection, transaction, noiseEvent.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("A conflicting event insert did not produce a readable event.");
        var disposition = ValidateEventWrite(existing, noiseEvent);
        // The occurrence link is ensured before the idempotent return, so a replay can still add a
        // missing link.
        await EnsureEventOccurrenceLinkWithinTransactionAsync(connection, transaction, noiseEvent, cancellationToken).ConfigureAwait(false);
        if (disposition == EventWriteDisposition.Idempotent)
        {
            return;
        }

        // Finalization must find exactly one row still in its pending state. Otherwise a second
        // finalization would go through silently.
        ValidateFinalizedEventEvidence(noiseEvent);
        var finalized = await ExecuteNonQueryAsync(connection, transaction, FinalizeEventEvidenceWriteSql, command =>
        {
            Add(command, "$eventId", ToId(noiseEvent.Id));
            Add(command, "$metadataJson", SqliteEntityCodec.SerializeEventMetadata(noiseEvent.Metadata));
        }, cancellationToken).ConfigureAwait(false);
        if (finalized != 1)
        {
            throw new InvalidOperationException("The noise event could not be finalized from its pending lifecycle state.");
        }

        // ValidateEventWrite has already shown that the stored evidence is a prefix, so only the
        // tail is appended and each row keeps its position. For example, with 2 stored and 5
        // incoming references, indices 2, 3 and 4 are inserted.
        for (var index = existing.Evidence.Length; index < noiseEvent.Evidence.Length; index++)
        {
            var evidence = noiseEvent.Evidence[index];
            await ExecuteNonQueryAsync(connection, transaction, InsertEvidenceSql, command =>
            {
                BindEvidence(command, noiseEvent.Id, index, evidence);
            }, cancellationToken).ConfigureAwait(false);
        }

        // Classifications are written only when none were stored. If some were stored,
        // ValidateEventWrite has already required them to be equal, so inserting them again is
        // skipped.
        if (existing.Classifications.IsEmpty)
        {
            for (var index = 0; index < noiseEvent.Classifications.Length; index++)
            {
                var classification = noiseEvent.Classifications[index];
                await ExecuteNonQueryAsync(connection, transaction, InsertClassificationSql, command =>
                {
                    BindClassification(command, noiseEvent.Id, index, classification);
                }, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Commits the terminal form of an event through its evidence journal. The journal row is
    /// deleted in the same transaction as the event update, so both take effect together or not at
    /// all.
    /// </summary>
    private static async Task FinalizeTerminalEventWithinTransactionAsync(SqliteConnection connection, SqliteTransaction transaction, NoiseEvent finalizedEvent, bool allowMissingJournalFinalization, CancellationToken cancellationToken)
    {
        var journal = await ReadEvidenceJournalAsync(connection, transaction, finalizedEvent.Id, cancellationToken).ConfigureAwait(false);
        if (journal is null)
        {
            // With no journal row, the pending event must still exist. A snapshot identical to the
            // stored one counts as an already completed commit and returns.
            var pendingEvent = await ReadEventAsync(connection, transaction, finalizedEvent.Id, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("A terminal event commit requires an existing pending event.");
            if (ValidateEventWrite(pendingEvent, finalizedEvent) == EventWriteDisposition.Idempotent)
            {
                return;
            }

            // Finalizing a different snapshot with no journal is allowed only when the caller opts
            // in through allowMissingJournalFinalization.
            if (!allowMissingJournalFinalization)
            {
                throw new InvalidOperationException("A missing journal cannot finalize a different event snapshot.");
            }

            await SaveEventWithinTransactionAsync(connection, transaction, finalizedEvent, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The journal is checked against the final event before anything is written, so a
        // mismatched journal fails before the save.
        ValidateJournalFinalization(journal, finalizedEvent);
        await SaveEventWithinTransactionAsync(connection, transaction, finalizedEvent, cancellationToken).ConfigureAwait(false);
        var deleted = await ExecuteNonQueryAsync(connection, transaction, DeleteEvidenceJournalSql, command =>
        {
            Add(command, "$eventId", ToId(finalizedEvent.Id));
        }, cancellationToken).ConfigureAwait(false);
        // Exactly one journal row must be deleted. Zero rows would mean the journal disappeared
        // between the read above and this delete.
        if (deleted != 1)
        {
            throw new InvalidOperationException("The finalized event journal could not be deleted.");
        }
    }

    /// <summary>
    /// Appends an audit entry idempotently. When the insert clashes, an entry with the same id is
    /// accepted only if it equals the incoming one under ==. Otherwise an entry with the same
    /// operation key is accepted if it records the same operation. Callers should use the returned
    /// entry, which may be the stored one.
    /// </summary>
    private static async Task<AuditEntry> AppendAuditWithinTransactionAsync(SqliteConnection connection, SqliteTransaction transaction, AuditEntry entry, CancellationToken cancellationToken)
    {
        var inserted = await ExecuteNonQueryAsync(connection, transaction, InsertAuditSql, command =>
        {
            BindAudit(command, entry);
        }, cancellationToken).ConfigureAwait(false);
        if (inserted == 1)
        {
            return entry;
        }

        // The id clash is checked first, so reusing an id for different content throws before the
        // operation key is looked at.
        var existingById = await ReadAuditByIdAsync(connection, transaction, entry.Id, cancellationToken).ConfigureAwait(false);
        if (existingById is not null)
        {
            if (existingById == entry)
            {
                return existingById;
            }

            throw new InvalidOperationException("An audit identifier cannot be reused for a different entry.");
        }

        // A retry that carries a new id but the same operation key returns the stored entry with
        // its original id, instead of a duplicate.
        var operationKey = entry.OperationKey;
        if (operationKey is not null)
        {
            var existingByKey = await ReadAuditByOperationKeyAsync(connection, transaction, operationKey, cancellationToken).ConfigureAwait(false);
            if (existingByKey is not null && AuditsRepresentSameOperation(existingByKey, entry))
            {
                return existingByKey;
            }

            if (existingByKey is not null)
            {
                throw new InvalidOperationException("An audit operation key cannot be reused for a different operation.");
            }
        }

        // The insert affected no rows, yet neither the id nor the operation key matched a stored
        // entry, so the cause of the clash cannot be reconciled here.
        throw new InvalidOperationException("The audit entry could not be inserted or reconciled with an existing entry.");
    }

    /// <summary>
    /// Enqueues one outbox delivery per EventRecorded audit, keyed by the audit's operation key. A
    /// replay with identical event, audit and enqueue time is accepted.
    /// </summary>
    private static async Task EnsureEventOutboxWithinTransactionAsync(SqliteConnection connection, SqliteTransaction transaction, NoiseEventId eventId, AuditEntry eventRecordedAudit, CancellationToken cancellationToken)
    {
        var operationKey = eventRecordedAudit.OperationKey
            ?? throw new InvalidOperationException("A terminal event outbox entry requires an audit operation key.");
        var inserted = await ExecuteNonQueryAsync(connection, transaction, InsertEventOutboxSql, command =>
        {
            Add(command, "$operationKey", operationKey);
            Add(command, "$eventId", ToId(eventId));
            Add(command, "$auditId", ToId(eventRecordedAudit.Id));
            // The enqueue time is the audit's OccurredAtUtc stored as UTC ticks. The
            // reconciliation below compares against that same value.
            Add(command, "$enqueuedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(eventRecordedAudit.OccurredAtUtc));
            Add(command, "$state", 0);
        }, cancellationToken).ConfigureAwait(false);
        if (inserted == 1)
        {
            return;
        }

        var existing = await ReadEventOutboxItemAsync(connection, transaction, operationKey, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("A conflicting outbox insert did not produce a readable delivery.");
        // The state column is not compared, so a stored row whose state has moved on from 0 still
        // matches a replay.
        if (existing.EventId != eventId
            || existing.AuditId != eventRecordedAudit.Id
            || existing.EnqueuedAtUtc != eventRecordedAudit.OccurredAtUtc)
        {
            throw new InvalidOperationException("An event outbox operation key cannot be reused for different delivery content.");
        }
    }

    /// <summary>
    /// Records which entity and lifecycle action an audit operation key belongs to. A replay must
    /// match the kind, id, action and audit id exactly.
    /// </summary>
    private static async Task EnsureLifecycleAuditOperationWithinTransactionAsync(SqliteConnection connection, SqliteTransaction transaction, LifecycleAuditEntityKind entityKind, Guid entityId, AuditAction lifecycleAction, AuditEntry persistedAudit, CancellationToken cancellationToken)
    {
        // An empty Guid is rejected because it would not identify any entity.
        if (entityId == Guid.Empty)
        {
            throw new ArgumentException("A lifecycle audit operation requires a non-empty entity identifier.", nameof(entityId));
        }

        var operationKey = persistedAudit.OperationKey
            ?? throw new InvalidOperationException("A lifecycle audit operation requires an audit operation key.");
        var inserted = await ExecuteNonQueryAsync(connection, transaction, InsertLifecycleAuditOperationSql, command =>
        {
            Add(command, "$operationKey", operationKey);
            Add(command, "$entityKind", (int)entityKind);
            // The entity id is stored in the "N" form, 32 hex digits with no hyphens, which
            // matches the subject ids used by the lifecycle audits.
            Add(command, "$entityId", entityId.ToString("N"));
            Add(command, "$lifecycleAction", (int)lifecycleAction);
            Add(command, "$auditId", ToId(persistedAudit.Id));
        }, cancellationToken).ConfigureAwait(false);
        if (inserted == 1)
        {
            return;
        }

        var existing = await ReadLifecycleAuditOperationAsync(connection, transaction, operationKey, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("A conflicting lifecycle audit operation insert did not produce a readable operation.");
        if (existing.EntityKind != entityKind
            || existing.EntityId != entityId
            || existing.LifecycleAction != lifecycleAction
            || existing.AuditId != persistedAudit.Id)
        {
            throw new InvalidOperationException("A lifecycle audit operation key cannot be reused for different durable content.");
        }
    }

    /// <summary>
    /// Derives the audit a session change must carry. An Active session expects SessionStarted at
    /// its start timestamps, and a ClosedNormally session expects SessionStopped at its end
    /// timestamps.
    /// </summary>
    private static void ValidateSessionLifecycleAudit(MonitoringSession session, AuditEntry lifecycleAudit)
    {
        var expectedAction = session.LifecycleState switch
        {
            MonitoringLifecycleState.Active => AuditAction.SessionStarted,
            MonitoringLifecycleState.ClosedNormally => AuditAction.SessionStopped,
            _ => throw new ArgumentException("Atomic lifecycle-audit commits support normal session inserts and normal session closes only.", nameof(session)),
        };
        // The action comes from LifecycleState, but the timestamps are chosen by IsOpen. A closed
        // session without end values throws instead of falling back to its start.
        var expectedOccurredAtUtc = session.IsOpen
            ? session.StartedAtUtc
            : session.EndedAtUtc ?? throw new ArgumentException("A closed session requires an end timestamp.", nameof(session));
        var expectedOccurredAt = session.IsOpen
            ? session.StartedAt
            : session.EndedAt ?? throw new ArgumentException("A closed session requires a monotonic end timestamp.", nameof(session));
        ValidateLifecycleAudit(lifecycleAudit, expectedAction, "monitoring-session", session.Id.Value, expectedOccurredAtUtc, expectedOccurredAt, session.MonotonicEpoch, nameof(lifecycleAudit));
    }

    /// <summary>
    /// Works like the session check: an Active gap expects SystemGapOpened at its start, a
    /// ClosedNormally gap expects SystemGapClosed at its end, and an interrupted gap is rejected.
    /// </summary>
    private static void ValidateSystemGapLifecycleAudit(SystemGap gap, AuditEntry lifecycleAudit)
    {
        var expectedAction = gap.LifecycleState switch
        {
            MonitoringLifecycleState.Active => AuditAction.SystemGapOpened,
            MonitoringLifecycleState.ClosedNormally => AuditAction.SystemGapClosed,
            _ => throw new ArgumentException("Atomic lifecycle-audit commits support normal system-gap inserts and normal system-gap closes only.", nameof(gap)),
        };
        var expectedOccurredAtUtc = gap.IsOpen
            ? gap.StartedAtUtc
            : gap.EndedAtUtc ?? throw new ArgumentException("A closed system gap requires an end timestamp.", nameof(gap));
        var expectedOccurredAt = gap.IsOpen
            ? gap.StartedAt
            : gap.EndedAt ?? throw new ArgumentException("A closed system gap requires a monotonic end timestamp.", nameof(gap));
        ValidateLifecycleAudit(lifecycleAudit, expectedAction, "system-gap", gap.Id.Value, expectedOccurredAtUtc, expectedOccurredAt, gap.MonotonicEpoch, nameof(lifecycleAudit));
    }

    /// <summary>
    /// Checks the action, both timestamps, the epoch, the subject and then the operation key, in
    /// that order. Each failure throws ArgumentException under the caller's parameter name.
    /// </summary>
    private static void ValidateLifecycleAudit(AuditEntry audit, AuditAction expectedAction, string expectedSubjectType, Guid expectedSubjectId, DateTimeOffset expectedOccurredAtUtc, MonotonicTimestamp expectedOccurredAt, MonotonicEpochId expectedEpoch, string parameterName)
    {
        if (audit.Action != expectedAction)
        {
            throw new ArgumentException("The lifecycle audit action does not match the lifecycle mutation.", parameterName);
        }

        if (audit.OccurredAtUtc != expectedOccurredAtUtc || audit.OccurredAt != expectedOccurredAt)
        {
            throw new ArgumentException("The lifecycle audit must use the lifecycle mutation's exact timestamp.", parameterName);
        }

        if (audit.MonotonicEpoch != expectedEpoch)
        {
            throw new ArgumentException("The lifecycle audit must use the lifecycle mutation's monotonic epoch.", parameterName);
        }

        // Both strings use ordinal comparison, and the subject id must be the Guid in "N" form, so
        // a hyphenated or upper-cased id fails.
        if (!string.Equals(audit.SubjectType, expectedSubjectType, StringComparison.Ordinal)
            || !string.Equals(audit.SubjectId, expectedSubjectId.ToString("N"), StringComparison.Ordinal))
        {
            throw new ArgumentException("The lifecycle audit must name its exact lifecycle subject.", parameterName);
        }

        // The key is rebuilt from the action and subject id, so two audits of the same lifecycle
        // change always share one key.
        var expectedOperationKey = MonitoringLifecycleAuditOperation.CreateOperationKey(expectedAction, expectedSubjectId);
        if (!string.Equals(audit.OperationKey, expectedOperationKey, StringComparison.Ordinal))
        {
            throw new ArgumentException("The lifecycle audit must use its deterministic operation key.", parameterName);
        }
    }

    /// <summary>
    /// Checks, without any database access, that a terminal event and its EventRecorded audit agree
    /// before an atomic commit. The event must also pass the persistence rules and be in a terminal
    /// evidence-write state.
    /// </summary>
    private static void ValidateTerminalEventCommit(NoiseEvent terminalEvent, AuditEntry eventRecordedAudit)
    {
        ValidateEventForPersistence(terminalEvent);
        if (!IsTerminalEvidenceWriteStatus(terminalEvent.EvidenceWrite.Status))
        {
            throw new ArgumentException("An atomic terminal commit requires a terminal evidence-write state.", nameof(terminalEvent));
        }

        if (eventRecordedAudit.Action != AuditAction.EventRecorded)
        {
            throw new ArgumentException("An atomic terminal commit requires an EventRecorded audit entry.", nameof(eventRecordedAudit));
        }

        // Both the wall-clock and the monotonic end timestamps must equal the audit's timestamps
        // exactly.
        if (eventRecordedAudit.OccurredAtUtc != terminalEvent.EndedAtUtc || eventRecordedAudit.OccurredAt != terminalEvent.EndedAt)
        {
            throw new ArgumentException("The EventRecorded audit must use the terminal event's exact end timestamps.", nameof(eventRecordedAudit));
        }

        if (!string.Equals(eventRecordedAudit.SubjectType, "noise-event", StringComparison.Ordinal))
        {
            throw new ArgumentException("The EventRecorded audit must use the noise-event subject type.", nameof(eventRecordedAudit));
        }

        // Normalizing and then requiring the result to equal the raw key rejects any key that
        // normalization would change. A null key throws first.
        var normalizedOperationKey = NormalizeOperationKey(
            eventRecordedAudit.OperationKey
                ?? throw new ArgumentException("An atomic terminal commit requires an audit operation key.", nameof(eventRecordedAudit)),
            nameof(eventRecordedAudit));
        if (!string.Equals(normalizedOperationKey, eventRecordedAudit.OperationKey, StringComparison.Ordinal))
        {
            throw new ArgumentException("The audit operation key must already be normalized.", nameof(eventRecordedAudit));
        }

        if (!string.Equals(eventRecordedAudit.SubjectId, ToId(terminalEvent.Id), StringComparison.Ordinal))
        {
            throw new ArgumentException("The EventRecorded audit must name the terminal event as its subject.", nameof(eventRecordedAudit));
        }

        // The deterministic form is "event-recorded:" followed by ToId of the event id. For event
        // E the key must equal "event-recorded:" plus ToId(E).
        var expectedOperationKey = CreateEventRecordedOperationKey(terminalEvent.Id);
        if (!string.Equals(normalizedOperationKey, expectedOperationKey, StringComparison.Ordinal))
        {
            throw new ArgumentException("The EventRecorded audit must use the terminal event's deterministic operation key.", nameof(eventRecordedAudit));
        }
    }

    /// <summary>
    /// Reads the owning session inside the transaction and matches the audit's epoch to it. A
    /// missing session throws.
    /// </summary>
    private static async Task ValidateTerminalEventAuditSessionBindingAsync(SqliteConnection connection, SqliteTransaction transaction, NoiseEvent terminalEvent, AuditEntry eventRecordedAudit, CancellationToken cancellationToken)
    {
        var session = await ReadSessionAsync(connection, transaction, terminalEvent.SessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("A terminal event commit requires its owning monitoring session.");
        // An owning session with an unknown epoch requires an audit with an unknown epoch, and the
        // audit cannot claim any known epoch.
        if (session.MonotonicEpoch.IsUnknown)
        {
            if (!eventRecordedAudit.MonotonicEpoch.IsUnknown)
            {
                throw new ArgumentException("A terminal event owned by a legacy unknown-epoch session requires an unknown-epoch audit.", nameof(eventRecordedAudit));
            }

            return;
        }

        // A session with a known epoch requires the audit to carry that same epoch. The explicit
        // IsUnknown test also rejects an unknown epoch on the audit.
        if (eventRecordedAudit.MonotonicEpoch.IsUnknown || eventRecordedAudit.MonotonicEpoch != session.MonotonicEpoch)
        {
            throw new ArgumentException("A terminal event audit must use the owning session's known monotonic epoch.", nameof(eventRecordedAudit));
        }
    }

    private static string CreateEventRecordedOperationKey(NoiseEventId eventId)
    {
        return "event-recorded:" + ToId(eventId);
    }

    /// <summary>
    /// Compares every field except Id, so two entries created for one operation under different ids
    /// still count as the same. A stored entry with a null key never matches.
    /// </summary>
    private static bool AuditsRepresentSameOperation(AuditEntry existing, AuditEntry incoming)
    {
        return existing.OperationKey is not null
            && string.Equals(existing.OperationKey, incoming.OperationKey, StringComparison.Ordinal)
            && existing.OccurredAtUtc == incoming.OccurredAtUtc
            && existing.OccurredAt == incoming.OccurredAt
            && existing.MonotonicEpoch == incoming.MonotonicEpoch
            && existing.Action == incoming.Action
            && string.Equals(existing.SubjectType, incoming.SubjectType, StringComparison.Ordinal)
            && string.Equals(existing.SubjectId, incoming.SubjectId, StringComparison.Ordinal)
            && string.Equals(existing.Detail, incoming.Detail, StringComparison.Ordinal)
            && string.Equals(existing.Actor, incoming.Actor, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only metadata marked Available can be written. A pending event, with status NotAttempted,
    /// must carry no evidence or classifications, and every other status must pass the
    /// finalized-evidence checks.
    /// </summary>
    private static void ValidateEventForPersistence(NoiseEvent noiseEvent)
    {
        if (noiseEvent.Metadata.Availability != EventMetadataAvailability.Available)
        {
            throw new InvalidOperationException("Legacy noise-event metadata is read-only and cannot be written through the monitoring repository.");
        }

        if (noiseEvent.Metadata.EvidenceWrite.Status == EvidenceWriteStatus.NotAttempted)
        {
            if (!noiseEvent.Evidence.IsEmpty || !noiseEvent.Classifications.IsEmpty)
            {
                throw new InvalidOperationException("A pending noise event cannot publish evidence references or classifications before evidence finalization.");
            }

            return;
        }

        ValidateFinalizedEventEvidence(noiseEvent);
    }

    /// <summary>
    /// A new event row must start pending and empty. Evidence and classifications are added only
    /// later through finalization.
    /// </summary>
    private static void ValidateNewEventInsert(NoiseEvent noiseEvent)
    {
        if (noiseEvent.Metadata.Availability != EventMetadataAvailability.Available
            || noiseEvent.Metadata.EvidenceWrite.Status != EvidenceWriteStatus.NotAttempted
            || !noiseEvent.Evidence.IsEmpty
            || !noiseEvent.Classifications.IsEmpty)
        {
            throw new InvalidOperationException("A modern noise event must first be persisted with NotAttempted evidence state and no evidence or classifications.");
        }
    }

    /// <summary>
    /// Decides what to do with a write to an existing event. With the same status, the
    /// evidence-write data, integrity, evidence and classifications must all be equal, and the
    /// result is Idempotent. With a different status, the transition must be allowed, the stored
    /// evidence must be a prefix of the incoming evidence, and any stored classifications must be
    /// unchanged, and the result is FinalizeEvidenceWrite.
    /// </summary>
    private static EventWriteDisposition ValidateEventWrite(NoiseEvent existing, NoiseEvent incoming)
    {
        if (!HasSameImmutableEventContent(existing, incoming))
        {
            throw new InvalidOperationException("Noise-event snapshots are immutable after their initial insert.");
        }

        var existingStatus = existing.Metadata.EvidenceWrite.Status;
        var incomingStatus = incoming.Metadata.EvidenceWrite.Status;
        if (existingStatus == incomingStatus)
        {
            if (existing.Metadata.EvidenceWrite != incoming.Metadata.EvidenceWrite
                || existing.Metadata.Integrity != incoming.Metadata.Integrity
                || !SequenceEqual<EvidenceReference>(existing.Evidence, incoming.Evidence)
                || !SequenceEqual<SoundClassification>(existing.Classifications, incoming.Classifications))
            {
                throw new InvalidOperationException("Published noise-event evidence, classifications, and evidence-write state cannot be replaced.");
            }

            return EventWriteDisposition.Idempotent;
        }

        // Whether the status change is allowed is decided by IsAllowedEvidenceWriteTransition on
        // the two metadata values.
        if (!IsAllowedEvidenceWriteTransition(existing.Metadata, incoming.Metadata))
        {
            throw new InvalidOperationException("Noise-event evidence-write state only permits NotAttempted finalization.");
        }

        // For example, stored evidence [a, b] accepts incoming [a, b, c], but rejects [a, c] or
        // [b].
        if (!IsPrefix<EvidenceReference>(existing.Evidence, incoming.Evidence))
        {
            throw new InvalidOperationException("Published noise-event evidence cannot be removed or replaced during finalization.");
        }

        // Classifications may be supplied for the first time during finalization, but once stored
        // they must reappear unchanged.
        if (!existing.Classifications.IsEmpty
            && !SequenceEqual<SoundClassification>(existing.Classifications, incoming.Classifications))
        {
            throw new InvalidOperationException("Published noise-event classifications cannot be replaced during finalization.");
        }

        return EventWriteDisposition.FinalizeEvidenceWrite;
    }

    /// <summary>
    /// Covers everything except the evidence-write state, integrity, evidence and classifications,
    /// which are the parts finalization may change.
    /// </summary>
    private static bool HasSameImmutableEventContent(NoiseEvent existing, NoiseEvent incoming)
    {
        return existing.Id == incoming.Id
            && existing.SessionId == incoming.SessionId
            && existing.StartedAtUtc == incoming.StartedAtUtc
            && existing.EndedAtUtc == incoming.EndedAtUtc
            && existing.StartedAt == incoming.StartedAt
            && existing.EndedAt == incoming.EndedAt
            && existing.Levels == incoming.Levels
            && existing.Device == incoming.Device
            && existing.Calibration == incoming.Calibration
            && existing.Rules == incoming.Rules
            && existing.Metadata.Availability == incoming.Metadata.Availability
            && existing.Metadata.EventGroupId == incoming.Metadata.EventGroupId
            && existing.Metadata.Timeline == incoming.Metadata.Timeline
            && existing.Metadata.Trigger == incoming.Metadata.Trigger
            && existing.Metadata.Estimation == incoming.Metadata.Estimation
            && existing.Metadata.MonitoredHighNoiseOccurrenceId == incoming.Metadata.MonitoredHighNoiseOccurrenceId
            && SequenceEqual<LevelSample>(existing.Metadata.LevelSamples, incoming.Metadata.LevelSamples);
    }

    /// <summary>
    /// Compares the start-time identity of a session, which leaves out its lifecycle state and end
    /// timestamps. A session that differs only by being closed still matches.
    /// </summary>
    private static bool HasSameSessionOrigin(MonitoringSession existing, MonitoringSession incoming)
    {
        return existing.Id == incoming.Id
            && existing.StartedAtUtc == incoming.StartedAtUtc
            && existing.StartedAt == incoming.StartedAt
            && existing.MonotonicEpoch == incoming.MonotonicEpoch
            && existing.Device == incoming.Device
            && existing.Calibration == incoming.Calibration
            && existing.Rules == incoming.Rules
            && existing.Estimation == incoming.Estimation
            && string.Equals(existing.ApplicationVersion, incoming.ApplicationVersion, StringComparison.Ordinal);
    }
}
