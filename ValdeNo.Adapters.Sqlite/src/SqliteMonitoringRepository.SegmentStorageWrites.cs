/*
 * Records evidence-journal segment outcomes, sound-response terminal transitions, outbox
 * acknowledgements, pending events with their evidence journals, storage retention changes and
 * operation-history retention revisions in SQLite. Each public method checks its arguments first,
 * then does its reads and writes inside a callback given to ExecuteWriteAsync, which hands every
 * step the same connection, transaction and token. Several methods read the current row first and
 * return without writing when the requested outcome is already stored, so repeating a call with
 * identical input succeeds. Conditional UPDATE statements report how many rows they changed; any
 * count other than one is treated as a refused transition, either by throwing or by returning
 * false. Audit entries are appended in the same transaction as the change they describe.
 */
#pragma warning disable CA1031
using System.Collections.Immutable;
using System.Text.Json;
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

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// SQLite-backed monitoring persistence implementing all output ports in a single cohesive repository.
/// </summary>
public sealed partial class SqliteMonitoringRepository
    : IMonitoringRepository,
      IAuditOperationLookup,
      IEventEvidenceJournalRepository,
      IStorageRetentionRepository,
      IMonitoringLifecycleRecoveryRepository,
      IMonitoringLifecycleAuditRepository,
      IEventTerminalCommitRepository,
      IEventClassificationRevisionRepository,
      IEventReviewRevisionRepository,
      IHomeActivityDeclarationRepository,
      IExportSnapshotRepository,
      IMonitoringContaminationPersistenceRepository,
      ISoundResponsePersistenceRepository,
      ISoundResponseDailyLimitLedger,
      IMonitoredHighNoiseOccurrenceRepository,
      IMonitoredHighNoiseOccurrenceDurableSpool,
      IMonitoredLevelMinuteAggregateRepository,
      IDisposable,
      IAsyncDisposable
{
    /// <summary>
    /// Marks one planned segment as failed without mutating its prepared evidence identity.
    /// </summary>
    /// <param name="eventId">The governed event identifier.</param>
    /// <param name="ordinal">The segment ordinal.</param>
    /// <param name="failureDetail">Normalized non-empty failure detail.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>A task that completes after the failure is recorded.</returns>
    public async Task RecordSegmentAttemptFailureAsync(
        NoiseEventId eventId,
        int ordinal,
        string failureDetail,
        CancellationToken cancellationToken)
    {
        // The detail is trimmed before its length is checked, so "  disk full  " is stored as
        // "disk full" (9 characters). A detail made only of whitespace trims to length 0 and is
        // rejected, as is anything longer than 1024 characters after trimming.
        ArgumentNullException.ThrowIfNull(failureDetail);
        string normalizedFailureDetail = failureDetail.Trim();
        if (normalizedFailureDetail.Length == 0 || normalizedFailureDetail.Length > 1024)
        {
            throw new ArgumentOutOfRangeException(
                nameof(failureDetail),
                "A journal attempt failure requires one to 1024 normalized characters.");
        }

        // The journal read and the conditional update run in one write callback, so the state
        // check below and the update see the same transaction.
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            EvidenceJournal? journal = await ReadEvidenceJournalAsync(connection, transaction, eventId, token)
                .ConfigureAwait(false);
            // A failure can only be recorded against a journal that already exists for the event;
            // no journal is ever created here.
            if (journal is null)
            {
                throw new InvalidOperationException("A journal attempt failure requires an active journal.");
            }

            EvidenceJournalSegment segment = journal.GetSegment(ordinal);
            // A repeat of the same failure with byte-for-byte equal detail (ordinal comparison)
            // returns without writing. A segment already marked failed but with a different detail
            // does not return here and goes on to the update.
            if (segment.State == EvidenceJournalSegmentState.AttemptFailed &&
                string.Equals(segment.FailureDetail, normalizedFailureDetail, StringComparison.Ordinal))
            {
                return;
            }

            // States are bound as their integer enum values, so the statement compares stored rows
            // against those numbers; changing the enum's numeric values would change which rows it
            // matches.
            int updated = await ExecuteNonQueryAsync(connection, transaction, UpdateEvidenceJournalAttemptFailureSql, command =>
            {
                Add(command, "$eventId", ToId(eventId));
                Add(command, "$ordinal", ordinal);
                Add(command, "$failureDetail", normalizedFailureDetail);
                Add(command, "$attemptFailedState", (int)EvidenceJournalSegmentState.AttemptFailed);
                Add(command, "$plannedState", (int)EvidenceJournalSegmentState.Planned);
                Add(command, "$preparedState", (int)EvidenceJournalSegmentState.PreparedForPublish);
            }, token).ConfigureAwait(false);

            // Zero changed rows means the statement matched no segment row under its conditions.
            // This surfaces to the caller as an InvalidOperationException rather than a silent
            // no-op.
            if (updated != 1)
            {
                throw new InvalidOperationException(
                    "The journal segment failure could not be recorded.");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Records that isolated prepared material exists without assigning the segment its expected identity.
    /// </summary>
    public async Task MarkSegmentPreparedAsync(
        NoiseEventId eventId,
        int ordinal,
        EvidenceReference preparedEvidence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(preparedEvidence);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // A missing journal throws before any segment lookup.
            EvidenceJournalSegment segment = (await ReadEvidenceJournalAsync(connection, transaction, eventId, token)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("A prepared evidence fingerprint requires an active journal."))
                .GetSegment(ordinal);
            // Validation runs before the state checks, so evidence it refuses is refused even on a
            // call that would otherwise be an idempotent repeat.
            ValidatePreparedEvidence(segment, preparedEvidence);
            // An already prepared segment accepts only a repeat of identical evidence, which
            // returns without writing. Different evidence throws, so a prepared byte length and
            // SHA-256 cannot be overwritten.
            if (segment.State == EvidenceJournalSegmentState.PreparedForPublish)
            {
                if (segment.ToPreparedEvidenceReference() != preparedEvidence)
                {
                    throw new InvalidOperationException(
                        "A prepared journal segment cannot be replaced with different evidence.");
                }

                return;
            }

            // A segment in another state, for example one whose later attempt failed, may still
            // hold prepared material. It can only be re-prepared with that same evidence. A
            // segment with no prepared material accepts any evidence that passed validation.
            if (segment.HasPreparedMaterial && segment.ToPreparedEvidenceReference() != preparedEvidence)
            {
                throw new InvalidOperationException(
                    "A failed journal attempt cannot replace previously prepared evidence.");
            }

            // Byte length and SHA-256 are written together with the PreparedForPublish state.
            // Planned and AttemptFailed are bound as well, alongside the target state.
            int updated = await ExecuteNonQueryAsync(connection, transaction, UpdateEvidenceJournalPreparedSql, command =>
            {
                Add(command, "$eventId", ToId(eventId));
                Add(command, "$ordinal", ordinal);
                Add(command, "$byteLength", preparedEvidence.ByteLength);
                Add(command, "$sha256", preparedEvidence.Sha256);
                Add(command, "$preparedState", (int)EvidenceJournalSegmentState.PreparedForPublish);
                Add(command, "$plannedState", (int)EvidenceJournalSegmentState.Planned);
                Add(command, "$attemptFailedState", (int)EvidenceJournalSegmentState.AttemptFailed);
            }, token).ConfigureAwait(false);

            // No changed row means the update did not apply, and the method throws instead of
            // reporting success.
            if (updated != 1)
            {
                throw new InvalidOperationException(
                    "The journal segment could not be marked prepared.");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Appends one atomic lifecycle transition and its companion audit entry.
    /// </summary>
    /// <param name="record">The terminal lifecycle record with persisted provenance.</param>
    /// <param name="state">The lifecycle state to persist.</param>
    /// <param name="action">The companion audit action.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>A task that completes after the durable transition and audit entry.</returns>
    public async Task RecordSoundResponseTerminalStateAsync(
        Application.SoundResponse.Persistence.SoundResponseTerminalRecord record,
        SoundResponsePersistedOperationState state,
        AuditAction action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);

        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // The query matches an operation whose trigger_candidate_id is the literal 'removed'
            // and which has no transition rows at all. Such an operation makes the whole call a
            // no-op: no transition, no audit and no redaction is written.
            object? existingOperation = await ExecuteScalarAsync(
                connection,
                transaction,
                @"SELECT operation_id
FROM sound_response_operations
WHERE operation_id=$operationId
  AND trigger_candidate_id='removed'
  AND NOT EXISTS (
      SELECT 1 FROM sound_response_operation_transitions
      WHERE operation_id=$operationId);",
                command =>
                {
                    Add(command, "$operationId", ToCompactId(record.OperationId));
                },
                token).ConfigureAwait(false);
            if (existingOperation is not null)
            {
                return;
            }

            // The transition, the audit entry and the redaction run in this order inside one
            // transaction. Redaction runs last, after both rows have been built from the record's
            // own values rather than from the stored operation.
            await AppendSoundResponseTransitionAsync(
                connection,
                transaction,
                record.OperationId,
                record.Ordinal,
                state,
                record.OccurredAtUtc,
                record.OccurredAtMonotonicTicks,
                ToCompactId(record.MonotonicEpochId),
                record.Detail,
                token,
                record.StopReason).ConfigureAwait(false);
            // The audit reuses the record's UTC time, monotonic ticks and epoch, so the transition
            // and its audit entry describe the same instant.
            await AppendAuditWithinTransactionAsync(
                connection,
                transaction,
                CreateSoundResponseAudit(
                    record.AuditId,
                    record.OccurredAtUtc,
                    record.OccurredAtMonotonicTicks,
                    record.MonotonicEpochId,
                    action,
                    record.OperationId,
                    record.Detail,
                    record.Actor,
                    "sound-response:terminal:"),
                token).ConfigureAwait(false);
            await RedactTerminalSoundResponseOperationWithinTransactionAsync(
                connection,
                transaction,
                record.OperationId,
                token).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async ValueTask<bool> AcknowledgeEventOutboxAsync(
        string operationKey,
        DateTimeOffset deliveredAtUtc,
        CancellationToken cancellationToken)
    {
        // Null, empty or whitespace-only keys are rejected before trimming. Any other key is
        // trimmed and then used for both the update and the fallback lookup.
        if (string.IsNullOrWhiteSpace(operationKey))
        {
            throw new ArgumentException("An outbox operation key is required.", nameof(operationKey));
        }

        // Only a zero offset is accepted. 12:00+02:00 is rejected even though it names a valid
        // instant, so the caller must convert to UTC first.
        if (deliveredAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(deliveredAtUtc), "Delivery timestamps must be UTC.");
        }

        string normalizedOperationKey = operationKey.Trim();
        // Set only when this call moves the row from pending to delivered, so a repeated
        // acknowledgement returns false rather than true.
        bool acknowledged = false;
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            int updated = await ExecuteNonQueryAsync(
                connection,
                transaction,
                UpdateEventOutboxDeliveredSql,
                command =>
                {
                    Add(command, "$operationKey", normalizedOperationKey);
                    Add(command, "$deliveredAtUtcTicks", SqliteEntityCodec.ToUtcTicks(deliveredAtUtc));
                    Add(command, "$pendingState", (int)EventOutboxDeliveryState.Pending);
                    Add(command, "$deliveredState", (int)EventOutboxDeliveryState.Delivered);
                },
                token).ConfigureAwait(false);
            // Exactly one changed row is a first-time acknowledgement.
            if (updated == 1)
            {
                acknowledged = true;
                return;
            }

            // With no row changed, the stored item decides the outcome. A missing item throws. An
            // item already Delivered is a harmless repeat and returns false. An item still in any
            // other state means the update was refused, which throws.
            EventOutboxItem? existing = await ReadEventOutboxItemAsync(
                connection,
                transaction,
                normalizedOperationKey,
                token).ConfigureAwait(false)
                ?? throw new InvalidOperationException("An outbox acknowledgement requires an existing delivery.");
            if (existing.State != EventOutboxDeliveryState.Delivered)
            {
                throw new InvalidOperationException(
                    "An outbox delivery could not be acknowledged from its pending state.");
            }
        }, cancellationToken);
        return acknowledged;
    }

    /// <summary>
    /// Journals the operation, records its planned files, and inserts the pending event atomically.
    /// </summary>
    /// <param name="pendingEvent">The open routing-only event.</param>
    /// <param name="plan">The exact planned material and segments.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>A task that completes when the event is visibly pending.</returns>
    public async Task SavePendingEventWithJournalAsync(
        NoiseEvent pendingEvent,
        EvidenceJournal plan,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pendingEvent);
        ArgumentNullException.ThrowIfNull(plan);
        // The plan is the planned journal itself; its constructor already refused an invalid plan.
        EvidenceJournal journal = plan;

        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // The event row is written before the journal is checked, so a retry also passes
            // through the event save again in this transaction.
            await SaveEventWithinTransactionAsync(connection, transaction, pendingEvent, token).ConfigureAwait(false);
            EvidenceJournal? existing = await ReadEvidenceJournalAsync(connection, transaction, pendingEvent.Id, token)
                .ConfigureAwait(false);
            // When a journal already exists, an equivalent plan returns without inserting
            // segments, because the first attempt already wrote them. A differing plan throws.
            if (existing is not null)
            {
                // An exact pending-event retry can safely reuse the journal created by the first attempt.
                if (!JournalPlansAreEquivalent(existing, journal))
                {
                    throw new InvalidOperationException(
                        "The existing evidence journal does not match the pending event plan.");
                }

                return;
            }

            // A return value other than one is handled below as a possible concurrent insert
            // rather than as success.
            int inserted = await ExecuteNonQueryAsync(
                connection,
                transaction,
                InsertEvidenceJournalSql,
                command => BindEvidenceJournal(command, journal),
                token).ConfigureAwait(false);
            if (inserted != 1)
            {
                // Another process may have committed the same pending event after the
                // read above. Accepting only a plan-equivalent journal preserves exact
                // retry safety while still failing a genuine replacement attempt.
                EvidenceJournal? concurrent = await ReadEvidenceJournalAsync(
                    connection,
                    transaction,
                    pendingEvent.Id,
                    token)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException(
                        "A conflicting journal insert did not produce a readable journal.");

                if (!JournalPlansAreEquivalent(concurrent, journal))
                {
                    throw new InvalidOperationException(
                        "The concurrently inserted journal does not match the pending event plan.");
                }

                return;
            }

            // Segments are inserted only when this call inserted the journal row. Their
            // affected-row counts are discarded, so a segment insert that changes nothing is not
            // detected here.
            foreach (EvidenceJournalSegment segment in journal.Segments)
            {
                _ = await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    InsertEvidenceJournalSegmentSql,
                    command => BindEvidenceJournalSegment(command, journal.EventId, segment),
                    token).ConfigureAwait(false);
            }
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> UpdateEventStorageExpectationAsync(
        NoiseEventId eventId,
        bool isLocked,
        AuditEntry auditEntry,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(auditEntry);
        // Stays false when the conditional update matches no row, in which case no audit entry is
        // written.
        bool changed = false;
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // Awaited first in the same transaction, so the lock update below operates on whatever
            // retention state it establishes for the event.
            await EnsureRetentionStateAsync(connection, transaction, eventId, token).ConfigureAwait(false);
            int updated = await ExecuteNonQueryAsync(
                connection,
                transaction,
                UpdateRetentionLockSql,
                command =>
                {
                    Add(command, "$eventId", ToId(eventId));
                    // The lock flag is stored as 1 or 0. Retained and InRecycleBin are bound so
                    // the statement can compare the row's storage state against them.
                    Add(command, "$isLocked", isLocked ? 1 : 0);
                    Add(command, "$retainedState", (int)StorageEvidenceState.Retained);
                    Add(command, "$recycleBinState", (int)StorageEvidenceState.InRecycleBin);
                },
                token).ConfigureAwait(false);
            // The audit entry is appended only when exactly one row changed, so a refused or no-op
            // lock change leaves no audit trace and returns false.
            if (updated == 1)
            {
                await AppendAuditWithinTransactionAsync(connection, transaction, auditEntry, token)
                    .ConfigureAwait(false);
                changed = true;
            }
        }, cancellationToken);
        return changed;
    }

    /// <inheritdoc />
    public async Task<bool> TransitionEventStorageAsync(
        NoiseEventId eventId,
        StorageEvidenceState expectedState,
        bool expectedIsLocked,
        StorageEvidenceState nextState,
        DateTimeOffset? recycleBinEnteredAtUtc,
        AuditEntry auditEntry,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(auditEntry);
        bool changed = false;
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            await EnsureRetentionStateAsync(connection, transaction, eventId, token).ConfigureAwait(false);
            // A compare-and-set: the row moves to nextState only when the statement's conditions
            // on the expected state and lock flag hold. DeletionPending and PermanentlyDeleted are
            // also bound for it to compare against.
            int updated = await ExecuteNonQueryAsync(
                connection,
                transaction,
                TransitionRetentionStateSql,
                command =>
                {
                    Add(command, "$eventId", ToId(eventId));
                    Add(command, "$expectedState", (int)expectedState);
                    Add(command, "$expectedIsLocked", expectedIsLocked ? 1 : 0);
                    Add(command, "$nextState", (int)nextState);
                    Add(command, "$deletionPendingState", (int)StorageEvidenceState.DeletionPending);
                    Add(command, "$permanentlyDeletedState", (int)StorageEvidenceState.PermanentlyDeleted);
                    // A null recycle-bin time is bound as a database null. Otherwise it is
                    // converted to UTC ticks.
                    Add(
                        command,
                        "$recycleBinEnteredAtUtcTicks",
                        recycleBinEnteredAtUtc is null
                            ? null
                            : SqliteEntityCodec.ToUtcTicks(recycleBinEnteredAtUtc.Value));
                },
                token).ConfigureAwait(false);
            // The audit entry and the true result both depend on exactly one row having changed.
            // Zero rows, for example a stale expected state, return false with nothing written.
            if (updated == 1)
            {
                await AppendAuditWithinTransactionAsync(connection, transaction, auditEntry, token)
                    .ConfigureAwait(false);
                changed = true;
            }
        }, cancellationToken);
        return changed;
    }

    /// <summary>
    /// Persists one operation-history retention value as a new revision.
    /// </summary>
    public async Task ChangeSoundResponseOperationHistoryRetentionAsync(
        Application.SoundResponse.Persistence.SoundResponseOperationHistoryRetentionSettings settings,
        DateTimeOffset changedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // Each call adds a new revision row and never updates an older one. The next number is
            // computed inside the INSERT itself: an empty table gives revision 1, and a highest
            // revision of 3 gives 4.
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                @"INSERT INTO sound_response_operation_history_retention_settings(revision, retention_days, changed_at_utc_ticks)
SELECT COALESCE(MAX(revision), 0) + 1, $retentionDays, $changedAtUtcTicks
FROM sound_response_operation_history_retention_settings;",
                command =>
                {
                    Add(command, "$retentionDays", settings.RetentionDays);
                    Add(command, "$changedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(changedAtUtc));
                },
                token).ConfigureAwait(false);
        }, cancellationToken);
    }
}
#pragma warning restore CA1031
