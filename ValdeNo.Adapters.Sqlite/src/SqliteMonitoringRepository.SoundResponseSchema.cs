/*
 * Holds static, process-wide data for the sound-response side of the SQLite repository. A fixed
 * list of numbered context labels and a case-insensitive map of initialization semaphores are
 * created once per process and shared by every repository instance. The schema script for version
 * thirteen of the sound-response tables is built at type initialization: a raw DDL text is edited
 * by three ordinal string replacements and then stored. Three storage descriptors tie each
 * contamination qualification kind (event, evidence, classification) to a qualifications table, a
 * key column and a link table.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Storage;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Events;
using ValdeNo.Application.Review;
using ValdeNo.Application.Export;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Core;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Sqlite;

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
    /// <summary>
    /// Each entry pairs an integer with a label text, and the set is fixed when the type is
    /// initialized. Because the array is static and immutable, every repository object shares one
    /// instance, and many threads can read it at once without locking or copying. The integers rise
    /// but are not contiguous: 499 and 509 through 519 are absent. A lookup must therefore match on
    /// the integer itself and not compute an array position from it.
    /// </summary>
    private static readonly ImmutableArray<ProductLabelContextEntry> YamNetHouseholdContextEntries = ImmutableArray.Create(
        new ProductLabelContextEntry(498, "Sound effect"),
        new ProductLabelContextEntry(500, "Inside, small room"),
        new ProductLabelContextEntry(501, "Inside, large room or hall"),
        new ProductLabelContextEntry(502, "Inside, public space"),
        new ProductLabelContextEntry(503, "Outside, urban or manmade"),
        new ProductLabelContextEntry(504, "Outside, rural or natural"),
        new ProductLabelContextEntry(505, "Reverberation"),
        new ProductLabelContextEntry(506, "Echo"),
        new ProductLabelContextEntry(507, "Noise"),
        new ProductLabelContextEntry(508, "Environmental noise"),
        new ProductLabelContextEntry(520, "Field recording"));
    /// <summary>
    /// The dictionary is static, so it spans every repository instance in the process. Two
    /// instances that use the same key reach the same SemaphoreSlim, which lets waits on it
    /// coordinate across instances and not just within one object. The comparer ignores letter
    /// case, so keys such as "ABC" and "abc" share one gate. Keys that differ in any other
    /// character get separate gates, even if they mean the same thing elsewhere. Adding entries is
    /// thread-safe because ConcurrentDictionary allows concurrent reads and inserts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> InitializationGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The script is built once at type initialization. Three ordinal Replace calls make
    /// queue_expires_at_monotonic_ticks NOT NULL, drop the IS NULL branch from its CHECK, and widen
    /// the transition stop_reason range from 0..6 to 0..9. Each Replace needs an exact text match,
    /// so changing the spacing or wording of the raw script silently turns that edit into a no-op.
    /// Every statement uses IF NOT EXISTS, so running the script on a database that already has
    /// these tables leaves their old definitions as they are. The CHECKs also require detected,
    /// decided and prepared monotonic ticks to be non-decreasing, so 100, 150, 140 is rejected.
    /// </summary>
    private static readonly string CreateVersionThirteenOperationSchemaSql = """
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
        """.Replace("queue_expires_at_monotonic_ticks INTEGER NULL,", "queue_expires_at_monotonic_ticks INTEGER NOT NULL,", StringComparison.Ordinal)
        .Replace("CHECK (queue_expires_at_monotonic_ticks IS NULL OR queue_expires_at_monotonic_ticks >= prepared_at_monotonic_ticks)", "CHECK (queue_expires_at_monotonic_ticks >= prepared_at_monotonic_ticks)", StringComparison.Ordinal)
        .Replace("CHECK (stop_reason IS NULL OR stop_reason BETWEEN 0 AND 6)", "CHECK (stop_reason IS NULL OR stop_reason BETWEEN 0 AND 9)", StringComparison.Ordinal);
    /// <summary>
    /// This descriptor pairs the Event kind with three SQL identifiers: a qualifications table, the
    /// key column event_id and a link table. The link table named here is created by the script
    /// above. Its rows use (interval_id, event_id) as the primary key and reference both
    /// sound_response_contamination_intervals and noise_events with ON DELETE RESTRICT. Its
    /// triggers reject any update or delete. The descriptor holds these names only as text, so
    /// renaming a table or column in the schema needs a matching change to the string here.
    /// </summary>
    private static readonly ContaminationQualificationStorage EventContaminationQualificationStorage =
        new(
            ContaminationQualificationKind.Event,
            "noise_event_contamination_qualifications",
            "event_id",
            "sound_response_contamination_event_links");
    /// <summary>
    /// This descriptor has the same shape as the event one but uses the Evidence kind, the key
    /// column evidence_id and the link table event_evidence_contamination_links. The names are
    /// plain string literals, so nothing at compile time checks them against the schema. A rename
    /// on either side must be matched by hand.
    /// </summary>
    private static readonly ContaminationQualificationStorage EvidenceContaminationQualificationStorage =
        new(
            ContaminationQualificationKind.Evidence,
            "event_evidence_contamination_qualifications",
            "evidence_id",
            "event_evidence_contamination_links");
    /// <summary>
    /// This descriptor is keyed by revision_id instead of an event or evidence id. All three
    /// descriptors share one shape and differ only in the kind value and the three identifier
    /// strings.
    /// </summary>
    private static readonly ContaminationQualificationStorage ClassificationContaminationQualificationStorage =
        new(
            ContaminationQualificationKind.Classification,
            "event_classification_revision_contamination_qualifications",
            "revision_id",
            "event_classification_revision_contamination_links");
}
