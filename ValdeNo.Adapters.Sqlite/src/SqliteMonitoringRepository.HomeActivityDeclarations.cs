/*
 * Implements the write side of the repository for sound-response draft previews, audit-pending
 * transitions, contamination links and qualifications, sessions, events, review revisions and
 * home-activity declarations. Each public write method checks its arguments first, awaits
 * InitializeAsync, and then does its database work inside one ExecuteWriteAsync callback, so all
 * the steps of a call share one connection and transaction. Replays are made idempotent by looking
 * up a row stored under the same key and comparing it with the incoming payload: a match returns
 * quietly or reports a replay, and a mismatch throws. Home-activity declarations are ensured in
 * batches: each declaration is inserted with its audit if it is absent, and then linked to every
 * terminal event of its session.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ValdeNo.Application.Classification;
using System.IO.Compression;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Thread-safe SQLite repository for monitoring configuration, sessions, events, and audit entries.
/// </summary>
public sealed partial class SqliteMonitoringRepository :
    IMonitoringRepository,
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
    public async ValueTask<SoundResponsePrepareResult> PrepareDraftPreviewOperationAsync(
        SoundResponseRuleRevision previewRule,
        SoundResponsePreparedOperation prepared,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(previewRule);
        ArgumentNullException.ThrowIfNull(prepared);
        // The prepared operation must be a manual test whose actor is exactly "draft-preview" and
        // whose rule ID and revision equal the preview rule's. Otherwise the operation could be
        // bound to a different rule revision than the one being stored.
        if (prepared.TriggerPath != (int)SoundResponseTriggerPath.ManualTest
            || !string.Equals(prepared.Actor, "draft-preview", StringComparison.Ordinal)
            || previewRule.RuleId != prepared.RuleId
            || previewRule.Revision != prepared.RuleRevision)
        {
            throw new ArgumentException("A draft-preview operation must bind its exact manual preview identity.");
        }

        // The stored revision is a copy of the preview rule with Enabled set to false. It takes
        // its effective time from the rule's own EffectiveFromUtc.
        var disabled = previewRule with { Enabled = false }; var record = SoundResponseConfigurationCodec.ToRecord(disabled, disabled.EffectiveFromUtc);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        SoundResponsePrepareResult? result = null;
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // The preview rule's compact ID serves as the request ID. A row found here means this
            // request was already prepared, so the call becomes a replay check and nothing new is
            // written.
            await using (var replay = CreateCommand(connection, transaction, "SELECT operation_id,rule_id,rule_revision,canonical_payload_sha256 FROM sound_response_draft_preview_definitions WHERE request_id=$requestId;", c => Add(c, "$requestId", ToCompactId(previewRule.RuleId))))
            await using (var replayReader = await replay.ExecuteReaderAsync(token).ConfigureAwait(false))
            {
                if (await replayReader.ReadAsync(token).ConfigureAwait(false))
                {
                    // The stored hash is compared case-insensitively because the insert below
                    // lowercases it. The rule ID and revision must also match; any difference
                    // means the request ID is already bound to another payload.
                    if (!string.Equals(ReadRequiredString(replayReader, "canonical_payload_sha256"), previewRule.CanonicalPayloadSha256, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(ReadRequiredString(replayReader, "rule_id"), ToCompactId(previewRule.RuleId), StringComparison.Ordinal)
                        || ReadInt32(replayReader, "rule_revision") != previewRule.Revision)
                    {
                        throw new InvalidOperationException("A draft preview request ID is already bound to a different payload.");
                    }
                    var operationId = ReadGuid(replayReader, "operation_id");
                    // The reader is closed before the next command runs on the same connection and
                    // transaction.
                    await replayReader.DisposeAsync().ConfigureAwait(false);
                    // The operation's current state is the transition with the highest ordinal. A
                    // definition with no transitions is treated as corrupt data rather than as a
                    // fresh request.
                    var state = await ExecuteScalarAsync(connection, transaction, "SELECT state FROM sound_response_operation_transitions WHERE operation_id=$operationId ORDER BY ordinal DESC LIMIT 1;", c => Add(c, "$operationId", ToCompactId(operationId)), token).ConfigureAwait(false)
                        ?? throw new InvalidDataException("A draft preview definition has no durable operation state.");
                    // Reports a replay (IsIdempotentReplay true) with the stored state. This
                    // return only leaves the callback, so the rule revision, operation and
                    // definition inserts below are skipped.
                    result = new SoundResponsePrepareResult(operationId, true, (SoundResponsePersistedOperationState)Convert.ToInt32(state, CultureInfo.InvariantCulture)); return;
                }
            }
            // For a new request the order is: append the disabled rule revision, prepare the
            // operation, then record the definition. All three steps run in the same transaction.
            await AppendRuleRevisionWithinTransactionAsync(connection, transaction, record, token).ConfigureAwait(false);
            result = await PrepareOperationWithinTransactionAsync(connection, transaction, prepared, token).ConfigureAwait(false);
            // No definition row existed for this request, so a replay reported by the prepare step
            // means the operation ID is already in use. That case is rejected.
            if (result.IsIdempotentReplay) throw new InvalidDataException("A new draft-preview request unexpectedly reused an existing operation.");
            // The hash is stored lowercased so the case-insensitive replay comparison above
            // matches it. created_at_utc_ticks takes the rule's EffectiveFromUtc, not the current
            // time.
            await ExecuteNonQueryAsync(connection, transaction, "INSERT INTO sound_response_draft_preview_definitions(request_id,operation_id,rule_id,rule_revision,canonical_payload_sha256,actor,created_at_utc_ticks)\r\nVALUES($requestId,$operationId,$ruleId,$revision,$hash,'draft-preview',$created);", c =>
            {
                Add(c, "$requestId", ToCompactId(previewRule.RuleId)); Add(c, "$operationId", ToCompactId(prepared.OperationId)); Add(c, "$ruleId", ToCompactId(previewRule.RuleId));
                Add(c, "$revision", previewRule.Revision); Add(c, "$hash", previewRule.CanonicalPayloadSha256.ToLowerInvariant()); Add(c, "$created", SqliteEntityCodec.ToUtcTicks(previewRule.EffectiveFromUtc));
            }, token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        // result stays null only if the write callback completed without reaching either
        // assignment.
        return result ?? throw new InvalidOperationException("The draft-preview prepare transaction did not produce a result.");
    }

    public async ValueTask AppendAuditPendingAsync(SoundResponseTransitionRecord record, CancellationToken cancellationToken = default)
    {
        // The transition identity is validated before any initialization or database access.
        ValidateTransitionIdentity(record.OperationId, record.Ordinal, record.OccurredAtUtc, record.OccurredAtMonotonicTicks, record.MonotonicEpochId, record.AuditId, record.Actor);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // Special case for an operation whose trigger_candidate_id is 'removed' and which has
            // no transitions yet. Only its audit_state is changed; no transition or audit entry is
            // appended.
            if (await ExecuteScalarAsync(connection, transaction, "SELECT operation_id FROM sound_response_operations WHERE operation_id=$operationId AND trigger_candidate_id='removed' AND NOT EXISTS (SELECT 1 FROM sound_response_operation_transitions WHERE operation_id=$operationId);", c => Add(c, "$operationId", ToCompactId(record.OperationId)), token).ConfigureAwait(false) is not null)
            {
                // The cleanup authorization row is inserted just before the audit_state update and
                // deleted right after it, so it exists only for the length of that update inside
                // the transaction.
                await ExecuteNonQueryAsync(connection, transaction, "INSERT OR IGNORE INTO sound_response_privacy_cleanup_authorizations(operation_id) VALUES($operationId);", c => Add(c, "$operationId", ToCompactId(record.OperationId)), token).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE sound_response_operations SET audit_state=2 WHERE operation_id=$operationId;", c => Add(c, "$operationId", ToCompactId(record.OperationId)), token).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "DELETE FROM sound_response_privacy_cleanup_authorizations WHERE operation_id=$operationId;", c => Add(c, "$operationId", ToCompactId(record.OperationId)), token).ConfigureAwait(false);
                return;
            }
            // In the normal path an AuditPending transition is appended at the caller's ordinal.
            // An AuditGapDetected audit follows, whose detail falls back to "AuditPending" when
            // the record has none.
            await AppendSoundResponseTransitionAsync(connection, transaction, record.OperationId, record.Ordinal, SoundResponsePersistedOperationState.AuditPending, record.OccurredAtUtc, record.OccurredAtMonotonicTicks, ToCompactId(record.MonotonicEpochId), record.Detail, token).ConfigureAwait(false);
            await AppendAuditWithinTransactionAsync(connection, transaction, CreateSoundResponseAudit(record.AuditId, record.OccurredAtUtc, record.OccurredAtMonotonicTicks, record.MonotonicEpochId, AuditAction.AuditGapDetected, record.OperationId, record.Detail ?? "AuditPending", record.Actor, "sound-response:audit-pending:"), token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask LinkAffectedEventAsync(SoundResponseContaminationEventLink record, CancellationToken cancellationToken = default)
    {
        // The interval ID, event ID and UTC link time are checked before initialization.
        SoundResponseRuleRevisionRecord.RequireId(record.IntervalId, nameof(record.IntervalId)); SoundResponseRuleRevisionRecord.Require(record.EventId, nameof(record.EventId)); SoundResponseRuleRevisionRecord.Utc(record.LinkedAtUtc, nameof(record.LinkedAtUtc));
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // When INSERT OR IGNORE affects zero rows, the stored link time is read back. A
            // missing row or different ticks throws. For example, repeating the same link with the
            // same LinkedAtUtc inserts nothing, finds equal ticks and succeeds as a replay.
            if (await ExecuteNonQueryAsync(connection, transaction, "INSERT OR IGNORE INTO sound_response_contamination_event_links(interval_id, event_id, linked_at_utc_ticks)\r\nVALUES ($intervalId, $eventId, $utc);", c =>
            {
                Add(c, "$intervalId", ToCompactId(record.IntervalId)); Add(c, "$eventId", record.EventId); Add(c, "$utc", SqliteEntityCodec.ToUtcTicks(record.LinkedAtUtc));
            }, token).ConfigureAwait(false) == 0 &&
                (await ExecuteScalarAsync(connection, transaction, "SELECT linked_at_utc_ticks FROM sound_response_contamination_event_links WHERE interval_id=$intervalId AND event_id=$eventId;", c =>
                {
                    Add(c, "$intervalId", ToCompactId(record.IntervalId)); Add(c, "$eventId", record.EventId);
                }, token).ConfigureAwait(false) is not { } stored || Convert.ToInt64(stored, CultureInfo.InvariantCulture) != SqliteEntityCodec.ToUtcTicks(record.LinkedAtUtc)))
            {
                throw new InvalidOperationException("A contamination event link is already bound to a different payload.");
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask AppendEventContaminationQualificationAsync(
        NoiseEventContaminationQualification qualification,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(qualification);
        // The qualification validates itself before any database work.
        qualification.Validate();
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Delegates to the shared contamination-qualification helper, targeting the
        // event-qualification storage. The event ID, overlay, time and idempotency fingerprint are
        // passed through unchanged.
        await ExecuteWriteAsync(
                (connection, transaction, token) => AppendContaminationQualificationWithinTransactionAsync(
                    connection,
                    transaction,
                    EventContaminationQualificationStorage,
                    ToId(qualification.EventId),
                    qualification.Overlay,
                    qualification.QualifiedAtUtc,
                    qualification.IdempotencyFingerprint,
                    token),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask SaveSessionAsync(MonitoringSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(
                (connection, transaction, token) => SaveSessionWithinTransactionAsync(connection, transaction, session, token),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask CommitSessionLifecycleWithAuditAsync(
        MonitoringSession session,
        AuditEntry lifecycleAudit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(lifecycleAudit);
        // The audit is checked against the session before the database is touched, so a mismatched
        // pair is rejected without any write.
        ValidateSessionLifecycleAudit(session, lifecycleAudit);

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(
                async (connection, transaction, token) =>
                {
                    // The order is: session row, then audit entry, then the lifecycle-audit
                    // operation record. That record ties the session ID and action to the audit as
                    // it was persisted.
                    await SaveSessionWithinTransactionAsync(connection, transaction, session, token)
                        .ConfigureAwait(false);
                    // A named fault point sits between the lifecycle save and its audit, so a
                    // failure can be injected after the first write of the transaction.
                    InjectFault(SqliteTransactionFaultPoint.AfterLifecycleTransitionBeforeAudit);
                    var persistedAudit = await AppendAuditWithinTransactionAsync(
                            connection,
                            transaction,
                            lifecycleAudit,
                            token)
                        .ConfigureAwait(false);
                    await EnsureLifecycleAuditOperationWithinTransactionAsync(
                            connection,
                            transaction,
                            LifecycleAuditEntityKind.Session,
                            session.Id.Value,
                            lifecycleAudit.Action,
                            persistedAudit,
                            token)
                        .ConfigureAwait(false);
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask SaveEventAsync(NoiseEvent noiseEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(noiseEvent);
        // Event-level validation runs before initialization, so an invalid event never opens a
        // write.
        ValidateEventForPersistence(noiseEvent);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(
                (connection, transaction, token) => SaveEventWithinTransactionAsync(connection, transaction, noiseEvent, token),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask AppendEventReviewRevisionWithAuditAsync(
        EventReviewRevision revision,
        AuditEntry audit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(revision);
        ArgumentNullException.ThrowIfNull(audit);
        // The audit must correspond to the revision before either is written. The revision and
        // audit are then appended together in one transaction.
        EventReviewAuditOperation.ValidateAudit(revision, audit);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(
                (connection, transaction, token) =>
                AppendEventReviewRevisionWithAuditWithinTransactionAsync(
                    connection,
                    transaction,
                    revision,
                    audit,
                    token),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async IAsyncEnumerable<EventReviewRevision> GetEventReviewRevisionsAsync(
        NoiseEventId eventId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Each revision from LoadReviewRevisionsAsync is passed through unchanged.
        // EnumeratorCancellation lets a token supplied through WithCancellation reach the loader.
        await foreach (var revision in LoadReviewRevisionsAsync(eventId, cancellationToken).ConfigureAwait(false))
        {
            yield return revision;
        }
    }

    public async ValueTask<HomeActivityDeclarationEnsureResult> EnsureSessionHomeActivityDeclarationAsync(
        HomeActivityDeclaration declaration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        // A single declaration goes through the batch path, so it gets the same validation and the
        // same transaction behaviour.
        var batch = await EnsureSessionHomeActivityDeclarationsAsync(
                new[] { declaration },
                cancellationToken)
            .ConfigureAwait(false);
        // The batch adds exactly one result per input, in order, so index 0 is this declaration's
        // result.
        return batch[0];
    }

    public async ValueTask<ImmutableArray<HomeActivityDeclarationEnsureResult>>
        EnsureSessionHomeActivityDeclarationsAsync(
            IEnumerable<HomeActivityDeclaration> declarations,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(declarations);
        // The sequence is enumerated exactly once here. All later validation and writes use this
        // snapshot.
        var normalized = declarations.ToImmutableArray();
        if (normalized.IsDefaultOrEmpty)
        {
            throw new ArgumentException(
                "At least one home-activity declaration is required.",
                nameof(declarations));
        }

        // Duplicate sessions are rejected before any write. For example, two declarations for
        // session S make the second Add return false, and the call throws without initializing or
        // opening a transaction.
        var sessions = new HashSet<MonitoringSessionId>();
        foreach (var item in normalized)
        {
            // A null element is reported against the declarations parameter.
            ArgumentNullException.ThrowIfNull(item, nameof(declarations));
            if (!sessions.Add(item.SessionId))
            {
                throw new ArgumentException(
                    "A home-activity declaration batch cannot contain duplicate sessions.",
                    nameof(declarations));
            }
        }

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The builder is sized to the batch. It is filled inside the write callback and returned
        // only after ExecuteWriteAsync completes.
        var results = ImmutableArray.CreateBuilder<HomeActivityDeclarationEnsureResult>(normalized.Length);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // Declarations are processed in input order, so results[i] belongs to the i-th
            // declaration.
            foreach (var item in normalized)
            {
                results.Add(await EnsureHomeActivityDeclarationWithinTransactionAsync(
                        connection,
                        transaction,
                        item,
                        token)
                    .ConfigureAwait(false));
            }
        }, cancellationToken).ConfigureAwait(false);
        return results.ToImmutable();
    }

    private async ValueTask<HomeActivityDeclarationEnsureResult>
        EnsureHomeActivityDeclarationWithinTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HomeActivityDeclaration declaration,
            CancellationToken cancellationToken)
    {
        // A session has at most one stored declaration lookup here; whether one exists decides
        // between inserting and reusing.
        var existing = await ReadStoredHomeActivityDeclarationBySessionAsync(
                connection,
                transaction,
                declaration.SessionId,
                cancellationToken)
            .ConfigureAwait(false);
        HomeActivityDeclaration persistedDeclaration;
        if (existing is null)
        {
            // A new declaration requires its session to be active. The existing-declaration branch
            // below only checks the binding and does not require an active session.
            await ValidateHomeActivityDeclarationSessionBindingAsync(
                    connection,
                    transaction,
                    declaration,
                    requireActiveSession: true,
                    cancellationToken)
                .ConfigureAwait(false);

            // The audit is built from the declaration and checked against it. It is then appended
            // before the declaration row, whose insert binds the audit's persisted ID.
            var audit = HomeActivityDeclarationAuditOperation.CreateAudit(declaration);
            HomeActivityDeclarationAuditOperation.ValidateAudit(declaration, audit);
            var persistedAudit = await AppendAuditWithinTransactionAsync(
                    connection,
                    transaction,
                    audit,
                    cancellationToken)
                .ConfigureAwait(false);
            // A named fault point sits after the audit is written and before the declaration row
            // exists.
            InjectFault(SqliteTransactionFaultPoint.AfterHomeActivityDeclarationAuditBeforeDeclaration);
            var rows = await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    InsertHomeActivityDeclarationSql,
                    command => BindHomeActivityDeclaration(command, declaration, persistedAudit.Id),
                    cancellationToken)
                .ConfigureAwait(false);
            // Anything but one inserted row throws, rather than returning while an audit exists
            // without its declaration row.
            if (rows != 1)
            {
                throw new InvalidOperationException(
                    "A home-activity declaration could not be inserted after its declaration audit was persisted.");
            }
            persistedDeclaration = declaration;
        }
        else
        {
            // When a declaration already exists, the stored declaration is used and the incoming
            // one's fields are not compared or written. Repeated calls therefore link events
            // against the original declaration.
            persistedDeclaration = await MaterializeHomeActivityDeclarationAsync(
                    connection,
                    transaction,
                    existing,
                    cancellationToken)
                .ConfigureAwait(false);
            await ValidateHomeActivityDeclarationSessionBindingAsync(
                    connection,
                    transaction,
                    persistedDeclaration,
                    requireActiveSession: false,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // The session's events are read inside the same transaction, so events saved earlier in
        // this transaction are included.
        var events = await ReadEventsForSessionWithinTransactionAsync(
                connection,
                transaction,
                persistedDeclaration.SessionId,
                cancellationToken)
            .ConfigureAwait(false);
        var newlyLinked = 0;
        var totalTerminal = 0;
        foreach (var noiseEvent in events)
        {
            // Only terminal events are counted and linked; other events are skipped.
            if (!IsHomeActivityTerminalEvent(noiseEvent)) continue;
            totalTerminal++;
            // The link helper returns true only when it created a new link. For example, 5 events
            // of which 3 are terminal and 2 already linked give newlyLinked 1 and totalTerminal 3.
            if (await EnsureHomeActivityReviewLinkWithinTransactionAsync(
                        connection,
                        transaction,
                        persistedDeclaration,
                        noiseEvent,
                        cancellationToken)
                    .ConfigureAwait(false))
            {
                newlyLinked++;
            }
        }
        // The result carries the declaration actually in effect, which is the stored one when it
        // already existed, together with both counts.
        return new HomeActivityDeclarationEnsureResult(
            persistedDeclaration,
            newlyLinked,
            totalTerminal);
    }
}
