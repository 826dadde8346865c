/*
 * Defines, as constants, the SQL statements and schema scripts this SQLite repository uses, along
 * with the instance state for its connection, one-time initialization and shutdown. The INSERT,
 * UPDATE and SELECT texts take $-named parameters. They cover monitoring sessions, noise events,
 * system gaps, audit entries, the event delivery outbox, evidence journals and retention,
 * classification and event_review_revisions history, and home-activity declarations. The
 * CreateVersion…SchemaSql scripts build the schema step by step, and later scripts alter, index or
 * migrate tables that earlier ones create, so they only work in ascending version order after
 * CreateSchemaVersionSql has seeded its row. CHECK constraints and BEFORE UPDATE/DELETE triggers
 * make most history tables append-only. For that reason the lifecycle UPDATE statements are
 * compare-and-set guards, and their changed-row count shows whether a transition happened.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Runtime.CompilerServices;
using ValdeNo.Application.Export;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Ports;
using Microsoft.Data.Sqlite;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// SQLite persistence for monitoring sessions, events, and system gaps. Every timestamp column is separate and named with Utc, Monotonic, and Ticks.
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
    /// One-byte format identifier for canonical payloads held as UTF-8 JSON and compressed with
    /// Brotli. As a byte it ranges from 0 to 255, and 1 is the only format value declared here.
    /// </summary>
    private const byte CanonicalPayloadBrotliUtf8JsonFormat = 1;
    /// <summary>
    /// Brotli quality level. The System.IO.Compression Brotli encoder accepts 0 to 11, and higher
    /// levels spend more CPU for smaller output, so 9 is two steps below the strongest setting.
    /// </summary>
    private const int CanonicalPayloadBrotliQuality = 9;
    /// <summary>
    /// Brotli window size given as a base-2 logarithm. The encoder accepts 10 to 24, and 22 allows
    /// back-references across roughly 2^22 = 4,194,304 bytes (4 MiB) of earlier output.
    /// </summary>
    private const int CanonicalPayloadBrotliWindow = 22;
    /// <summary>
    /// Byte ceiling computed at compile time: 256 × 1024 × 1024 = 268,435,456 bytes (256 MiB). This
    /// is well below int's maximum of 2,147,483,647, so the constant cannot overflow as an int.
    /// </summary>
    private const int MaximumCanonicalPayloadBytes = 256 * 1024 * 1024;
    /// <summary>
    /// Mapping version label kept as a literal. Nothing in these constants parses it; it is used
    /// verbatim wherever it is bound.
    /// </summary>
    private const string YamNetHouseholdMappingVersion = "yamnet-household-product-map-v1";
    /// <summary>
    /// Provenance text kept verbatim as one literal and never split or parsed by the statements
    /// here.
    /// </summary>
    private const string YamNetHouseholdMappingSourceProvenance = "google/yamnet/1; tensorflow/models@c14bf9ad91962cf189f9f58db2132c06247fcd53:research/audioset/yamnet/yamnet_class_map.csv; class-map-sha256=CDF24D193E196D9E95912A2667051AE203E92A2BA09449218CCB40EF787C6DF2";
    /// <summary>
    /// Expected hex digest of the mapping asset. It is 64 characters long, the exact length the v7
    /// CHECK constraints require for mapping_asset_sha256.
    /// </summary>
    private const string YamNetHouseholdMappingAssetSha256 = "e435a8ba627a3d5956a7ef07ad97996f7a6d6956904b1d8928b2ee4d1418cbcd";

    /// <summary>
    /// Adds one ranked label row for an event. (event_id, ordinal) is the primary key and there is
    /// no ON CONFLICT clause, so inserting the same ordinal twice raises a constraint error rather
    /// than being skipped. The confidence column is declared TEXT, so SQLite stores the bound value
    /// with text affinity and returns it as a string. The v1 CHECK limits is_unknown to 0 or 1.
    /// </summary>
    private const string InsertClassificationSql = """
            INSERT INTO event_classifications (
                event_id,
                ordinal,
                label,
                confidence,
                model_version,
                is_unknown)
            VALUES (
                $eventId,
                $ordinal,
                $label,
                $confidence,
                $modelVersion,
                $isUnknown);
            """;

    /// <summary>
    /// Appends one classification revision header. ON CONFLICT DO NOTHING has no target, so a clash
    /// on either uniqueness rule (revision_id as primary key, or the (event_id, revision_number)
    /// pair) is skipped silently with zero rows changed. CHECK and foreign-key failures still
    /// abort, because the upsert clause covers uniqueness only. Example: re-running with the same
    /// revision_id changes 0 rows, and a new id that reuses revision number 2 for the same event
    /// also changes 0 rows.
    /// </summary>
    private const string InsertEventClassificationRevisionSql = """
            INSERT INTO event_classification_revisions (
                revision_id,
                event_id,
                revision_number,
                created_at_utc_ticks,
                created_at_monotonic_ticks,
                created_monotonic_epoch_id,
                source_monotonic_epoch_id,
                availability,
                failure_reason,
                analyzed_at_utc_ticks,
                analyzed_at_monotonic_ticks,
                analyzed_monotonic_epoch_id,
                model_version,
                mapping_version,
                mapping_source_provenance,
                aggregation_version,
                classifier_adapter,
                model_asset_sha256,
                model_asset_provenance,
                mapping_asset_sha256,
                mapping_asset_provenance,
                frame_stride_ticks,
                smoothing_window_frames,
                minimum_smoothed_windows,
                minimum_event_confidence,
                event_high_percentile,
                decision_availability,
                decision_category,
                decision_confidence,
                decision_median_confidence,
                decision_high_percentile_confidence,
                decision_contributing_window_count,
                decision_explanation,
                canonical_payload_json,
                canonical_payload_sha256,
                canonical_payload_brotli)
            VALUES (
                $revisionId,
                $eventId,
                $revisionNumber,
                $createdAtUtcTicks,
                $createdAtMonotonicTicks,
                $createdMonotonicEpochId,
                $sourceMonotonicEpochId,
                $availability,
                $failureReason,
                $analyzedAtUtcTicks,
                $analyzedAtMonotonicTicks,
                $analyzedMonotonicEpochId,
                $modelVersion,
                $mappingVersion,
                $mappingSourceProvenance,
                $aggregationVersion,
                $classifierAdapter,
                $modelAssetSha256,
                $modelAssetProvenance,
                $mappingAssetSha256,
                $mappingAssetProvenance,
                $frameStrideTicks,
                $smoothingWindowFrames,
                $minimumSmoothedWindows,
                $minimumEventConfidence,
                $eventHighPercentile,
                $decisionAvailability,
                $decisionCategory,
                $decisionConfidence,
                $decisionMedianConfidence,
                $decisionHighPercentileConfidence,
                $decisionContributingWindowCount,
                $decisionExplanation,
                $canonicalPayloadJson,
                $canonicalPayloadSha256,
                $canonicalPayloadBrotli)
            ON CONFLICT DO NOTHING;
            """;

    /// <summary>
    /// Records one source-class-to-category row of a revision. There is no conflict clause, and
    /// both (revision_id, ordinal) and (revision_id, source_class_index) are unique, so a repeated
    /// ordinal or a second row for the same class index throws. The header row is referenced by
    /// foreign key. Category must be 1 to 10; the value 99 that decision_category accepts is
    /// rejected here.
    /// </summary>
    private const string InsertEventClassificationRevisionMappingEntrySql = """
            INSERT INTO event_classification_revision_mapping_entries (
                revision_id,
                ordinal,
                source_class_index,
                source_label,
                category)
            VALUES (
                $revisionId,
                $ordinal,
                $sourceClassIndex,
                $sourceLabel,
                $category);
            """;

    /// <summary>
    /// Stores per-category aggregate figures for a revision. Each category may appear once per
    /// revision (UNIQUE on revision_id, category), ordinals must be non-negative, and
    /// contributing_window_count must be at least 0. The median and high-percentile confidences go
    /// into TEXT columns, the same way the header stores its confidence figures.
    /// </summary>
    private const string InsertEventClassificationRevisionAggregateSql = """
            INSERT INTO event_classification_revision_category_aggregates (
                revision_id,
                ordinal,
                category,
                contributing_window_count,
                median_confidence,
                high_percentile_confidence)
            VALUES (
                $revisionId,
                $ordinal,
                $category,
                $contributingWindowCount,
                $medianConfidence,
                $highPercentileConfidence);
            """;

    /// <summary>
    /// Adds one raw inference frame. The v7 CHECK requires the observation to lie inside its
    /// half-open coverage span on both clocks: with coverage start 1,000 and exclusive end 2,000,
    /// an observed tick of 1,999 passes and 2,000 fails. The span must be non-empty, and frame_id
    /// is unique within the revision. Frames must be inserted before their scores, because raw
    /// scores reference this table's (revision_id, ordinal).
    /// </summary>
    private const string InsertEventClassificationRevisionRawFrameSql = """
            INSERT INTO event_classification_revision_raw_frames (
                revision_id,
                ordinal,
                frame_id,
                observed_at_utc_ticks,
                observed_at_monotonic_ticks,
                source_coverage_start_utc_ticks,
                source_coverage_start_monotonic_ticks,
                source_coverage_end_exclusive_utc_ticks,
                source_coverage_end_exclusive_monotonic_ticks,
                model_version,
                inference_provenance)
            VALUES (
                $revisionId,
                $ordinal,
                $frameId,
                $observedAtUtcTicks,
                $observedAtMonotonicTicks,
                $sourceCoverageStartUtcTicks,
                $sourceCoverageStartMonotonicTicks,
                $sourceCoverageEndExclusiveUtcTicks,
                $sourceCoverageEndExclusiveMonotonicTicks,
                $modelVersion,
                $inferenceProvenance);
            """;

    /// <summary>
    /// Adds one score under a frame. The foreign key maps (revision_id, frame_ordinal) to the raw
    /// frame's (revision_id, ordinal), so frame_ordinal carries the frame's ordinal, not its
    /// frame_id. The key is (revision_id, frame_ordinal, ordinal), so ordinal only has to be unique
    /// within one frame and may restart at 0 for each frame. No constraint here makes
    /// source_class_index unique within a frame.
    /// </summary>
    private const string InsertEventClassificationRevisionRawScoreSql = """
            INSERT INTO event_classification_revision_raw_scores (
                revision_id,
                frame_ordinal,
                ordinal,
                source_class_index,
                source_label,
                confidence)
            VALUES (
                $revisionId,
                $frameOrdinal,
                $ordinal,
                $sourceClassIndex,
                $sourceLabel,
                $confidence);
            """;

    /// <summary>
    /// Records a frame whose inference failed. It uses the same half-open coverage CHECK as raw
    /// frames and requires a non-NULL failure_reason. frame_id uniqueness is checked per revision
    /// within this table only.
    /// </summary>
    private const string InsertEventClassificationRevisionFailureSql = """
            INSERT INTO event_classification_revision_failures (
                revision_id,
                ordinal,
                frame_id,
                observed_at_utc_ticks,
                observed_at_monotonic_ticks,
                source_coverage_start_utc_ticks,
                source_coverage_start_monotonic_ticks,
                source_coverage_end_exclusive_utc_ticks,
                source_coverage_end_exclusive_monotonic_ticks,
                model_version,
                inference_provenance,
                failure_reason)
            VALUES (
                $revisionId,
                $ordinal,
                $frameId,
                $observedAtUtcTicks,
                $observedAtMonotonicTicks,
                $sourceCoverageStartUtcTicks,
                $sourceCoverageStartMonotonicTicks,
                $sourceCoverageEndExclusiveUtcTicks,
                $sourceCoverageEndExclusiveMonotonicTicks,
                $modelVersion,
                $inferenceProvenance,
                $failureReason);
            """;

    /// <summary>
    /// Reads an event's label rows in ordinal order. An event with no labels, or an unknown event
    /// id, yields an empty result rather than an error.
    /// </summary>
    private const string SelectClassificationsSql = """
            SELECT
                label,
                confidence,
                model_version,
                is_unknown
            FROM event_classifications
            WHERE event_id = $eventId
            ORDER BY ordinal;
            """;

    /// <summary>
    /// Shared column list and FROM clause for the three revision lookups below. The column order
    /// here fixes the positions of every row those queries return, so moving a column shifts them
    /// all. The literal ends right after the table name without a trailing newline, because a C#
    /// raw string literal drops the newline before its closing quotes.
    /// </summary>
    private const string SelectEventClassificationRevisionColumnsSql = """
            SELECT
                revision_id,
                event_id,
                revision_number,
                created_at_utc_ticks,
                created_at_monotonic_ticks,
                created_monotonic_epoch_id,
                source_monotonic_epoch_id,
                availability,
                failure_reason,
                analyzed_at_utc_ticks,
                analyzed_at_monotonic_ticks,
                analyzed_monotonic_epoch_id,
                model_version,
                mapping_version,
                mapping_source_provenance,
                aggregation_version,
                classifier_adapter,
                model_asset_sha256,
                model_asset_provenance,
                mapping_asset_sha256,
                mapping_asset_provenance,
                frame_stride_ticks,
                smoothing_window_frames,
                minimum_smoothed_windows,
                minimum_event_confidence,
                event_high_percentile,
                decision_availability,
                decision_category,
                decision_confidence,
                decision_median_confidence,
                decision_high_percentile_confidence,
                decision_contributing_window_count,
                decision_explanation,
                canonical_payload_json,
                canonical_payload_sha256,
                canonical_payload_brotli
            FROM event_classification_revisions
            """;

    /// <summary>
    /// Adds a single-revision WHERE clause. The suffix starts with an empty line so the clause
    /// begins on a fresh line after FROM; the two constants are joined at compile time with no
    /// separator. revision_id is the primary key, so at most one row can match anyway.
    /// </summary>
    private const string SelectEventClassificationRevisionByIdSql = SelectEventClassificationRevisionColumnsSql + """

            WHERE revision_id = $revisionId
            LIMIT 1;
            """;

    /// <summary>
    /// Finds a revision by event and number. The v7 UNIQUE (event_id, revision_number) constraint
    /// allows at most one match, and ix_event_classification_revisions_event_number covers both
    /// filter columns.
    /// </summary>
    private const string SelectEventClassificationRevisionByEventNumberSql = SelectEventClassificationRevisionColumnsSql + """

            WHERE event_id = $eventId AND revision_number = $revisionNumber
            LIMIT 1;
            """;

    /// <summary>
    /// Lists all revisions of one event. Because (event_id, revision_number) is unique, revision_id
    /// never actually decides the order within one event; it only makes the ORDER BY total.
    /// </summary>
    private const string SelectEventClassificationRevisionsSql = SelectEventClassificationRevisionColumnsSql + """

            WHERE event_id = $eventId
            -- Revision number is the append-only order. Do not order source monotonic timestamps from different epochs.
            ORDER BY revision_number, revision_id;
            """;

    /// <summary>
    /// MAX over zero rows still returns one row, holding NULL, so an event without revisions yields
    /// DBNull rather than an empty result. Example: revisions 1 and 2 give 2, and none gives NULL.
    /// The value is only a snapshot: if two writers both read 2 and both insert 3, the unique pair
    /// plus the untargeted ON CONFLICT in the insert makes the later one change 0 rows.
    /// </summary>
    private const string SelectMaxEventClassificationRevisionNumberSql = """
            SELECT MAX(revision_number)
            FROM event_classification_revisions
            WHERE event_id = $eventId;
            """;

    /// <summary>
    /// Reads a revision's mapping rows in ordinal order. The result is empty both when the revision
    /// has no mapping rows and when the revision id does not exist.
    /// </summary>
    private const string SelectEventClassificationRevisionMappingEntriesSql = """
            SELECT
                ordinal,
                source_class_index,
                source_label,
                category
            FROM event_classification_revision_mapping_entries
            WHERE revision_id = $revisionId
            ORDER BY ordinal;
            """;

    /// <summary>
    /// Reads a revision's category aggregates in ordinal order, with the same empty-result
    /// behaviour for an unknown revision.
    /// </summary>
    private const string SelectEventClassificationRevisionAggregatesSql = """
            SELECT
                ordinal,
                category,
                contributing_window_count,
                median_confidence,
                high_percentile_confidence
            FROM event_classification_revision_category_aggregates
            WHERE revision_id = $revisionId
            ORDER BY ordinal;
            """;

    /// <summary>
    /// Reads a revision's raw frames in ordinal order. Ordinal is the value raw scores use as
    /// frame_ordinal, so these rows line up with the score query below.
    /// </summary>
    private const string SelectEventClassificationRevisionRawFramesSql = """
            SELECT
                ordinal,
                frame_id,
                observed_at_utc_ticks,
                observed_at_monotonic_ticks,
                source_coverage_start_utc_ticks,
                source_coverage_start_monotonic_ticks,
                source_coverage_end_exclusive_utc_ticks,
                source_coverage_end_exclusive_monotonic_ticks,
                model_version,
                inference_provenance
            FROM event_classification_revision_raw_frames
            WHERE revision_id = $revisionId
            ORDER BY ordinal;
            """;

    /// <summary>
    /// Orders by frame, then by score ordinal, so every score of frame 0 comes before any score of
    /// frame 1. A reader can group consecutive rows by frame_ordinal and pair each group with the
    /// frame of the same ordinal.
    /// </summary>
    private const string SelectEventClassificationRevisionRawScoresSql = """
            SELECT
                frame_ordinal,
                ordinal,
                source_class_index,
                source_label,
                confidence
            FROM event_classification_revision_raw_scores
            WHERE revision_id = $revisionId
            ORDER BY frame_ordinal, ordinal;
            """;

    /// <summary>
    /// Reads a revision's failed frames in ordinal order, with each frame's coverage span,
    /// provenance and failure reason.
    /// </summary>
    private const string SelectEventClassificationRevisionFailuresSql = """
            SELECT
                ordinal,
                frame_id,
                observed_at_utc_ticks,
                observed_at_monotonic_ticks,
                source_coverage_start_utc_ticks,
                source_coverage_start_monotonic_ticks,
                source_coverage_end_exclusive_utc_ticks,
                source_coverage_end_exclusive_monotonic_ticks,
                model_version,
                inference_provenance,
                failure_reason
            FROM event_classification_revision_failures
            WHERE revision_id = $revisionId
            ORDER BY ordinal;
            """;

    /// <summary>
    /// Stores one level sample under (event_id, ordinal). There is no conflict clause, so a
    /// repeated ordinal throws. The decibel figures go into nullable TEXT columns: a missing
    /// measurement is stored as NULL and present ones are kept as text. unavailable_reason is a
    /// nullable integer, while calibration_status and health are required integers. Samples are
    /// declared ON DELETE CASCADE on their event.
    /// </summary>
    private const string InsertLevelSampleSql = """
            INSERT INTO event_level_samples (
                event_id,
                ordinal,
                observed_at_utc_ticks,
                observed_at_monotonic_ticks,
                raw_dbfs,
                a_weighted_dbfs,
                center_decibels_a,
                peak_decibels_a,
                calibration_status,
                lower_bound_decibels_a,
                upper_bound_decibels_a,
                unavailable_reason,
                health)
            VALUES (
                $eventId,
                $ordinal,
                $observedAtUtcTicks,
                $observedAtMonotonicTicks,
                $rawDbfs,
                $aWeightedDbfs,
                $centerDecibelsA,
                $peakDecibelsA,
                $calibrationStatus,
                $lowerBoundDecibelsA,
                $upperBoundDecibelsA,
                $unavailableReason,
                $health);
            """;

    /// <summary>
    /// Returns an event's samples by ordinal, not by observed timestamp. Samples therefore come
    /// back in their numbering order even if the UTC and monotonic clocks disagree.
    /// </summary>
    private const string SelectLevelSamplesSql = """
            SELECT
                observed_at_utc_ticks,
                observed_at_monotonic_ticks,
                raw_dbfs,
                a_weighted_dbfs,
                center_decibels_a,
                peak_decibels_a,
                calibration_status,
                lower_bound_decibels_a,
                upper_bound_decibels_a,
                unavailable_reason,
                health
            FROM event_level_samples
            WHERE event_id = $eventId
            ORDER BY ordinal;
            """;


    private readonly string _databaseDirectory;
    private readonly string _databasePath;
    private readonly string _connectionString;
    /// <summary>
    /// Optional callback taking a SqliteTransactionFaultPoint. The field is nullable, so anything
    /// that calls it has to handle the null case.
    /// </summary>
    private readonly Action<SqliteTransactionFaultPoint>? _faultInjector;
    /// <summary>
    /// Spool instance set once; being readonly, it is never replaced after construction.
    /// </summary>
    private readonly MonitoredHighNoiseOccurrenceFileSpool _monitoredHighNoiseOccurrenceSpool;
    /// <summary>
    /// Holds the one-time initialization task. Once Value has been read, every later read returns
    /// that same Task object, so concurrent callers all await a single run. A task that faulted
    /// stays faulted for every later reader.
    /// </summary>
    private readonly Lazy<Task> _initialization;
    /// <summary>
    /// Count of writes in progress. It is a plain int field, which means it can be passed by
    /// reference to Interlocked methods.
    /// </summary>
    private int _pendingWrites;
    /// <summary>
    /// Set once disposal has begun. It is a plain bool with no volatile modifier.
    /// </summary>
    private bool _disposeStarted;
    /// <summary>
    /// Disposal task; it is null until one has been created.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Completion source that can signal, as a bool result, that pending writes have drained. It is
    /// null when none has been created.
    /// </summary>
    private TaskCompletionSource<bool>? _pendingWritesDrained;
    /// <summary>
    /// Public const, so C# copies its value into each referencing assembly at compile time; callers
    /// in other assemblies see a new number only after they are rebuilt. The schema_version row
    /// itself is seeded with 0 by CreateSchemaVersionSql.
    /// </summary>
    public const int CurrentSchemaVersion = 30;
    /// <summary>
    /// Fixed read cap of 512 records, twice the value of MaximumContaminationReadEventIds.
    /// </summary>
    private const int MaximumContaminationReadRecords = 512;
    /// <summary>
    /// Fixed cap of 256 event ids.
    /// </summary>
    private const int MaximumContaminationReadEventIds = 256;
    /// <summary>
    /// Same number as the literal 64 written into the v16 bound_qualification_sources triggers. The
    /// two are not linked, so editing this constant alone leaves the database limit at 64.
    /// </summary>
    private const int MaximumContaminationQualificationSources = 64;
    /// <summary>
    /// Inserts a session with every lifecycle field supplied by the caller. ON CONFLICT names only
    /// session_id: a second insert of the same id changes 0 rows and keeps the first row's values.
    /// Any other violation still throws, for example the v1 CHECK that the ended UTC and ended
    /// monotonic ticks are both NULL or both set. Example: ended UTC 500 with ended monotonic NULL
    /// is rejected.
    /// </summary>
    private const string InsertSessionSql = """
            INSERT INTO monitoring_sessions (
                session_id,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                application_version,
                device_json,
                calibration_json,
                rules_json,
                estimation_json,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason)
            VALUES (
                $sessionId,
                $startedAtUtcTicks,
                $startedAtMonotonicTicks,
                $endedAtUtcTicks,
                $endedAtMonotonicTicks,
                $applicationVersion,
                $deviceJson,
                $calibrationJson,
                $rulesJson,
                $estimationJson,
                $monotonicEpochId,
                $lifecycleState,
                $recoveryObservedAtUtcTicks,
                $recoveredByEpochId,
                $recoveryReason)
            ON CONFLICT(session_id) DO NOTHING;
            """;

    /// <summary>
    /// Compare-and-set close. The row changes only if it is open on both clocks, marked active and
    /// owned by the same epoch. `monotonic_epoch_id IS $monotonicEpochId` uses SQLite's IS, which
    /// treats two NULLs as equal, whereas `lifecycle_state = $activeState` evaluates to NULL for a
    /// NULL state and so never matches. Clearing the three recovery columns keeps interruption data
    /// off a normally closed row. Zero changed rows means the session was already ended,
    /// interrupted, unknown or owned by another epoch.
    /// </summary>
    private const string CloseSessionSql = """
            -- A NULL lifecycle_state was migrated from a pre-v6 row. Its original process epoch is unknowable,
            -- so it must be recovered as interrupted rather than assigned a new process's normal monotonic end.
            UPDATE monitoring_sessions
            SET
                ended_at_utc_ticks = $endedAtUtcTicks,
                ended_at_monotonic_ticks = $endedAtMonotonicTicks,
                lifecycle_state = $closedNormallyState,
                recovery_observed_at_utc_ticks = NULL,
                recovered_by_epoch_id = NULL,
                recovery_reason = NULL
            WHERE
                session_id = $sessionId AND
                ended_at_utc_ticks IS NULL AND
                ended_at_monotonic_ticks IS NULL AND
                lifecycle_state = $activeState AND
                monotonic_epoch_id IS $monotonicEpochId;
            """;

    /// <summary>
    /// Marks an open session interrupted and records when, by which epoch and why. It writes no end
    /// timestamps, so both ended_at columns stay NULL and the v1 pairing CHECK still holds. Unlike
    /// the close statement, it also matches a NULL lifecycle_state. The epoch guard uses IS, so
    /// binding NULL targets rows whose epoch is NULL. If $interruptedState differs from
    /// $activeState, a repeated call changes 0 rows.
    /// </summary>
    private const string InterruptSessionSql = """
            UPDATE monitoring_sessions
            SET
                lifecycle_state = $interruptedState,
                recovery_observed_at_utc_ticks = $recoveryObservedAtUtcTicks,
                recovered_by_epoch_id = $recoveredByEpochId,
                recovery_reason = $recoveryReason
            WHERE
                session_id = $sessionId AND
                ended_at_utc_ticks IS NULL AND
                ended_at_monotonic_ticks IS NULL AND
                (lifecycle_state = $activeState OR lifecycle_state IS NULL) AND
                monotonic_epoch_id IS $monotonicEpochId;
            """;

    /// <summary>
    /// Inserts a noise event keyed by event_id. A duplicate id changes 0 rows and keeps the stored
    /// event. The event references its session with ON DELETE RESTRICT. The v1 CHECK rejects a
    /// monotonic end before the start, but the UTC pair has no such check. metadata_json is
    /// nullable, since v2 added it as a column.
    /// </summary>
    private const string InsertEventSql = """
            INSERT INTO noise_events (
                event_id,
                session_id,
                started_at_utc_ticks,
                ended_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_monotonic_ticks,
                levels_json,
                device_json,
                calibration_json,
                rules_json,
                metadata_json)
            VALUES (
                $eventId,
                $sessionId,
                $startedAtUtcTicks,
                $endedAtUtcTicks,
                $startedAtMonotonicTicks,
                $endedAtMonotonicTicks,
                $levelsJson,
                $deviceJson,
                $calibrationJson,
                $rulesJson,
                $metadataJson)
            ON CONFLICT(event_id) DO NOTHING;
            """;

    /// <summary>
    /// Appends an event_review_revisions row. The untargeted ON CONFLICT skips clashes on
    /// revision_id, on (event_id, revision_number) and on audit_id alike, so a zero change count is
    /// the only sign the row was not written. CHECK failures still throw, such as a disposition
    /// outside 0–3 or a note that is empty or longer than 4000 characters. The audit_id references
    /// audit_entries, so the audit row comes first.
    /// </summary>
    private const string InsertEventReviewRevisionSql = """
            INSERT INTO event_review_revisions (
                revision_id,
                event_id,
                revision_number,
                reviewed_at_utc_ticks,
                disposition,
                note,
                canonical_payload_json,
                canonical_payload_sha256,
                audit_id)
            VALUES (
                $revisionId,
                $eventId,
                $revisionNumber,
                $reviewedAtUtcTicks,
                $disposition,
                $note,
                $canonicalPayloadJson,
                $canonicalPayloadSha256,
                $auditId)
            ON CONFLICT DO NOTHING;
            """;

    /// <summary>
    /// Adds a declaration. session_id is UNIQUE, so a session holds at most one, and a second
    /// declaration for it changes 0 rows. Before insertion,
    /// trg_home_activity_declarations_validate_audit requires an audit entry matching on id, both
    /// timestamps, epoch and actor, with action 20, subject type 'home-activity-declaration' and
    /// key 'home-activity-declared:v1:' plus the declaration id. A RAISE(ABORT) from that trigger
    /// is not absorbed by DO NOTHING. scope_kind must be 0.
    /// </summary>
    private const string InsertHomeActivityDeclarationSql = """
            INSERT INTO home_activity_declarations (
                declaration_id,
                session_id,
                declared_at_utc_ticks,
                declared_at_monotonic_ticks,
                monotonic_epoch_id,
                scope_kind,
                actor,
                audit_id)
            VALUES (
                $declarationId,
                $sessionId,
                $declaredAtUtcTicks,
                $declaredAtMonotonicTicks,
                $monotonicEpochId,
                $scopeKind,
                $actor,
                $auditId)
            ON CONFLICT DO NOTHING;
            """;

    /// <summary>
    /// Links a declaration to one event's event_review_revisions row. The v10 trigger requires the
    /// event to be in the declaration's session, disposition 0 with a NULL note, and reviewed_at
    /// equal to the later of the declared time and the event end. It also requires an audit with
    /// action 19, monotonic ticks 0, NULL epoch, the same actor and key 'event-review-appended:'
    /// plus the revision id. Example: declared at 500 with the event ended at 700 requires 700;
    /// declared at 900 requires 900. The primary key makes each (declaration, event) pair unique.
    /// </summary>
    private const string InsertHomeActivityReviewLinkSql = """
            INSERT INTO home_activity_review_links (
                declaration_id,
                event_id,
                revision_id,
                audit_id)
            VALUES (
                $declarationId,
                $eventId,
                $revisionId,
                $auditId)
            ON CONFLICT DO NOTHING;
            """;

    /// <summary>
    /// Inserts a system gap keyed by gap_id. A duplicate id changes 0 rows and keeps the first row.
    /// The gap references its session with ON DELETE RESTRICT. The v1 CHECKs require the two end
    /// columns to be NULL together, and a monotonic end, if present, must not precede the start.
    /// </summary>
    private const string InsertSystemGapSql = """
            INSERT INTO system_gaps (
                gap_id,
                session_id,
                kind,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                detail,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason)
            VALUES (
                $gapId,
                $sessionId,
                $kind,
                $startedAtUtcTicks,
                $startedAtMonotonicTicks,
                $detail,
                $endedAtUtcTicks,
                $endedAtMonotonicTicks,
                $monotonicEpochId,
                $lifecycleState,
                $recoveryObservedAtUtcTicks,
                $recoveredByEpochId,
                $recoveryReason)
            ON CONFLICT(gap_id) DO NOTHING;
            """;

    // Pre-v6 rows cannot be reattributed to a current process. They are closed as interrupted if still found.
    private const string CloseSystemGapSql = """
            -- A NULL lifecycle_state was migrated from a pre-v6 row. Its original process epoch is unknowable,
            -- so it must be recovered as interrupted rather than assigned a new process's normal monotonic end.
            UPDATE system_gaps
            SET
                ended_at_utc_ticks = $endedAtUtcTicks,
                ended_at_monotonic_ticks = $endedAtMonotonicTicks,
                lifecycle_state = $closedNormallyState,
                recovery_observed_at_utc_ticks = NULL,
                recovered_by_epoch_id = NULL,
                recovery_reason = NULL
            WHERE
                gap_id = $gapId AND
                ended_at_utc_ticks IS NULL AND
                ended_at_monotonic_ticks IS NULL AND
                lifecycle_state = $activeState AND
                monotonic_epoch_id IS $monotonicEpochId;
            """;

    /// <summary>
    /// Marks an open gap interrupted, following the same rules as the session version. End
    /// timestamps stay NULL, a NULL lifecycle_state also matches, and the epoch test uses IS so
    /// NULL matches NULL. Once the state is interrupted, neither this statement nor the close
    /// statement matches the row again, as long as the interrupted and active values differ.
    /// </summary>
    private const string InterruptSystemGapSql = """
            UPDATE system_gaps
            SET
                lifecycle_state = $interruptedState,
                recovery_observed_at_utc_ticks = $recoveryObservedAtUtcTicks,
                recovered_by_epoch_id = $recoveredByEpochId,
                recovery_reason = $recoveryReason
            WHERE
                gap_id = $gapId AND
                ended_at_utc_ticks IS NULL AND
                ended_at_monotonic_ticks IS NULL AND
                (lifecycle_state = $activeState OR lifecycle_state IS NULL) AND
                monotonic_epoch_id IS $monotonicEpochId;
            """;

    /// <summary>
    /// Writes an audit entry. The untargeted conflict clause covers both the audit_id primary key
    /// and the v6 partial unique index on operation_key. Replaying an operation with a fresh audit
    /// id but the same key therefore changes 0 rows and leaves the first entry in place. Rows with
    /// a NULL operation_key never collide on that index. SelectAuditByOperationKeySql returns
    /// whichever entry won.
    /// </summary>
    private const string InsertAuditSql = """
            INSERT INTO audit_entries (
                audit_id,
                occurred_at_utc_ticks,
                occurred_at_monotonic_ticks,
                action,
                subject_type,
                subject_id,
                detail,
                actor,
                monotonic_epoch_id,
                operation_key)
            VALUES (
                $auditId,
                $occurredAtUtcTicks,
                $occurredAtMonotonicTicks,
                $action,
                $subjectType,
                $subjectId,
                $detail,
                $actor,
                $monotonicEpochId,
                $operationKey)
            ON CONFLICT DO NOTHING;
            """;
    /// <summary>
    /// Ties a lifecycle action on an entity to its audit entry. The conflict target is
    /// operation_key only, so a replay with the same key is skipped. A different key for an entity
    /// and action already recorded violates ux_monitoring_lifecycle_audit_operations_entity_action
    /// and throws, and so does reusing an audit_id. entity_kind must be 1 or 2, lifecycle_action
    /// must be 0, 1, 8 or 9, and the audit entry must exist first.
    /// </summary>
    private const string InsertLifecycleAuditOperationSql = """
            INSERT INTO monitoring_lifecycle_audit_operations (
                operation_key,
                entity_kind,
                entity_id,
                lifecycle_action,
                audit_id)
            VALUES (
                $operationKey,
                $entityKind,
                $entityId,
                $lifecycleAction,
                $auditId)
            ON CONFLICT(operation_key) DO NOTHING;
            """;

    /// <summary>
    /// Fetches one lifecycle operation by its primary key. An unknown key yields no row.
    /// </summary>
    private const string SelectLifecycleAuditOperationSql = """
            SELECT
                operation_key,
                entity_kind,
                entity_id,
                lifecycle_action,
                audit_id
            FROM monitoring_lifecycle_audit_operations
            WHERE operation_key = $operationKey
            LIMIT 1;
            """;

    /// <summary>
    /// Queues an event for delivery with delivered_at fixed to NULL. The v6 CHECK pairs state 0
    /// with a NULL delivery time and state 1 with a non-NULL one, so this insert succeeds only when
    /// $state is 0. A repeated operation_key changes 0 rows. The event and audit rows are
    /// referenced with ON DELETE RESTRICT.
    /// </summary>
    private const string InsertEventOutboxSql = """
            INSERT INTO event_delivery_outbox (
                operation_key,
                event_id,
                audit_id,
                enqueued_at_utc_ticks,
                state,
                delivered_at_utc_ticks)
            VALUES (
                $operationKey,
                $eventId,
                $auditId,
                $enqueuedAtUtcTicks,
                $state,
                NULL)
            ON CONFLICT(operation_key) DO NOTHING;
            """;

    /// <summary>
    /// Moves one outbox row from pending to delivered, but only while it is still pending. A
    /// repeated acknowledgement changes 0 rows and the first delivered_at_utc_ticks is kept.
    /// $deliveredAtUtcTicks must be non-NULL, or the v6 CHECK rejects the delivered state.
    /// </summary>
    private const string UpdateEventOutboxDeliveredSql = """
            UPDATE event_delivery_outbox
            SET
                state = $deliveredState,
                delivered_at_utc_ticks = $deliveredAtUtcTicks
            WHERE
                operation_key = $operationKey AND
                state = $pendingState;
            """;

    /// <summary>
    /// Fetches one session by primary key. The fifteen columns are in the same order as in every
    /// other session SELECT here, so rows from all of them share one layout.
    /// </summary>
    private const string SelectSessionSql = """
            SELECT
                session_id,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                application_version,
                device_json,
                calibration_json,
                rules_json,
                estimation_json,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM monitoring_sessions
            WHERE session_id = $sessionId
            LIMIT 1;
            """;

    /// <summary>
    /// Sorts by UTC start first. At equal UTC ticks, rows that have an epoch come before epoch-less
    /// rows, then rows sort by epoch id text, then by monotonic start within one epoch, then by
    /// session_id. Epoch-less rows use a constant 0 in place of their monotonic ticks, so those
    /// ticks are never compared. Example: two sessions at UTC 1000, one with epoch 'B' and
    /// monotonic 50 and one with NULL epoch and monotonic 10, come out with B first.
    /// </summary>
    private const string SelectSessionsSql = """
            SELECT
                session_id,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                application_version,
                device_json,
                calibration_json,
                rules_json,
                estimation_json,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM monitoring_sessions
            ORDER BY
                started_at_utc_ticks,
                CASE WHEN monotonic_epoch_id IS NULL THEN 1 ELSE 0 END,
                monotonic_epoch_id,
                CASE WHEN monotonic_epoch_id IS NULL THEN 0 ELSE started_at_monotonic_ticks END,
                session_id;
            """;
    /// <summary>
    /// Open means both end columns are NULL and the state is active or NULL. Interrupted rows also
    /// keep NULL ends but fail the state test. The result includes sessions of the current epoch as
    /// well as stale ones, in the same order as the full list.
    /// </summary>
    private const string SelectOpenSessionsSql = """
            SELECT
                session_id,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                application_version,
                device_json,
                calibration_json,
                rules_json,
                estimation_json,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM monitoring_sessions
            WHERE
                ended_at_utc_ticks IS NULL AND
                ended_at_monotonic_ticks IS NULL AND
                (lifecycle_state = $activeState OR lifecycle_state IS NULL)
            ORDER BY
                started_at_utc_ticks,
                CASE WHEN monotonic_epoch_id IS NULL THEN 1 ELSE 0 END,
                monotonic_epoch_id,
                CASE WHEN monotonic_epoch_id IS NULL THEN 0 ELSE started_at_monotonic_ticks END,
                session_id;
            """;
    /// <summary>
    /// Treats a NULL lifecycle_state with both end columns set as closed normally, which covers
    /// ended rows written before lifecycle tracking. The rows are ordered by session_id alone, so
    /// the order follows identifier text, not time.
    /// </summary>
    private const string SelectClosedNormallySessionsSql = """
            SELECT
                session_id,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                application_version,
                device_json,
                calibration_json,
                rules_json,
                estimation_json,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM monitoring_sessions
            WHERE
                ended_at_utc_ticks IS NOT NULL AND
                ended_at_monotonic_ticks IS NOT NULL AND
                (lifecycle_state = $closedNormallyState OR lifecycle_state IS NULL)
            ORDER BY session_id;
            """;
    /// <summary>
    /// Returns open sessions not owned by the current epoch. SQLite's &lt;&gt; yields NULL when
    /// monotonic_epoch_id is NULL, so the explicit IS NULL branch is what brings epoch-less rows
    /// in. Example: with current epoch E2, an active open row from E1 and one with a NULL epoch
    /// both qualify, but an active open row from E2 does not.
    /// </summary>
    private const string SelectStaleOpenSessionsSql = """
            SELECT
                session_id,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                application_version,
                device_json,
                calibration_json,
                rules_json,
                estimation_json,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM monitoring_sessions
            WHERE
                ended_at_utc_ticks IS NULL AND
                ended_at_monotonic_ticks IS NULL AND
                (lifecycle_state = $activeState OR lifecycle_state IS NULL) AND
                (monotonic_epoch_id IS NULL OR monotonic_epoch_id <> $currentEpochId)
            ORDER BY
                started_at_utc_ticks,
                CASE WHEN monotonic_epoch_id IS NULL THEN 1 ELSE 0 END,
                monotonic_epoch_id,
                CASE WHEN monotonic_epoch_id IS NULL THEN 0 ELSE started_at_monotonic_ticks END,
                session_id;
            """;

    /// <summary>
    /// Orders one session's events by monotonic start, with event_id breaking ties.
    /// ix_noise_events_session_monotonic covers the session filter and both sort columns.
    /// </summary>
    private const string SelectEventsSql = """
            SELECT
                event_id,
                session_id,
                started_at_utc_ticks,
                ended_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_monotonic_ticks,
                levels_json,
                device_json,
                calibration_json,
                rules_json,
                metadata_json
            FROM noise_events
            WHERE session_id = $sessionId
            ORDER BY started_at_monotonic_ticks, event_id;
            """;
    /// <summary>
    /// Selects every session touching the half-open UTC range [from, to). A session qualifies on
    /// its own span, counting an open session as unbounded, or when one of its events or gaps
    /// overlaps. Example: for [100, 200), a session from 50 to 100 fails its own test because 100
    /// &gt; 100 is false. It is still exported if one of its events ran from 90 to 150.
    /// </summary>
    private const string SelectExportSessionsSql = """
            SELECT
                session_id,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                application_version,
                device_json,
                calibration_json,
                rules_json,
                estimation_json,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM monitoring_sessions AS sessions
            WHERE
                (sessions.started_at_utc_ticks < $toExclusiveUtcTicks AND
                    (sessions.ended_at_utc_ticks IS NULL OR sessions.ended_at_utc_ticks > $fromInclusiveUtcTicks)) OR
                EXISTS (
                    SELECT 1
                    FROM noise_events AS events
                    WHERE events.session_id = sessions.session_id AND
                        events.started_at_utc_ticks < $toExclusiveUtcTicks AND
                        events.ended_at_utc_ticks > $fromInclusiveUtcTicks) OR
                EXISTS (
                    SELECT 1
                    FROM system_gaps AS gaps
                    WHERE gaps.session_id = sessions.session_id AND
                        gaps.started_at_utc_ticks < $toExclusiveUtcTicks AND
                        (gaps.ended_at_utc_ticks IS NULL OR gaps.ended_at_utc_ticks > $fromInclusiveUtcTicks))
            ORDER BY
                sessions.started_at_utc_ticks,
                CASE WHEN sessions.monotonic_epoch_id IS NULL THEN 1 ELSE 0 END,
                sessions.monotonic_epoch_id,
                CASE WHEN sessions.monotonic_epoch_id IS NULL THEN 0 ELSE sessions.started_at_monotonic_ticks END,
                sessions.session_id;
            """;
    /// <summary>
    /// Returns events overlapping [from, to) across all sessions, ordered by UTC start and then id.
    /// Both event end columns are NOT NULL, so no open case arises. Example: with [100, 200), an
    /// event from 200 to 250 is excluded and one from 199 to 201 is included.
    /// </summary>
    private const string SelectExportEventsSql = """
            SELECT
                event_id,
                session_id,
                started_at_utc_ticks,
                ended_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_monotonic_ticks,
                levels_json,
                device_json,
                calibration_json,
                rules_json,
                metadata_json
            FROM noise_events
            WHERE
                started_at_utc_ticks < $toExclusiveUtcTicks AND
                ended_at_utc_ticks > $fromInclusiveUtcTicks
            ORDER BY started_at_utc_ticks, event_id;
            """;
    /// <summary>
    /// Returns gaps overlapping [from, to) across all sessions. A gap with a NULL end counts as
    /// still running, so any open gap that started before `to` is included. The rows use the same
    /// epoch-aware order as the session lists.
    /// </summary>
    private const string SelectExportSystemGapsSql = """
            SELECT
                gap_id,
                session_id,
                kind,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                detail,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM system_gaps
            WHERE
                started_at_utc_ticks < $toExclusiveUtcTicks AND
                (ended_at_utc_ticks IS NULL OR ended_at_utc_ticks > $fromInclusiveUtcTicks)
            ORDER BY
                started_at_utc_ticks,
                CASE WHEN monotonic_epoch_id IS NULL THEN 1 ELSE 0 END,
                monotonic_epoch_id,
                CASE WHEN monotonic_epoch_id IS NULL THEN 0 ELSE started_at_monotonic_ticks END,
                gap_id;
            """;

    /// <summary>
    /// Fetches one event by primary key with all eleven columns, in the same order as the other
    /// event SELECTs.
    /// </summary>
    private const string SelectEventByIdSql = """
            SELECT
                event_id,
                session_id,
                started_at_utc_ticks,
                ended_at_utc_ticks,
                started_at_monotonic_ticks,
                ended_at_monotonic_ticks,
                levels_json,
                device_json,
                calibration_json,
                rules_json,
                metadata_json
            FROM noise_events
            WHERE event_id = $eventId
            LIMIT 1;
            """;

    /// <summary>
    /// Shared column list for the event_review_revisions lookups. Like the classification version,
    /// it has no trailing newline, so each appended suffix opens with a blank line before its
    /// WHERE.
    /// </summary>
    private const string SelectEventReviewRevisionColumnsSql = """
            SELECT
                revision_id,
                event_id,
                revision_number,
                reviewed_at_utc_ticks,
                disposition,
                note,
                canonical_payload_json,
                canonical_payload_sha256,
                audit_id
            FROM event_review_revisions
            """;

    /// <summary>
    /// Looks up one event_review_revisions row by primary key.
    /// </summary>
    private const string SelectEventReviewRevisionByIdSql = SelectEventReviewRevisionColumnsSql + """

            WHERE revision_id = $revisionId
            LIMIT 1;
            """;

    /// <summary>
    /// Looks up by event and number. The v9 UNIQUE (event_id, revision_number) constraint allows at
    /// most one row.
    /// </summary>
    private const string SelectEventReviewRevisionByEventNumberSql = SelectEventReviewRevisionColumnsSql + """

            WHERE event_id = $eventId AND revision_number = $revisionNumber
            LIMIT 1;
            """;

    /// <summary>
    /// Lists one event's event_review_revisions rows in number order.
    /// ix_event_review_revisions_event_number covers the filter and the sort.
    /// </summary>
    private const string SelectEventReviewRevisionsSql = SelectEventReviewRevisionColumnsSql + """

            WHERE event_id = $eventId
            ORDER BY revision_number, revision_id;
            """;

    /// <summary>
    /// Highest event_review_revisions number for an event. With no rows, MAX yields one NULL row
    /// rather than no row; otherwise, for example with numbers 1 to 3, it yields 3.
    /// </summary>
    private const string SelectMaxEventReviewRevisionNumberSql = """
            SELECT MAX(revision_number)
            FROM event_review_revisions
            WHERE event_id = $eventId;
            """;

    /// <summary>
    /// Shared column list for declaration reads, joined to the suffixes below in the same way as
    /// the revision column lists.
    /// </summary>
    private const string SelectHomeActivityDeclarationColumnsSql = """
            SELECT
                declaration_id,
                session_id,
                declared_at_utc_ticks,
                declared_at_monotonic_ticks,
                monotonic_epoch_id,
                scope_kind,
                actor,
                audit_id
            FROM home_activity_declarations
            """;

    /// <summary>
    /// Looks up a session's declaration. session_id is UNIQUE in v10, so at most one row can exist.
    /// </summary>
    private const string SelectHomeActivityDeclarationBySessionSql = SelectHomeActivityDeclarationColumnsSql + """

            WHERE session_id = $sessionId
            LIMIT 1;
            """;

    /// <summary>
    /// Looks up a declaration by primary key.
    /// </summary>
    private const string SelectHomeActivityDeclarationByIdSql = SelectHomeActivityDeclarationColumnsSql + """

            WHERE declaration_id = $declarationId
            LIMIT 1;
            """;

    /// <summary>
    /// Lists all declarations by UTC declaration time, with declaration_id breaking ties between
    /// equal ticks.
    /// </summary>
    private const string SelectHomeActivityDeclarationsSql = SelectHomeActivityDeclarationColumnsSql + """

            ORDER BY declared_at_utc_ticks, declaration_id;
            """;

    /// <summary>
    /// Primary-key lookup of the link for one (declaration, event) pair. No row means that pair has
    /// not been linked.
    /// </summary>
    private const string SelectHomeActivityReviewLinkByDeclarationEventSql = """
            SELECT
                declaration_id,
                event_id,
                revision_id,
                audit_id
            FROM home_activity_review_links
            WHERE declaration_id = $declarationId AND event_id = $eventId
            LIMIT 1;
            """;

    /// <summary>
    /// Lists every link, ordered by declaration and then event, which is the primary-key order.
    /// </summary>
    private const string SelectHomeActivityReviewLinksSql = """
            SELECT
                declaration_id,
                event_id,
                revision_id,
                audit_id
            FROM home_activity_review_links
            ORDER BY declaration_id, event_id;
            """;

    /// <summary>
    /// Returns one session's gaps, ordered by UTC start, then epoch-bearing before epoch-less, then
    /// epoch id, then monotonic start within an epoch, then gap_id.
    /// </summary>
    private const string SelectSystemGapsSql = """
            SELECT
                gap_id,
                session_id,
                kind,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                detail,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM system_gaps
            WHERE session_id = $sessionId
            ORDER BY
                started_at_utc_ticks,
                CASE WHEN monotonic_epoch_id IS NULL THEN 1 ELSE 0 END,
                monotonic_epoch_id,
                CASE WHEN monotonic_epoch_id IS NULL THEN 0 ELSE started_at_monotonic_ticks END,
                gap_id;
            """;

    /// <summary>
    /// Fetches one gap by primary key with all thirteen columns, in the same order as the other gap
    /// SELECTs.
    /// </summary>
    private const string SelectSystemGapByIdSql = """
            SELECT
                gap_id,
                session_id,
                kind,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                detail,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM system_gaps
            WHERE gap_id = $gapId
            LIMIT 1;
            """;
    /// <summary>
    /// Returns open gaps across all sessions: both ends NULL and the state active or NULL.
    /// Interrupted gaps keep NULL ends but are excluded by the state test.
    /// </summary>
    private const string SelectOpenSystemGapsSql = """
            SELECT
                gap_id,
                session_id,
                kind,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                detail,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM system_gaps
            WHERE
                ended_at_utc_ticks IS NULL AND
                ended_at_monotonic_ticks IS NULL AND
                (lifecycle_state = $activeState OR lifecycle_state IS NULL)
            ORDER BY
                started_at_utc_ticks,
                CASE WHEN monotonic_epoch_id IS NULL THEN 1 ELSE 0 END,
                monotonic_epoch_id,
                CASE WHEN monotonic_epoch_id IS NULL THEN 0 ELSE started_at_monotonic_ticks END,
                gap_id;
            """;
    /// <summary>
    /// Returns ended gaps whose state is closed normally or NULL, so ended rows from before
    /// lifecycle tracking count as closed normally. They are ordered by gap_id only.
    /// </summary>
    private const string SelectClosedNormallySystemGapsSql = """
            SELECT
                gap_id,
                session_id,
                kind,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                detail,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM system_gaps
            WHERE
                ended_at_utc_ticks IS NOT NULL AND
                ended_at_monotonic_ticks IS NOT NULL AND
                (lifecycle_state = $closedNormallyState OR lifecycle_state IS NULL)
            ORDER BY gap_id;
            """;
    /// <summary>
    /// Open gaps not owned by the current epoch. The IS NULL branch is needed because `&lt;&gt;`
    /// against a NULL epoch never evaluates to true.
    /// </summary>
    private const string SelectStaleOpenSystemGapsSql = """
            SELECT
                gap_id,
                session_id,
                kind,
                started_at_utc_ticks,
                started_at_monotonic_ticks,
                detail,
                ended_at_utc_ticks,
                ended_at_monotonic_ticks,
                monotonic_epoch_id,
                lifecycle_state,
                recovery_observed_at_utc_ticks,
                recovered_by_epoch_id,
                recovery_reason
            FROM system_gaps
            WHERE
                ended_at_utc_ticks IS NULL AND
                ended_at_monotonic_ticks IS NULL AND
                (lifecycle_state = $activeState OR lifecycle_state IS NULL) AND
                (monotonic_epoch_id IS NULL OR monotonic_epoch_id <> $currentEpochId)
            ORDER BY
                started_at_utc_ticks,
                CASE WHEN monotonic_epoch_id IS NULL THEN 1 ELSE 0 END,
                monotonic_epoch_id,
                CASE WHEN monotonic_epoch_id IS NULL THEN 0 ELSE started_at_monotonic_ticks END,
                gap_id;
            """;

    /// <summary>
    /// Orders all audit entries with the same epoch-aware rule as sessions. Entries written with
    /// monotonic ticks 0 and a NULL epoch, as the v10 link trigger requires for
    /// event_review_revisions audits, sort after epoch-bearing entries that share their UTC tick.
    /// </summary>
    private const string SelectAuditEntriesSql = """
            SELECT
                audit_id,
                occurred_at_utc_ticks,
                occurred_at_monotonic_ticks,
                action,
                subject_type,
                subject_id,
                detail,
                actor,
                monotonic_epoch_id,
                operation_key
            FROM audit_entries
            ORDER BY
                occurred_at_utc_ticks,
                CASE WHEN monotonic_epoch_id IS NULL THEN 1 ELSE 0 END,
                monotonic_epoch_id,
                CASE WHEN monotonic_epoch_id IS NULL THEN 0 ELSE occurred_at_monotonic_ticks END,
                audit_id;
            """;
    /// <summary>
    /// Fetches one audit entry by primary key.
    /// </summary>
    private const string SelectAuditByIdSql = """
            SELECT
                audit_id,
                occurred_at_utc_ticks,
                occurred_at_monotonic_ticks,
                action,
                subject_type,
                subject_id,
                detail,
                actor,
                monotonic_epoch_id,
                operation_key
            FROM audit_entries
            WHERE audit_id = $auditId
            LIMIT 1;
            """;

    /// <summary>
    /// The v6 partial unique index allows at most one entry per non-NULL key. Binding NULL returns
    /// no row, because `operation_key = NULL` is never true.
    /// </summary>
    private const string SelectAuditByOperationKeySql = """
            SELECT
                audit_id,
                occurred_at_utc_ticks,
                occurred_at_monotonic_ticks,
                action,
                subject_type,
                subject_id,
                detail,
                actor,
                monotonic_epoch_id,
                operation_key
            FROM audit_entries
            WHERE operation_key = $operationKey
            LIMIT 1;
            """;

    /// <summary>
    /// Lists undelivered outbox rows, oldest first, with operation_key breaking ties.
    /// ix_event_delivery_outbox_pending has state, enqueue time and key in that order, so the index
    /// serves both the filter and the sort.
    /// </summary>
    private const string SelectPendingEventOutboxSql = """
            SELECT
                operation_key,
                event_id,
                audit_id,
                enqueued_at_utc_ticks,
                state,
                delivered_at_utc_ticks
            FROM event_delivery_outbox
            WHERE state = $pendingState
            ORDER BY enqueued_at_utc_ticks, operation_key;
            """;

    /// <summary>
    /// Fetches one outbox row by key, in any state.
    /// </summary>
    private const string SelectEventOutboxByOperationKeySql = """
            SELECT
                operation_key,
                event_id,
                audit_id,
                enqueued_at_utc_ticks,
                state,
                delivered_at_utc_ticks
            FROM event_delivery_outbox
            WHERE operation_key = $operationKey
            LIMIT 1;
            """;

    /// <summary>
    /// Opens a write journal for an event. protocol_version must be 1, planned_segment_count must
    /// be above 0, and operation_id is UNIQUE across journals. Only event_id is the conflict
    /// target, so a replay for the same event is skipped, but reusing an operation_id for another
    /// event throws. While this row exists, the retention statements skip the event: no retention
    /// row is created, and lock or state changes match nothing.
    /// </summary>
    private const string InsertEvidenceJournalSql = """
            INSERT INTO event_evidence_journal (
                event_id,
                session_id,
                operation_id,
                protocol_version,
                planned_segment_count)
            VALUES (
                $eventId,
                $sessionId,
                $operationId,
                $protocolVersion,
                $plannedSegmentCount)
            ON CONFLICT(event_id) DO NOTHING;
            """;

    /// <summary>
    /// Adds one planned segment. The bound values must satisfy the v5 CHECKs: length and hash are
    /// both NULL or both set, state 1 needs both, and failure_detail is present exactly when state
    /// is 2. evidence_id and relative_path are unique across all journals, so two events cannot
    /// plan the same file.
    /// </summary>
    private const string InsertEvidenceJournalSegmentSql = """
            INSERT INTO event_evidence_journal_segments (
                event_id,
                ordinal,
                evidence_id,
                relative_path,
                sample_rate,
                channels,
                sample_format,
                started_at_monotonic_ticks,
                ended_at_monotonic_ticks,
                byte_length,
                sha256,
                state,
                failure_detail)
            VALUES (
                $eventId,
                $ordinal,
                $evidenceId,
                $relativePath,
                $sampleRate,
                $channels,
                $sampleFormat,
                $startedAtMonotonicTicks,
                $endedAtMonotonicTicks,
                $byteLength,
                $sha256,
                $state,
                $failureDetail);
            """;

    /// <summary>
    /// Fetches the journal header for one event. At most one exists, because event_id is its
    /// primary key.
    /// </summary>
    private const string SelectEvidenceJournalSql = """
            SELECT
                event_id,
                session_id,
                operation_id,
                protocol_version,
                planned_segment_count
            FROM event_evidence_journal
            WHERE event_id = $eventId
            LIMIT 1;
            """;

    /// <summary>
    /// Lists a journal's segments in ordinal order, including their current state and any recorded
    /// failure detail.
    /// </summary>
    private const string SelectEvidenceJournalSegmentsSql = """
            SELECT
                ordinal,
                evidence_id,
                relative_path,
                sample_rate,
                channels,
                sample_format,
                started_at_monotonic_ticks,
                ended_at_monotonic_ticks,
                byte_length,
                sha256,
                state,
                failure_detail
            FROM event_evidence_journal_segments
            WHERE event_id = $eventId
            ORDER BY ordinal;
            """;

    /// <summary>
    /// Marks a segment prepared with its measured length and hash, starting only from the planned
    /// or attempt-failed state. It clears failure_detail so the v5 rule tying that column to state
    /// 2 holds. A segment already prepared does not match, so a second call with a different hash
    /// changes 0 rows and the first hash stays.
    /// </summary>
    private const string UpdateEvidenceJournalPreparedSql = """
            UPDATE event_evidence_journal_segments
            SET
                byte_length = $byteLength,
                sha256 = $sha256,
                state = $preparedState,
                failure_detail = NULL
            WHERE
                event_id = $eventId AND
                ordinal = $ordinal AND
                state IN ($plannedState, $attemptFailedState);
            """;

    /// <summary>
    /// Records a failed attempt from any of the three states, replacing earlier detail each time.
    /// byte_length and sha256 are not touched, so a segment that fails after being prepared keeps
    /// its earlier length and hash. $failureDetail must be non-NULL, or the v5 CHECK rejects the
    /// failed state.
    /// </summary>
    private const string UpdateEvidenceJournalAttemptFailureSql = """
            UPDATE event_evidence_journal_segments
            SET
                state = $attemptFailedState,
                failure_detail = $failureDetail
            WHERE
                event_id = $eventId AND
                ordinal = $ordinal AND
                state IN ($plannedState, $preparedState, $attemptFailedState);
            """;

    /// <summary>
    /// Removes the journal header. Segments are declared ON DELETE CASCADE on the journal. After
    /// this, the event shows up in the retention queries again, and the retention writes can match
    /// it.
    /// </summary>
    private const string DeleteEvidenceJournalSql = """
            DELETE FROM event_evidence_journal
            WHERE event_id = $eventId;
            """;

    /// <summary>
    /// Overwrites the event's metadata_json without testing its current value. Running it twice
    /// with the same JSON changes nothing visible, and with different JSON the last write stays. An
    /// unknown event_id changes 0 rows.
    /// </summary>
    private const string FinalizeEventEvidenceWriteSql = """
            UPDATE noise_events
            SET metadata_json = $metadataJson
            WHERE event_id = $eventId;
            """;

    /// <summary>
    /// Adds one final evidence row. There is no conflict clause, so a repeated (event_id, ordinal)
    /// or a reused evidence_id throws. The v1 CHECKs require a non-negative byte_length and a
    /// monotonic end no earlier than the start.
    /// </summary>
    private const string InsertEvidenceSql = """
            INSERT INTO event_evidence (
                event_id,
                ordinal,
                evidence_id,
                relative_path,
                sample_rate,
                channels,
                sample_format,
                byte_length,
                sha256,
                started_at_monotonic_ticks,
                ended_at_monotonic_ticks)
            VALUES (
                $eventId,
                $ordinal,
                $evidenceId,
                $relativePath,
                $sampleRate,
                $channels,
                $sampleFormat,
                $byteLength,
                $sha256,
                $startedAtMonotonicTicks,
                $endedAtMonotonicTicks);
            """;

    /// <summary>
    /// Lists an event's evidence in ordinal order. The byte_length values here are what the
    /// retention queries add up per event.
    /// </summary>
    private const string SelectEvidenceSql = """
            SELECT
                evidence_id,
                relative_path,
                sample_rate,
                channels,
                sample_format,
                byte_length,
                sha256,
                started_at_monotonic_ticks,
                ended_at_monotonic_ticks
            FROM event_evidence
            WHERE event_id = $eventId
            ORDER BY ordinal;
            """;

    /// <summary>
    /// Creates a default retention row only if the event exists and has no journal. The row is
    /// unlocked with no recycle-bin time, so $retainedState must not be 1, the state the v4 CHECK
    /// ties to a timestamp. An existing row is kept as it is. The WHERE clause also keeps SQLite
    /// from reading ON CONFLICT as a join constraint, which SQLite requires when an upsert follows
    /// INSERT…SELECT.
    /// </summary>
    private const string EnsureRetentionStateSql = """
            INSERT INTO event_evidence_retention (
                event_id,
                state,
                is_locked,
                recycle_bin_entered_at_utc_ticks)
            SELECT
                $eventId,
                $retainedState,
                0,
                NULL
            WHERE
                EXISTS (SELECT 1 FROM noise_events WHERE event_id = $eventId) AND
                NOT EXISTS (SELECT 1 FROM event_evidence_journal WHERE event_id = $eventId)
            ON CONFLICT(event_id) DO NOTHING;
            """;

    /// <summary>
    /// Sets the lock flag only in the retained or recycle-bin state and only when the value
    /// actually changes. Locking an already locked event therefore changes 0 rows. No row matches
    /// while a journal exists.
    /// </summary>
    private const string UpdateRetentionLockSql = """
            UPDATE event_evidence_retention
            SET is_locked = $isLocked
            WHERE
                event_id = $eventId AND
                state IN ($retainedState, $recycleBinState) AND
                is_locked <> $isLocked AND
                NOT EXISTS (SELECT 1 FROM event_evidence_journal WHERE event_id = $eventId);
            """;

    /// <summary>
    /// Compare-and-set state move: the row changes only if the current state and lock equal the
    /// expected values and no journal exists. The CASE clears the lock when moving to the states
    /// bound as deletion-pending or permanently deleted, which matches the v4 rule that states 2
    /// and 3 are unlocked. A recycle-bin time must not precede the event's end: with an end of
    /// 1000, a time of 1500 passes and 900 changes 0 rows.
    /// </summary>
    private const string TransitionRetentionStateSql = """
            UPDATE event_evidence_retention
            SET
                state = $nextState,
                is_locked = CASE
                    WHEN $nextState IN ($deletionPendingState, $permanentlyDeletedState) THEN 0
                    ELSE is_locked
                END,
                recycle_bin_entered_at_utc_ticks = $recycleBinEnteredAtUtcTicks
            WHERE
                event_id = $eventId AND
                state = $expectedState AND
                is_locked = $expectedIsLocked AND
                NOT EXISTS (SELECT 1 FROM event_evidence_journal WHERE event_id = $eventId) AND
                (
                    $recycleBinEnteredAtUtcTicks IS NULL OR
                    $recycleBinEnteredAtUtcTicks >= (
                        SELECT ended_at_utc_ticks
                        FROM noise_events
                        WHERE event_id = $eventId));
            """;

    /// <summary>
    /// Lists retention candidates with their total evidence bytes. Events that have a journal are
    /// dropped by the anti-join. Events with no retention row report state 0 and unlocked through
    /// COALESCE. Retention and journal rows are keyed by event_id, so each joins at most once and
    /// does not inflate the sum. Example: evidence of 100 and 250 bytes gives 350, and no evidence
    /// gives 0.
    /// </summary>
    private const string SelectRetentionEventsSql = """
            SELECT
                events.event_id,
                events.ended_at_utc_ticks,
                COALESCE(SUM(evidence.byte_length), 0) AS stored_evidence_bytes,
                COALESCE(retention.state, 0) AS retention_state,
                COALESCE(retention.is_locked, 0) AS retention_is_locked,
                retention.recycle_bin_entered_at_utc_ticks
            FROM noise_events AS events
            LEFT JOIN event_evidence AS evidence ON evidence.event_id = events.event_id
            LEFT JOIN event_evidence_retention AS retention ON retention.event_id = events.event_id
            LEFT JOIN event_evidence_journal AS journal ON journal.event_id = events.event_id
            WHERE journal.event_id IS NULL
            GROUP BY
                events.event_id,
                events.ended_at_utc_ticks,
                retention.state,
                retention.is_locked,
                retention.recycle_bin_entered_at_utc_ticks
            ORDER BY events.ended_at_utc_ticks, events.event_id;
            """;

    /// <summary>
    /// Single-event form of the list above. No row comes back if the event is unknown or still
    /// journaled.
    /// </summary>
    private const string SelectRetentionEventSql = """
            SELECT
                events.event_id,
                events.ended_at_utc_ticks,
                COALESCE(SUM(evidence.byte_length), 0) AS stored_evidence_bytes,
                COALESCE(retention.state, 0) AS retention_state,
                COALESCE(retention.is_locked, 0) AS retention_is_locked,
                retention.recycle_bin_entered_at_utc_ticks
            FROM noise_events AS events
            LEFT JOIN event_evidence AS evidence ON evidence.event_id = events.event_id
            LEFT JOIN event_evidence_retention AS retention ON retention.event_id = events.event_id
            LEFT JOIN event_evidence_journal AS journal ON journal.event_id = events.event_id
            WHERE events.event_id = $eventId AND journal.event_id IS NULL
            GROUP BY
                events.event_id,
                events.ended_at_utc_ticks,
                retention.state,
                retention.is_locked,
                retention.recycle_bin_entered_at_utc_ticks
            LIMIT 1;
            """;
    /// <summary>
    /// Creates a one-row version table: the CHECK allows only singleton = 1, so a second row cannot
    /// exist. The seed inserts 0 only when that row is absent, so running the script again keeps
    /// whatever version is already stored.
    /// </summary>
    private const string CreateSchemaVersionSql = """
            CREATE TABLE IF NOT EXISTS schema_version (
                singleton INTEGER NOT NULL PRIMARY KEY CHECK (singleton = 1),
                version INTEGER NOT NULL
            );
            INSERT INTO schema_version (singleton, version)
            SELECT 1, 0
            WHERE NOT EXISTS (SELECT 1 FROM schema_version WHERE singleton = 1);
            """;

    /// <summary>
    /// Version 1 base tables. Sessions cannot be deleted while events or gaps reference them
    /// (RESTRICT), whereas evidence and classification rows are declared to cascade with their
    /// event. A session or gap can have both end columns NULL or both set, never only one.
    /// audit_entries has no foreign keys. The indexes match the per-session monotonic orderings
    /// used by the event and gap reads.
    /// </summary>
    private const string CreateVersionOneSchemaSql = """
            CREATE TABLE IF NOT EXISTS monitoring_sessions (
                session_id TEXT NOT NULL PRIMARY KEY,
                started_at_utc_ticks INTEGER NOT NULL,
                started_at_monotonic_ticks INTEGER NOT NULL,
                ended_at_utc_ticks INTEGER NULL,
                ended_at_monotonic_ticks INTEGER NULL,
                application_version TEXT NOT NULL,
                device_json TEXT NOT NULL,
                calibration_json TEXT NOT NULL,
                rules_json TEXT NOT NULL,
                CHECK ((ended_at_utc_ticks IS NULL) = (ended_at_monotonic_ticks IS NULL))
            );

            CREATE TABLE IF NOT EXISTS noise_events (
                event_id TEXT NOT NULL PRIMARY KEY,
                session_id TEXT NOT NULL,
                started_at_utc_ticks INTEGER NOT NULL,
                ended_at_utc_ticks INTEGER NOT NULL,
                started_at_monotonic_ticks INTEGER NOT NULL,
                ended_at_monotonic_ticks INTEGER NOT NULL,
                levels_json TEXT NOT NULL,
                device_json TEXT NOT NULL,
                calibration_json TEXT NOT NULL,
                rules_json TEXT NOT NULL,
                FOREIGN KEY (session_id) REFERENCES monitoring_sessions (session_id) ON DELETE RESTRICT,
                CHECK (ended_at_monotonic_ticks >= started_at_monotonic_ticks)
            );

            CREATE TABLE IF NOT EXISTS event_evidence (
                event_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                evidence_id TEXT NOT NULL UNIQUE,
                relative_path TEXT NOT NULL,
                sample_rate INTEGER NOT NULL,
                channels INTEGER NOT NULL,
                sample_format INTEGER NOT NULL,
                byte_length INTEGER NOT NULL,
                sha256 TEXT NOT NULL,
                started_at_monotonic_ticks INTEGER NOT NULL,
                ended_at_monotonic_ticks INTEGER NOT NULL,
                PRIMARY KEY (event_id, ordinal),
                FOREIGN KEY (event_id) REFERENCES noise_events (event_id) ON DELETE CASCADE,
                CHECK (byte_length >= 0),
                CHECK (ended_at_monotonic_ticks >= started_at_monotonic_ticks)
            );

            CREATE TABLE IF NOT EXISTS event_classifications (
                event_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                label TEXT NOT NULL,
                confidence TEXT NOT NULL,
                model_version TEXT NOT NULL,
                is_unknown INTEGER NOT NULL,
                PRIMARY KEY (event_id, ordinal),
                FOREIGN KEY (event_id) REFERENCES noise_events (event_id) ON DELETE CASCADE,
                CHECK (is_unknown IN (0, 1))
            );

            CREATE TABLE IF NOT EXISTS system_gaps (
                gap_id TEXT NOT NULL PRIMARY KEY,
                session_id TEXT NOT NULL,
                kind INTEGER NOT NULL,
                started_at_utc_ticks INTEGER NOT NULL,
                started_at_monotonic_ticks INTEGER NOT NULL,
                detail TEXT NULL,
                ended_at_utc_ticks INTEGER NULL,
                ended_at_monotonic_ticks INTEGER NULL,
                FOREIGN KEY (session_id) REFERENCES monitoring_sessions (session_id) ON DELETE RESTRICT,
                CHECK ((ended_at_utc_ticks IS NULL) = (ended_at_monotonic_ticks IS NULL)),
                CHECK (ended_at_monotonic_ticks IS NULL OR ended_at_monotonic_ticks >= started_at_monotonic_ticks)
            );

            CREATE TABLE IF NOT EXISTS audit_entries (
                audit_id TEXT NOT NULL PRIMARY KEY,
                occurred_at_utc_ticks INTEGER NOT NULL,
                occurred_at_monotonic_ticks INTEGER NOT NULL,
                action INTEGER NOT NULL,
                subject_type TEXT NOT NULL,
                subject_id TEXT NOT NULL,
                detail TEXT NOT NULL,
                actor TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_noise_events_session_monotonic
                ON noise_events (session_id, started_at_monotonic_ticks, event_id);
            CREATE INDEX IF NOT EXISTS ix_system_gaps_session_monotonic
                ON system_gaps (session_id, started_at_monotonic_ticks, gap_id);
            CREATE INDEX IF NOT EXISTS ix_audit_entries_monotonic
                ON audit_entries (occurred_at_monotonic_ticks, audit_id);
            """;

    /// <summary>
    /// Version 2. SQLite's ALTER TABLE ADD COLUMN has no IF NOT EXISTS, so running this on a
    /// database that already has metadata_json fails. Only the version gate prevents a second run.
    /// Existing events read NULL for the new column.
    /// </summary>
    private const string CreateVersionTwoSchemaSql = """
            ALTER TABLE noise_events ADD COLUMN metadata_json TEXT NULL;

            CREATE TABLE IF NOT EXISTS event_level_samples (
                event_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                observed_at_utc_ticks INTEGER NOT NULL,
                observed_at_monotonic_ticks INTEGER NOT NULL,
                raw_dbfs TEXT NULL,
                a_weighted_dbfs TEXT NULL,
                center_decibels_a TEXT NULL,
                peak_decibels_a TEXT NULL,
                calibration_status INTEGER NOT NULL,
                lower_bound_decibels_a TEXT NULL,
                upper_bound_decibels_a TEXT NULL,
                unavailable_reason INTEGER NULL,
                health INTEGER NOT NULL,
                PRIMARY KEY (event_id, ordinal),
                FOREIGN KEY (event_id) REFERENCES noise_events (event_id) ON DELETE CASCADE
            );
            """;

    /// <summary>
    /// Version 3 adds nullable estimation_json. Like version 2, this ALTER fails if applied twice,
    /// and rows that already exist read NULL.
    /// </summary>
    private const string CreateVersionThreeSchemaSql = """
            ALTER TABLE monitoring_sessions ADD COLUMN estimation_json TEXT NULL;
            """;

    // SQLite rejects a locked deletion-pending row at the boundary.
    private const string CreateVersionFourSchemaSql = """
            CREATE TABLE IF NOT EXISTS event_evidence_retention (
                event_id TEXT NOT NULL PRIMARY KEY,
                state INTEGER NOT NULL,
                is_locked INTEGER NOT NULL,
                recycle_bin_entered_at_utc_ticks INTEGER NULL,
                FOREIGN KEY (event_id) REFERENCES noise_events (event_id) ON DELETE CASCADE,
                CHECK (state IN (0, 1, 2, 3)),
                CHECK (is_locked IN (0, 1)),
                CHECK (
                    (state = 1 AND recycle_bin_entered_at_utc_ticks IS NOT NULL) OR
                    (state <> 1 AND recycle_bin_entered_at_utc_ticks IS NULL)),
                CHECK (state NOT IN (2, 3) OR is_locked = 0)
            );

            CREATE INDEX IF NOT EXISTS ix_event_evidence_retention_state
                ON event_evidence_retention (state, is_locked, event_id);
            """;

    /// <summary>
    /// Version 5 journal tables. A journal needs at least one planned segment and protocol 1.
    /// Segment states are 0 to 2: state 1 requires a length and hash, and only state 2 carries
    /// failure detail. Segments are declared to cascade from the journal, while the journal
    /// restricts deletion of its session.
    /// </summary>
    private const string CreateVersionFiveSchemaSql = """
            CREATE TABLE IF NOT EXISTS event_evidence_journal (
                event_id TEXT NOT NULL PRIMARY KEY,
                session_id TEXT NOT NULL,
                operation_id TEXT NOT NULL UNIQUE,
                protocol_version INTEGER NOT NULL,
                planned_segment_count INTEGER NOT NULL,
                FOREIGN KEY (event_id) REFERENCES noise_events (event_id) ON DELETE CASCADE,
                FOREIGN KEY (session_id) REFERENCES monitoring_sessions (session_id) ON DELETE RESTRICT,
                CHECK (protocol_version = 1),
                CHECK (planned_segment_count > 0)
            );

            CREATE TABLE IF NOT EXISTS event_evidence_journal_segments (
                event_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                evidence_id TEXT NOT NULL UNIQUE,
                relative_path TEXT NOT NULL UNIQUE,
                sample_rate INTEGER NOT NULL,
                channels INTEGER NOT NULL,
                sample_format INTEGER NOT NULL,
                started_at_monotonic_ticks INTEGER NOT NULL,
                ended_at_monotonic_ticks INTEGER NOT NULL,
                byte_length INTEGER NULL,
                sha256 TEXT NULL,
                state INTEGER NOT NULL,
                failure_detail TEXT NULL,
                PRIMARY KEY (event_id, ordinal),
                FOREIGN KEY (event_id) REFERENCES event_evidence_journal (event_id) ON DELETE CASCADE,
                CHECK (ordinal >= 0),
                CHECK (ended_at_monotonic_ticks >= started_at_monotonic_ticks),
                CHECK (byte_length IS NULL OR byte_length >= 0),
                CHECK ((byte_length IS NULL) = (sha256 IS NULL)),
                CHECK (state IN (0, 1, 2)),
                CHECK ((state <> 1) OR (byte_length IS NOT NULL AND sha256 IS NOT NULL)),
                CHECK ((state = 2 AND failure_detail IS NOT NULL) OR (state <> 2 AND failure_detail IS NULL))
            );

            CREATE INDEX IF NOT EXISTS ix_event_evidence_journal_session
                ON event_evidence_journal (session_id, event_id);
            CREATE INDEX IF NOT EXISTS ix_event_evidence_journal_segments_state
                ON event_evidence_journal_segments (event_id, state, ordinal);
            """;

    /// <summary>
    /// Version 6. The partial unique index ignores NULL operation keys, so many unkeyed audits can
    /// coexist while each key is used once. The outbox restricts deletion of both its event and its
    /// audit. Its CHECK forces delivered_at to be NULL exactly while the state is 0.
    /// </summary>
    private const string CreateVersionSixSchemaSql = """
            CREATE UNIQUE INDEX IF NOT EXISTS ux_audit_entries_operation_key
                ON audit_entries (operation_key)
                WHERE operation_key IS NOT NULL;

            CREATE INDEX IF NOT EXISTS ix_monitoring_sessions_open_lifecycle
                ON monitoring_sessions (lifecycle_state, monotonic_epoch_id, session_id);
            CREATE INDEX IF NOT EXISTS ix_system_gaps_open_lifecycle
                ON system_gaps (lifecycle_state, monotonic_epoch_id, gap_id);

            CREATE TABLE IF NOT EXISTS event_delivery_outbox (
                operation_key TEXT NOT NULL PRIMARY KEY,
                event_id TEXT NOT NULL,
                audit_id TEXT NOT NULL,
                enqueued_at_utc_ticks INTEGER NOT NULL,
                state INTEGER NOT NULL,
                delivered_at_utc_ticks INTEGER NULL,
                FOREIGN KEY (event_id) REFERENCES noise_events (event_id) ON DELETE RESTRICT,
                FOREIGN KEY (audit_id) REFERENCES audit_entries (audit_id) ON DELETE RESTRICT,
                CHECK (state IN (0, 1)),
                CHECK (
                    (state = 0 AND delivered_at_utc_ticks IS NULL) OR
                    (state = 1 AND delivered_at_utc_ticks IS NOT NULL))
            );

            CREATE INDEX IF NOT EXISTS ix_event_delivery_outbox_pending
                ON event_delivery_outbox (state, enqueued_at_utc_ticks, operation_key);
            """;

    /// <summary>
    /// Version 7 classification history. A revision number starts at 1 and is unique per event, the
    /// smoothing window must be 3 to 5 frames, and each digest must be 64 characters long.
    /// Availability 3 requires a failure reason, and 1 or 2 forbid one. The triggers abort every
    /// UPDATE and DELETE on all six tables. Child tables use RESTRICT foreign keys, so inserts must
    /// go header first, then frames, then scores.
    /// </summary>
    private const string CreateVersionSevenSchemaSql = """
            CREATE TABLE IF NOT EXISTS event_classification_revisions (
                revision_id TEXT NOT NULL PRIMARY KEY,
                event_id TEXT NOT NULL,
                revision_number INTEGER NOT NULL,
                created_at_utc_ticks INTEGER NOT NULL,
                created_at_monotonic_ticks INTEGER NOT NULL,
                created_monotonic_epoch_id TEXT NOT NULL,
                source_monotonic_epoch_id TEXT NULL,
                availability INTEGER NOT NULL,
                failure_reason TEXT NULL,
                analyzed_at_utc_ticks INTEGER NOT NULL,
                analyzed_at_monotonic_ticks INTEGER NOT NULL,
                analyzed_monotonic_epoch_id TEXT NOT NULL,
                model_version TEXT NOT NULL,
                mapping_version TEXT NOT NULL,
                mapping_source_provenance TEXT NOT NULL,
                aggregation_version TEXT NOT NULL,
                classifier_adapter TEXT NOT NULL,
                model_asset_sha256 TEXT NOT NULL,
                model_asset_provenance TEXT NOT NULL,
                mapping_asset_sha256 TEXT NOT NULL,
                mapping_asset_provenance TEXT NOT NULL,
                frame_stride_ticks INTEGER NOT NULL,
                smoothing_window_frames INTEGER NOT NULL,
                minimum_smoothed_windows INTEGER NOT NULL,
                minimum_event_confidence TEXT NOT NULL,
                event_high_percentile TEXT NOT NULL,
                decision_availability INTEGER NOT NULL,
                decision_category INTEGER NOT NULL,
                decision_confidence TEXT NOT NULL,
                decision_median_confidence TEXT NOT NULL,
                decision_high_percentile_confidence TEXT NOT NULL,
                decision_contributing_window_count INTEGER NOT NULL,
                decision_explanation TEXT NOT NULL,
                canonical_payload_json TEXT NOT NULL,
                canonical_payload_sha256 TEXT NOT NULL,
                FOREIGN KEY (event_id) REFERENCES noise_events (event_id) ON DELETE RESTRICT,
                UNIQUE (event_id, revision_number),
                CHECK (revision_number >= 1),
                CHECK (availability IN (1, 2, 3)),
                CHECK (decision_availability IN (1, 2, 3)),
                CHECK (decision_category IN (1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 99)),
                CHECK (decision_contributing_window_count >= 0),
                CHECK (frame_stride_ticks > 0),
                CHECK (smoothing_window_frames BETWEEN 3 AND 5),
                CHECK (minimum_smoothed_windows >= 1),
                CHECK (length(model_asset_sha256) = 64),
                CHECK (length(mapping_asset_sha256) = 64),
                CHECK (length(canonical_payload_sha256) = 64),
                CHECK (
                    (availability = 3 AND failure_reason IS NOT NULL) OR
                    (availability IN (1, 2) AND failure_reason IS NULL))
            );

            CREATE TABLE IF NOT EXISTS event_classification_revision_mapping_entries (
                revision_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                source_class_index INTEGER NOT NULL,
                source_label TEXT NOT NULL,
                category INTEGER NOT NULL,
                PRIMARY KEY (revision_id, ordinal),
                UNIQUE (revision_id, source_class_index),
                FOREIGN KEY (revision_id) REFERENCES event_classification_revisions (revision_id) ON DELETE RESTRICT,
                CHECK (ordinal >= 0),
                CHECK (source_class_index >= 0),
                CHECK (category IN (1, 2, 3, 4, 5, 6, 7, 8, 9, 10))
            );

            CREATE TABLE IF NOT EXISTS event_classification_revision_category_aggregates (
                revision_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                category INTEGER NOT NULL,
                contributing_window_count INTEGER NOT NULL,
                median_confidence TEXT NOT NULL,
                high_percentile_confidence TEXT NOT NULL,
                PRIMARY KEY (revision_id, ordinal),
                UNIQUE (revision_id, category),
                FOREIGN KEY (revision_id) REFERENCES event_classification_revisions (revision_id) ON DELETE RESTRICT,
                CHECK (ordinal >= 0),
                CHECK (category IN (1, 2, 3, 4, 5, 6, 7, 8, 9, 10)),
                CHECK (contributing_window_count >= 0)
            );

            CREATE TABLE IF NOT EXISTS event_classification_revision_raw_frames (
                revision_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                frame_id TEXT NOT NULL,
                observed_at_utc_ticks INTEGER NOT NULL,
                observed_at_monotonic_ticks INTEGER NOT NULL,
                source_coverage_start_utc_ticks INTEGER NOT NULL,
                source_coverage_start_monotonic_ticks INTEGER NOT NULL,
                source_coverage_end_exclusive_utc_ticks INTEGER NOT NULL,
                source_coverage_end_exclusive_monotonic_ticks INTEGER NOT NULL,
                model_version TEXT NOT NULL,
                inference_provenance TEXT NOT NULL,
                PRIMARY KEY (revision_id, ordinal),
                UNIQUE (revision_id, frame_id),
                FOREIGN KEY (revision_id) REFERENCES event_classification_revisions (revision_id) ON DELETE RESTRICT,
                CHECK (ordinal >= 0),
                CHECK (source_coverage_end_exclusive_utc_ticks > source_coverage_start_utc_ticks),
                CHECK (source_coverage_end_exclusive_monotonic_ticks > source_coverage_start_monotonic_ticks),
                CHECK (
                    observed_at_utc_ticks >= source_coverage_start_utc_ticks AND
                    observed_at_utc_ticks < source_coverage_end_exclusive_utc_ticks AND
                    observed_at_monotonic_ticks >= source_coverage_start_monotonic_ticks AND
                    observed_at_monotonic_ticks < source_coverage_end_exclusive_monotonic_ticks)
            );

            CREATE TABLE IF NOT EXISTS event_classification_revision_raw_scores (
                revision_id TEXT NOT NULL,
                frame_ordinal INTEGER NOT NULL,
                ordinal INTEGER NOT NULL,
                source_class_index INTEGER NOT NULL,
                source_label TEXT NOT NULL,
                confidence TEXT NOT NULL,
                PRIMARY KEY (revision_id, frame_ordinal, ordinal),
                FOREIGN KEY (revision_id, frame_ordinal)
                    REFERENCES event_classification_revision_raw_frames (revision_id, ordinal) ON DELETE RESTRICT,
                CHECK (frame_ordinal >= 0),
                CHECK (ordinal >= 0),
                CHECK (source_class_index >= 0)
            );

            CREATE TABLE IF NOT EXISTS event_classification_revision_failures (
                revision_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                frame_id TEXT NOT NULL,
                observed_at_utc_ticks INTEGER NOT NULL,
                observed_at_monotonic_ticks INTEGER NOT NULL,
                source_coverage_start_utc_ticks INTEGER NOT NULL,
                source_coverage_start_monotonic_ticks INTEGER NOT NULL,
                source_coverage_end_exclusive_utc_ticks INTEGER NOT NULL,
                source_coverage_end_exclusive_monotonic_ticks INTEGER NOT NULL,
                model_version TEXT NOT NULL,
                inference_provenance TEXT NOT NULL,
                failure_reason TEXT NOT NULL,
                PRIMARY KEY (revision_id, ordinal),
                UNIQUE (revision_id, frame_id),
                FOREIGN KEY (revision_id) REFERENCES event_classification_revisions (revision_id) ON DELETE RESTRICT,
                CHECK (ordinal >= 0),
                CHECK (source_coverage_end_exclusive_utc_ticks > source_coverage_start_utc_ticks),
                CHECK (source_coverage_end_exclusive_monotonic_ticks > source_coverage_start_monotonic_ticks),
                CHECK (
                    observed_at_utc_ticks >= source_coverage_start_utc_ticks AND
                    observed_at_utc_ticks < source_coverage_end_exclusive_utc_ticks AND
                    observed_at_monotonic_ticks >= source_coverage_start_monotonic_ticks AND
                    observed_at_monotonic_ticks < source_coverage_end_exclusive_monotonic_ticks)
            );

            CREATE INDEX IF NOT EXISTS ix_event_classification_revisions_event_number
                ON event_classification_revisions (event_id, revision_number, revision_id);

            -- These rows are historical evidence. Repository checks are not enough because an accidental direct SQL
            -- update/delete would otherwise silently rewrite an already-exported analysis revision. The triggers are a
            -- local-database integrity guard, not a claim to defend against an attacker replacing the SQLite file.
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revisions_no_update
            BEFORE UPDATE ON event_classification_revisions
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revisions_no_delete
            BEFORE DELETE ON event_classification_revisions
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revision_mapping_entries_no_update
            BEFORE UPDATE ON event_classification_revision_mapping_entries
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revision_mapping_entries_no_delete
            BEFORE DELETE ON event_classification_revision_mapping_entries
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revision_category_aggregates_no_update
            BEFORE UPDATE ON event_classification_revision_category_aggregates
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revision_category_aggregates_no_delete
            BEFORE DELETE ON event_classification_revision_category_aggregates
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revision_raw_frames_no_update
            BEFORE UPDATE ON event_classification_revision_raw_frames
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revision_raw_frames_no_delete
            BEFORE DELETE ON event_classification_revision_raw_frames
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revision_raw_scores_no_update
            BEFORE UPDATE ON event_classification_revision_raw_scores
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revision_raw_scores_no_delete
            BEFORE DELETE ON event_classification_revision_raw_scores
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revision_failures_no_update
            BEFORE UPDATE ON event_classification_revision_failures
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_classification_revision_failures_no_delete
            BEFORE DELETE ON event_classification_revision_failures
            BEGIN
                SELECT RAISE(ABORT, 'event classification revisions are append-only');
            END;
            """;

    /// <summary>
    /// Version 8 lifecycle audit operations. The unique index on (entity_kind, entity_id,
    /// lifecycle_action) lets each entity record a given action once. The audit_id is unique as
    /// well, so one audit entry cannot serve two operations.
    /// </summary>
    private const string CreateVersionEightSchemaSql = """
            CREATE TABLE IF NOT EXISTS monitoring_lifecycle_audit_operations (
                operation_key TEXT NOT NULL PRIMARY KEY,
                entity_kind INTEGER NOT NULL,
                entity_id TEXT NOT NULL,
                lifecycle_action INTEGER NOT NULL,
                audit_id TEXT NOT NULL UNIQUE,
                FOREIGN KEY (audit_id) REFERENCES audit_entries (audit_id) ON DELETE RESTRICT,
                CHECK (entity_kind IN (1, 2)),
                CHECK (lifecycle_action IN (0, 1, 8, 9))
            );

            CREATE UNIQUE INDEX IF NOT EXISTS ux_monitoring_lifecycle_audit_operations_entity_action
                ON monitoring_lifecycle_audit_operations (entity_kind, entity_id, lifecycle_action);
            """;

    /// <summary>
    /// Version 9 event_review_revisions table. A note is either NULL or 1 to 4000 characters, so an
    /// empty string is rejected. The audit_id is unique, and disposition must be 0 to 3. The update
    /// and delete triggers make rows permanent once written.
    /// </summary>
    private const string CreateVersionNineSchemaSql = """
            CREATE TABLE IF NOT EXISTS event_review_revisions (
                revision_id TEXT NOT NULL PRIMARY KEY,
                event_id TEXT NOT NULL,
                revision_number INTEGER NOT NULL,
                reviewed_at_utc_ticks INTEGER NOT NULL,
                disposition INTEGER NOT NULL,
                note TEXT NULL,
                canonical_payload_json TEXT NOT NULL,
                canonical_payload_sha256 TEXT NOT NULL,
                audit_id TEXT NOT NULL UNIQUE,
                FOREIGN KEY (event_id) REFERENCES noise_events (event_id) ON DELETE RESTRICT,
                FOREIGN KEY (audit_id) REFERENCES audit_entries (audit_id) ON DELETE RESTRICT,
                UNIQUE (event_id, revision_number),
                CHECK (revision_number >= 1),
                CHECK (disposition IN (0, 1, 2, 3)),
                CHECK (note IS NULL OR (length(note) BETWEEN 1 AND 4000)),
                CHECK (length(canonical_payload_sha256) = 64)
            );

            CREATE INDEX IF NOT EXISTS ix_event_review_revisions_event_number
                ON event_review_revisions (event_id, revision_number, revision_id);

            -- User review revisions are historical user choices. These triggers protect against accidental local direct
            -- SQL rewrites; they are not a claim that a party able to replace the SQLite file cannot tamper with it.
            CREATE TRIGGER IF NOT EXISTS trg_event_review_revisions_no_update
            BEFORE UPDATE ON event_review_revisions
            BEGIN
                SELECT RAISE(ABORT, 'event review revisions are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_event_review_revisions_no_delete
            BEFORE DELETE ON event_review_revisions
            BEGIN
                SELECT RAISE(ABORT, 'event review revisions are append-only');
            END;
            """;

    /// <summary>
    /// Version 10 declarations and links. Each session may carry one declaration, and each
    /// (declaration, event) pair one link. The two validation triggers check the matching audit and
    /// event_review_revisions rows field by field at insert time. Update and delete triggers make
    /// both tables append-only.
    /// </summary>
    private const string CreateVersionTenSchemaSql = """
            CREATE TABLE IF NOT EXISTS home_activity_declarations (
                declaration_id TEXT NOT NULL PRIMARY KEY,
                session_id TEXT NOT NULL UNIQUE,
                declared_at_utc_ticks INTEGER NOT NULL,
                declared_at_monotonic_ticks INTEGER NOT NULL,
                monotonic_epoch_id TEXT NOT NULL,
                scope_kind INTEGER NOT NULL,
                actor TEXT NOT NULL,
                audit_id TEXT NOT NULL UNIQUE,
                FOREIGN KEY (session_id) REFERENCES monitoring_sessions (session_id) ON DELETE RESTRICT,
                FOREIGN KEY (audit_id) REFERENCES audit_entries (audit_id) ON DELETE RESTRICT,
                CHECK (scope_kind = 0)
            );

            CREATE TABLE IF NOT EXISTS home_activity_review_links (
                declaration_id TEXT NOT NULL,
                event_id TEXT NOT NULL,
                revision_id TEXT NOT NULL UNIQUE,
                audit_id TEXT NOT NULL UNIQUE,
                PRIMARY KEY (declaration_id, event_id),
                FOREIGN KEY (declaration_id) REFERENCES home_activity_declarations (declaration_id) ON DELETE RESTRICT,
                FOREIGN KEY (event_id) REFERENCES noise_events (event_id) ON DELETE RESTRICT,
                FOREIGN KEY (revision_id) REFERENCES event_review_revisions (revision_id) ON DELETE RESTRICT,
                FOREIGN KEY (audit_id) REFERENCES audit_entries (audit_id) ON DELETE RESTRICT
            );

            CREATE INDEX IF NOT EXISTS ix_home_activity_review_links_event
                ON home_activity_review_links (event_id, declaration_id);

            -- A declaration audit is written before its restrictive foreign-key child. This trigger makes the cross-table
            -- pairing explicit so a direct SQL write cannot attach an unrelated audit to a declaration.
            CREATE TRIGGER IF NOT EXISTS trg_home_activity_declarations_validate_audit
            BEFORE INSERT ON home_activity_declarations
            BEGIN
                SELECT CASE WHEN NOT EXISTS (
                    SELECT 1
                    FROM audit_entries
                    WHERE audit_id = NEW.audit_id
                        AND occurred_at_utc_ticks = NEW.declared_at_utc_ticks
                        AND occurred_at_monotonic_ticks = NEW.declared_at_monotonic_ticks
                        AND monotonic_epoch_id = NEW.monotonic_epoch_id
                        AND action = 20
                        AND subject_type = 'home-activity-declaration'
                        AND subject_id = NEW.declaration_id
                        AND actor = NEW.actor
                        AND operation_key = 'home-activity-declared:v1:' || NEW.declaration_id
                ) THEN RAISE(ABORT, 'home activity declaration requires its matching audit') END;
            END;

            -- A completed pair must point to the exact HomeActivity review and its exact EventReviewAppended audit. The
            -- durable link is the exactly-once gate, not an in-memory attempted marker or a UI-delivery outbox record.
            CREATE TRIGGER IF NOT EXISTS trg_home_activity_review_links_validate_revision
            BEFORE INSERT ON home_activity_review_links
            BEGIN
                SELECT CASE WHEN NOT EXISTS (
                    SELECT 1
                    FROM home_activity_declarations AS declarations
                    INNER JOIN noise_events AS events ON events.session_id = declarations.session_id
                    INNER JOIN event_review_revisions AS revisions ON revisions.event_id = events.event_id
                    INNER JOIN audit_entries AS audits ON audits.audit_id = revisions.audit_id
                    WHERE declarations.declaration_id = NEW.declaration_id
                        AND events.event_id = NEW.event_id
                        AND revisions.revision_id = NEW.revision_id
                        AND revisions.audit_id = NEW.audit_id
                        AND revisions.disposition = 0
                        AND revisions.reviewed_at_utc_ticks = CASE
                            WHEN declarations.declared_at_utc_ticks >= events.ended_at_utc_ticks
                                THEN declarations.declared_at_utc_ticks
                            ELSE events.ended_at_utc_ticks
                        END
                        AND revisions.note IS NULL
                        AND audits.action = 19
                        AND audits.occurred_at_utc_ticks = revisions.reviewed_at_utc_ticks
                        AND audits.occurred_at_monotonic_ticks = 0
                        AND audits.monotonic_epoch_id IS NULL
                        AND audits.subject_type = 'event-review-revision'
                        AND audits.subject_id = NEW.revision_id
                        AND audits.operation_key = 'event-review-appended:' || NEW.revision_id
                        AND audits.actor = declarations.actor
                ) THEN RAISE(ABORT, 'home activity review link requires its matching review revision and audit') END;
            END;

            CREATE TRIGGER IF NOT EXISTS trg_home_activity_declarations_no_update
            BEFORE UPDATE ON home_activity_declarations
            BEGIN
                SELECT RAISE(ABORT, 'home activity declarations are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_home_activity_declarations_no_delete
            BEFORE DELETE ON home_activity_declarations
            BEGIN
                SELECT RAISE(ABORT, 'home activity declarations are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_home_activity_review_links_no_update
            BEFORE UPDATE ON home_activity_review_links
            BEGIN
                SELECT RAISE(ABORT, 'home activity review links are append-only');
            END;
            CREATE TRIGGER IF NOT EXISTS trg_home_activity_review_links_no_delete
            BEFORE DELETE ON home_activity_review_links
            BEGIN
                SELECT RAISE(ABORT, 'home activity review links are append-only');
            END;
            """;
    /// <summary>
    /// Version 11 rule revisions and assets. The contiguity trigger accepts only MAX(revision) + 1,
    /// or 1 when none exist: with revisions 1 and 2 stored, only 3 is accepted. UPDATE is aborted,
    /// so replaced_by_revision can only carry a value given at insert. A rule cannot store the same
    /// canonical payload digest twice. Assets need 8000–192000 Hz, 1–8 channels and a positive size
    /// unless storage_mode is 2.
    /// </summary>
    private const string CreateVersionElevenSchemaSql = """
            CREATE TABLE IF NOT EXISTS sound_response_rule_revisions (
                rule_id TEXT NOT NULL,
                revision INTEGER NOT NULL,
                name TEXT NOT NULL,
                enabled INTEGER NOT NULL,
                priority INTEGER NOT NULL,
                trigger_policy_version TEXT NOT NULL,
                trigger_definition_json TEXT NOT NULL,
                response_action_json TEXT NOT NULL,
                monitoring_policy INTEGER NOT NULL,
                created_at_utc_ticks INTEGER NOT NULL,
                effective_from_utc_ticks INTEGER NOT NULL,
                replaced_by_revision INTEGER NULL,
                canonical_payload_sha256 TEXT NOT NULL,
                PRIMARY KEY (rule_id, revision),
                UNIQUE (rule_id, canonical_payload_sha256),
                CHECK (length(rule_id) = 32),
                CHECK (revision >= 1),
                CHECK (enabled IN (0, 1)),
                CHECK (monitoring_policy IN (0, 1, 2)),
                CHECK (length(canonical_payload_sha256) = 64),
                CHECK (replaced_by_revision IS NULL OR replaced_by_revision > revision)
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_rule_revisions_contiguous_insert
            BEFORE INSERT ON sound_response_rule_revisions
            WHEN NEW.revision <> COALESCE((SELECT MAX(revision) + 1 FROM sound_response_rule_revisions WHERE rule_id = NEW.rule_id), 1)
            BEGIN SELECT RAISE(ABORT, 'sound-response rule revisions must be contiguous'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_rule_revisions_no_update
            BEFORE UPDATE ON sound_response_rule_revisions BEGIN SELECT RAISE(ABORT, 'sound-response rule revisions are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_rule_revisions_no_delete
            BEFORE DELETE ON sound_response_rule_revisions BEGIN SELECT RAISE(ABORT, 'sound-response rule revisions are append-only'); END;

            CREATE TABLE IF NOT EXISTS sound_response_assets (
                asset_id TEXT NOT NULL,
                revision INTEGER NOT NULL,
                display_name TEXT NOT NULL,
                storage_mode INTEGER NOT NULL,
                location TEXT NOT NULL,
                sha256 TEXT NOT NULL,
                size_bytes INTEGER NOT NULL,
                container_format INTEGER NOT NULL,
                sample_format INTEGER NOT NULL,
                sample_rate INTEGER NOT NULL,
                channels INTEGER NOT NULL,
                duration_ticks INTEGER NOT NULL,
                added_at_utc_ticks INTEGER NOT NULL,
                validation_state INTEGER NOT NULL,
                canonical_fingerprint TEXT NOT NULL UNIQUE,
                PRIMARY KEY (asset_id, revision),
                CHECK (length(asset_id) = 32),
                CHECK (storage_mode IN (0, 1, 2)),
                CHECK (length(sha256) = 64),
                CHECK (revision >= 1 AND container_format BETWEEN 0 AND 1 AND sample_format BETWEEN 0 AND 4 AND size_bytes >= 0 AND (storage_mode = 2 OR size_bytes > 0) AND sample_rate BETWEEN 8000 AND 192000 AND channels BETWEEN 1 AND 8 AND duration_ticks > 0 AND validation_state BETWEEN 0 AND 4)
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_assets_no_update
            BEFORE UPDATE ON sound_response_assets BEGIN SELECT RAISE(ABORT, 'sound-response assets are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_assets_no_delete
            BEFORE DELETE ON sound_response_assets BEGIN SELECT RAISE(ABORT, 'sound-response assets are append-only'); END;
            """;
    /// <summary>
    /// Version 12 operations and their append-only satellites. An operation names exactly one of an
    /// asset or a generator version. Its monotonic times must satisfy detected ≤ decided ≤
    /// prepared, and the queue expiry must not precede preparation. Render details and recovery
    /// records are keyed by operation_id, so there is at most one of each per operation.
    /// Contamination intervals are closed by a separate closure row, at most one per interval.
    /// </summary>
    private const string CreateVersionTwelveSchemaSql = """
            CREATE TABLE IF NOT EXISTS sound_response_operations (
                operation_id TEXT NOT NULL PRIMARY KEY,
                root_decision_id TEXT NOT NULL,
                parent_operation_id TEXT NULL,
                ancestor_operation_ids_json TEXT NOT NULL,
                rule_id TEXT NOT NULL,
                rule_revision INTEGER NOT NULL,
                trigger_path INTEGER NOT NULL,
                trigger_candidate_id TEXT NOT NULL,
                trigger_event_id TEXT NULL,
                trigger_snapshot_json TEXT NOT NULL,
                trigger_snapshot_sha256 TEXT NOT NULL,
                decision INTEGER NOT NULL,
                suppression_reason TEXT NULL,
                requested_output_endpoint TEXT NOT NULL,
                frozen_output_endpoint_snapshot TEXT NOT NULL,
                resolved_output_endpoint TEXT NULL,
                endpoint_selection_generation INTEGER NOT NULL,
                fallback_reason TEXT NULL,
                asset_id TEXT NULL,
                asset_revision INTEGER NULL,
                asset_sha256 TEXT NULL,
                generator_version TEXT NULL,
                requested_application_volume TEXT NOT NULL,
                detected_at_utc_ticks INTEGER NOT NULL,
                detected_at_monotonic_ticks INTEGER NOT NULL,
                decided_at_utc_ticks INTEGER NOT NULL,
                decided_at_monotonic_ticks INTEGER NOT NULL,
                prepared_at_utc_ticks INTEGER NOT NULL,
                prepared_at_monotonic_ticks INTEGER NOT NULL,
                monotonic_epoch_id TEXT NOT NULL,
                queue_expires_at_monotonic_ticks INTEGER NULL,
                monitoring_policy INTEGER NOT NULL,
                audit_state INTEGER NOT NULL,
                idempotency_fingerprint TEXT NOT NULL UNIQUE,
                FOREIGN KEY (rule_id, rule_revision) REFERENCES sound_response_rule_revisions(rule_id, revision) ON DELETE RESTRICT,
                FOREIGN KEY (asset_id, asset_revision) REFERENCES sound_response_assets(asset_id, revision) ON DELETE RESTRICT,
                CHECK (length(operation_id) = 32 AND length(root_decision_id) = 32),
                CHECK (length(trigger_snapshot_sha256) = 64),
                CHECK (asset_sha256 IS NULL OR length(asset_sha256) = 64),
                CHECK ((asset_id IS NULL) <> (generator_version IS NULL)),
                CHECK ((asset_id IS NULL) = (asset_revision IS NULL)),
                CHECK (trigger_path BETWEEN 0 AND 4 AND decision BETWEEN 0 AND 3),
                CHECK (monitoring_policy IN (0, 1, 2) AND audit_state IN (1, 2) AND endpoint_selection_generation >= 0),
                CHECK (detected_at_monotonic_ticks >= 0 AND decided_at_monotonic_ticks >= detected_at_monotonic_ticks AND prepared_at_monotonic_ticks >= decided_at_monotonic_ticks),
                CHECK (queue_expires_at_monotonic_ticks IS NULL OR queue_expires_at_monotonic_ticks >= prepared_at_monotonic_ticks)
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_operations_no_update
            BEFORE UPDATE ON sound_response_operations BEGIN SELECT RAISE(ABORT, 'sound-response operations are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operations_no_delete
            BEFORE DELETE ON sound_response_operations BEGIN SELECT RAISE(ABORT, 'sound-response operations are append-only'); END;

            -- Detailed resolution/boundary facts are optional append-only records, deliberately separate
            -- from the prepared snapshot so an output callback can never rewrite the original decision.
            CREATE TABLE IF NOT EXISTS sound_response_operation_render_details (
                operation_id TEXT NOT NULL PRIMARY KEY,
                resolved_output_endpoint TEXT NOT NULL,
                endpoint_selection_generation INTEGER NOT NULL,
                fallback_reason TEXT NULL,
                render_accepted_at_utc_ticks INTEGER NOT NULL,
                render_accepted_at_monotonic_ticks INTEGER NOT NULL,
                monotonic_epoch_id TEXT NOT NULL,
                FOREIGN KEY (operation_id) REFERENCES sound_response_operations(operation_id) ON DELETE RESTRICT,
                CHECK (endpoint_selection_generation >= 0 AND render_accepted_at_monotonic_ticks >= 0)
            );
            CREATE TABLE IF NOT EXISTS sound_response_operation_external_measurements (
                operation_id TEXT NOT NULL,
                measurement_kind INTEGER NOT NULL,
                measured_at_utc_ticks INTEGER NOT NULL,
                measured_at_monotonic_ticks INTEGER NULL,
                monotonic_epoch_id TEXT NULL,
                provenance TEXT NOT NULL,
                PRIMARY KEY (operation_id, measurement_kind),
                FOREIGN KEY (operation_id) REFERENCES sound_response_operations(operation_id) ON DELETE RESTRICT,
                CHECK (measurement_kind IN (1, 2)),
                CHECK ((measured_at_monotonic_ticks IS NULL) = (monotonic_epoch_id IS NULL))
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_render_details_no_update BEFORE UPDATE ON sound_response_operation_render_details BEGIN SELECT RAISE(ABORT, 'sound-response render details are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_render_details_no_delete BEFORE DELETE ON sound_response_operation_render_details BEGIN SELECT RAISE(ABORT, 'sound-response render details are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_external_measurements_no_update BEFORE UPDATE ON sound_response_operation_external_measurements BEGIN SELECT RAISE(ABORT, 'sound-response external measurements are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_external_measurements_no_delete BEFORE DELETE ON sound_response_operation_external_measurements BEGIN SELECT RAISE(ABORT, 'sound-response external measurements are append-only'); END;

            CREATE TABLE IF NOT EXISTS sound_response_operation_transitions (
                operation_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                state INTEGER NOT NULL,
                occurred_at_utc_ticks INTEGER NOT NULL,
                occurred_at_monotonic_ticks INTEGER NULL,
                monotonic_epoch_id TEXT NULL,
                stop_reason INTEGER NULL,
                detail TEXT NULL,
                PRIMARY KEY (operation_id, ordinal),
                FOREIGN KEY (operation_id) REFERENCES sound_response_operations(operation_id) ON DELETE RESTRICT,
                CHECK (ordinal >= 0 AND state BETWEEN 0 AND 10),
                CHECK ((occurred_at_monotonic_ticks IS NULL) = (monotonic_epoch_id IS NULL)),
                CHECK (stop_reason IS NULL OR stop_reason BETWEEN 0 AND 6)
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_transitions_no_update
            BEFORE UPDATE ON sound_response_operation_transitions BEGIN SELECT RAISE(ABORT, 'sound-response transitions are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_transitions_no_delete
            BEFORE DELETE ON sound_response_operation_transitions BEGIN SELECT RAISE(ABORT, 'sound-response transitions are append-only'); END;

            CREATE TABLE IF NOT EXISTS sound_response_contamination_intervals (
                interval_id TEXT NOT NULL PRIMARY KEY,
                operation_id TEXT NOT NULL,
                input_session_id TEXT NOT NULL,
                started_at_utc_ticks INTEGER NOT NULL,
                started_at_monotonic_ticks INTEGER NOT NULL,
                monotonic_epoch_id TEXT NOT NULL,
                conservative_lead_ticks INTEGER NOT NULL,
                conservative_tail_ticks INTEGER NOT NULL,
                boundary_policy_version INTEGER NOT NULL,
                boundary_confidence INTEGER NOT NULL,
                monitoring_policy INTEGER NOT NULL,
                collision_state INTEGER NOT NULL,
                FOREIGN KEY (operation_id) REFERENCES sound_response_operations(operation_id) ON DELETE RESTRICT,
                CHECK (length(interval_id) = 32 AND conservative_lead_ticks >= 0 AND conservative_tail_ticks >= 0 AND boundary_policy_version >= 1),
                CHECK (boundary_confidence IN (0, 1, 2) AND monitoring_policy IN (0, 1, 2) AND collision_state IN (0, 1, 2))
            );
            CREATE TABLE IF NOT EXISTS sound_response_contamination_interval_closures (
                interval_id TEXT NOT NULL PRIMARY KEY,
                ended_at_utc_ticks INTEGER NOT NULL,
                ended_at_monotonic_ticks INTEGER NULL,
                monotonic_epoch_id TEXT NULL,
                boundary_confidence INTEGER NOT NULL,
                collision_state INTEGER NOT NULL,
                FOREIGN KEY (interval_id) REFERENCES sound_response_contamination_intervals(interval_id) ON DELETE RESTRICT,
                CHECK ((ended_at_monotonic_ticks IS NULL) = (monotonic_epoch_id IS NULL)),
                CHECK (boundary_confidence IN (0, 1, 2) AND collision_state IN (0, 1, 2))
            );
            CREATE TABLE IF NOT EXISTS sound_response_contamination_event_links (
                interval_id TEXT NOT NULL,
                event_id TEXT NOT NULL,
                linked_at_utc_ticks INTEGER NOT NULL,
                PRIMARY KEY (interval_id, event_id),
                FOREIGN KEY (interval_id) REFERENCES sound_response_contamination_intervals(interval_id) ON DELETE RESTRICT,
                FOREIGN KEY (event_id) REFERENCES noise_events(event_id) ON DELETE RESTRICT
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_contamination_intervals_no_update BEFORE UPDATE ON sound_response_contamination_intervals BEGIN SELECT RAISE(ABORT, 'sound-response contamination intervals are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_contamination_intervals_no_delete BEFORE DELETE ON sound_response_contamination_intervals BEGIN SELECT RAISE(ABORT, 'sound-response contamination intervals are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_contamination_interval_closures_no_update BEFORE UPDATE ON sound_response_contamination_interval_closures BEGIN SELECT RAISE(ABORT, 'sound-response contamination closures are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_contamination_interval_closures_no_delete BEFORE DELETE ON sound_response_contamination_interval_closures BEGIN SELECT RAISE(ABORT, 'sound-response contamination closures are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_contamination_event_links_no_update BEFORE UPDATE ON sound_response_contamination_event_links BEGIN SELECT RAISE(ABORT, 'sound-response contamination event links are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_contamination_event_links_no_delete BEFORE DELETE ON sound_response_contamination_event_links BEGIN SELECT RAISE(ABORT, 'sound-response contamination event links are append-only'); END;

            CREATE TABLE IF NOT EXISTS sound_response_recovery_records (
                operation_id TEXT NOT NULL PRIMARY KEY,
                recovered_at_utc_ticks INTEGER NOT NULL,
                recovery_monotonic_epoch_id TEXT NOT NULL,
                recovery_reason TEXT NOT NULL,
                recovered_state INTEGER NOT NULL,
                interval_id TEXT NOT NULL UNIQUE,
                FOREIGN KEY (operation_id) REFERENCES sound_response_operations(operation_id) ON DELETE RESTRICT,
                FOREIGN KEY (interval_id) REFERENCES sound_response_contamination_intervals(interval_id) ON DELETE RESTRICT,
                CHECK (recovered_state = 10)
            );
            CREATE INDEX IF NOT EXISTS ix_sound_response_transitions_operation_ordinal ON sound_response_operation_transitions(operation_id, ordinal DESC);
            CREATE INDEX IF NOT EXISTS ix_sound_response_intervals_operation ON sound_response_contamination_intervals(operation_id, interval_id);
            CREATE TRIGGER IF NOT EXISTS sound_response_recovery_records_no_update BEFORE UPDATE ON sound_response_recovery_records BEGIN SELECT RAISE(ABORT, 'sound-response recovery records are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_recovery_records_no_delete BEFORE DELETE ON sound_response_recovery_records BEGIN SELECT RAISE(ABORT, 'sound-response recovery records are append-only'); END;
            """;
    /// <summary>
    /// Redefines sound_response_assets with three storage shapes. Modes 0 and 1 need a 64-character
    /// hex digest. Mode 2 needs container 1, sample format 4, kind White, Pink or Brown, a numeric
    /// seed, and a 74-character fingerprint that is 'generated:' (10 characters) followed by 64 hex
    /// digits. Mode 3 needs validation state 3 and a 64-character legacy digest. Because of IF NOT
    /// EXISTS, the statement creates the table only if no table of that name exists when it runs.
    /// </summary>
    private const string CreateVersionThirteenAssetSchemaSql = """
            CREATE TABLE IF NOT EXISTS sound_response_assets (
                asset_id TEXT NOT NULL,
                revision INTEGER NOT NULL,
                display_name TEXT NOT NULL,
                storage_mode INTEGER NOT NULL,
                location TEXT NOT NULL,
                sha256 TEXT NULL,
                size_bytes INTEGER NOT NULL,
                container_format INTEGER NOT NULL,
                sample_format INTEGER NOT NULL,
                sample_rate INTEGER NOT NULL,
                channels INTEGER NOT NULL,
                duration_ticks INTEGER NOT NULL,
                added_at_utc_ticks INTEGER NOT NULL,
                validation_state INTEGER NOT NULL,
                canonical_fingerprint TEXT NOT NULL,
                generated_kind TEXT NULL,
                generated_algorithm_revision TEXT NULL,
                generated_seed TEXT NULL,
                generated_fingerprint TEXT NULL,
                legacy_v12_sha256 TEXT NULL,
                PRIMARY KEY (asset_id, revision),
                CHECK (length(asset_id) = 32),
                CHECK (revision >= 1 AND container_format BETWEEN 0 AND 1 AND sample_format BETWEEN 0 AND 4 AND size_bytes >= 0 AND (storage_mode = 2 OR size_bytes > 0) AND sample_rate BETWEEN 8000 AND 192000 AND channels BETWEEN 1 AND 8 AND duration_ticks > 0 AND validation_state BETWEEN 0 AND 5),
                CHECK ((storage_mode IN (0, 1) AND length(sha256) = 64 AND sha256 NOT GLOB '*[^0-9A-Fa-f]*' AND generated_kind IS NULL AND generated_algorithm_revision IS NULL AND generated_seed IS NULL AND generated_fingerprint IS NULL AND legacy_v12_sha256 IS NULL) OR
                       (storage_mode = 2 AND sha256 IS NULL AND container_format = 1 AND sample_format = 4 AND generated_kind IN ('White', 'Pink', 'Brown') AND length(generated_algorithm_revision) > 0 AND generated_seed NOT GLOB '*[^0-9]*' AND length(generated_seed) > 0 AND generated_fingerprint LIKE 'generated:%' AND length(generated_fingerprint) = 74 AND substr(generated_fingerprint, 11) NOT GLOB '*[^0-9A-Fa-f]*' AND legacy_v12_sha256 IS NULL) OR
                       (storage_mode = 3 AND sha256 IS NULL AND validation_state = 3 AND generated_kind IS NULL AND generated_algorithm_revision IS NULL AND generated_seed IS NULL AND generated_fingerprint IS NULL AND length(legacy_v12_sha256) = 64))
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_assets_no_update
            BEFORE UPDATE ON sound_response_assets BEGIN SELECT RAISE(ABORT, 'sound-response assets are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_assets_no_delete
            BEFORE DELETE ON sound_response_assets BEGIN SELECT RAISE(ABORT, 'sound-response assets are append-only'); END;
            """;
    /// <summary>
    /// Version 14 daily-limit ledger. operation_id is unique, so each operation is counted once
    /// against one rule revision, date and time zone. The GLOB checks only the shape of four
    /// digits, dash, two digits, dash, two digits; calendar validity is not checked. Rows cannot be
    /// updated or deleted.
    /// </summary>
    private const string CreateVersionFourteenSchemaSql = """
            CREATE TABLE IF NOT EXISTS sound_response_daily_limit_ledger (
                rule_id TEXT NOT NULL,
                rule_revision INTEGER NOT NULL,
                local_date TEXT NOT NULL,
                windows_timezone_id TEXT NOT NULL,
                operation_id TEXT NOT NULL,
                PRIMARY KEY (rule_id, rule_revision, local_date, windows_timezone_id, operation_id),
                UNIQUE (operation_id),
                FOREIGN KEY (rule_id, rule_revision) REFERENCES sound_response_rule_revisions(rule_id, revision) ON DELETE RESTRICT,
                FOREIGN KEY (operation_id) REFERENCES sound_response_operations(operation_id) ON DELETE RESTRICT,
                CHECK (length(rule_id) = 32 AND rule_revision >= 1 AND length(operation_id) = 32),
                CHECK (length(local_date) = 10 AND local_date GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]'),
                CHECK (length(windows_timezone_id) > 0)
            );
            CREATE INDEX IF NOT EXISTS ix_sound_response_daily_limit_ledger_key
                ON sound_response_daily_limit_ledger(rule_id, rule_revision, local_date, windows_timezone_id, operation_id);
            CREATE TRIGGER IF NOT EXISTS sound_response_daily_limit_ledger_no_update
            BEFORE UPDATE ON sound_response_daily_limit_ledger BEGIN SELECT RAISE(ABORT, 'sound-response daily-limit ledger is append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_daily_limit_ledger_no_delete
            BEFORE DELETE ON sound_response_daily_limit_ledger BEGIN SELECT RAISE(ABORT, 'sound-response daily-limit ledger is append-only'); END;
            """;
    /// <summary>
    /// Version 15 suppressed decisions. The two triggers make an operation id either prepared or
    /// suppressed, never both, whichever table receives it first. Fingerprints and digests must be
    /// 64 hex characters, and the epoch and audit ids must be 32 characters.
    /// </summary>
    private const string CreateVersionFifteenSchemaSql = """
            CREATE TABLE IF NOT EXISTS sound_response_suppressed_decisions (
                operation_id TEXT NOT NULL PRIMARY KEY,
                root_decision_id TEXT NOT NULL,
                parent_operation_id TEXT NULL,
                ancestor_operation_ids_json TEXT NOT NULL,
                rule_id TEXT NOT NULL,
                rule_revision INTEGER NOT NULL,
                trigger_path INTEGER NOT NULL,
                trigger_candidate_id TEXT NOT NULL,
                trigger_event_id TEXT NULL,
                trigger_snapshot_json TEXT NOT NULL,
                trigger_snapshot_sha256 TEXT NOT NULL,
                suppression_reason TEXT NOT NULL,
                detected_at_utc_ticks INTEGER NOT NULL,
                detected_at_monotonic_ticks INTEGER NOT NULL,
                decided_at_utc_ticks INTEGER NOT NULL,
                decided_at_monotonic_ticks INTEGER NOT NULL,
                monotonic_epoch_id TEXT NOT NULL,
                audit_id TEXT NOT NULL UNIQUE,
                actor TEXT NOT NULL,
                idempotency_fingerprint TEXT NOT NULL UNIQUE,
                FOREIGN KEY (rule_id, rule_revision) REFERENCES sound_response_rule_revisions(rule_id, revision) ON DELETE RESTRICT,
                FOREIGN KEY (audit_id) REFERENCES audit_entries(audit_id) ON DELETE RESTRICT,
                CHECK (length(operation_id) = 32 AND length(root_decision_id) = 32 AND (parent_operation_id IS NULL OR length(parent_operation_id) = 32)),
                CHECK (length(rule_id) = 32 AND rule_revision >= 1 AND trigger_path BETWEEN 0 AND 4),
                CHECK (length(trigger_candidate_id) > 0 AND (trigger_event_id IS NULL OR length(trigger_event_id) > 0) AND length(trigger_snapshot_json) > 0),
                CHECK (length(trigger_snapshot_sha256) = 64 AND trigger_snapshot_sha256 NOT GLOB '*[^0-9A-Fa-f]*'),
                CHECK (length(suppression_reason) > 0 AND detected_at_monotonic_ticks >= 0 AND decided_at_monotonic_ticks >= detected_at_monotonic_ticks),
                CHECK (length(monotonic_epoch_id) = 32 AND length(audit_id) = 32 AND length(actor) > 0),
                CHECK (length(idempotency_fingerprint) = 64 AND idempotency_fingerprint NOT GLOB '*[^0-9A-Fa-f]*')
            );
            CREATE INDEX IF NOT EXISTS ix_sound_response_suppressed_decisions_decided
                ON sound_response_suppressed_decisions(decided_at_utc_ticks DESC, operation_id DESC);
            CREATE TRIGGER IF NOT EXISTS sound_response_suppressed_decisions_no_update
            BEFORE UPDATE ON sound_response_suppressed_decisions BEGIN SELECT RAISE(ABORT, 'sound-response suppressed decisions are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_suppressed_decisions_no_delete
            BEFORE DELETE ON sound_response_suppressed_decisions BEGIN SELECT RAISE(ABORT, 'sound-response suppressed decisions are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_suppressed_decisions_reject_prepared_operation
            BEFORE INSERT ON sound_response_suppressed_decisions
            WHEN EXISTS (SELECT 1 FROM sound_response_operations WHERE operation_id = NEW.operation_id)
            BEGIN SELECT RAISE(ABORT, 'a prepared sound-response operation cannot be rewritten as a pre-output suppression'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operations_reject_suppressed_decision
            BEFORE INSERT ON sound_response_operations
            WHEN EXISTS (SELECT 1 FROM sound_response_suppressed_decisions WHERE operation_id = NEW.operation_id)
            BEGIN SELECT RAISE(ABORT, 'a pre-output suppressed decision cannot be prepared later'); END;
            """;
    /// <summary>
    /// Version 16 contamination qualifications and links for events, evidence and classification
    /// revisions. Assessments 1 and 2 need at least one link, and 0 must have none. Once a
    /// qualification exists, its link set may not gain a new interval or exceed 64 links. All ten
    /// tables are append-only.
    /// </summary>
    private const string CreateVersionSixteenSchemaSql = """
            CREATE TABLE IF NOT EXISTS noise_event_contamination_qualifications (
                event_id TEXT NOT NULL PRIMARY KEY,
                assessment INTEGER NOT NULL,
                qualified_at_utc_ticks INTEGER NOT NULL,
                idempotency_fingerprint TEXT NOT NULL UNIQUE,
                FOREIGN KEY (event_id) REFERENCES noise_events(event_id) ON DELETE RESTRICT,
                CHECK (length(event_id) = 32 AND assessment BETWEEN 0 AND 3),
                CHECK (length(idempotency_fingerprint) = 64 AND idempotency_fingerprint NOT GLOB '*[^0-9A-Fa-f]*')
            );

            CREATE TABLE IF NOT EXISTS event_evidence_contamination_qualifications (
                evidence_id TEXT NOT NULL PRIMARY KEY,
                assessment INTEGER NOT NULL,
                qualified_at_utc_ticks INTEGER NOT NULL,
                idempotency_fingerprint TEXT NOT NULL UNIQUE,
                FOREIGN KEY (evidence_id) REFERENCES event_evidence(evidence_id) ON DELETE RESTRICT,
                CHECK (length(evidence_id) = 32 AND assessment BETWEEN 0 AND 3),
                CHECK (length(idempotency_fingerprint) = 64 AND idempotency_fingerprint NOT GLOB '*[^0-9A-Fa-f]*')
            );

            CREATE TABLE IF NOT EXISTS event_classification_revision_contamination_qualifications (
                revision_id TEXT NOT NULL PRIMARY KEY,
                assessment INTEGER NOT NULL,
                qualified_at_utc_ticks INTEGER NOT NULL,
                idempotency_fingerprint TEXT NOT NULL UNIQUE,
                FOREIGN KEY (revision_id) REFERENCES event_classification_revisions(revision_id) ON DELETE RESTRICT,
                CHECK (length(revision_id) = 32 AND assessment BETWEEN 0 AND 3),
                CHECK (length(idempotency_fingerprint) = 64 AND idempotency_fingerprint NOT GLOB '*[^0-9A-Fa-f]*')
            );

            CREATE TABLE IF NOT EXISTS event_evidence_contamination_links (
                evidence_id TEXT NOT NULL,
                interval_id TEXT NOT NULL,
                linked_at_utc_ticks INTEGER NOT NULL,
                PRIMARY KEY (evidence_id, interval_id),
                FOREIGN KEY (evidence_id) REFERENCES event_evidence(evidence_id) ON DELETE RESTRICT,
                FOREIGN KEY (interval_id) REFERENCES sound_response_contamination_intervals(interval_id) ON DELETE RESTRICT,
                CHECK (length(evidence_id) = 32 AND length(interval_id) = 32)
            );

            CREATE TABLE IF NOT EXISTS event_classification_revision_contamination_links (
                revision_id TEXT NOT NULL,
                interval_id TEXT NOT NULL,
                linked_at_utc_ticks INTEGER NOT NULL,
                PRIMARY KEY (revision_id, interval_id),
                FOREIGN KEY (revision_id) REFERENCES event_classification_revisions(revision_id) ON DELETE RESTRICT,
                FOREIGN KEY (interval_id) REFERENCES sound_response_contamination_intervals(interval_id) ON DELETE RESTRICT,
                CHECK (length(revision_id) = 32 AND length(interval_id) = 32)
            );

            CREATE INDEX IF NOT EXISTS ix_sound_response_contamination_event_links_event_interval
                ON sound_response_contamination_event_links(event_id, interval_id);
            CREATE INDEX IF NOT EXISTS ix_event_evidence_contamination_qualifications_evidence
                ON event_evidence_contamination_qualifications(evidence_id);
            CREATE INDEX IF NOT EXISTS ix_event_evidence_contamination_links_evidence_interval
                ON event_evidence_contamination_links(evidence_id, interval_id);
            CREATE INDEX IF NOT EXISTS ix_event_classification_revision_contamination_qualifications_revision
                ON event_classification_revision_contamination_qualifications(revision_id);
            CREATE INDEX IF NOT EXISTS ix_event_classification_revision_contamination_links_revision_interval
                ON event_classification_revision_contamination_links(revision_id, interval_id);

            CREATE TRIGGER IF NOT EXISTS noise_event_contamination_qualifications_no_update
            BEFORE UPDATE ON noise_event_contamination_qualifications BEGIN SELECT RAISE(ABORT, 'event contamination qualifications are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS noise_event_contamination_qualifications_no_delete
            BEFORE DELETE ON noise_event_contamination_qualifications BEGIN SELECT RAISE(ABORT, 'event contamination qualifications are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS event_evidence_contamination_qualifications_no_update
            BEFORE UPDATE ON event_evidence_contamination_qualifications BEGIN SELECT RAISE(ABORT, 'evidence contamination qualifications are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS event_evidence_contamination_qualifications_no_delete
            BEFORE DELETE ON event_evidence_contamination_qualifications BEGIN SELECT RAISE(ABORT, 'evidence contamination qualifications are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS event_classification_revision_contamination_qualifications_no_update
            BEFORE UPDATE ON event_classification_revision_contamination_qualifications BEGIN SELECT RAISE(ABORT, 'classification contamination qualifications are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS event_classification_revision_contamination_qualifications_no_delete
            BEFORE DELETE ON event_classification_revision_contamination_qualifications BEGIN SELECT RAISE(ABORT, 'classification contamination qualifications are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS event_evidence_contamination_links_no_update
            BEFORE UPDATE ON event_evidence_contamination_links BEGIN SELECT RAISE(ABORT, 'evidence contamination links are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS event_evidence_contamination_links_no_delete
            BEFORE DELETE ON event_evidence_contamination_links BEGIN SELECT RAISE(ABORT, 'evidence contamination links are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS event_classification_revision_contamination_links_no_update
            BEFORE UPDATE ON event_classification_revision_contamination_links BEGIN SELECT RAISE(ABORT, 'classification contamination links are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS event_classification_revision_contamination_links_no_delete
            BEFORE DELETE ON event_classification_revision_contamination_links BEGIN SELECT RAISE(ABORT, 'classification contamination links are append-only'); END;

            -- Source links are written first in the same transaction as their qualification. Known contamination must
            -- therefore have at least one durable interval; Clean must never acquire one. Unknown may be source-less.
            CREATE TRIGGER IF NOT EXISTS noise_event_contamination_qualifications_validate_sources
            BEFORE INSERT ON noise_event_contamination_qualifications
            WHEN (NEW.assessment IN (1, 2) AND NOT EXISTS (SELECT 1 FROM sound_response_contamination_event_links WHERE event_id = NEW.event_id))
              OR (NEW.assessment = 0 AND EXISTS (SELECT 1 FROM sound_response_contamination_event_links WHERE event_id = NEW.event_id))
            BEGIN SELECT RAISE(ABORT, 'event contamination qualification has an invalid source set'); END;
            CREATE TRIGGER IF NOT EXISTS event_evidence_contamination_qualifications_validate_sources
            BEFORE INSERT ON event_evidence_contamination_qualifications
            WHEN (NEW.assessment IN (1, 2) AND NOT EXISTS (SELECT 1 FROM event_evidence_contamination_links WHERE evidence_id = NEW.evidence_id))
              OR (NEW.assessment = 0 AND EXISTS (SELECT 1 FROM event_evidence_contamination_links WHERE evidence_id = NEW.evidence_id))
            BEGIN SELECT RAISE(ABORT, 'evidence contamination qualification has an invalid source set'); END;
            CREATE TRIGGER IF NOT EXISTS event_classification_revision_contamination_qualifications_validate_sources
            BEFORE INSERT ON event_classification_revision_contamination_qualifications
            WHEN (NEW.assessment IN (1, 2) AND NOT EXISTS (SELECT 1 FROM event_classification_revision_contamination_links WHERE revision_id = NEW.revision_id))
              OR (NEW.assessment = 0 AND EXISTS (SELECT 1 FROM event_classification_revision_contamination_links WHERE revision_id = NEW.revision_id))
            BEGIN SELECT RAISE(ABORT, 'classification contamination qualification has an invalid source set'); END;

            CREATE TRIGGER IF NOT EXISTS sound_response_contamination_event_links_reject_clean_qualification
            BEFORE INSERT ON sound_response_contamination_event_links
            WHEN EXISTS (SELECT 1 FROM noise_event_contamination_qualifications WHERE event_id = NEW.event_id AND assessment = 0)
            BEGIN SELECT RAISE(ABORT, 'a clean event qualification cannot acquire contamination links'); END;
            CREATE TRIGGER IF NOT EXISTS event_evidence_contamination_links_reject_clean_qualification
            BEFORE INSERT ON event_evidence_contamination_links
            WHEN EXISTS (SELECT 1 FROM event_evidence_contamination_qualifications WHERE evidence_id = NEW.evidence_id AND assessment = 0)
            BEGIN SELECT RAISE(ABORT, 'a clean evidence qualification cannot acquire contamination links'); END;
            CREATE TRIGGER IF NOT EXISTS event_classification_revision_contamination_links_reject_clean_qualification
            BEFORE INSERT ON event_classification_revision_contamination_links
            WHEN EXISTS (SELECT 1 FROM event_classification_revision_contamination_qualifications WHERE revision_id = NEW.revision_id AND assessment = 0)
            BEGIN SELECT RAISE(ABORT, 'a clean classification qualification cannot acquire contamination links'); END;

            -- Once a qualification exists, its complete source set is frozen by its fingerprint. A duplicate insert is
            -- still harmless (and supports the legacy link port's exact replay), but a new interval would rewrite the
            -- interpretation and must be rejected for every assessment, including Unknown.
            CREATE TRIGGER IF NOT EXISTS sound_response_contamination_event_links_reject_qualification_rewrite
            BEFORE INSERT ON sound_response_contamination_event_links
            WHEN EXISTS (SELECT 1 FROM noise_event_contamination_qualifications WHERE event_id = NEW.event_id)
              AND NOT EXISTS (SELECT 1 FROM sound_response_contamination_event_links WHERE interval_id = NEW.interval_id AND event_id = NEW.event_id)
            BEGIN SELECT RAISE(ABORT, 'a contamination qualification source set is immutable'); END;
            CREATE TRIGGER IF NOT EXISTS event_evidence_contamination_links_reject_qualification_rewrite
            BEFORE INSERT ON event_evidence_contamination_links
            WHEN EXISTS (SELECT 1 FROM event_evidence_contamination_qualifications WHERE evidence_id = NEW.evidence_id)
              AND NOT EXISTS (SELECT 1 FROM event_evidence_contamination_links WHERE evidence_id = NEW.evidence_id AND interval_id = NEW.interval_id)
            BEGIN SELECT RAISE(ABORT, 'a contamination qualification source set is immutable'); END;
            CREATE TRIGGER IF NOT EXISTS event_classification_revision_contamination_links_reject_qualification_rewrite
            BEFORE INSERT ON event_classification_revision_contamination_links
            WHEN EXISTS (SELECT 1 FROM event_classification_revision_contamination_qualifications WHERE revision_id = NEW.revision_id)
              AND NOT EXISTS (SELECT 1 FROM event_classification_revision_contamination_links WHERE revision_id = NEW.revision_id AND interval_id = NEW.interval_id)
            BEGIN SELECT RAISE(ABORT, 'a contamination qualification source set is immutable'); END;

            CREATE TRIGGER IF NOT EXISTS sound_response_contamination_event_links_bound_qualification_sources
            BEFORE INSERT ON sound_response_contamination_event_links
            WHEN EXISTS (SELECT 1 FROM noise_event_contamination_qualifications WHERE event_id = NEW.event_id)
              AND (SELECT COUNT(*) FROM sound_response_contamination_event_links WHERE event_id = NEW.event_id) >= 64
            BEGIN SELECT RAISE(ABORT, 'a contamination qualification cannot exceed 64 source intervals'); END;
            CREATE TRIGGER IF NOT EXISTS event_evidence_contamination_links_bound_qualification_sources
            BEFORE INSERT ON event_evidence_contamination_links
            WHEN EXISTS (SELECT 1 FROM event_evidence_contamination_qualifications WHERE evidence_id = NEW.evidence_id)
              AND (SELECT COUNT(*) FROM event_evidence_contamination_links WHERE evidence_id = NEW.evidence_id) >= 64
            BEGIN SELECT RAISE(ABORT, 'a contamination qualification cannot exceed 64 source intervals'); END;
            CREATE TRIGGER IF NOT EXISTS event_classification_revision_contamination_links_bound_qualification_sources
            BEFORE INSERT ON event_classification_revision_contamination_links
            WHEN EXISTS (SELECT 1 FROM event_classification_revision_contamination_qualifications WHERE revision_id = NEW.revision_id)
              AND (SELECT COUNT(*) FROM event_classification_revision_contamination_links WHERE revision_id = NEW.revision_id) >= 64
            BEGIN SELECT RAISE(ABORT, 'a contamination qualification cannot exceed 64 source intervals'); END;
            """;
    /// <summary>
    /// Version 17 retention settings and archives. Retention days must be 1 to 3650, and each
    /// settings revision is its own permanent row. Each operation or suppressed decision can be
    /// archived once, since operation_id is the archive key.
    /// </summary>
    private const string CreateVersionSeventeenSchemaSql = """
            CREATE TABLE IF NOT EXISTS sound_response_operation_history_retention_settings (
                revision INTEGER NOT NULL PRIMARY KEY,
                retention_days INTEGER NOT NULL,
                changed_at_utc_ticks INTEGER NOT NULL,
                CHECK (revision >= 1 AND retention_days BETWEEN 1 AND 3650)
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_history_retention_settings_no_update
            BEFORE UPDATE ON sound_response_operation_history_retention_settings BEGIN SELECT RAISE(ABORT, 'sound-response history retention settings are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_history_retention_settings_no_delete
            BEFORE DELETE ON sound_response_operation_history_retention_settings BEGIN SELECT RAISE(ABORT, 'sound-response history retention settings are append-only'); END;

            CREATE TABLE IF NOT EXISTS sound_response_operation_history_archives (
                operation_id TEXT NOT NULL PRIMARY KEY,
                archived_at_utc_ticks INTEGER NOT NULL,
                retention_days INTEGER NOT NULL,
                FOREIGN KEY (operation_id) REFERENCES sound_response_operations(operation_id) ON DELETE RESTRICT,
                CHECK (length(operation_id) = 32 AND retention_days BETWEEN 1 AND 3650)
            );
            CREATE INDEX IF NOT EXISTS ix_sound_response_operation_history_archives_archived
                ON sound_response_operation_history_archives(archived_at_utc_ticks, operation_id);
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_history_archives_no_update
            BEFORE UPDATE ON sound_response_operation_history_archives BEGIN SELECT RAISE(ABORT, 'sound-response operation history archives are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_history_archives_no_delete
            BEFORE DELETE ON sound_response_operation_history_archives BEGIN SELECT RAISE(ABORT, 'sound-response operation history archives are append-only'); END;

            -- Suppressed decisions never create an operation parent, but their frozen trigger snapshots are still
            -- history content and therefore receive the same non-destructive privacy projection.
            CREATE TABLE IF NOT EXISTS sound_response_suppressed_decision_history_archives (
                operation_id TEXT NOT NULL PRIMARY KEY,
                archived_at_utc_ticks INTEGER NOT NULL,
                retention_days INTEGER NOT NULL,
                FOREIGN KEY (operation_id) REFERENCES sound_response_suppressed_decisions(operation_id) ON DELETE RESTRICT,
                CHECK (length(operation_id) = 32 AND retention_days BETWEEN 1 AND 3650)
            );
            CREATE INDEX IF NOT EXISTS ix_sound_response_suppressed_history_archives_archived
                ON sound_response_suppressed_decision_history_archives(archived_at_utc_ticks, operation_id);
            CREATE TRIGGER IF NOT EXISTS sound_response_suppressed_decision_history_archives_no_update
            BEFORE UPDATE ON sound_response_suppressed_decision_history_archives BEGIN SELECT RAISE(ABORT, 'sound-response suppressed-decision history archives are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_suppressed_decision_history_archives_no_delete
            BEFORE DELETE ON sound_response_suppressed_decision_history_archives BEGIN SELECT RAISE(ABORT, 'sound-response suppressed-decision history archives are append-only'); END;
            """;
    /// <summary>
    /// Version 18 draft previews. Each request, each operation and each (rule_id, rule_revision)
    /// pair can appear once, and actor must be exactly 'draft-preview'. Rows are append-only.
    /// </summary>
    private const string CreateVersionEighteenSchemaSql = """
            CREATE TABLE IF NOT EXISTS sound_response_draft_preview_definitions (
                request_id TEXT NOT NULL PRIMARY KEY,
                operation_id TEXT NOT NULL UNIQUE,
                rule_id TEXT NOT NULL,
                rule_revision INTEGER NOT NULL,
                canonical_payload_sha256 TEXT NOT NULL,
                actor TEXT NOT NULL,
                created_at_utc_ticks INTEGER NOT NULL,
                UNIQUE(rule_id, rule_revision),
                FOREIGN KEY(operation_id) REFERENCES sound_response_operations(operation_id) ON DELETE RESTRICT,
                FOREIGN KEY(rule_id, rule_revision) REFERENCES sound_response_rule_revisions(rule_id, revision) ON DELETE RESTRICT,
                CHECK(length(request_id)=32 AND length(rule_id)=32 AND rule_revision>=1 AND length(canonical_payload_sha256)=64 AND actor='draft-preview')
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_draft_preview_definitions_no_update
            BEFORE UPDATE ON sound_response_draft_preview_definitions BEGIN SELECT RAISE(ABORT, 'sound-response draft preview definitions are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_draft_preview_definitions_no_delete
            BEFORE DELETE ON sound_response_draft_preview_definitions BEGIN SELECT RAISE(ABORT, 'sound-response draft preview definitions are append-only'); END;
            """;
    /// <summary>
    /// Version 19 candidate suppressions. trigger_path is limited to 0–3, narrower than the 0–4
    /// used elsewhere, and the reason must be one of two literals. The contamination sources JSON
    /// must be 2 to 1,048,576 characters, where 2 is the length of an empty array or object. The
    /// decision time must not precede the window end.
    /// </summary>
    private const string CreateVersionNineteenSchemaSql = """
            CREATE TABLE IF NOT EXISTS sound_response_candidate_suppressions (
                suppression_id TEXT NOT NULL PRIMARY KEY,
                trigger_candidate_id TEXT NOT NULL,
                candidate_sequence_number INTEGER NOT NULL,
                trigger_path INTEGER NOT NULL,
                trigger_snapshot_json TEXT NOT NULL,
                trigger_snapshot_sha256 TEXT NOT NULL,
                suppression_reason TEXT NOT NULL,
                contamination_admission INTEGER NOT NULL,
                contamination_sources_json TEXT NOT NULL,
                detected_at_utc_ticks INTEGER NOT NULL,
                window_starts_at_monotonic_ticks INTEGER NOT NULL,
                window_ends_at_monotonic_ticks INTEGER NOT NULL,
                decided_at_utc_ticks INTEGER NOT NULL,
                decided_at_monotonic_ticks INTEGER NOT NULL,
                monotonic_epoch_id TEXT NOT NULL,
                capture_attempt INTEGER NOT NULL,
                continuity_epoch INTEGER NOT NULL,
                input_endpoint_identity TEXT NOT NULL,
                input_format_configuration_hash TEXT NOT NULL,
                monitoring_mode TEXT NOT NULL,
                audit_id TEXT NOT NULL UNIQUE,
                actor TEXT NOT NULL,
                idempotency_fingerprint TEXT NOT NULL UNIQUE,
                FOREIGN KEY (audit_id) REFERENCES audit_entries(audit_id) ON DELETE RESTRICT,
                CHECK (length(suppression_id) = 32 AND length(trigger_candidate_id) > 0 AND candidate_sequence_number >= 0),
                CHECK (trigger_path BETWEEN 0 AND 3 AND length(trigger_snapshot_json) > 0),
                CHECK (length(trigger_snapshot_sha256) = 64 AND trigger_snapshot_sha256 NOT GLOB '*[^0-9A-Fa-f]*'),
                CHECK (suppression_reason IN ('CandidateContaminated','CandidateContaminationUnknown')),
                CHECK (contamination_admission IN (1,2) AND length(contamination_sources_json) BETWEEN 2 AND 1048576),
                CHECK (window_starts_at_monotonic_ticks >= 0 AND window_ends_at_monotonic_ticks >= window_starts_at_monotonic_ticks),
                CHECK (decided_at_monotonic_ticks >= window_ends_at_monotonic_ticks),
                CHECK (length(monotonic_epoch_id) = 32 AND capture_attempt >= 0 AND continuity_epoch >= 0),
                CHECK (length(input_endpoint_identity) > 0 AND length(input_format_configuration_hash) > 0 AND length(monitoring_mode) > 0),
                CHECK (length(audit_id) = 32 AND length(actor) > 0),
                CHECK (length(idempotency_fingerprint) = 64 AND idempotency_fingerprint NOT GLOB '*[^0-9A-Fa-f]*')
            );
            CREATE INDEX IF NOT EXISTS ix_sound_response_candidate_suppressions_decided
                ON sound_response_candidate_suppressions(decided_at_utc_ticks DESC, suppression_id DESC);
            CREATE TRIGGER IF NOT EXISTS sound_response_candidate_suppressions_no_update
            BEFORE UPDATE ON sound_response_candidate_suppressions BEGIN SELECT RAISE(ABORT, 'sound-response candidate suppressions are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_candidate_suppressions_no_delete
            BEFORE DELETE ON sound_response_candidate_suppressions BEGIN SELECT RAISE(ABORT, 'sound-response candidate suppressions are append-only'); END;

            CREATE TABLE IF NOT EXISTS sound_response_candidate_suppression_history_archives (
                suppression_id TEXT NOT NULL PRIMARY KEY,
                archived_at_utc_ticks INTEGER NOT NULL,
                retention_days INTEGER NOT NULL,
                FOREIGN KEY (suppression_id) REFERENCES sound_response_candidate_suppressions(suppression_id) ON DELETE RESTRICT,
                CHECK (length(suppression_id) = 32 AND retention_days BETWEEN 1 AND 3650)
            );
            CREATE INDEX IF NOT EXISTS ix_sound_response_candidate_suppression_history_archives_archived
                ON sound_response_candidate_suppression_history_archives(archived_at_utc_ticks, suppression_id);
            CREATE TRIGGER IF NOT EXISTS sound_response_candidate_suppression_history_archives_no_update
            BEFORE UPDATE ON sound_response_candidate_suppression_history_archives BEGIN SELECT RAISE(ABORT, 'sound-response candidate-suppression history archives are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_candidate_suppression_history_archives_no_delete
            BEFORE DELETE ON sound_response_candidate_suppression_history_archives BEGIN SELECT RAISE(ABORT, 'sound-response candidate-suppression history archives are append-only'); END;
            """;
    /// <summary>
    /// Version 21 output routes. route_ordinal must be 0–7 and is unique per operation, so an
    /// operation has at most 8 routes. A resolved endpoint and its configuration fingerprint are
    /// set together or not at all. Each route can have one acceptance and one terminal, each tied
    /// to its own unique audit.
    /// </summary>
    private const string CreateVersionTwentyOneSchemaSql = """
            CREATE TABLE IF NOT EXISTS sound_response_output_routes (
                operation_id TEXT NOT NULL,
                render_leg_id TEXT NOT NULL,
                route_ordinal INTEGER NOT NULL,
                requested_output_endpoint TEXT NOT NULL,
                frozen_output_endpoint_snapshot TEXT NOT NULL,
                resolved_output_endpoint TEXT NULL,
                endpoint_selection_generation INTEGER NOT NULL,
                fallback_reason TEXT NULL,
                resolved_endpoint_configuration_fingerprint TEXT NULL,
                PRIMARY KEY (operation_id, render_leg_id),
                UNIQUE (operation_id, route_ordinal),
                FOREIGN KEY (operation_id) REFERENCES sound_response_operations(operation_id) ON DELETE RESTRICT,
                CHECK (length(operation_id) = 32 AND length(render_leg_id) = 32),
                CHECK (route_ordinal BETWEEN 0 AND 7 AND endpoint_selection_generation >= 0),
                CHECK (length(requested_output_endpoint) > 0 AND length(frozen_output_endpoint_snapshot) > 0),
                CHECK ((resolved_output_endpoint IS NULL) = (resolved_endpoint_configuration_fingerprint IS NULL))
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_output_routes_no_update
            BEFORE UPDATE ON sound_response_output_routes BEGIN SELECT RAISE(ABORT, 'sound-response output routes are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_output_routes_no_delete
            BEFORE DELETE ON sound_response_output_routes BEGIN SELECT RAISE(ABORT, 'sound-response output routes are append-only'); END;

            CREATE TABLE IF NOT EXISTS sound_response_output_route_acceptances (
                operation_id TEXT NOT NULL,
                render_leg_id TEXT NOT NULL,
                resolved_output_endpoint TEXT NOT NULL,
                accepted_at_utc_ticks INTEGER NOT NULL,
                accepted_at_monotonic_ticks INTEGER NOT NULL,
                monotonic_epoch_id TEXT NOT NULL,
                audit_id TEXT NOT NULL UNIQUE,
                actor TEXT NOT NULL,
                PRIMARY KEY (operation_id, render_leg_id),
                FOREIGN KEY (operation_id, render_leg_id)
                    REFERENCES sound_response_output_routes(operation_id, render_leg_id) ON DELETE RESTRICT,
                FOREIGN KEY (audit_id) REFERENCES audit_entries(audit_id) ON DELETE RESTRICT,
                CHECK (length(operation_id) = 32 AND length(render_leg_id) = 32 AND length(monotonic_epoch_id) = 32),
                CHECK (accepted_at_monotonic_ticks >= 0 AND length(resolved_output_endpoint) > 0 AND length(actor) > 0)
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_output_route_acceptances_no_update
            BEFORE UPDATE ON sound_response_output_route_acceptances BEGIN SELECT RAISE(ABORT, 'sound-response output-route acceptances are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_output_route_acceptances_no_delete
            BEFORE DELETE ON sound_response_output_route_acceptances BEGIN SELECT RAISE(ABORT, 'sound-response output-route acceptances are append-only'); END;

            CREATE TABLE IF NOT EXISTS sound_response_output_route_terminals (
                operation_id TEXT NOT NULL,
                render_leg_id TEXT NOT NULL,
                terminal_kind INTEGER NOT NULL,
                stop_reason INTEGER NOT NULL,
                detail TEXT NOT NULL,
                occurred_at_utc_ticks INTEGER NOT NULL,
                occurred_at_monotonic_ticks INTEGER NOT NULL,
                monotonic_epoch_id TEXT NOT NULL,
                audit_id TEXT NOT NULL UNIQUE,
                actor TEXT NOT NULL,
                PRIMARY KEY (operation_id, render_leg_id),
                FOREIGN KEY (operation_id, render_leg_id)
                    REFERENCES sound_response_output_routes(operation_id, render_leg_id) ON DELETE RESTRICT,
                FOREIGN KEY (audit_id) REFERENCES audit_entries(audit_id) ON DELETE RESTRICT,
                CHECK (terminal_kind BETWEEN 0 AND 2 AND stop_reason BETWEEN 0 AND 9),
                CHECK (length(operation_id) = 32 AND length(render_leg_id) = 32 AND length(monotonic_epoch_id) = 32),
                CHECK (occurred_at_monotonic_ticks >= 0 AND length(detail) > 0 AND length(actor) > 0)
            );
            CREATE TRIGGER IF NOT EXISTS sound_response_output_route_terminals_no_update
            BEFORE UPDATE ON sound_response_output_route_terminals BEGIN SELECT RAISE(ABORT, 'sound-response output-route terminals are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_output_route_terminals_no_delete
            BEFORE DELETE ON sound_response_output_route_terminals BEGIN SELECT RAISE(ABORT, 'sound-response output-route terminals are append-only'); END;
            """;
    /// <summary>
    /// valdeno_local_date_v22 and valdeno_timezone_v22 must be registered on the connection, or
    /// SQLite fails with no such function. Daily counts are backfilled first from each operation's
    /// earliest state-4 'RenderAccepted' transition, excluding trigger_path 4 and draft previews,
    /// and added onto existing counts. Guard triggers are then dropped. Operations whose latest
    /// transition is outside states 2–5, or that have none, lose their child rows children-first.
    /// All suppression rows go, and matching audits are deleted unless an acceptance or terminal
    /// cites them. Those operations are overwritten with literals that satisfy every v12 CHECK, and
    /// the recreated triggers exempt ids in the authorization table.
    /// </summary>
    private const string CreateVersionTwentyTwoSchemaSql = """
            CREATE TABLE IF NOT EXISTS sound_response_daily_counts (
                local_date TEXT NOT NULL,
                windows_timezone_id TEXT NOT NULL,
                response_count INTEGER NOT NULL,
                PRIMARY KEY (local_date, windows_timezone_id),
                CHECK (length(local_date) = 10 AND local_date GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]'),
                CHECK (length(windows_timezone_id) > 0 AND response_count >= 0)
            );
            CREATE TABLE IF NOT EXISTS sound_response_privacy_cleanup_authorizations (
                operation_id TEXT NOT NULL PRIMARY KEY,
                CHECK (length(operation_id) = 32)
            );

            INSERT INTO sound_response_daily_counts(local_date, windows_timezone_id, response_count)
            SELECT valdeno_local_date_v22(accepted.accepted_at_utc_ticks),
                   valdeno_timezone_v22(),
                   COUNT(*)
            FROM (
                SELECT transitions.operation_id,
                       MIN(transitions.occurred_at_utc_ticks) AS accepted_at_utc_ticks
                FROM sound_response_operation_transitions AS transitions
                JOIN sound_response_operations AS operations
                  ON operations.operation_id = transitions.operation_id
                LEFT JOIN sound_response_draft_preview_definitions AS previews
                  ON previews.operation_id = transitions.operation_id
                WHERE transitions.state = 4
                  AND transitions.detail = 'RenderAccepted'
                  AND operations.trigger_path <> 4
                  AND previews.operation_id IS NULL
                GROUP BY transitions.operation_id
            ) AS accepted
            GROUP BY valdeno_local_date_v22(accepted.accepted_at_utc_ticks)
            ON CONFLICT(local_date, windows_timezone_id) DO UPDATE
            SET response_count = response_count + excluded.response_count;

            DROP TRIGGER IF EXISTS sound_response_operations_no_update;
            DROP TRIGGER IF EXISTS sound_response_operation_render_details_no_delete;
            DROP TRIGGER IF EXISTS sound_response_operation_external_measurements_no_delete;
            DROP TRIGGER IF EXISTS sound_response_operation_transitions_no_delete;
            DROP TRIGGER IF EXISTS sound_response_recovery_records_no_delete;
            DROP TRIGGER IF EXISTS sound_response_operation_history_archives_no_delete;
            DROP TRIGGER IF EXISTS sound_response_output_routes_no_delete;
            DROP TRIGGER IF EXISTS sound_response_output_route_acceptances_no_delete;
            DROP TRIGGER IF EXISTS sound_response_output_route_terminals_no_delete;
            DROP TRIGGER IF EXISTS sound_response_suppressed_decisions_no_delete;
            DROP TRIGGER IF EXISTS sound_response_suppressed_decision_history_archives_no_delete;
            DROP TRIGGER IF EXISTS sound_response_candidate_suppressions_no_delete;
            DROP TRIGGER IF EXISTS sound_response_candidate_suppression_history_archives_no_delete;

            CREATE TEMP TABLE sound_response_v22_terminal_cleanup (
                operation_id TEXT NOT NULL PRIMARY KEY
            );
            INSERT INTO sound_response_v22_terminal_cleanup(operation_id)
            SELECT operations.operation_id
            FROM sound_response_operations AS operations
            WHERE NOT EXISTS (
                SELECT 1
                FROM sound_response_operation_transitions AS latest
                WHERE latest.operation_id = operations.operation_id
                  AND latest.ordinal = (
                      SELECT MAX(candidate.ordinal)
                      FROM sound_response_operation_transitions AS candidate
                      WHERE candidate.operation_id = operations.operation_id)
                  AND latest.state IN (2, 3, 4, 5));

            DELETE FROM sound_response_output_route_terminals
            WHERE operation_id IN (SELECT operation_id FROM sound_response_v22_terminal_cleanup);
            DELETE FROM sound_response_output_route_acceptances
            WHERE operation_id IN (SELECT operation_id FROM sound_response_v22_terminal_cleanup);
            DELETE FROM sound_response_output_routes
            WHERE operation_id IN (SELECT operation_id FROM sound_response_v22_terminal_cleanup);
            DELETE FROM sound_response_operation_render_details
            WHERE operation_id IN (SELECT operation_id FROM sound_response_v22_terminal_cleanup);
            DELETE FROM sound_response_operation_external_measurements
            WHERE operation_id IN (SELECT operation_id FROM sound_response_v22_terminal_cleanup);
            DELETE FROM sound_response_recovery_records
            WHERE operation_id IN (SELECT operation_id FROM sound_response_v22_terminal_cleanup);
            DELETE FROM sound_response_operation_history_archives
            WHERE operation_id IN (SELECT operation_id FROM sound_response_v22_terminal_cleanup);
            DELETE FROM sound_response_operation_transitions
            WHERE operation_id IN (SELECT operation_id FROM sound_response_v22_terminal_cleanup);

            DELETE FROM sound_response_suppressed_decision_history_archives;
            DELETE FROM sound_response_suppressed_decisions;
            DELETE FROM sound_response_candidate_suppression_history_archives;
            DELETE FROM sound_response_candidate_suppressions;

            DELETE FROM audit_entries
            WHERE (operation_key LIKE 'sound-response:%'
                   OR (subject_type = 'SoundResponseOperation'
                       AND subject_id IN (SELECT operation_id FROM sound_response_v22_terminal_cleanup)))
              AND NOT EXISTS (
                  SELECT 1 FROM sound_response_output_route_acceptances AS acceptances
                  WHERE acceptances.audit_id = audit_entries.audit_id)
              AND NOT EXISTS (
                  SELECT 1 FROM sound_response_output_route_terminals AS terminals
                  WHERE terminals.audit_id = audit_entries.audit_id);

            UPDATE sound_response_operations
            SET root_decision_id = operation_id,
                parent_operation_id = NULL,
                ancestor_operation_ids_json = '[]',
                trigger_path = 0,
                trigger_candidate_id = 'removed',
                trigger_event_id = NULL,
                trigger_snapshot_json = '{}',
                trigger_snapshot_sha256 = '44136FA355B3678A1146AD16F7E8649E94FB4FC21FE77E8310C060F61CAAFF8A',
                decision = 1,
                suppression_reason = NULL,
                requested_output_endpoint = 'removed',
                frozen_output_endpoint_snapshot = '{}',
                resolved_output_endpoint = NULL,
                endpoint_selection_generation = 0,
                fallback_reason = NULL,
                asset_id = NULL,
                asset_revision = NULL,
                asset_sha256 = NULL,
                generator_version = 'removed',
                requested_application_volume = '0',
                detected_at_utc_ticks = 0,
                detected_at_monotonic_ticks = 0,
                decided_at_utc_ticks = 0,
                decided_at_monotonic_ticks = 0,
                prepared_at_utc_ticks = 0,
                prepared_at_monotonic_ticks = 0,
                monotonic_epoch_id = '00000000000000000000000000000000',
                queue_expires_at_monotonic_ticks = 0,
                monitoring_policy = 0,
                audit_state = 1
            WHERE operation_id IN (SELECT operation_id FROM sound_response_v22_terminal_cleanup);

            CREATE TRIGGER IF NOT EXISTS sound_response_operations_no_update
            BEFORE UPDATE ON sound_response_operations
            WHEN NOT EXISTS (
                SELECT 1 FROM sound_response_privacy_cleanup_authorizations
                WHERE operation_id = OLD.operation_id)
            BEGIN SELECT RAISE(ABORT, 'sound-response operations are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_render_details_no_delete
            BEFORE DELETE ON sound_response_operation_render_details
            WHEN NOT EXISTS (
                SELECT 1 FROM sound_response_privacy_cleanup_authorizations
                WHERE operation_id = OLD.operation_id)
            BEGIN SELECT RAISE(ABORT, 'sound-response render details are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_external_measurements_no_delete
            BEFORE DELETE ON sound_response_operation_external_measurements
            WHEN NOT EXISTS (
                SELECT 1 FROM sound_response_privacy_cleanup_authorizations
                WHERE operation_id = OLD.operation_id)
            BEGIN SELECT RAISE(ABORT, 'sound-response external measurements are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_transitions_no_delete
            BEFORE DELETE ON sound_response_operation_transitions
            WHEN NOT EXISTS (
                SELECT 1 FROM sound_response_privacy_cleanup_authorizations
                WHERE operation_id = OLD.operation_id)
            BEGIN SELECT RAISE(ABORT, 'sound-response transitions are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_recovery_records_no_delete
            BEFORE DELETE ON sound_response_recovery_records
            WHEN NOT EXISTS (
                SELECT 1 FROM sound_response_privacy_cleanup_authorizations
                WHERE operation_id = OLD.operation_id)
            BEGIN SELECT RAISE(ABORT, 'sound-response recovery records are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_operation_history_archives_no_delete
            BEFORE DELETE ON sound_response_operation_history_archives
            WHEN NOT EXISTS (
                SELECT 1 FROM sound_response_privacy_cleanup_authorizations
                WHERE operation_id = OLD.operation_id)
            BEGIN SELECT RAISE(ABORT, 'sound-response operation-history archives are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_output_routes_no_delete
            BEFORE DELETE ON sound_response_output_routes
            WHEN NOT EXISTS (
                SELECT 1 FROM sound_response_privacy_cleanup_authorizations
                WHERE operation_id = OLD.operation_id)
            BEGIN SELECT RAISE(ABORT, 'sound-response output routes are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_output_route_acceptances_no_delete
            BEFORE DELETE ON sound_response_output_route_acceptances
            WHEN NOT EXISTS (
                SELECT 1 FROM sound_response_privacy_cleanup_authorizations
                WHERE operation_id = OLD.operation_id)
            BEGIN SELECT RAISE(ABORT, 'sound-response output-route acceptances are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_output_route_terminals_no_delete
            BEFORE DELETE ON sound_response_output_route_terminals
            WHEN NOT EXISTS (
                SELECT 1 FROM sound_response_privacy_cleanup_authorizations
                WHERE operation_id = OLD.operation_id)
            BEGIN SELECT RAISE(ABORT, 'sound-response output-route terminals are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_suppressed_decisions_no_delete
            BEFORE DELETE ON sound_response_suppressed_decisions
            BEGIN SELECT RAISE(ABORT, 'sound-response suppressed decisions are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_suppressed_decision_history_archives_no_delete
            BEFORE DELETE ON sound_response_suppressed_decision_history_archives
            BEGIN SELECT RAISE(ABORT, 'sound-response suppressed-decision history archives are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_candidate_suppressions_no_delete
            BEFORE DELETE ON sound_response_candidate_suppressions
            BEGIN SELECT RAISE(ABORT, 'sound-response candidate suppressions are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS sound_response_candidate_suppression_history_archives_no_delete
            BEFORE DELETE ON sound_response_candidate_suppression_history_archives
            BEGIN SELECT RAISE(ABORT, 'sound-response candidate-suppression history archives are append-only'); END;

            DROP TABLE sound_response_v22_terminal_cleanup;
            """;
    /// <summary>
    /// Version 23 occurrences. Each occurrence is a 32-character id with a detection time. The
    /// index orders rows by time and then id, and the triggers block any UPDATE or DELETE.
    /// </summary>
    private const string CreateVersionTwentyThreeSchemaSql = """
            CREATE TABLE IF NOT EXISTS monitored_high_noise_occurrences (
                occurrence_id TEXT NOT NULL PRIMARY KEY,
                detected_at_utc_ticks INTEGER NOT NULL,
                CHECK (length(occurrence_id) = 32)
            );
            CREATE INDEX IF NOT EXISTS ix_monitored_high_noise_occurrences_detected
                ON monitored_high_noise_occurrences(detected_at_utc_ticks, occurrence_id);
            CREATE TRIGGER IF NOT EXISTS monitored_high_noise_occurrences_no_update
            BEFORE UPDATE ON monitored_high_noise_occurrences
            BEGIN SELECT RAISE(ABORT, 'monitored high-noise occurrences are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS monitored_high_noise_occurrences_no_delete
            BEFORE DELETE ON monitored_high_noise_occurrences
            BEGIN SELECT RAISE(ABORT, 'monitored high-noise occurrences are append-only'); END;
            """;
    /// <summary>
    /// Version 27 per-minute aggregates keyed by series and minute start. A .NET tick is 100 ns, so
    /// 600,000,000 ticks is 60 seconds: a start of 1,200,000,000 passes the CHECK and 1,200,000,001
    /// fails. Revision and valid duration must each be at least 1, and the energy figures are
    /// stored as TEXT.
    /// </summary>
    private const string CreateVersionTwentySevenSchemaSql = """
            CREATE TABLE IF NOT EXISTS monitored_level_minute_aggregates (
                series_id TEXT NOT NULL,
                minute_start_utc_ticks INTEGER NOT NULL,
                revision INTEGER NOT NULL,
                valid_duration_ticks INTEGER NOT NULL,
                energy_reference_dba TEXT NOT NULL,
                scaled_energy_duration_seconds TEXT NOT NULL,
                maximum_threshold_dba TEXT NOT NULL,
                PRIMARY KEY (series_id, minute_start_utc_ticks),
                CHECK (length(series_id) = 32),
                CHECK (minute_start_utc_ticks % 600000000 = 0),
                CHECK (revision >= 1),
                CHECK (valid_duration_ticks >= 1)
            );
            CREATE INDEX IF NOT EXISTS ix_monitored_level_minute_aggregates_minute
                ON monitored_level_minute_aggregates(minute_start_utc_ticks, series_id);
            """;
    /// <summary>
    /// Version 29 drops two indexes. IF EXISTS makes each DROP harmless when the index is absent,
    /// so the script can run on databases that never had them.
    /// </summary>
    private const string CreateVersionTwentyNineSchemaSql = """
            DROP INDEX IF EXISTS ix_event_level_samples_event_ordinal;
            DROP INDEX IF EXISTS ix_event_classification_revision_raw_scores_frame;
            """;
    /// <summary>
    /// Version 28 links from events to occurrences. event_id is the primary key, so an event links
    /// to at most one occurrence, while the index lets many events share one occurrence. Links are
    /// declared to cascade with their event. No foreign key ties occurrence_id to the occurrence
    /// table, so the database does not check that the occurrence exists.
    /// </summary>
    private const string CreateVersionTwentyEightSchemaSql = """
            CREATE TABLE IF NOT EXISTS event_monitored_high_noise_occurrence_links (
                event_id TEXT NOT NULL PRIMARY KEY,
                occurrence_id TEXT NOT NULL,
                FOREIGN KEY (event_id) REFERENCES noise_events (event_id) ON DELETE CASCADE,
                CHECK (length(event_id) = 32),
                CHECK (length(occurrence_id) = 32)
            );
            CREATE INDEX IF NOT EXISTS ix_event_monitored_high_noise_occurrence_links_occurrence
                ON event_monitored_high_noise_occurrence_links(occurrence_id, event_id);
            """;
}
