/*
 * Persists and reads the contamination side of sound-response monitoring in SQLite. It records
 * terminal sound-response states, closes contamination intervals once, and appends
 * retained-segment qualifications. It also reads a bounded export snapshot of event,
 * evidence-segment and classification qualifications. Every write first calls InitializeAsync and
 * then runs inside ExecuteWriteAsync, which supplies the connection, transaction and token.
 * Closures are idempotent: an ignored insert is checked against the stored row, and a different
 * payload throws. The snapshot read uses one transaction for all its queries, and each stored row
 * is validated again before it is returned.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using AppClassificationRepository = ValdeNo.Application.Classification.IEventClassificationRevisionRepository;
using AppManualReviewRepository = ValdeNo.Application.Review.IEventReviewRevisionRepository;
using AppActivityDeclarationRepository = ValdeNo.Application.Review.IHomeActivityDeclarationRepository;
using AppEventTerminalCommitRepository = ValdeNo.Application.Events.IEventTerminalCommitRepository;
using AppEventEvidenceJournalRepository = ValdeNo.Application.Events.IEventEvidenceJournalRepository;
using AppStorageRetentionRepository = ValdeNo.Application.Storage.IStorageRetentionRepository;
using AppMonitoringContaminationPersistenceRepository = ValdeNo.Application.Monitoring.IMonitoringContaminationPersistenceRepository;
using AppMonitoringLifecycleRecoveryRepository = ValdeNo.Application.Monitoring.IMonitoringLifecycleRecoveryRepository;
using AppSoundResponsePersistenceRepository = ValdeNo.Application.SoundResponse.Persistence.ISoundResponsePersistenceRepository;
using AppSoundResponseTerminalRecord = ValdeNo.Application.SoundResponse.Persistence.SoundResponseTerminalRecord;
using AppExportSnapshotRepository = ValdeNo.Application.Export.IExportSnapshotRepository;
using ValdeNo.Application.SoundResponse.Persistence;
using AppSoundResponseRuntimeLedger = ValdeNo.Application.SoundResponse.Runtime.ISoundResponseDailyLimitLedger;
using AppHighNoiseStatisticsRepository = ValdeNo.Application.Statistics.IMonitoredHighNoiseOccurrenceRepository;
using AppHighNoiseStatisticsBatchRepository = ValdeNo.Application.Statistics.IMonitoredHighNoiseOccurrenceDurableSpool;
using AppLevelStatisticsRepository = ValdeNo.Application.Statistics.IMonitoredLevelMinuteAggregateRepository;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository
    : IMonitoringRepository,
        IAuditOperationLookup,
        AppEventEvidenceJournalRepository,
        AppStorageRetentionRepository,
        AppMonitoringLifecycleRecoveryRepository,
        IMonitoringLifecycleAuditRepository,
        AppEventTerminalCommitRepository,
        AppClassificationRepository,
        AppManualReviewRepository,
        AppActivityDeclarationRepository,
        AppExportSnapshotRepository,
        AppMonitoringContaminationPersistenceRepository,
        AppSoundResponsePersistenceRepository,
        AppSoundResponseRuntimeLedger,
        AppHighNoiseStatisticsRepository,
        AppHighNoiseStatisticsBatchRepository,
        AppLevelStatisticsRepository,
        IAsyncDisposable,
        IDisposable
{
    /// <summary>
    /// Wraps the shared terminal-state recorder's task in a ValueTask, passing the Failed persisted
    /// state and the SoundResponseFailed audit action.
    /// </summary>
    public ValueTask AppendFailedAsync(
        AppSoundResponseTerminalRecord record,
        CancellationToken cancellationToken = default) =>
        new(RecordSoundResponseTerminalStateAsync(
            record,
            SoundResponsePersistedOperationState.Failed,
            AuditAction.SoundResponseFailed,
            cancellationToken));

    /// <summary>
    /// Differs from AppendFailedAsync only in the persisted state it passes; the audit action is
    /// the same SoundResponseFailed value.
    /// </summary>
    public ValueTask AppendSemanticUnconfirmedAsync(
        AppSoundResponseTerminalRecord record,
        CancellationToken cancellationToken = default) =>
        new(RecordSoundResponseTerminalStateAsync(
            record,
            SoundResponsePersistedOperationState.SemanticUnconfirmed,
            AuditAction.SoundResponseFailed,
            cancellationToken));

    /// <summary>
    /// Closes a contamination interval once. A repeat call with an identical payload does nothing,
    /// while a differing payload for the same interval throws InvalidOperationException.
    /// </summary>
    public async ValueTask CloseContaminationAsync(
        SoundResponseContaminationClosureRecord record,
        CancellationToken cancellationToken = default)
    {
        // These calls are made only for the exceptions they throw on an invalid id or non-UTC time.
        SoundResponseRuleRevisionRecord.RequireId(record.IntervalId, nameof(record.IntervalId));
        SoundResponseRuleRevisionRecord.Utc(record.EndedAtUtc, nameof(record.EndedAtUtc));
        SoundResponseRuleRevisionRecord.RequireId(record.MonotonicEpochId, nameof(record.MonotonicEpochId));
        // The enum values must be defined members, the monotonic end must be zero or more, and the
        // actor must not be blank. Any failure reports the whole record as out of range, before
        // any database work is done.
        if (!Enum.IsDefined(record.BoundaryConfidence)
            || !Enum.IsDefined(record.CollisionState)
            || record.EndedAtMonotonicTicks < 0
            || string.IsNullOrWhiteSpace(record.Actor))
        {
            throw new ArgumentOutOfRangeException(nameof(record));
        }

        // Initialization must come before the write so the tables exist when ExecuteWriteAsync
        // runs.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // The interval's start and epoch are read in the same transaction as the insert, so
            // the check and the write see the same state.
            await using SqliteCommand interval = CreateCommand(
                connection,
                transaction,
                "SELECT started_at_monotonic_ticks,monotonic_epoch_id FROM sound_response_contamination_intervals WHERE interval_id=$intervalId;",
                c => Add(c, "$intervalId", ToCompactId(record.IntervalId)));
            // The reader is scoped to this block, so it is closed before the insert runs on the
            // same connection.
            await using (SqliteDataReader intervalReader = await interval.ExecuteReaderAsync(token).ConfigureAwait(false))
            {
                // A missing interval, a different epoch (compared ordinally as compact ids), or an
                // end before the start all throw. For example, with a start of 500 ticks, an end
                // of 400 throws, while an end of exactly 500 is allowed.
                if (!await intervalReader.ReadAsync(token).ConfigureAwait(false)
                    || !string.Equals(
                        ReadRequiredString(intervalReader, "monotonic_epoch_id"),
                        ToCompactId(record.MonotonicEpochId),
                        StringComparison.Ordinal)
                    || record.EndedAtMonotonicTicks < ReadInt64(intervalReader, "started_at_monotonic_ticks"))
                {
                    throw new InvalidOperationException("A contamination closure must remain in its interval's monotonic epoch and not precede its start.");
                }
            }

            // INSERT OR IGNORE reports zero affected rows when the insert is ignored. The stored
            // row is then read back and compared, so a retry with the same payload succeeds
            // silently.
            if (await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    """
                    INSERT OR IGNORE INTO sound_response_contamination_interval_closures(interval_id, ended_at_utc_ticks, ended_at_monotonic_ticks, monotonic_epoch_id, boundary_confidence, collision_state, actor)
                    VALUES ($intervalId, $utc, $monotonic, $epoch, $confidence, $collision, $actor);
                    """,
                    c =>
                    {
                        Add(c, "$intervalId", ToCompactId(record.IntervalId));
                        Add(c, "$utc", SqliteEntityCodec.ToUtcTicks(record.EndedAtUtc));
                        Add(c, "$monotonic", record.EndedAtMonotonicTicks);
                        Add(c, "$epoch", ToCompactId(record.MonotonicEpochId));
                        Add(c, "$confidence", (int)record.BoundaryConfidence);
                        Add(c, "$collision", (int)record.CollisionState);
                        Add(c, "$actor", record.Actor);
                    },
                    token).ConfigureAwait(false) == 0)
            {
                // This reads back the closure that the ignored insert collided with, keyed by the
                // same compact interval id.
                await using SqliteCommand existing = CreateCommand(
                    connection,
                    transaction,
                    "SELECT ended_at_utc_ticks,ended_at_monotonic_ticks,monotonic_epoch_id,boundary_confidence,collision_state,actor FROM sound_response_contamination_interval_closures WHERE interval_id=$id;",
                    c => Add(c, "$id", ToCompactId(record.IntervalId)));
                await using SqliteDataReader r = await existing.ExecuteReaderAsync(token).ConfigureAwait(false);
                // Every field must match exactly, including the UTC ticks after SqliteEntityCodec
                // conversion. A null stored monotonic value or epoch never equals the record's
                // value, so such rows also throw, as does a missing row.
                if (!await r.ReadAsync(token).ConfigureAwait(false)
                    || ReadInt64(r, "ended_at_utc_ticks") != SqliteEntityCodec.ToUtcTicks(record.EndedAtUtc)
                    || ReadNullableInt64(r, "ended_at_monotonic_ticks") != record.EndedAtMonotonicTicks
                    || !string.Equals(ReadNullableString(r, "monotonic_epoch_id"), ToCompactId(record.MonotonicEpochId), StringComparison.Ordinal)
                    || ReadInt32(r, "boundary_confidence") != (int)record.BoundaryConfidence
                    || ReadInt32(r, "collision_state") != (int)record.CollisionState
                    || !string.Equals(ReadRequiredString(r, "actor"), record.Actor, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("A contamination closure is already bound to a different payload.");
                }
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends a qualification for a retained evidence segment, using the evidence storage kind of
    /// the shared qualification writer.
    /// </summary>
    public async ValueTask AppendRetainedSegmentContaminationQualificationAsync(
        Application.Monitoring.RetainedSegmentContaminationQualification qualification,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(qualification);
        // Validation runs before initialization, so invalid input fails without opening the
        // database.
        qualification.Validate();
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The shared helper does the insert inside the write transaction. It receives the evidence
        // id converted by ToId, together with the overlay, qualification time and idempotency
        // fingerprint.
        await ExecuteWriteAsync((connection, transaction, token) => AppendContaminationQualificationWithinTransactionAsync(
            connection,
            transaction,
            EvidenceContaminationQualificationStorage,
            ToId(qualification.EvidenceId),
            qualification.Overlay,
            qualification.QualifiedAtUtc,
            qualification.IdempotencyFingerprint,
            token), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the contamination sidecar for an export, limited to maxRecords qualifications across
    /// all three kinds together.
    /// </summary>
    public async ValueTask<MonitoringExportContaminationSnapshot> GetExportContaminationSnapshotAsync(
        IReadOnlyCollection<NoiseEventId> eventIds,
        int maxRecords,
        CancellationToken cancellationToken = default)
    {
        // The request is validated and copied to an array first. An empty request returns an empty
        // snapshot with zero statistics, without initializing or opening a connection.
        NoiseEventId[] requestedEventIds = ValidateContaminationReadRequest(eventIds, maxRecords);
        if (requestedEventIds.Length == 0)
            return MonitoringExportContaminationSnapshot.Create(
                Array.Empty<NoiseEventContaminationSnapshot>(),
                Array.Empty<MonitoringSegmentContaminationSnapshot>(),
                Array.Empty<SoundClassificationContaminationSnapshot>(),
                new MonitoringStatisticsContaminationSnapshot(0, 0, 0, 0));
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The connection is disposed when the block ends. The transaction is disposed by its using
        // declaration, which is how an exception before Commit leaves it uncommitted.
        await using (connection)
        {
            using SqliteTransaction transaction = connection.BeginTransaction();
            // Each kind is read with one row more than allowed, so an overflow shows up as a count
            // above maxRecords. With maxRecords 10, an eleventh row signals the overflow. The
            // checked addition throws OverflowException when maxRecords is int.MaxValue.
            int rowLimit = checked(maxRecords + 1);
            List<StoredContaminationQualification> eventRows = await ReadContaminationQualificationRowsAsync(
                connection, transaction, EventContaminationQualificationStorage, requestedEventIds, rowLimit, cancellationToken).ConfigureAwait(false);
            List<StoredContaminationQualification> evidenceRows = await ReadContaminationQualificationRowsAsync(
                connection, transaction, EvidenceContaminationQualificationStorage, requestedEventIds, rowLimit, cancellationToken).ConfigureAwait(false);
            List<StoredContaminationQualification> classificationRows = await ReadContaminationQualificationRowsAsync(
                connection, transaction, ClassificationContaminationQualificationStorage, requestedEventIds, rowLimit, cancellationToken).ConfigureAwait(false);
            // Each kind must fit on its own, and the combined total must fit too. For example,
            // with maxRecords 10, counts of 4, 4 and 3 pass each single test but total 11, so this
            // throws.
            if (eventRows.Count > maxRecords || evidenceRows.Count > maxRecords || classificationRows.Count > maxRecords
                || checked(eventRows.Count + evidenceRows.Count + classificationRows.Count) > maxRecords)
                throw new InvalidDataException("The requested contamination export sidecar exceeds its bounded read limit.");
            // Source links are loaded per kind for the rows just read. Each result is a dictionary
            // keyed by string, which MaterializeContaminationOverlay uses to attach links to each
            // row's overlay.
            Dictionary<string, System.Collections.Immutable.ImmutableArray<MonitoringContaminationSourceLink>> eventSources = await ReadContaminationSourcesAsync(connection, transaction, EventContaminationQualificationStorage, eventRows, cancellationToken).ConfigureAwait(false);
            Dictionary<string, System.Collections.Immutable.ImmutableArray<MonitoringContaminationSourceLink>> evidenceSources = await ReadContaminationSourcesAsync(connection, transaction, EvidenceContaminationQualificationStorage, evidenceRows, cancellationToken).ConfigureAwait(false);
            Dictionary<string, System.Collections.Immutable.ImmutableArray<MonitoringContaminationSourceLink>> classificationSources = await ReadContaminationSourcesAsync(connection, transaction, ClassificationContaminationQualificationStorage, classificationRows, cancellationToken).ConfigureAwait(false);
            var eventItems = new List<NoiseEventContaminationSnapshot>();
            foreach (StoredContaminationQualification row in eventRows)
            {
                // The stored target id is parsed as a Guid, and the application qualification is
                // rebuilt from the row and its sources. The qualification is validated again, so a
                // corrupted row fails the export rather than being emitted.
                var qualification = new Application.Monitoring.NoiseEventContaminationQualification(new NoiseEventId(ParseContaminationGuid(row.TargetId, "event")), MaterializeContaminationOverlay(row, eventSources), row.QualifiedAtUtc, row.IdempotencyFingerprint);
                ValidateStoredContaminationQualification(qualification);
                eventItems.Add(new NoiseEventContaminationSnapshot(qualification.EventId, qualification.Overlay));
            }
            var evidenceItems = new List<MonitoringSegmentContaminationSnapshot>();
            foreach (StoredContaminationQualification row in evidenceRows)
            {
                // Evidence rows follow the same rebuild-and-validate path, with the target parsed
                // as an evidence segment id.
                var qualification = new Application.Monitoring.RetainedSegmentContaminationQualification(new EvidenceId(ParseContaminationGuid(row.TargetId, "evidence segment")), MaterializeContaminationOverlay(row, evidenceSources), row.QualifiedAtUtc, row.IdempotencyFingerprint);
                ValidateStoredContaminationQualification(qualification);
                // The evidence id goes into the snapshot as its Guid in "N" format: 32 hex digits
                // without hyphens.
                evidenceItems.Add(new MonitoringSegmentContaminationSnapshot(qualification.EvidenceId.Value.ToString("N"), qualification.Overlay));
            }
            var classificationItems = new List<SoundClassificationContaminationSnapshot>();
            foreach (StoredContaminationQualification row in classificationRows)
            {
                // Classification rows must carry the owning event id and the classification
                // ordinal, since the snapshot is keyed by both. Missing either one throws
                // InvalidDataException.
                if (row.EventId is null || !row.ClassificationOrdinal.HasValue) throw new InvalidDataException("A stored classification contamination qualification is missing its revision context.");
                var qualification = new Application.Monitoring.ClassificationRevisionContaminationQualification(new EventClassificationRevisionId(ParseContaminationGuid(row.TargetId, "classification revision")), MaterializeContaminationOverlay(row, classificationSources), row.QualifiedAtUtc, row.IdempotencyFingerprint);
                ValidateStoredContaminationQualification(qualification);
                // The event id is parsed separately from the row's target, which is the
                // classification revision id; it is then paired with the stored ordinal.
                classificationItems.Add(new SoundClassificationContaminationSnapshot(new NoiseEventId(ParseContaminationGuid(row.EventId, "classification event")), row.ClassificationOrdinal.Value, qualification.Overlay));
            }
            // Statistics are derived only from the event overlays; evidence and classification
            // items do not contribute.
            MonitoringStatisticsContaminationSnapshot statistics = BuildContaminationStatistics(eventItems.Select(item => item.Overlay));
            // Commit happens only after every row has been read, rebuilt and validated, and the
            // snapshot is created after it.
            transaction.Commit();
            return MonitoringExportContaminationSnapshot.Create(eventItems, evidenceItems, classificationItems, statistics);
        }
    }
}
