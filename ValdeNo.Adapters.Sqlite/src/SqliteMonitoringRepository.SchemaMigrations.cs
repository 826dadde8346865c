/*
 * Brings the SQLite database file at the repository's path up to the schema version the
 * application expects, once per start. InitializeCoreAsync lets one caller per path run at a time
 * through a semaphore. It then opens a connection, switches to WAL journaling, turns foreign-key
 * enforcement off, and reads the stored version from the singleton schema_version row. Each
 * version step after that runs in ascending order inside one transaction: it applies its SQL or
 * column helpers, often checks references, and writes the next number. A database several versions
 * behind therefore falls through every later block in one pass, and foreign keys are switched back
 * on only after the commit.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Audio;
using ValdeNo.Application.Events;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, ValdeNo.Application.Classification.IEventClassificationRevisionRepository, ValdeNo.Application.Review.IEventReviewRevisionRepository, ValdeNo.Application.Review.IHomeActivityDeclarationRepository, ValdeNo.Application.Export.IExportSnapshotRepository, ValdeNo.Application.Monitoring.IMonitoringContaminationPersistenceRepository, ValdeNo.Application.SoundResponse.Persistence.ISoundResponsePersistenceRepository, ValdeNo.Application.SoundResponse.Runtime.ISoundResponseDailyLimitLedger, ValdeNo.Application.Statistics.IMonitoredHighNoiseOccurrenceRepository, ValdeNo.Application.Statistics.IMonitoredHighNoiseOccurrenceDurableSpool, ValdeNo.Application.Statistics.IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The migration is a fall-through chain: each if tests the value left by the block above, so
    /// the order of the blocks is the order of migration. For example, a stored version of 12 runs
    /// the 12→13 method, then 13→14, and so on up to CurrentSchemaVersion, all in one transaction.
    /// If anything throws before Commit, the transaction is disposed uncommitted, so the file keeps
    /// its earlier schema and version, and the finally block still releases the semaphore.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        // The gate is looked up by _databasePath, so initializations that reach this dictionary
        // for the same file wait for each other, while different paths get separate semaphores.
        // The count of one admits a single caller at a time.
        var initializationGate = InitializationGates.GetOrAdd(_databasePath, _ => new SemaphoreSlim(1, 1));
        await initializationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The folder that holds the file must exist before SQLite can create the file in it;
            // an existing folder is left as it is.
            Directory.CreateDirectory(_databaseDirectory);

            await using var connection = await OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false);
            await ExecuteScalarAsync(connection, null, "PRAGMA journal_mode = WAL;", null, CancellationToken.None)
                .ConfigureAwait(false);
            await ExecuteNonQueryAsync(connection, null, "PRAGMA foreign_keys = OFF;", null, CancellationToken.None)
                .ConfigureAwait(false);

            // One transaction covers every step and every version update, so the schema and the
            // stored version change together or not at all.
            using var transaction = connection.BeginTransaction();
            // This runs on every start, before the query below, which needs the schema_version
            // table and its row with singleton = 1.
            await ExecuteNonQueryAsync(connection, transaction, CreateSchemaVersionSql, null, CancellationToken.None)
                .ConfigureAwait(false);
            // The scalar is converted with the invariant culture. The singleton = 1 filter reads
            // the same row that each version update below writes.
            var version = Convert.ToInt32(
                await ExecuteScalarAsync(
                        connection,
                        transaction,
                        "SELECT version FROM schema_version WHERE singleton = 1;",
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false),
                CultureInfo.InvariantCulture);

            // Version 0 gets the base schema. Here version becomes 1 only in memory; the stored
            // row is next written by the 1→2 block in the same transaction, so no committed state
            // reaches version 1 by this path.
            if (version == 0)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionOneSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 1;
            }

            // From here on, every SQL-driven block keeps the same order: apply the step's script,
            // write the new number to the stored row, then set the local variable so that the next
            // block matches.
            if (version == 1)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionTwoSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                // The update uses the $version parameter rather than text built from the number.
                // It runs right after the step's script inside the transaction, so a failure
                // before Commit undoes both.
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 2),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 2;
            }

            // Like the other blocks, this one only runs when the block above set version to 2 or
            // the stored value was already 2, so each step applies exactly once per pass.
            if (version == 2)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionThreeSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 3),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 3;
            }

            if (version == 3)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionFourSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 4),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 4;
            }

            if (version == 4)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionFiveSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 5),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 5;
            }

            // The twelve column helpers run before CreateVersionSixSchemaSql: five for
            // monitoring_sessions, five for system_gaps and two for audit_entries. The version-six
            // script therefore runs against tables that already carry these columns.
            if (version == 5)
            {
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "monitoring_sessions",
                    "monotonic_epoch_id",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "monitoring_sessions",
                    "lifecycle_state",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "monitoring_sessions",
                    "recovery_observed_at_utc_ticks",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "monitoring_sessions",
                    "recovered_by_epoch_id",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "monitoring_sessions",
                    "recovery_reason",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "system_gaps",
                    "monotonic_epoch_id",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "system_gaps",
                    "lifecycle_state",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "system_gaps",
                    "recovery_observed_at_utc_ticks",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "system_gaps",
                    "recovered_by_epoch_id",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "system_gaps",
                    "recovery_reason",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "audit_entries",
                    "monotonic_epoch_id",
                    CancellationToken.None).ConfigureAwait(false);
                await EnsureVersionSixColumnAsync(
                    connection,
                    transaction,
                    "audit_entries",
                    "operation_key",
                    CancellationToken.None).ConfigureAwait(false);

                // The version-six script runs only after all twelve helper calls have returned;
                // the version is then raised to 6.
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionSixSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 6),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 6;
            }

            // Steps 6→7 through 11→12 are plain script-then-update blocks with no reference check
            // before the version is raised.
            if (version == 6)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionSevenSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 7),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 7;
            }

            if (version == 7)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionEightSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 8),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 8;
            }

            if (version == 8)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionNineSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 9),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 9;
            }

            if (version == 9)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionTenSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 10),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 10;
            }

            if (version == 10)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionElevenSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 11),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 11;
            }

            if (version == 11)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionTwelveSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 12),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 12;
            }

            if (version == 12)
            {
                // The 12→13 step is a method of its own rather than one SQL constant. It works
                // through this same connection and transaction, so its changes commit or roll back
                // with the rest.
                await MigrateSoundResponseVersionTwelveToThirteenAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 13),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 13;
            }

            if (version == 13)
            {
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionFourteenSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                // From version 14 on, most steps run this check after their script and before
                // raising the version. If it throws, the chain stops and the transaction is left
                // uncommitted with the earlier version.
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 14), CancellationToken.None).ConfigureAwait(false);
                version = 14;
            }

            if (version == 14)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CreateVersionFifteenSchemaSql,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                // The same order holds here: script, then reference check, then version 15, so a
                // failed check never records the new version.
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        "UPDATE schema_version SET version = $version WHERE singleton = 1;",
                        command => Add(command, "$version", 15),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                version = 15;
            }

            if (version == 15)
            {
                // The 15→16 and 16→17 steps follow the same script, check and update order,
                // written on single lines.
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionSixteenSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 16), CancellationToken.None).ConfigureAwait(false);
                version = 16;
            }

            if (version == 16)
            {
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionSeventeenSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 17), CancellationToken.None).ConfigureAwait(false);
                version = 17;
            }

            if (version == 17)
            {
                // The actor column is ensured before the version-eighteen script runs, so that
                // script can rely on it. Its definition is NOT NULL with a default of 'runtime',
                // which SQLite supplies for rows that already exist when a column like this is
                // added.
                await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "sound_response_contamination_interval_closures", "actor", "TEXT NOT NULL DEFAULT 'runtime'").ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionEighteenSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 18), CancellationToken.None).ConfigureAwait(false);
                version = 18;
            }

            if (version == 18)
            {
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionNineteenSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 19), CancellationToken.None).ConfigureAwait(false);
                version = 19;
            }

            if (version == 19)
            {
                // Like 12→13, the 19→20 step is its own method that uses the shared connection and
                // transaction before the version is raised to 20.
                await MigrateSoundResponseVersionNineteenToTwentyAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 20), CancellationToken.None).ConfigureAwait(false);
                version = 20;
            }

            if (version == 20)
            {
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionTwentyOneSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 21), CancellationToken.None).ConfigureAwait(false);
                version = 21;
            }

            if (version == 21)
            {
                // Both scalar functions are registered on this connection only, before
                // CreateVersionTwentyTwoSchemaSql, so that script can call them.
                // valdeno_local_date_v22 turns stored UTC ticks into the machine's local calendar
                // date, formatted with the invariant culture as a four-digit year, a two-digit
                // month and a two-digit day joined by hyphens. valdeno_timezone_v22 returns the
                // local zone's Id. Both are marked non-deterministic because their results depend
                // on the machine's time zone setting.
                connection.CreateFunction<long, string>("valdeno_local_date_v22", utcTicks => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(SqliteEntityCodec.FromUtcTicks(utcTicks), TimeZoneInfo.Local).DateTime).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), isDeterministic: false);
                connection.CreateFunction<string>("valdeno_timezone_v22", () => TimeZoneInfo.Local.Id, isDeterministic: false);
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionTwentyTwoSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                // The number written here is the constant CanonicalPayloadBrotliWindow rather than
                // a literal, and the next block tests for the same constant, so these two steps
                // are linked through it.
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", CanonicalPayloadBrotliWindow), CancellationToken.None).ConfigureAwait(false);
                version = CanonicalPayloadBrotliWindow;
            }

            if (version == CanonicalPayloadBrotliWindow)
            {
                // The stored value written by the block above is what lets this block match, so
                // the version-twenty-three script runs in the same pass.
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionTwentyThreeSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 23), CancellationToken.None).ConfigureAwait(false);
                version = 23;
            }

            if (version == 23)
            {
                // The 23→24 step has no script. It only ensures is_deleted on
                // sound_response_rule_revisions: a flag limited to 0 or 1 whose default of 0
                // covers rows that already exist. References are then checked before version 24 is
                // written.
                await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "sound_response_rule_revisions", "is_deleted", "INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1))").ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 24), CancellationToken.None).ConfigureAwait(false);
                version = 24;
            }

            if (version == 24)
            {
                // Three nullable text columns for decibel values are ensured on
                // monitored_high_noise_occurrences; rows stored before this step hold NULL in each
                // of them.
                await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "monitored_high_noise_occurrences", "trigger_decibels_a", "TEXT NULL").ConfigureAwait(false);
                await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "monitored_high_noise_occurrences", "peak_decibels_a", "TEXT NULL").ConfigureAwait(false);
                await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "monitored_high_noise_occurrences", "threshold_decibels_a", "TEXT NULL").ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 25), CancellationToken.None).ConfigureAwait(false);
                version = 25;
            }

            if (version == 25)
            {
                // Each high-noise occurrence gets a UTC offset in ticks and a time zone id, both
                // nullable, so earlier rows stay valid with NULL in both.
                await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "monitored_high_noise_occurrences", "detected_utc_offset_ticks", "INTEGER NULL").ConfigureAwait(false);
                await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "monitored_high_noise_occurrences", "detected_windows_timezone_id", "TEXT NULL").ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 26), CancellationToken.None).ConfigureAwait(false);
                version = 26;
            }

            if (version == 26)
            {
                // The 26→27 step applies its script, checks references, then records 27.
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionTwentySevenSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 27), CancellationToken.None).ConfigureAwait(false);
                version = 27;
            }

            if (version == 27)
            {
                // The linkage version column is ensured before the version-twenty-eight script.
                // Its CHECK allows only 1, and SQLite lets a CHECK pass when the value is NULL, so
                // existing rows that get NULL still satisfy it.
                await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "monitored_high_noise_occurrences", "saved_noise_linkage_version", "INTEGER NULL CHECK (saved_noise_linkage_version = 1)").ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionTwentyEightSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 28), CancellationToken.None).ConfigureAwait(false);
                version = 28;
            }

            if (version == 28)
            {
                // The 28→29 step applies its script and records 29, leaving the final block to add
                // one more column.
                await ExecuteNonQueryAsync(connection, transaction, CreateVersionTwentyNineSchemaSql, null, CancellationToken.None).ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", 29), CancellationToken.None).ConfigureAwait(false);
                version = 29;
            }

            if (version == 29)
            {
                // The last step ensures a nullable BLOB column on event_classification_revisions
                // and writes CurrentSchemaVersion rather than a literal, so the chain ends at
                // whatever value that constant holds and the comparison below passes.
                await EnsureMigrationCompatibilityColumnAsync(connection, transaction, "event_classification_revisions", "canonical_payload_brotli", "BLOB NULL").ConfigureAwait(false);
                await ExecuteNonQueryAsync(connection, transaction, "UPDATE schema_version SET version = $version WHERE singleton = 1;", command => Add(command, "$version", CurrentSchemaVersion), CancellationToken.None).ConfigureAwait(false);
                version = CurrentSchemaVersion;
            }

            // This is reached with any stored value the chain does not handle, such as a number
            // above CurrentSchemaVersion. The exception leaves the transaction uncommitted and
            // foreign keys off for this connection until it is disposed.
            if (version != CurrentSchemaVersion)
            {
                throw new NotSupportedException($"Database schema version {version} is not supported by this application version.");
            }

            // This check runs even when no step ran, so a database already at CurrentSchemaVersion
            // is still checked for broken references on every start before the commit.
            await EnsureNoForeignKeyViolationsAsync(connection, transaction).ConfigureAwait(false);

            // All steps and version updates become durable here together; other connections see
            // the new schema only after this point.
            transaction.Commit();

            await ExecuteNonQueryAsync(connection, null, "PRAGMA foreign_keys = ON;", null, CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally means a failed migration does not leave the next initializer
            // for this path waiting on the semaphore.
            initializationGate.Release();
        }
    }
}
