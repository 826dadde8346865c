/*
 * Runs the sound-response schema migrations for versions 12→13 and 19→20, and holds the read,
 * redaction and audit helpers that share this repository's SQLite connection code. Each migration
 * runs inside a caller-supplied transaction. It drops triggers and indexes, renames the live
 * tables aside, recreates them from schema scripts, copies rows across and drops the old copies. A
 * migration ends with a foreign-key check that throws on any violation, so the caller's
 * transaction can roll back. The read helpers wait for repository initialization, then map rows
 * into persistence records. The redaction helper scrubs one terminal operation together with its
 * dependent rows and audit entries.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks.Sources;
using Microsoft.Data.Sqlite;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository
    : IMonitoringRepository,
        IAuditOperationLookup,
        ValdeNo.Application.Events.IEventEvidenceJournalRepository,
        ValdeNo.Application.Storage.IStorageRetentionRepository,
        ValdeNo.Application.Monitoring.IMonitoringLifecycleRecoveryRepository,
        ValdeNo.Core.Ports.IMonitoringLifecycleAuditRepository,
        ValdeNo.Application.Events.IEventTerminalCommitRepository,
        ValdeNo.Application.Classification.IEventClassificationRevisionRepository,
        ValdeNo.Application.Review.IEventReviewRevisionRepository,
        ValdeNo.Application.Review.IHomeActivityDeclarationRepository,
        ValdeNo.Application.Export.IExportSnapshotRepository,
        ValdeNo.Application.Monitoring.IMonitoringContaminationPersistenceRepository,
        ValdeNo.Application.SoundResponse.Persistence.ISoundResponsePersistenceRepository,
        ValdeNo.Application.SoundResponse.Runtime.ISoundResponseDailyLimitLedger,
        ValdeNo.Application.Statistics.IMonitoredHighNoiseOccurrenceRepository,
        ValdeNo.Application.Statistics.IMonitoredHighNoiseOccurrenceDurableSpool,
        ValdeNo.Application.Statistics.IMonitoredLevelMinuteAggregateRepository,
        IDisposable,
        IAsyncDisposable
{
    /// <summary>
    /// Migrates every sound-response table together, because the v13 asset and operation schemas
    /// are recreated from scripts. Unlike the 19→20 step, legacy_alter_table is not turned on here.
    /// SQLite therefore rewrites references in other tables to the _v12 names during the renames,
    /// and every referencing table is rebuilt as well.
    /// </summary>
    private static async Task MigrateSoundResponseVersionTwelveToThirteenAsync(SqliteConnection connection, SqliteTransaction transaction)
    {
        // These two home-activity triggers are dropped first, before any sound-response table is
        // renamed or rewritten.
        await ExecuteNonQueryAsync(connection, transaction, "DROP TRIGGER IF EXISTS trg_home_activity_declarations_validate_audit; DROP TRIGGER IF EXISTS trg_home_activity_review_links_validate_revision;", null, CancellationToken.None).ConfigureAwait(false);
        // The two noise_events columns are added only when missing, so a database that already has
        // them passes through unchanged.
        await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "noise_events", "session_id", "TEXT NULL").ConfigureAwait(false);
        await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "noise_events", "ended_at_utc_ticks", "INTEGER NULL").ConfigureAwait(false);
        // Trigger and index names are schema-wide in SQLite and stay with a table when it is
        // renamed. Leaving them on the _v12 copies would make the schema scripts clash with
        // existing names when they create objects under the same names.
        await ExecuteNonQueryAsync(connection, transaction, """
DROP TRIGGER IF EXISTS sound_response_assets_no_update; DROP TRIGGER IF EXISTS sound_response_assets_no_delete;
DROP TRIGGER IF EXISTS sound_response_operations_no_update; DROP TRIGGER IF EXISTS sound_response_operations_no_delete;
DROP TRIGGER IF EXISTS sound_response_operation_render_details_no_update; DROP TRIGGER IF EXISTS sound_response_operation_render_details_no_delete;
DROP TRIGGER IF EXISTS sound_response_operation_external_measurements_no_update; DROP TRIGGER IF EXISTS sound_response_operation_external_measurements_no_delete;
DROP TRIGGER IF EXISTS sound_response_operation_transitions_no_update; DROP TRIGGER IF EXISTS sound_response_operation_transitions_no_delete;
DROP TRIGGER IF EXISTS sound_response_contamination_intervals_no_update; DROP TRIGGER IF EXISTS sound_response_contamination_intervals_no_delete;
DROP TRIGGER IF EXISTS sound_response_contamination_interval_closures_no_update; DROP TRIGGER IF EXISTS sound_response_contamination_interval_closures_no_delete;
DROP TRIGGER IF EXISTS sound_response_contamination_event_links_no_update; DROP TRIGGER IF EXISTS sound_response_contamination_event_links_no_delete;
DROP TRIGGER IF EXISTS sound_response_recovery_records_no_update; DROP TRIGGER IF EXISTS sound_response_recovery_records_no_delete;
DROP INDEX IF EXISTS ix_sound_response_transitions_operation_ordinal; DROP INDEX IF EXISTS ix_sound_response_intervals_operation;
""", null, CancellationToken.None).ConfigureAwait(false);
        // Each table is renamed to a _v12 copy so the fresh v13 table can take the original name.
        // The copies are read by the INSERT ... SELECT statements below.
        foreach (var table in new[] { "sound_response_assets", "sound_response_operations", "sound_response_operation_render_details", "sound_response_operation_external_measurements", "sound_response_operation_transitions", "sound_response_contamination_intervals", "sound_response_contamination_interval_closures", "sound_response_contamination_event_links", "sound_response_recovery_records" })
        {
            await ExecuteNonQueryAsync(connection, transaction, $"ALTER TABLE {table} RENAME TO {table}_v12;", null, CancellationToken.None).ConfigureAwait(false);
        }

        // The asset and operation tables must exist before the data copy. The other tables are
        // presumably created by these scripts too, since the copies below insert into them.
        await ExecuteNonQueryAsync(connection, transaction, CreateVersionThirteenAssetSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction, CreateVersionThirteenOperationSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
        // Assets with storage_mode 2 become mode 3 with validation_state 3. Their sha256 moves
        // into legacy_v12_sha256 and sha256 becomes NULL. Missing queue expiries fall back to
        // prepared_at_monotonic_ticks. For example, a NULL expiry with prepared monotonic 5000 is
        // stored as 5000. The appended transitions key on the operation's highest ordinal. If the
        // last state is 2, ordinal 3 becomes ordinal 4 with state 1. If it is 3 or 4, state 10 is
        // appended without monotonic or epoch values. The first append moves its operations' last
        // state to 1, so they never match the second.
        await ExecuteNonQueryAsync(connection, transaction, """
INSERT INTO sound_response_assets(asset_id,revision,display_name,storage_mode,location,sha256,size_bytes,container_format,sample_format,sample_rate,channels,duration_ticks,added_at_utc_ticks,validation_state,canonical_fingerprint,generated_kind,generated_algorithm_revision,generated_seed,generated_fingerprint,legacy_v12_sha256)
SELECT asset_id,revision,display_name,CASE WHEN storage_mode=2 THEN 3 ELSE storage_mode END,location,CASE WHEN storage_mode=2 THEN NULL ELSE sha256 END,size_bytes,container_format,sample_format,sample_rate,channels,duration_ticks,added_at_utc_ticks,CASE WHEN storage_mode=2 THEN 3 ELSE validation_state END,canonical_fingerprint,NULL,NULL,NULL,NULL,CASE WHEN storage_mode=2 THEN sha256 ELSE NULL END FROM sound_response_assets_v12;
INSERT INTO sound_response_operations(operation_id,root_decision_id,parent_operation_id,ancestor_operation_ids_json,rule_id,rule_revision,trigger_path,trigger_candidate_id,trigger_event_id,trigger_snapshot_json,trigger_snapshot_sha256,decision,suppression_reason,requested_output_endpoint,frozen_output_endpoint_snapshot,resolved_output_endpoint,endpoint_selection_generation,fallback_reason,asset_id,asset_revision,asset_sha256,generator_version,requested_application_volume,detected_at_utc_ticks,detected_at_monotonic_ticks,decided_at_utc_ticks,decided_at_monotonic_ticks,prepared_at_utc_ticks,prepared_at_monotonic_ticks,monotonic_epoch_id,queue_expires_at_monotonic_ticks,monitoring_policy,audit_state,idempotency_fingerprint)
SELECT operation_id,root_decision_id,parent_operation_id,ancestor_operation_ids_json,rule_id,rule_revision,trigger_path,trigger_candidate_id,trigger_event_id,trigger_snapshot_json,trigger_snapshot_sha256,decision,suppression_reason,requested_output_endpoint,frozen_output_endpoint_snapshot,resolved_output_endpoint,endpoint_selection_generation,fallback_reason,asset_id,asset_revision,asset_sha256,generator_version,requested_application_volume,detected_at_utc_ticks,detected_at_monotonic_ticks,decided_at_utc_ticks,decided_at_monotonic_ticks,prepared_at_utc_ticks,prepared_at_monotonic_ticks,monotonic_epoch_id,COALESCE(queue_expires_at_monotonic_ticks,prepared_at_monotonic_ticks),monitoring_policy,audit_state,idempotency_fingerprint FROM sound_response_operations_v12;
INSERT INTO sound_response_operation_render_details SELECT * FROM sound_response_operation_render_details_v12;
INSERT INTO sound_response_operation_external_measurements SELECT * FROM sound_response_operation_external_measurements_v12;
INSERT INTO sound_response_operation_transitions SELECT * FROM sound_response_operation_transitions_v12;
INSERT INTO sound_response_contamination_intervals SELECT * FROM sound_response_contamination_intervals_v12;
INSERT INTO sound_response_contamination_interval_closures(interval_id,ended_at_utc_ticks,ended_at_monotonic_ticks,monotonic_epoch_id,boundary_confidence,collision_state)
SELECT interval_id,ended_at_utc_ticks,ended_at_monotonic_ticks,monotonic_epoch_id,boundary_confidence,collision_state FROM sound_response_contamination_interval_closures_v12;
INSERT INTO sound_response_contamination_event_links SELECT * FROM sound_response_contamination_event_links_v12;
INSERT INTO sound_response_recovery_records SELECT * FROM sound_response_recovery_records_v12;
-- An unexpired status is unknowable when v12 did not persist an expiry. Enqueued operations
-- become explicitly Suppressed/Expired. Opening/rendering have an uncertain physical boundary,
-- so they become the sole permitted no-monotonic recovery state instead of being replayed.
INSERT INTO sound_response_operation_transitions(operation_id,ordinal,state,occurred_at_utc_ticks,occurred_at_monotonic_ticks,monotonic_epoch_id,stop_reason,detail)
SELECT o.operation_id, MAX(t.ordinal)+1, 1, o.prepared_at_utc_ticks, o.prepared_at_monotonic_ticks, o.monotonic_epoch_id, NULL, 'MigratedExpiredMissingQueueExpiry'
FROM sound_response_operations o JOIN sound_response_operations_v12 legacy ON legacy.operation_id=o.operation_id JOIN sound_response_operation_transitions t ON t.operation_id=o.operation_id
WHERE legacy.queue_expires_at_monotonic_ticks IS NULL AND t.ordinal=(SELECT MAX(x.ordinal) FROM sound_response_operation_transitions x WHERE x.operation_id=o.operation_id) AND t.state=2 GROUP BY o.operation_id;
INSERT INTO sound_response_operation_transitions(operation_id,ordinal,state,occurred_at_utc_ticks,occurred_at_monotonic_ticks,monotonic_epoch_id,stop_reason,detail)
SELECT o.operation_id, MAX(t.ordinal)+1, 10, o.prepared_at_utc_ticks, NULL, NULL, NULL, 'MigratedUnknownMissingQueueExpiry'
FROM sound_response_operations o JOIN sound_response_operations_v12 legacy ON legacy.operation_id=o.operation_id JOIN sound_response_operation_transitions t ON t.operation_id=o.operation_id
WHERE legacy.queue_expires_at_monotonic_ticks IS NULL AND t.ordinal=(SELECT MAX(x.ordinal) FROM sound_response_operation_transitions x WHERE x.operation_id=o.operation_id) AND t.state IN (3,4) GROUP BY o.operation_id;
""", null, CancellationToken.None).ConfigureAwait(false);
        // Drops run in reverse of the rename list, so the operation-scoped tables go before
        // sound_response_operations and sound_response_assets. With foreign keys enforced,
        // SQLite's implicit delete on DROP TABLE would fail for a parent still referenced by an
        // undropped child.
        foreach (var table in new[] { "sound_response_recovery_records", "sound_response_contamination_event_links", "sound_response_contamination_interval_closures", "sound_response_contamination_intervals", "sound_response_operation_transitions", "sound_response_operation_external_measurements", "sound_response_operation_render_details", "sound_response_operations", "sound_response_assets" })
        {
            // Table names come only from the fixed array above, so string concatenation here
            // injects no outside input.
            await ExecuteNonQueryAsync(connection, transaction, "DROP TABLE " + table + "_v12;", null, CancellationToken.None).ConfigureAwait(false);
        }

        // The version-ten script runs after the data load and the drops, so whatever it declares
        // is applied to the fully populated v13 tables.
        await ExecuteNonQueryAsync(connection, transaction, CreateVersionTenSchemaSql, null,
            CancellationToken.None).ConfigureAwait(false);
        // This final check covers every table the migration touched. A violation throws and leaves
        // the transaction for the caller to roll back.
        await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds only sound_response_assets from the v13 asset script, copying every column
    /// unchanged.
    /// </summary>
    private static async Task MigrateSoundResponseVersionNineteenToTwentyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        // With legacy_alter_table ON, SQLite renames the table without rewriting foreign keys,
        // triggers or views elsewhere that reference sound_response_assets. Those references keep
        // the original name and therefore bind to the rebuilt table once it exists.
        await ExecuteNonQueryAsync(connection, transaction,
            "PRAGMA legacy_alter_table = ON;", null, CancellationToken.None).ConfigureAwait(false);
        // The immutability triggers are dropped before the rename so their names are free for the
        // recreated table, and so the later DROP TABLE on the _v19 copy is not blocked.
        await ExecuteNonQueryAsync(connection, transaction, """
DROP TRIGGER IF EXISTS sound_response_assets_no_update;
DROP TRIGGER IF EXISTS sound_response_assets_no_delete;
ALTER TABLE sound_response_assets RENAME TO sound_response_assets_v19;
""", null, CancellationToken.None).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction, CreateVersionThirteenAssetSchemaSql,
            null, CancellationToken.None).ConfigureAwait(false);
        // The copy and the drop of the old table run in one batch. Between the rename and this
        // batch, nothing may depend on sound_response_assets existing under its own name.
        await ExecuteNonQueryAsync(connection, transaction, """
INSERT INTO sound_response_assets(
    asset_id,revision,display_name,storage_mode,location,sha256,size_bytes,container_format,
    sample_format,sample_rate,channels,duration_ticks,added_at_utc_ticks,validation_state,
    canonical_fingerprint,generated_kind,generated_algorithm_revision,generated_seed,
    generated_fingerprint,legacy_v12_sha256)
SELECT asset_id,revision,display_name,storage_mode,location,sha256,size_bytes,container_format,
       sample_format,sample_rate,channels,duration_ticks,added_at_utc_ticks,validation_state,
       canonical_fingerprint,generated_kind,generated_algorithm_revision,generated_seed,
       generated_fingerprint,legacy_v12_sha256
FROM sound_response_assets_v19;
DROP TABLE sound_response_assets_v19;
""", null, CancellationToken.None).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction,
            "PRAGMA legacy_alter_table = OFF;", null, CancellationToken.None).ConfigureAwait(false);
        await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
    }

    private static async Task EnsureNoForeignKeyViolationsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        await using var check = CreateCommand(connection, transaction, "PRAGMA foreign_key_check;", null);
        await using var violations = await check.ExecuteReaderAsync(CancellationToken.None).ConfigureAwait(false);
        if (await violations.ReadAsync(CancellationToken.None).ConfigureAwait(false))
        {
            // InvalidDataException escapes the migration so the surrounding transaction is not
            // committed.
            throw new InvalidDataException(
                "Sound-response schema migration produced a foreign-key violation.");
        }
    }

    /// <summary>
    /// Adds a column only if the table lacks it, which lets a migration run against schemas that
    /// already carry the column.
    /// </summary>
    private static async Task EnsureMigrationCompatibilityColumnAsync(SqliteConnection connection, SqliteTransaction transaction, string tableName, string columnName, string declaration)
    {
        var exists = await ExecuteScalarAsync(connection, transaction, "SELECT 1 FROM pragma_table_info($tableName) WHERE name=$columnName LIMIT 1;", c => { Add(c, "$tableName", tableName); Add(c, "$columnName", columnName); }, CancellationToken.None).ConfigureAwait(false);
        if (exists is null)
        {
            // SQLite cannot bind identifiers in DDL, so the names are interpolated. Callers pass
            // only fixed literals here.
            await ExecuteNonQueryAsync(connection, transaction, $"ALTER TABLE {tableName} ADD COLUMN {columnName} {declaration};", null, CancellationToken.None).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// The disposal check and the read of _initialization.Value share _lifecycleSync. No caller can
    /// obtain the initialization task once disposal has begun, and all callers share the same task.
    /// </summary>
    private Task GetInitializationTask()
    {
        lock (_lifecycleSync)
        {
            ThrowIfDisposalStartedNoLock();
            return _initialization.Value;
        }
    }

    /// <summary>
    /// The caller's SQL must use $limit and, when id is non-null, $id. $id is bound only when an id
    /// is given, so one helper serves both list and single-key queries.
    /// </summary>
    private async ValueTask<IReadOnlyList<ValdeNo.Application.SoundResponse.Persistence.SoundResponseRuleRevisionRecord>> ReadSoundResponseRulesAsync(string sql, string? id, int limit, CancellationToken cancellationToken)
    {
        // The limit is checked before initialization or opening a connection, so a bad limit fails
        // without touching the database.
        ValidateReadLimit(limit);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        List<ValdeNo.Application.SoundResponse.Persistence.SoundResponseRuleRevisionRecord> items = [];
        // Each read opens its own connection and disposes it, with the reader, when the method
        // returns. The returned list is fully materialized.
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, null, sql, c => { if (id is not null) Add(c, "$id", id); Add(c, "$limit", limit); });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Column order in the constructor call must match the record's positional parameters.
        // Timestamps are stored as UTC ticks and converted back through SqliteEntityCodec.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            items.Add(new(ReadGuid(reader, "rule_id"), ReadInt32(reader, "revision"), ReadRequiredString(reader, "name"), ReadBoolean(reader, "enabled"), ReadInt32(reader, "priority"), ReadRequiredString(reader, "trigger_policy_version"), ReadRequiredString(reader, "trigger_definition_json"), ReadRequiredString(reader, "response_action_json"), ReadEnum<ValdeNo.Application.SoundResponse.Persistence.SoundResponsePersistedMonitoringPolicy>(reader, "monitoring_policy"), SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "created_at_utc_ticks")), SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "effective_from_utc_ticks")), ReadNullableInt32(reader, "replaced_by_revision"), ReadRequiredString(reader, "canonical_payload_sha256"), ReadBoolean(reader, "is_deleted")));
        return items;
    }

    /// <summary>
    /// Same flow as the rule reader. Here sha256 and the generated_* columns are read as nullable,
    /// matching rows migrated from storage_mode 2 whose sha256 was moved to legacy_v12_sha256.
    /// </summary>
    private async ValueTask<IReadOnlyList<ValdeNo.Application.SoundResponse.Persistence.SoundResponseAssetRecord>> ReadSoundResponseAssetsAsync(string sql, string? id, int limit, CancellationToken cancellationToken)
    {
        ValidateReadLimit(limit);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        List<ValdeNo.Application.SoundResponse.Persistence.SoundResponseAssetRecord> items = [];
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, null, sql, c => { if (id is not null) Add(c, "$id", id); Add(c, "$limit", limit); });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            items.Add(new(ReadGuid(reader, "asset_id"), ReadInt32(reader, "revision"), ReadRequiredString(reader, "display_name"), ReadInt32(reader, "storage_mode"), ReadRequiredString(reader, "location"), ReadNullableString(reader, "sha256"), ReadInt64(reader, "size_bytes"), ReadInt32(reader, "container_format"), ReadInt32(reader, "sample_format"), ReadInt32(reader, "sample_rate"), ReadInt32(reader, "channels"), ReadInt64(reader, "duration_ticks"), SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "added_at_utc_ticks")), ReadInt32(reader, "validation_state"), ReadNullableString(reader, "generated_kind"), ReadNullableString(reader, "generated_algorithm_revision"), ReadNullableString(reader, "generated_seed"), ReadNullableString(reader, "generated_fingerprint"), ReadNullableString(reader, "legacy_v12_sha256")));
        return items;
    }

    /// <summary>
    /// Scrubs one operation inside the caller's transaction. The authorization row is inserted
    /// first and removed last, so it exists only while the redaction statements run. INSERT OR
    /// IGNORE keeps a repeated call from failing on a leftover row.
    /// </summary>
    private static async Task RedactTerminalSoundResponseOperationWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid operationId,
        CancellationToken cancellationToken)
    {
        var compactOperationId = ToCompactId(operationId);
        Action<SqliteCommand> bindOperation = command => Add(command, "$operationId", compactOperationId);
        await ExecuteNonQueryAsync(connection, transaction, "INSERT OR IGNORE INTO sound_response_privacy_cleanup_authorizations(operation_id) VALUES($operationId);", bindOperation, cancellationToken).ConfigureAwait(false);

        // Route terminals and acceptances are deleted before sound_response_routes, removing
        // referencing rows ahead of the rows they point to.
        await ExecuteNonQueryAsync(connection, transaction,
            "DELETE FROM sound_response_output_route_terminals WHERE operation_id=$operationId;",
            bindOperation, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction,
            "DELETE FROM sound_response_output_route_acceptances WHERE operation_id=$operationId;",
            bindOperation, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction,
            "DELETE FROM sound_response_output_routes WHERE operation_id=$operationId;", bindOperation, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction,
            "DELETE FROM sound_response_operation_render_details WHERE operation_id=$operationId;", bindOperation, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction,
            "DELETE FROM sound_response_operation_external_measurements WHERE operation_id=$operationId;", bindOperation, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction,
            "DELETE FROM sound_response_recovery_records WHERE operation_id=$operationId;", bindOperation, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction,
            "DELETE FROM sound_response_operation_history_archives WHERE operation_id=$operationId;", bindOperation, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction,
            "DELETE FROM sound_response_operation_transitions WHERE operation_id=$operationId;", bindOperation, cancellationToken).ConfigureAwait(false);
        // Audit rows go by either route. One route is a key that starts with 'sound-response:' and
        // contains the compact id anywhere. The other is a subject matching the pair written by
        // CreateSoundResponseAudit. For example, a key 'sound-response:play:' followed by the id
        // matches the first test.
        await ExecuteNonQueryAsync(connection, transaction, """
DELETE FROM audit_entries
WHERE (operation_key LIKE 'sound-response:%' AND operation_key LIKE '%' || $operationId || '%')
   OR (subject_type='SoundResponseOperation' AND subject_id=$operationId);
""", bindOperation, cancellationToken).ConfigureAwait(false);
        // The operation row is kept but overwritten with placeholders. root_decision_id points at
        // the row itself and parent links are cleared, so no lineage to other operations remains.
        // Timestamps and volume are zeroed, and the asset references are set to NULL.
        await ExecuteNonQueryAsync(connection, transaction, """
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
WHERE operation_id=$operationId;
""", bindOperation, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction, "DELETE FROM sound_response_privacy_cleanup_authorizations WHERE operation_id=$operationId;", bindOperation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds an audit entry whose subject pair and operation key match what the redaction above
    /// deletes. The key is the given prefix followed by the compact id, and monotonic ticks are
    /// converted through SqliteEntityCodec.
    /// </summary>
    private static ValdeNo.Core.Monitoring.AuditEntry CreateSoundResponseAudit(
        Guid auditId,
        DateTimeOffset utc,
        long monotonicTicks,
        Guid epoch,
        ValdeNo.Core.Monitoring.AuditAction action,
        Guid operationId,
        string detail,
        string? actor,
        string operationKeyPrefix)
        => new(
            new(auditId),
            utc,
            SqliteEntityCodec.FromMonotonicTicks(monotonicTicks),
            new(epoch),
            action,
            "SoundResponseOperation",
            ToCompactId(operationId),
            detail,
            actor,
            operationKeyPrefix + ToCompactId(operationId));
}
