/*
 * Reads stored SQLite rows back into monitoring objects such as system gaps, audit entries, outbox
 * items and contamination links, and rebuilds the exact audit entries that sound-response
 * suppression and transition records must have. It also runs the evidence-journal side of the
 * repository: saving a pending event with its journal, reading a journal, finalizing an event from
 * it, and changing retention lock and state. Public methods check their arguments before
 * InitializeAsync and then hand the work to connection and transaction helpers. The static
 * validators enforce the journal rules: a new journal holds only unattempted planned segments,
 * final evidence must be an ordered subset of prepared segments, and a stored event may change in
 * place only from Pending to a terminal write status.
 */
using System.Collections.Immutable;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Events;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Durable SQLite store for the V1 local monitoring state machine.
/// </summary>
public sealed partial class SqliteMonitoringRepository : IMonitoringRepository,
    IAuditOperationLookup,
    IEventEvidenceJournalRepository,
    IStorageRetentionRepository,
    IMonitoringLifecycleRecoveryRepository,
    IMonitoringLifecycleAuditRepository,
    IEventTerminalCommitRepository,
    Application.Classification.IEventClassificationRevisionRepository,
    Application.Review.IEventReviewRevisionRepository,
    Application.Review.IHomeActivityDeclarationRepository,
    Application.Export.IExportSnapshotRepository,
    Application.Monitoring.IMonitoringContaminationPersistenceRepository,
    ISoundResponsePersistenceRepository,
    ISoundResponseDailyLimitLedger,
    IMonitoredHighNoiseOccurrenceRepository,
    IMonitoredHighNoiseOccurrenceDurableSpool,
    IMonitoredLevelMinuteAggregateRepository,
    IDisposable,
    IAsyncDisposable
{
    /// <summary>
    /// Builds the open gap from the row first and then replays its stored lifecycle onto it. The
    /// gap is closed or marked interrupted through the same methods live code would use, rather
    /// than being built directly in its final state.
    /// </summary>
    private static SystemGap ReadSystemGap(SqliteDataReader reader)
    {
        var gapId = new SystemGapId(ReadGuid(reader, "gap_id"));
        var sessionId = new MonitoringSessionId(ReadGuid(reader, "session_id"));
        var kind = ReadEnum<SystemGapKind>(reader, "kind");
        var startedAtUtc = SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "started_at_utc_ticks"));
        var startedAt = SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "started_at_monotonic_ticks"));
        var startedEpoch = ReadMonotonicEpoch(reader, "monotonic_epoch_id");
        var detail = ReadNullableString(reader, "detail");
        // An unknown monotonic epoch selects the constructor without an epoch, so rows with no
        // known epoch still load.
        var open = startedEpoch.IsUnknown
            ? new SystemGap(gapId, sessionId, kind, startedAtUtc, startedAt, detail)
            : new SystemGap(gapId, sessionId, kind, startedAtUtc, startedAt, startedEpoch, detail);
        var lifecycle = ReadStoredLifecycle(reader, "system gap");
        // Active returns the open gap unchanged. ClosedNormally needs both end timestamps, and the
        // ! operators assume the lifecycle reader supplied them. InterruptedUncleanly needs a
        // recovery observation. Any other state is treated as corrupt data.
        return lifecycle.State switch
        {
            MonitoringLifecycleState.Active => open,
            MonitoringLifecycleState.ClosedNormally => startedEpoch.IsUnknown
                ? open.Close(lifecycle.EndedAtUtc!.Value, lifecycle.EndedAt!.Value)
                : open.Close(lifecycle.EndedAtUtc!.Value, lifecycle.EndedAt!.Value, startedEpoch),
            MonitoringLifecycleState.InterruptedUncleanly => open.MarkInterrupted(
                lifecycle.RecoveryObservation ?? throw new InvalidDataException(
                    "An interrupted system gap requires its recovery observation.")),
            _ => throw new InvalidDataException("Stored system gap has an unsupported lifecycle state.")
        };
    }

    /// <summary>
    /// Maps every audit column onto AuditEntry's constructor. Only operation_key may be null; each
    /// other text column is read as required.
    /// </summary>
    private static AuditEntry ReadAudit(SqliteDataReader reader)
    {
        return new AuditEntry(
            new AuditEntryId(ReadGuid(reader, "audit_id")),
            SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "occurred_at_utc_ticks")),
            SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "occurred_at_monotonic_ticks")),
            ReadMonotonicEpoch(reader, "monotonic_epoch_id"),
            ReadEnum<AuditAction>(reader, "action"),
            ReadRequiredString(reader, "subject_type"),
            ReadRequiredString(reader, "subject_id"),
            ReadRequiredString(reader, "detail"),
            ReadRequiredString(reader, "actor"),
            ReadNullableString(reader, "operation_key"));
    }

    private static EventOutboxItem ReadEventOutboxItem(SqliteDataReader reader)
    {
        var state = ReadEnum<EventOutboxDeliveryState>(reader, "state");
        var deliveredTicks = ReadNullableInt64(reader, "delivered_at_utc_ticks");
        // Pending rows must have no delivery timestamp and delivered rows must have one. Comparing
        // the two booleans catches both mismatches: Pending with ticks gives true == true, and
        // Delivered without ticks gives false == false, and either one throws.
        if ((state == EventOutboxDeliveryState.Pending) == deliveredTicks.HasValue)
        {
            throw new InvalidDataException(
                "Stored event outbox row has an invalid delivery state and timestamp.");
        }

        return new EventOutboxItem(
            ReadRequiredString(reader, "operation_key"),
            new NoiseEventId(ReadGuid(reader, "event_id")),
            new AuditEntryId(ReadGuid(reader, "audit_id")),
            SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "enqueued_at_utc_ticks")),
            state,
            deliveredTicks is null ? null : SqliteEntityCodec.FromUtcTicks(deliveredTicks.Value));
    }

    /// <summary>
    /// Binds one parameter per id, named prefix plus index. For example, prefix "$e" with three ids
    /// binds $e0, $e1 and $e2, and the caller's SQL must list exactly those names. Invariant
    /// culture keeps the digits plain ASCII.
    /// </summary>
    private static void AddNoiseEventParameters(
        SqliteCommand command,
        string prefix,
        NoiseEventId[] eventIds)
    {
        for (var index = 0; index < eventIds.Length; index++)
        {
            Add(command,
                prefix + index.ToString(CultureInfo.InvariantCulture),
                ToId(eventIds[index]));
        }
    }

    /// <summary>
    /// Returns at most limit links for one interval. Rows are ordered by link time and then event
    /// id, so equal timestamps still come back in a stable order.
    /// </summary>
    public async ValueTask<IReadOnlyList<SoundResponseContaminationEventLink>>
        GetContaminationEventLinksAsync(
            Guid intervalId,
            int limit,
            CancellationToken cancellationToken = default)
    {
        // The id and limit are validated before initialization or any connection is opened.
        SoundResponseRuleRevisionRecord.RequireId(intervalId, nameof(intervalId));
        ValidateReadLimit(limit);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<SoundResponseContaminationEventLink>();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(
            connection,
            null,
            """
            SELECT interval_id,event_id,linked_at_utc_ticks
            FROM sound_response_contamination_event_links WHERE interval_id=$id
            ORDER BY linked_at_utc_ticks,event_id LIMIT $limit;
            """,
            value =>
            {
                // The interval id is bound through ToCompactId, so the match depends on stored
                // interval_id values using that same text form.
                Add(value, "$id", ToCompactId(intervalId));
                Add(value, "$limit", limit);
            });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The event id is kept as the stored string rather than parsed into a NoiseEventId.
            items.Add(new SoundResponseContaminationEventLink(
                ReadGuid(reader, "interval_id"),
                ReadRequiredString(reader, "event_id"),
                SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "linked_at_utc_ticks"))));
        }
        return items;
    }

    /// <summary>
    /// Every field is derived from the record, so rebuilding the entry from the same record gives
    /// the same values each time. The operation key is "sound-response:suppressed-decision:"
    /// followed by the compact operation id.
    /// </summary>
    private static AuditEntry CreateSuppressedDecisionAudit(
        SoundResponseSuppressedDecisionRecord record)
    {
        return new AuditEntry(
            new AuditEntryId(record.AuditId),
            record.DecidedAtUtc,
            SqliteEntityCodec.FromMonotonicTicks(record.DecidedAtMonotonicTicks),
            new MonotonicEpochId(record.MonotonicEpochId),
            AuditAction.SoundResponseSuppressed,
            "SoundResponseSuppressedDecision",
            ToCompactId(record.OperationId),
            record.SuppressionReason,
            record.Actor,
            "sound-response:suppressed-decision:" + ToCompactId(record.OperationId));
    }

    /// <summary>
    /// Checks that a stored suppressed decision is matched by its audit row. It rebuilds the
    /// expected entry from the record and reads the row with the same id inside the caller's
    /// transaction.
    /// </summary>
    private static async Task EnsureSuppressedDecisionAuditAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SoundResponseSuppressedDecisionRecord record,
        CancellationToken cancellationToken)
    {
        var expected = CreateSuppressedDecisionAudit(record);
        var stored = await ReadAuditByIdAsync(
            connection,
            transaction,
            expected.Id,
            cancellationToken).ConfigureAwait(false);
        // Any stored audit that differs from the rebuilt one, in any field, is treated as corrupt
        // data rather than repaired.
        if (stored != expected)
        {
            throw new InvalidDataException(
                "A stored suppressed-decision fact does not have its exact immutable suppression audit.");
        }
    }

    /// <summary>
    /// Mirrors the suppressed-decision audit, but keys on the suppression id and uses the subject
    /// type "SoundResponseCandidateSuppression".
    /// </summary>
    private static AuditEntry CreateCandidateSuppressionAudit(
        SoundResponseCandidateSuppressionRecord record)
    {
        return new AuditEntry(
            new AuditEntryId(record.AuditId),
            record.DecidedAtUtc,
            SqliteEntityCodec.FromMonotonicTicks(record.DecidedAtMonotonicTicks),
            new MonotonicEpochId(record.MonotonicEpochId),
            AuditAction.SoundResponseSuppressed,
            "SoundResponseCandidateSuppression",
            ToCompactId(record.SuppressionId),
            record.SuppressionReason,
            record.Actor,
            "sound-response:candidate-suppression:" + ToCompactId(record.SuppressionId));
    }

    /// <summary>
    /// Inside the caller's transaction, compares the stored audit row against the entry rebuilt
    /// from the candidate-suppression record.
    /// </summary>
    private static async Task EnsureCandidateSuppressionAuditAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SoundResponseCandidateSuppressionRecord record,
        CancellationToken cancellationToken)
    {
        var expected = CreateCandidateSuppressionAudit(record);
        var stored = await ReadAuditByIdAsync(
            connection,
            transaction,
            expected.Id,
            cancellationToken).ConfigureAwait(false);
        if (stored != expected)
        {
            throw new InvalidDataException(
                "A stored candidate-suppression fact does not have its exact immutable suppression audit.");
        }
    }

    /// <summary>
    /// Only the Completed state maps to an audit action (SoundResponseStopped). Every other state
    /// returns null, meaning that transition has no audit action.
    /// </summary>
    private static AuditAction? GetTransitionAuditAction(SoundResponsePersistedOperationState state)
    {
        return state == SoundResponsePersistedOperationState.Completed
            ? AuditAction.SoundResponseStopped
            : null;
    }

    /// <summary>
    /// Joins the operation id, ordinal and numeric state into one key. For example, ordinal 3 and
    /// state value 2 give "sound-response:transition:&lt;compact id&gt;:3:2". Two records get the
    /// same key only if all three parts match.
    /// </summary>
    private static string BuildTransitionAuditOperationKey(SoundResponseTransitionRecord record)
    {
        return "sound-response:transition:"
            + ToCompactId(record.OperationId)
            + ':' + record.Ordinal.ToString(CultureInfo.InvariantCulture)
            + ':' + ((int)record.State).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// When the record has no detail text, the state's enum name is stored as the audit detail.
    /// </summary>
    private static AuditEntry CreateTransitionAudit(
        SoundResponseTransitionRecord record,
        AuditAction action)
    {
        return new AuditEntry(
            new AuditEntryId(record.AuditId),
            record.OccurredAtUtc,
            SqliteEntityCodec.FromMonotonicTicks(record.OccurredAtMonotonicTicks),
            new MonotonicEpochId(record.MonotonicEpochId),
            action,
            "SoundResponseOperation",
            ToCompactId(record.OperationId),
            record.Detail ?? record.State.ToString(),
            record.Actor,
            BuildTransitionAuditOperationKey(record));
    }

    /// <summary>
    /// Saves the one-shot pending event and its deterministic journal as one durable unit.
    /// </summary>
    public async ValueTask SavePendingWithJournalAsync(
        NoiseEvent pendingEvent,
        EvidenceJournal journal,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pendingEvent);
        ArgumentNullException.ThrowIfNull(journal);
        // Ownership and segment checks run before InitializeAsync, so a bad journal is rejected
        // without touching the database.
        ValidatePendingJournal(pendingEvent, journal);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await SavePendingEventWithJournalAsync(pendingEvent, journal, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads an immutable journal with all planned segment identities and states.
    /// </summary>
    public async ValueTask<EvidenceJournal> GetJournalAsync(
        NoiseEventId eventId,
        CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The journal header and its segments are read inside one transaction, so they come from a
        // single consistent view of the database.
        using var transaction = connection.BeginTransaction();
        var journal = await ReadEvidenceJournalAsync(
            connection, transaction, eventId, cancellationToken).ConfigureAwait(false);
        transaction.Commit();
        return journal;
    }

    /// <summary>
    /// Finalizes the one-row event and its journal together.
    /// </summary>
    public async ValueTask FinalizeFromJournalAsync(
        NoiseEvent finalizedEvent,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(finalizedEvent);
        ValidateEventForPersistence(finalizedEvent);
        // A journal cannot be finalized while the event is still Pending; only Complete, Truncated
        // or Failed are accepted.
        if (finalizedEvent.EvidenceWrite.Status == EvidenceWriteStatus.Pending)
        {
            throw new ArgumentException(
                "A journal may only be finalized with a terminal evidence-write state.",
                nameof(finalizedEvent));
        }

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The finalization runs inside the connection and transaction that ExecuteWriteAsync
        // provides.
        await ExecuteWriteAsync((connection, transaction, token) =>
            FinalizeTerminalEventWithinTransactionAsync(
                connection, transaction, finalizedEvent, false, token), cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask<bool> TrySetEvidenceLockAsync(
        NoiseEventId eventId,
        bool isLocked,
        AuditEntry auditEntry,
        CancellationToken cancellationToken = default)
    {
        // The audit entry is required before initialization. Event id, flag and audit entry are
        // forwarded unchanged, and the helper's boolean is returned as is.
        ArgumentNullException.ThrowIfNull(auditEntry);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The lock and its audit entry are written together by the retention-row update.
        return await UpdateEventStorageExpectationAsync(eventId, isLocked, auditEntry, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Expected-value CAS update for retention metadata and its audit entry.
    /// </summary>
    public async ValueTask<bool> TryTransitionEvidenceStateAsync(
        NoiseEventId eventId,
        StorageEvidenceState expectedState,
        bool expectedIsLocked,
        StorageEvidenceState nextState,
        DateTimeOffset? recycleBinEnteredAtUtc,
        AuditEntry auditEntry,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(auditEntry);
        // The pair of states and the recycle-bin time are checked before initialization, so
        // invalid transitions never reach the database.
        ValidateRetentionTransition(expectedState, nextState, recycleBinEnteredAtUtc);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The compare-and-set on the retention row and its audit entry run in one transaction.
        return await TransitionEventStorageAsync(
                eventId, expectedState, expectedIsLocked, nextState, recycleBinEnteredAtUtc, auditEntry, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Binds one final evidence reference under fixed parameter names. The ordinal is passed
    /// separately because the reference does not carry it, and the sample format is stored as its
    /// integer value.
    /// </summary>
    private static void BindEvidence(
        SqliteCommand command,
        NoiseEventId eventId,
        int ordinal,
        EvidenceReference evidence)
    {
        Add(command, "$eventId", ToId(eventId));
        Add(command, "$ordinal", ordinal);
        Add(command, "$evidenceId", ToId(evidence.Id));
        Add(command, "$relativePath", evidence.RelativePath);
        Add(command, "$sampleRate", evidence.Format.SampleRate);
        Add(command, "$channels", evidence.Format.Channels);
        Add(command, "$sampleFormat", (int)evidence.Format.SampleFormat);
        Add(command, "$byteLength", evidence.ByteLength);
        Add(command, "$sha256", evidence.Sha256);
        Add(command, "$startedAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(evidence.StartedAt));
        Add(command, "$endedAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(evidence.EndedAt));
    }

    /// <summary>
    /// Binds the immutable session/event management contract.
    /// </summary>
    private static void BindEvidenceJournal(SqliteCommand command, EvidenceJournal journal)
    {
        Add(command, "$eventId", ToId(journal.EventId));
        Add(command, "$sessionId", ToId(journal.SessionId));
        // The "N" format writes the Guid as 32 hex digits with no hyphens.
        Add(command, "$operationId", journal.OperationId.ToString("N"));
        // The protocol version is always bound as 1, whatever the journal holds.
        Add(command, "$protocolVersion", 1);
        Add(command, "$plannedSegmentCount", journal.PlannedSegmentCount);
    }

    /// <summary>
    /// Binds one immutable journal slot.
    /// </summary>
    private static void BindEvidenceJournalSegment(
        SqliteCommand command,
        NoiseEventId eventId,
        EvidenceJournalSegment segment)
    {
        // Unlike BindEvidence, this also binds the segment's ordinal, state and failure detail, so
        // each journal slot records its progress alongside its planned identity.
        Add(command, "$eventId", ToId(eventId));
        Add(command, "$ordinal", segment.Ordinal);
        Add(command, "$evidenceId", ToId(segment.EvidenceId));
        Add(command, "$relativePath", segment.RelativePath);
        Add(command, "$sampleRate", segment.Format.SampleRate);
        Add(command, "$channels", segment.Format.Channels);
        Add(command, "$sampleFormat", (int)segment.Format.SampleFormat);
        Add(command, "$startedAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(segment.StartedAt));
        Add(command, "$endedAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(segment.EndedAt));
        Add(command, "$byteLength", segment.ByteLength);
        Add(command, "$sha256", segment.Sha256);
        Add(command, "$state", (int)segment.State);
        Add(command, "$failureDetail", segment.FailureDetail);
    }

    /// <summary>
    /// Checks that the event's evidence, failure flag and failure detail agree with its write
    /// status. Complete needs evidence with no failure and no detail. Truncated needs evidence, a
    /// failure and a detail. Failed needs a failure and a detail with no evidence. Pending, or any
    /// other status, is invalid.
    /// </summary>
    private static void ValidateFinalizedEventEvidence(NoiseEvent noiseEvent)
    {
        var write = noiseEvent.Metadata.EvidenceWrite;
        var hasEvidence = !noiseEvent.Evidence.IsEmpty;
        // A detail that is only whitespace counts as missing.
        var hasDetail = !string.IsNullOrWhiteSpace(write.FailureDetail);
        var valid = write.Status switch
        {
            EvidenceWriteStatus.Complete => hasEvidence && !write.HasFailure && !hasDetail,
            EvidenceWriteStatus.Truncated => hasEvidence && write.HasFailure && hasDetail,
            EvidenceWriteStatus.Failed => !hasEvidence && write.HasFailure && hasDetail,
            _ => false
        };
        if (!valid)
        {
            throw new InvalidOperationException(
                "A finalized noise event must have evidence and failure detail consistent with its evidence-write status.");
        }
    }

    private static void ValidatePendingJournal(
        NoiseEvent pendingEvent,
        EvidenceJournal journal)
    {
        ValidateEventForPersistence(pendingEvent);
        // The event must still be Pending and must match the journal in both session id and event
        // id.
        if (pendingEvent.EvidenceWrite.Status != EvidenceWriteStatus.Pending ||
            pendingEvent.SessionId != journal.SessionId ||
            pendingEvent.Id != journal.EventId)
        {
            throw new ArgumentException("The journal must belong to the supplied pending event.", nameof(journal));
        }

        // Every segment must be Planned, with no prepared material and no failure detail. A
        // journal with no segments passes this loop.
        foreach (var segment in journal.Segments)
        {
            if (segment.State != EvidenceJournalSegmentState.Planned ||
                segment.HasPreparedMaterial ||
                segment.FailureDetail != null)
            {
                throw new ArgumentException(
                    "A new pending event journal must contain only unattempted planned segments.",
                    nameof(journal));
            }
        }
    }

    private static void ValidatePreparedEvidence(
        EvidenceJournalSegment segment,
        EvidenceReference preparedEvidence)
    {
        // Compares identity, relative path (ordinal comparison), format and time range. Byte
        // length and hash are not compared here.
        if (preparedEvidence.Id != segment.EvidenceId ||
            !string.Equals(preparedEvidence.RelativePath, segment.RelativePath, StringComparison.Ordinal) ||
            preparedEvidence.Format != segment.Format ||
            preparedEvidence.StartedAt != segment.StartedAt ||
            preparedEvidence.EndedAt != segment.EndedAt)
        {
            throw new ArgumentException(
                "Prepared evidence does not match the immutable journal segment.",
                nameof(preparedEvidence));
        }
    }

    private static void ValidateJournalFinalization(
        EvidenceJournal journal,
        NoiseEvent finalizedEvent)
    {
        if (journal.EventId != finalizedEvent.Id ||
            journal.SessionId != finalizedEvent.SessionId)
        {
            throw new InvalidOperationException(
                "The journal does not belong to the event being finalized.");
        }

        // A single cursor moves forward through the planned segments, and each final evidence item
        // must match a later prepared segment. Example: with four planned segments where 0, 1 and
        // 3 are prepared, final evidence [s1, s3] passes (s1 at position 1, s3 at position 3).
        // [s3, s1] fails because the cursor has already passed 1. The same segment can never be
        // matched twice.
        var finalEvidence = finalizedEvent.Evidence;
        var position = 0;
        foreach (var evidence in finalEvidence)
        {
            var matched = false;
            while (position < journal.PlannedSegmentCount)
            {
                var segment = journal.GetSegment(position++);
                if (segment.HasPreparedMaterial && evidence == segment.ToPreparedEvidenceReference())
                {
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                throw new InvalidOperationException(
                    "Final event evidence must be an ordered subset of prepared journal segments.");
            }
        }

        // Together with the ordered-subset check, this means a Complete event uses every planned
        // segment, each prepared, in plan order.
        if (finalizedEvent.EvidenceWrite.Status == EvidenceWriteStatus.Complete &&
            finalizedEvent.Evidence.Length != journal.PlannedSegmentCount)
        {
            throw new InvalidOperationException(
                "A successful journal finalization requires every planned segment.");
        }
    }

    /// <summary>
    /// One owned event has one immutable management contract. Existing or
    /// concurrent rows must equal it before any journal bytes are admitted.
    /// </summary>
    private static bool JournalPlansAreEquivalent(
        EvidenceJournal existing,
        EvidenceJournal incoming)
    {
        // Only the plan is compared: session, event and segment count, then each segment's id,
        // path, format and times. Segment state, byte length, hash, failure detail and operation
        // id are ignored, so a plan whose segments have progressed further still counts as equal.
        if (existing.SessionId != incoming.SessionId ||
            existing.EventId != incoming.EventId ||
            existing.PlannedSegmentCount != incoming.PlannedSegmentCount)
        {
            return false;
        }

        for (var index = 0; index < existing.PlannedSegmentCount; index++)
        {
            var stored = existing.GetSegment(index);
            var requested = incoming.GetSegment(index);
            if (stored.EvidenceId != requested.EvidenceId ||
                !string.Equals(stored.RelativePath, requested.RelativePath, StringComparison.Ordinal) ||
                stored.Format != requested.Format ||
                stored.StartedAt != requested.StartedAt ||
                stored.EndedAt != requested.EndedAt)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The sole permitted in-place catalog change: one pending-write boundary
    /// becomes Complete, Degraded, or Failed.
    /// </summary>
    private static bool IsAllowedEvidenceWriteTransition(
        NoiseEventMetadata existing,
        NoiseEventMetadata incoming)
    {
        // Only a Pending event moving to Complete, Truncated or Failed is accepted. A
        // terminal-to-terminal change, or a change back to Pending, returns false.
        if (existing.EvidenceWrite.Status != EvidenceWriteStatus.Pending ||
            !IsTerminalEvidenceWriteStatus(incoming.EvidenceWrite.Status))
        {
            return false;
        }

        const EventIntegrityState evidenceFacts =
            EventIntegrityState.EvidenceIncomplete |
            EventIntegrityState.EvidenceWriteFailed;
        // Every integrity bit except EvidenceIncomplete and EvidenceWriteFailed must be the same
        // before and after.
        const EventIntegrityState nonEvidenceBits = ~evidenceFacts;
        if ((existing.Integrity & nonEvidenceBits) != (incoming.Integrity & nonEvidenceBits))
        {
            return false;
        }

        // On failure, both evidence bits must be set. On success, EvidenceIncomplete must be
        // cleared, and any EvidenceWriteFailed bit already on the existing event is kept.
        var expectedIntegrity = incoming.EvidenceWrite.HasFailure
            ? existing.Integrity | EventIntegrityState.EvidenceIncomplete | EventIntegrityState.EvidenceWriteFailed
            : existing.Integrity & ~EventIntegrityState.EvidenceIncomplete;
        // On success, a newly set EvidenceWriteFailed bit is also accepted. Example: existing
        // EvidenceIncomplete and incoming success with no flags expects none and passes. Incoming
        // with EvidenceWriteFailed expects that flag and passes. Incoming that keeps
        // EvidenceIncomplete fails.
        if (!incoming.EvidenceWrite.HasFailure &&
            incoming.Integrity.HasFlag(EventIntegrityState.EvidenceWriteFailed))
        {
            expectedIntegrity |= EventIntegrityState.EvidenceWriteFailed;
        }
        return incoming.Integrity == expectedIntegrity;
    }

    private static bool IsTerminalEvidenceWriteStatus(EvidenceWriteStatus status)
    {
        // Pending is the only status left out, which is what makes it the single non-terminal
        // state.
        return status is EvidenceWriteStatus.Complete
            or EvidenceWriteStatus.Truncated
            or EvidenceWriteStatus.Failed;
    }
}
