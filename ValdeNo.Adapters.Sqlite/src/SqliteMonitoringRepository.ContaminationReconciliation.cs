/*
 * Repairs missing contamination qualifications, records evidence-journal stage progress, and takes
 * an export snapshot, all against the same SQLite store. The repair gathers every unqualified
 * event, evidence segment and classification revision in scope, and checks the whole batch before
 * it writes anything. For each target it derives an overlay from the closed sound-response
 * contamination intervals in the same monotonic epoch, then appends a fingerprinted qualification
 * row. The two journal methods validate their arguments and hand off to shared segment helpers.
 * The export reads sessions, events, gaps, revisions, reviews and retention state in one
 * transaction, so every part reflects the same database state.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Export;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Transactional SQLite persistence adapter for monitoring evidence. It owns only
/// storage state and schema contracts; callers supply application facts through
/// explicit ports or typed records.
/// </summary>
public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup,
    IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository,
    IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository,
    IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository,
    IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository,
    ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository,
    IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository,
    IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Adds durable contamination qualifications only to events, evidence segments and
    /// classification revisions that lack one, within a bounded repair limit.
    /// </summary>
    public async ValueTask<int> ReconcileMissingContaminationQualificationsAsync(
        IReadOnlyCollection<NoiseEventId> eventIds, int maxRecords, DateTimeOffset qualifiedAtUtc,
        CancellationToken cancellationToken = default)
    {
        // requested is the validated id array. Its length drives the $event parameter names that
        // all three queries below bind.
        var requested = ValidateContaminationReadRequest(eventIds, maxRecords);
        // The offset must be exactly zero. A value such as 12:00+02:00 is rejected even though it
        // names a valid instant.
        if (qualifiedAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("UTC is required.", nameof(qualifiedAtUtc));
        // This is assigned inside the write callback. It is returned only if the callback finishes
        // without throwing.
        int reconciled = 0;
        await InitializeAsync(cancellationToken);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // An empty id collection means every event in the store, not none.
            bool reconcileAll = requested.Length == 0;
            // The placeholder names built here must match the "$event" + i names bound in each
            // command below.
            string parameters = reconcileAll ? string.Empty : BuildParameterList("$event", requested.Length);
            // "1=1" keeps the WHERE clause well formed when no event filter applies.
            string condition = reconcileAll ? "1=1" : "e.event_id IN (" + parameters + ")";
            var targets = new List<ReconcileTarget>();
            // Both halves of the UNION ALL are scoped by the parent event id. Kind 0 marks an
            // event and kind 1 an evidence segment. A single LIMIT caps the combined rows.
            string eventSql = "SELECT e.event_id AS target_id, s.monotonic_epoch_id, e.started_at_monotonic_ticks, e.ended_at_monotonic_ticks, 0 AS target_kind\n" +
                              $"FROM noise_events e JOIN monitoring_sessions s ON s.session_id=e.session_id\nLEFT JOIN noise_event_contamination_qualifications q ON q.event_id=e.event_id\nWHERE {condition} AND q.event_id IS NULL\nUNION ALL\nSELECT ev.evidence_id AS target_id, s.monotonic_epoch_id, ev.started_at_monotonic_ticks, ev.ended_at_monotonic_ticks, 1 AS target_kind\nFROM event_evidence ev JOIN noise_events e ON e.event_id=ev.event_id JOIN monitoring_sessions s ON s.session_id=e.session_id\nLEFT JOIN event_evidence_contamination_qualifications q ON q.evidence_id=ev.evidence_id\nWHERE {condition} AND q.evidence_id IS NULL\nLIMIT $repairLimit;";
            var eventCommand = CreateCommand(connection, transaction, eventSql, c =>
            {
                for (int i = 0; i < requested.Length; i++) Add(c, "$event" + i, ToId(requested[i]));
                // Asking for one row more than allowed makes an overflow visible. With maxRecords
                // 10, an 11th row makes the check below throw instead of silently repairing only
                // part of the set.
                Add(c, "$repairLimit", maxRecords + 1);
            });
            // Kind 1 rows become targets with IsEvidence set. Kind 0 rows become event targets.
            await using (eventCommand) await using (var reader = await eventCommand.ExecuteReaderAsync(token))
                while (await reader.ReadAsync(token)) targets.Add(new ReconcileTarget(ReadRequiredString(reader,"target_id"),
                    ReadRequiredString(reader,"monotonic_epoch_id"), ReadInt64(reader,"started_at_monotonic_ticks"),
                    ReadInt64(reader,"ended_at_monotonic_ticks"), ReadInt32(reader,"target_kind")==1));
            // A revision's coverage spans from its earliest raw-frame start to its latest
            // exclusive end. The inner JOIN drops revisions that have no raw frames. This query
            // has its own LIMIT, so the combined list can exceed maxRecords + 1.
            string classificationSql = "SELECT r.revision_id AS target_id, r.source_monotonic_epoch_id AS monotonic_epoch_id,\n" +
                "       MIN(f.source_coverage_start_monotonic_ticks) AS starts_at_monotonic_ticks,\n" +
                "       MAX(f.source_coverage_end_exclusive_monotonic_ticks) AS ends_at_monotonic_ticks, 2 AS target_kind\n" +
                "FROM event_classification_revisions r\nJOIN event_classification_revision_raw_frames f ON f.revision_id=r.revision_id\nLEFT JOIN event_classification_revision_contamination_qualifications q ON q.revision_id=r.revision_id\nWHERE " + (reconcileAll ? "1=1" : "r.event_id IN (" + parameters + ")") + " AND q.revision_id IS NULL\nGROUP BY r.revision_id, r.source_monotonic_epoch_id\nLIMIT $repairLimit;";
            var classificationCommand = CreateCommand(connection, transaction, classificationSql, c =>
            {
                for (int i = 0; i < requested.Length; i++) Add(c, "$event" + i, ToId(requested[i]));
                Add(c, "$repairLimit", maxRecords + 1);
            });
            // A null source epoch stops the whole repair. Revision targets are also flagged
            // IsEvidence, and they are told apart from evidence segments later by an id lookup.
            await using (classificationCommand) await using (var reader = await classificationCommand.ExecuteReaderAsync(token))
                while (await reader.ReadAsync(token)) { if (reader.IsDBNull(reader.GetOrdinal("monotonic_epoch_id"))) throw new InvalidDataException("A missing classification qualification has no durable source epoch."); targets.Add(new ReconcileTarget(ReadRequiredString(reader,"target_id"),
                    ReadRequiredString(reader,"monotonic_epoch_id"), ReadInt64(reader,"starts_at_monotonic_ticks"),
                    ReadInt64(reader,"ends_at_monotonic_ticks"), true)); }
            // The limit applies to all targets together. With maxRecords 5, four event or segment
            // targets plus two revisions gives 6 and throws before any row is written.
            if (targets.Count > maxRecords) throw new InvalidDataException("The missing contamination qualification repair exceeds its bounded limit.");
            // Verify every required evidence boundary before mutating the transaction.
            string missingEvidenceSql = "SELECT 1\nFROM event_classification_revisions r\nLEFT JOIN event_classification_revision_contamination_qualifications q ON q.revision_id=r.revision_id\nWHERE " + (reconcileAll ? "1=1" : "r.event_id IN (" + parameters + ")") + "\n  AND q.revision_id IS NULL\n  AND (r.source_monotonic_epoch_id IS NULL OR NOT EXISTS (\n    SELECT 1 FROM event_classification_revision_raw_frames f WHERE f.revision_id=r.revision_id))\nLIMIT 1;";
            var missingEvidenceCommand = CreateCommand(connection, transaction, missingEvidenceSql, c =>
            {
                // No $repairLimit is bound here because the query stops at LIMIT 1.
                for (int i = 0; i < requested.Length; i++) Add(c, "$event" + i, ToId(requested[i]));
            });
            await using (missingEvidenceCommand)
                if (await missingEvidenceCommand.ExecuteScalarAsync(token) != null)
                    throw new InvalidDataException("A missing classification qualification has no durable raw-frame coverage to prove its overlay.");
            // The count is taken before appending. Any throw in the loop propagates, so this value
            // is only returned after every target has been written.
            reconciled = targets.Count;
            foreach (var target in targets)
            {
                // The overlay is built from durable interval rows. It can throw for an open
                // interval or too many sources, which stops the remaining appends.
                var overlay = await BuildDurableReconciliationOverlayAsync(connection, transaction, target, token);
                if (target.IsEvidence)
                {
                    // A flagged target whose id exists in the revisions table is stored as a
                    // classification qualification. Any other flagged target is treated as a
                    // retained evidence segment.
                    if (await ExistsAsync(connection, transaction, "SELECT 1 FROM event_classification_revisions WHERE revision_id=$id;", target.TargetId, token))
                    {
                        // ParseExact with "N" requires the stored id to be 32 hex digits with no
                        // hyphens, or it throws. The fingerprint comes from the typed
                        // qualification record built here.
                        var qualification = new ClassificationRevisionContaminationQualification(new(Guid.ParseExact(target.TargetId, "N")), overlay, qualifiedAtUtc, new string('0', MaximumContaminationQualificationSources));
                        await AppendContaminationQualificationWithinTransactionAsync(connection, transaction, ClassificationContaminationQualificationStorage, target.TargetId, overlay, qualifiedAtUtc, qualification.ComputeFingerprint(), token);
                    }
                    else
                    {
                        // This uses the same record-then-fingerprint pattern as above, but with
                        // the segment qualification type and evidence storage.
                        var qualification = new RetainedSegmentContaminationQualification(new(Guid.ParseExact(target.TargetId, "N")), overlay, qualifiedAtUtc, new string('0', MaximumContaminationQualificationSources));
                        await AppendContaminationQualificationWithinTransactionAsync(connection, transaction, EvidenceContaminationQualificationStorage, target.TargetId, overlay, qualifiedAtUtc, qualification.ComputeFingerprint(), token);
                    }
                }
                else
                {
                    // Event targets, kind 0, get the event qualification type and storage.
                    var qualification = new NoiseEventContaminationQualification(new(Guid.ParseExact(target.TargetId, "N")), overlay, qualifiedAtUtc, new string('0', MaximumContaminationQualificationSources));
                    await AppendContaminationQualificationWithinTransactionAsync(connection, transaction, EventContaminationQualificationStorage, target.TargetId, overlay, qualifiedAtUtc, qualification.ComputeFingerprint(), token);
                }
            }
        }, cancellationToken);
        // The result is the number of targets qualified, which is zero when nothing was missing.
        return reconciled;
    }
    /// <summary>
    /// Derives a target's contamination overlay only from sound-response intervals recorded in the
    /// target's monotonic epoch, with ticks compared as stored.
    /// </summary>
    private static async ValueTask<MonitoringContaminationOverlay> BuildDurableReconciliationOverlayAsync(SqliteConnection connection, SqliteTransaction transaction, ReconcileTarget target, CancellationToken cancellationToken)
    {
        // An interval with no closure row, or one with a null end, that starts at or before the
        // target's end has no known stop. Such an interval could overlap the target, so the repair
        // refuses to proceed. For a target spanning 50–200, an open interval starting at 100
        // throws, while one starting at 300 is ignored.
        const string unfinishedSql = "SELECT 1\nFROM sound_response_contamination_intervals i\nLEFT JOIN sound_response_contamination_interval_closures c ON c.interval_id=i.interval_id\nWHERE i.monotonic_epoch_id=$epoch\n  AND (c.interval_id IS NULL OR c.ended_at_monotonic_ticks IS NULL)\n  AND i.started_at_monotonic_ticks <= $end\nLIMIT 1;";
        var unfinished = CreateCommand(connection, transaction, unfinishedSql, c => { Add(c, "$epoch", target.EpochId); Add(c, "$end", target.EndsAtTicks); });
        await using (unfinished) if (await unfinished.ExecuteScalarAsync(cancellationToken) != null) throw new InvalidDataException("A missing qualification overlaps an output interval without a durable stop boundary.");
        // Overlap is inclusive at both ends. For a target spanning 100–200, a closed interval
        // spanning 200–250 counts as a source. ORDER BY makes the source order repeatable.
        const string sql =
            "SELECT i.interval_id, i.operation_id, o.root_decision_id, i.monitoring_policy\n" +
            "FROM sound_response_contamination_intervals i\n" +
            "JOIN sound_response_contamination_interval_closures c ON c.interval_id=i.interval_id\n" +
            "JOIN sound_response_operations o ON o.operation_id=i.operation_id\n" +
            "WHERE i.monotonic_epoch_id=$epoch\n  AND i.started_at_monotonic_ticks <= $end\n  AND c.ended_at_monotonic_ticks >= $start\n" +
            "ORDER BY i.interval_id;";
        var sources = new List<MonitoringContaminationSourceLink>();
        // One ContinueAndMark interval is enough to raise the whole overlay's assessment.
        bool hasContinueAndMarkOverlap = false;
        var command = CreateCommand(connection, transaction, sql, c =>
        {
            Add(c, "$epoch", target.EpochId); Add(c, "$start", target.StartsAtTicks); Add(c, "$end", target.EndsAtTicks);
        });
        await using (command) await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
            {
                // Once set, the flag stays set through the |= operator, whatever policy the later
                // rows have.
                hasContinueAndMarkOverlap |= ReadEnum<SoundResponsePersistedMonitoringPolicy>(reader, "monitoring_policy") == SoundResponsePersistedMonitoringPolicy.ContinueAndMark;
                sources.Add(new MonitoringContaminationSourceLink(Guid.ParseExact(ReadRequiredString(reader, "interval_id"), "N"), Guid.ParseExact(ReadRequiredString(reader, "operation_id"), "N"), Guid.ParseExact(ReadRequiredString(reader, "root_decision_id"), "N")));
                // The check runs after each add, so reaching exactly the limit is allowed and one
                // more source throws.
                if (sources.Count > MaximumContaminationQualificationSources)
                    throw new InvalidDataException("A missing qualification intersects more than the durable source limit.");
            }
        // With no overlapping closed interval, a Clean overlay is returned and still appended, so
        // the target gains a qualification row.
        if (sources.Count == 0) return MonitoringContaminationOverlay.Clean;
        // ContinueAndMark anywhere gives ContaminatedByPlayback. Overlaps under other policies
        // give LikelyContaminated.
        var assessment = hasContinueAndMarkOverlap
            ? MonitoringContaminationAssessment.ContaminatedByPlayback
            : MonitoringContaminationAssessment.LikelyContaminated;
        return new MonitoringContaminationOverlay(assessment, sources);
    }
    /// <summary>
    /// Runs a query with a single $id parameter. A row yields the selected value and no row yields
    /// null, so the result is true exactly when a row exists.
    /// </summary>
    private static async ValueTask<bool> ExistsAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, string targetId, CancellationToken cancellationToken)
    {
        var command = CreateCommand(connection, transaction, sql, c => Add(c, "$id", targetId));
        await using (command) return await command.ExecuteScalarAsync(cancellationToken) != null;
    }

    /// <summary>
    /// Durably records the exact request for one stage, including a deterministic error,
    /// before its provider is invoked. Recovery can then fail closed even after a process
    /// exit or an external cancellation.
    /// </summary>
    public async ValueTask RecordPreparedAsync(NoiseEventId eventId, int ordinal, EvidenceReference preparedEvidence, CancellationToken cancellationToken = default)
    {
        // The ordinal names one segment of the event's evidence journal.
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);
        // The ordinal check above and this null check run before initialization or any storage
        // access.
        ArgumentNullException.ThrowIfNull(preparedEvidence);
        await InitializeAsync(cancellationToken);
        // Recording the prepared segment is delegated to the shared journal helper.
        await MarkSegmentPreparedAsync(eventId, ordinal, preparedEvidence, cancellationToken);
    }

    /// <summary>
    /// Records a bounded attempt diagnostic without consuming or rewriting a pre-committed
    /// outcome. The next attempt reuses the durable prepared evidence and its external-id hash.
    /// </summary>
    public async ValueTask RecordAttemptFailureAsync(NoiseEventId eventId, int ordinal, string failureDetail, CancellationToken cancellationToken = default)
    {
        // Negative ordinals fail before the detail is inspected or storage is touched.
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);
        // Blank details are rejected so that every counted attempt leaves a readable diagnostic.
        // Surrounding whitespace is trimmed.
        string normalizedFailureDetail = string.IsNullOrWhiteSpace(failureDetail)
            ? throw new ArgumentException("A journal attempt failure requires a diagnostic detail.", nameof(failureDetail))
            : failureDetail.Trim();

        // Initialization runs only after validation succeeds, so bad input never opens the store.
        await InitializeAsync(cancellationToken);
        // The trimmed detail is passed on, so surrounding whitespace is never stored.
        await RecordSegmentAttemptFailureAsync(eventId, ordinal, normalizedFailureDetail, cancellationToken);
    }

    /// <summary>
    /// Snapshots a bounded export window atomically. Every returned event graph is
    /// materialized in the same transaction so later deletes or terminal commits
    /// cannot change the export after this method starts.
    /// </summary>
    public async ValueTask<ExportSnapshot> GetExportSnapshotAsync(ExportSnapshotRange range, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(range);
        await InitializeAsync(cancellationToken);
        // The disposal check comes after initialization and before a connection is opened.
        ThrowIfDisposalStarted();
        // The snapshot opens its own connection rather than using the write path. Every read below
        // shares the one transaction begun on it.
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var sessions = new List<MonitoringSession>();
        var events = new List<NoiseEvent>();
        var systemGaps = new List<SystemGap>();
        var revisions = new List<EventClassificationRevision>();
        var reviewRevisions = new List<EventReviewRevision>();
        var retentionDeletedEventIds = new HashSet<NoiseEventId>();
        // Both bounds are converted to UTC ticks and bound to the three window queries, which
        // receive the same from and to values.
        long fromInclusiveUtcTicks = SqliteEntityCodec.ToUtcTicks(range.FromInclusiveUtc);
        long toExclusiveUtcTicks = SqliteEntityCodec.ToUtcTicks(range.ToExclusiveUtc);
        // Reading everything in a single transaction keeps sessions, events, revisions and
        // retention state consistent with one another.
        await using (var transaction = connection.BeginTransaction())
        {
            var sessionCommand = CreateCommand(connection, transaction, SelectExportSessionsSql, c =>
            {
                Add(c, "$fromInclusiveUtcTicks", fromInclusiveUtcTicks);
                Add(c, "$toExclusiveUtcTicks", toExclusiveUtcTicks);
            });
            await using (sessionCommand) await using (var reader = await sessionCommand.ExecuteReaderAsync(cancellationToken))
                while (await reader.ReadAsync(cancellationToken)) sessions.Add(ReadSession(reader));
            var storedEvents = new List<StoredEvent>();
            var eventCommand = CreateCommand(connection, transaction, SelectExportEventsSql, c =>
            {
                Add(c, "$fromInclusiveUtcTicks", fromInclusiveUtcTicks);
                Add(c, "$toExclusiveUtcTicks", toExclusiveUtcTicks);
            });
            await using (eventCommand) await using (var reader = await eventCommand.ExecuteReaderAsync(cancellationToken))
                while (await reader.ReadAsync(cancellationToken)) storedEvents.Add(ReadStoredEvent(reader));
            // Events are materialized as they are read. The events list then limits the later
            // revision, review and retention lookups to events inside the window.
            foreach (var evt in storedEvents) events.Add(await MaterializeEventAsync(connection, transaction, evt, cancellationToken));
            var systemGapCommand = CreateCommand(connection, transaction, SelectExportSystemGapsSql, c =>
            {
                Add(c, "$fromInclusiveUtcTicks", fromInclusiveUtcTicks);
                Add(c, "$toExclusiveUtcTicks", toExclusiveUtcTicks);
            });
            await using (systemGapCommand) await using (var reader = await systemGapCommand.ExecuteReaderAsync(cancellationToken))
                while (await reader.ReadAsync(cancellationToken)) systemGaps.Add(ReadSystemGap(reader));
            foreach (var evt in events)
            {
                var storedRevisions = new List<StoredEventClassificationRevision>();
                var revisionCommand = CreateCommand(connection, transaction, SelectEventClassificationRevisionsSql, c => Add(c, "$eventId", ToId(evt.Id)));
                await using (revisionCommand) await using (var reader = await revisionCommand.ExecuteReaderAsync(cancellationToken))
                    while (await reader.ReadAsync(cancellationToken)) storedRevisions.Add(ReadStoredEventClassificationRevision(reader));
                foreach (var revision in storedRevisions)
                {
                    // The guard rejects a row that belongs to another event rather than attaching
                    // it to the wrong event's history.
                    if (revision.EventId != evt.Id) throw new InvalidDataException("An export analysis-revision query returned another event's history.");
                    revisions.Add(await MaterializeEventClassificationRevisionAsync(connection, transaction, revision, cancellationToken));
                }
                var storedReviewRevisions = new List<StoredEventReviewRevision>();
                var reviewRevisionCommand = CreateCommand(connection, transaction, SelectEventReviewRevisionsSql, c => Add(c, "$eventId", ToId(evt.Id)));
                await using (reviewRevisionCommand) await using (var reader = await reviewRevisionCommand.ExecuteReaderAsync(cancellationToken))
                    while (await reader.ReadAsync(cancellationToken)) storedReviewRevisions.Add(ReadStoredEventReviewRevision(reader));
                foreach (var revision in storedReviewRevisions)
                {
                    // The same ownership check is applied to user-review revisions.
                    if (revision.EventId != evt.Id) throw new InvalidDataException("An export user-review query returned another event's history.");
                    reviewRevisions.Add(await MaterializeEventReviewRevisionAsync(connection, transaction, revision, cancellationToken));
                }
                // The deletion that storage retention records for the event's audio, read in the
                // same transaction, so the export leaves out exactly the audio that is gone.
                var retentionCommand = CreateCommand(connection, transaction, SelectRetentionEventSql, c => Add(c, "$eventId", ToId(evt.Id)));
                // Only the first retention row is read. Both DeletionPending and
                // PermanentlyDeleted count as deleted, since either means the audio may already be
                // gone.
                await using (retentionCommand) await using (var reader = await retentionCommand.ExecuteReaderAsync(cancellationToken))
                    if (await reader.ReadAsync(cancellationToken) && ReadStoredRetentionEvent(reader).State is StorageEvidenceState.DeletionPending or StorageEvidenceState.PermanentlyDeleted) retentionDeletedEventIds.Add(evt.Id);
            }
            // The transaction only read data, and committing it ends the consistent snapshot.
            transaction.Commit();
        }
        // The HashSet keeps each deleted event id only once when it is copied into
        // RetentionDeletedEventIds.
        return new ExportSnapshot(range, sessions, events, systemGaps, revisions, reviewRevisions)
        {
            RetentionDeletedEventIds = [.. retentionDeletedEventIds]
        };
    }
}
