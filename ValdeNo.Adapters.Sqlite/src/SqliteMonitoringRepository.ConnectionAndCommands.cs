using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using System.Text.Json;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Persists the v13 monitoring, event, classification, review, research-bundle,
/// monotonic-lifecycle audit, terminal event commit, level/high-noise
/// statistics, analysis-evidence, aggregate-recovery, and origin-held guided-workflow
/// state in one versioned SQLite file.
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
    private static async Task EnsureVersionSixColumnAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        string columnName,
        CancellationToken cancellationToken)
    {
        // Only the listed table and column pairs map to fixed ALTER statements, so identifiers are
        // never built from the arguments; any other pair throws before the database is touched.
        // Every added column is NULL-able, so existing rows stay valid without a default.
        string alterSql = tableName switch
        {
            "monitoring_sessions" when columnName is "monotonic_epoch_id" =>
                "ALTER TABLE monitoring_sessions ADD COLUMN monotonic_epoch_id TEXT NULL;",
            "monitoring_sessions" when columnName is "lifecycle_state" =>
                "ALTER TABLE monitoring_sessions ADD COLUMN lifecycle_state INTEGER NULL;",
            "monitoring_sessions" when columnName is "recovery_observed_at_utc_ticks" =>
                "ALTER TABLE monitoring_sessions ADD COLUMN recovery_observed_at_utc_ticks INTEGER NULL;",
            "monitoring_sessions" when columnName is "recovered_by_epoch_id" =>
                "ALTER TABLE monitoring_sessions ADD COLUMN recovered_by_epoch_id TEXT NULL;",
            "monitoring_sessions" when columnName is "recovery_reason" =>
                "ALTER TABLE monitoring_sessions ADD COLUMN recovery_reason INTEGER NULL;",
            "system_gaps" when columnName is "monotonic_epoch_id" =>
                "ALTER TABLE system_gaps ADD COLUMN monotonic_epoch_id TEXT NULL;",
            "system_gaps" when columnName is "lifecycle_state" =>
                "ALTER TABLE system_gaps ADD COLUMN lifecycle_state INTEGER NULL;",
            "system_gaps" when columnName is "recovery_observed_at_utc_ticks" =>
                "ALTER TABLE system_gaps ADD COLUMN recovery_observed_at_utc_ticks INTEGER NULL;",
            "system_gaps" when columnName is "recovered_by_epoch_id" =>
                "ALTER TABLE system_gaps ADD COLUMN recovered_by_epoch_id TEXT NULL;",
            "system_gaps" when columnName is "recovery_reason" =>
                "ALTER TABLE system_gaps ADD COLUMN recovery_reason INTEGER NULL;",
            "audit_entries" when columnName is "monotonic_epoch_id" =>
                "ALTER TABLE audit_entries ADD COLUMN monotonic_epoch_id TEXT NULL;",
            "audit_entries" when columnName is "operation_key" =>
                "ALTER TABLE audit_entries ADD COLUMN operation_key TEXT NULL;",
            _ => throw new ArgumentOutOfRangeException(nameof(columnName), "The requested v6 schema column is not defined.")
        };

        // The query yields 1 when the column exists and no row otherwise, and ExecuteScalar
        // returns null for no row. For example, checking audit_entries/operation_key on a file
        // that already has it returns 1 and skips the ALTER.
        if (await ExecuteScalarAsync(
                connection,
                transaction,
                "SELECT 1 FROM pragma_table_info($tableName) WHERE name = $columnName LIMIT 1;",
                command =>
                {
                    Add(command, "$tableName", tableName);
                    Add(command, "$columnName", columnName);
                },
                cancellationToken).ConfigureAwait(false) is null)
        {
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    alterSql,
                    configure: null,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Awaits initialization first, but the finally block still drains pending writes and disposes
    /// the write gate if initialization faulted; that fault then propagates after the finally block
    /// completes. The gate is disposed only after pendingWrites completes, so no write still
    /// waiting on or releasing the gate meets a disposed object.
    /// </summary>
    private async Task DisposeCoreAsync(Task? initialization, Task pendingWrites)
    {
        try
        {
            if (initialization is not null)
            {
                await initialization.ConfigureAwait(false);
            }
        }
        finally
        {
            await pendingWrites.ConfigureAwait(false);
            _writeGate.Dispose();
        }
    }

    private async ValueTask<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        SqliteConnection connection = new(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await ConfigureConnectionAsync(connection, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Every write gets its own connection and transaction and runs alone behind the write gate.
    /// The transaction commits only when the delegate returns normally. If the delegate throws, the
    /// transaction is disposed uncommitted and its changes are rolled back.
    /// </summary>
    private async Task ExecuteWriteAsync(
        Func<SqliteConnection, SqliteTransaction, CancellationToken, Task> write,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(write);
        // Counting the write before waiting on the gate means a write queued behind another one
        // already counts as pending, so disposal waits for it as well. After disposal has started,
        // this call throws before anything is queued.
        EnterWrite();
        try
        {
            // The flag ensures Release runs only after a successful WaitAsync; a cancelled wait
            // must not release a slot it never took.
            bool writeGateEntered = false;
            try
            {
                await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                writeGateEntered = true;
                SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    using SqliteTransaction transaction = connection.BeginTransaction();
                    // The delegate gets the same connection and transaction. Each command it runs
                    // must carry this transaction, because Microsoft.Data.Sqlite rejects commands
                    // that omit the active transaction.
                    await write(connection, transaction, cancellationToken).ConfigureAwait(false);
                    // Reached only when the delegate completes. The using declaration disposes the
                    // transaction when the try block exits, which is before the connection is
                    // disposed in the finally block.
                    transaction.Commit();
                }
                finally
                {
                    await connection.DisposeAsync();
                }
            }
            finally
            {
                if (writeGateEntered)
                {
                    _writeGate.Release();
                }
            }
        }
        finally
        {
            // Placed in the outermost finally so the pending count is decremented even when the
            // gate wait is cancelled, opening fails or the write throws.
            ExitWrite();
        }
    }

    /// <summary>
    /// The disposal check and the increment happen under one lock, so no write can be counted after
    /// disposal has been marked as started.
    /// </summary>
    private void EnterWrite()
    {
        lock (_lifecycleSync)
        {
            ThrowIfDisposalStartedNoLock();
            _pendingWrites++;
        }
    }

    /// <summary>
    /// Decrements the count and, once it reaches zero after disposal started, takes the drained
    /// source. For example, if disposal begins with two writes pending, the first exit leaves one
    /// and signals nothing, and the second leaves zero and completes the source.
    /// </summary>
    private void ExitWrite()
    {
        TaskCompletionSource<bool>? drained = null;
        lock (_lifecycleSync)
        {
            _pendingWrites--;
            if (_pendingWrites == 0 && _disposeStarted)
            {
                drained = _pendingWritesDrained;
            }
        }

        // The source is completed outside the lock, so any continuation that runs inline does not
        // execute while holding _lifecycleSync. TrySetResult does nothing if the source is already
        // complete.
        drained?.TrySetResult(true);
    }

    /// <summary>
    /// Lock-taking wrapper for callers that do not already hold _lifecycleSync.
    /// </summary>
    private void ThrowIfDisposalStarted()
    {
        lock (_lifecycleSync)
        {
            ThrowIfDisposalStartedNoLock();
        }
    }

    /// <summary>
    /// Must be called with _lifecycleSync held; EnterWrite relies on this to keep its check and
    /// increment atomic.
    /// </summary>
    private void ThrowIfDisposalStartedNoLock()
    {
        ObjectDisposedException.ThrowIf(_disposeStarted, this);
    }

    /// <summary>
    /// Passes the named point to the optional callback and does nothing when none is configured.
    /// Any exception the callback throws surfaces at that point in the caller's transaction.
    /// </summary>
    private void InjectFault(SqliteTransactionFaultPoint faultPoint)
    {
        _faultInjector?.Invoke(faultPoint);
    }

    private static async Task ConfigureConnectionAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await ExecuteNonQueryAsync(connection, transaction: null, "PRAGMA foreign_keys = ON;", configure: null, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction: null, "PRAGMA busy_timeout = 5000;", configure: null, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction: null, "PRAGMA synchronous = FULL;", configure: null, cancellationToken).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction: null, "PRAGMA temp_store = MEMORY;", configure: null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Doubles are bound as codec-formatted text, with null becoming SQL NULL, and enums are bound
    /// as their integer values. ReadLevelSample therefore reads the numeric columns back as strings
    /// and parses them. The unavailable reason is NULL for an available sample, which is how the
    /// reader tells the two shapes apart.
    /// </summary>
    private static void BindLevelSample(
        SqliteCommand command,
        NoiseEventId eventId,
        int ordinal,
        LevelSample sample)
    {
        Add(command, "$eventId", ToId(eventId));
        Add(command, "$ordinal", ordinal);
        Add(command, "$observedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(sample.ObservedAtUtc));
        Add(command, "$observedAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(sample.ObservedAt));
        Add(command, "$rawDbfs", SqliteEntityCodec.FormatNullableDouble(sample.RawDbfs));
        Add(command, "$aWeightedDbfs", SqliteEntityCodec.FormatNullableDouble(sample.AWeightedDbfs));
        Add(command, "$centerDecibelsA", SqliteEntityCodec.FormatNullableDouble(sample.CenterDecibelsA));
        Add(command, "$peakDecibelsA", SqliteEntityCodec.FormatNullableDouble(sample.PeakDecibelsA));
        Add(command, "$calibrationStatus", (int)sample.CalibrationStatus);
        Add(command, "$lowerBoundDecibelsA", SqliteEntityCodec.FormatNullableDouble(sample.LowerBoundDecibelsA));
        Add(command, "$upperBoundDecibelsA", SqliteEntityCodec.FormatNullableDouble(sample.UpperBoundDecibelsA));
        Add(command, "$unavailableReason", sample.UnavailableReason is { } reason ? (int)reason : null);
        Add(command, "$health", (int)sample.Health);
    }

    /// <summary>
    /// All three recovery parameters are NULL together when there is no observation, so a stored
    /// row carries either the whole observation or none of it.
    /// </summary>
    private static void AddRecoveryObservation(
        SqliteCommand command,
        RecoveryObservation? observation)
    {
        Add(command, "$recoveryObservedAtUtcTicks", observation is null
            ? null
            : SqliteEntityCodec.ToUtcTicks(observation.ObservedAtUtc));
        Add(command, "$recoveredByEpochId", observation is null
            ? null
            : ToEpochId(observation.RecoveredByEpoch));
        Add(command, "$recoveryReason", observation is null ? null : (int)observation.Reason);
    }

    /// <summary>
    /// The timestamp and recovering epoch come unchanged from the request; only the interruption
    /// reason depends on the source epoch.
    /// </summary>
    private static RecoveryObservation CreateRecoveryObservation(
        MonotonicEpochId sourceEpoch,
        MonitoringStartupRecoveryRequest request)
    {
        // A known source epoch represents abrupt host/OS termination discovered
        // by a later run. Only unknown lineage legitimately means the observer
        // could not safely establish the prior monotonic timeline.
        MonitoringInterruptionReason reason = sourceEpoch.IsUnknown
            ? MonitoringInterruptionReason.LegacyEpochUnknown
            : MonitoringInterruptionReason.PreviousRuntimeDidNotClose;
        return new RecoveryObservation(request.ObservedAtUtc, request.RecoveredByEpoch, reason);
    }

    /// <summary>
    /// Compares length first and then each element with the default equality comparer. For example,
    /// [1,2] and [1,2] match, while [1,2] and [1,2,3] fail on length before any element is
    /// compared.
    /// </summary>
    private static bool SequenceEqual<T>(ImmutableArray<T> existing, ImmutableArray<T> incoming)
    {
        if (existing.Length != incoming.Length)
        {
            return false;
        }

        EqualityComparer<T> comparer = EqualityComparer<T>.Default;
        for (int index = 0; index < existing.Length; index++)
        {
            if (!comparer.Equals(existing[index], incoming[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when every element of prefix equals the element at the same index in values. An empty
    /// prefix always matches, and equal arrays count as a prefix; [a,b] is a prefix of [a,b,c],
    /// while [a,c] is not.
    /// </summary>
    private static bool IsPrefix<T>(ImmutableArray<T> prefix, ImmutableArray<T> values)
    {
        if (prefix.Length > values.Length)
        {
            return false;
        }

        EqualityComparer<T> comparer = EqualityComparer<T>.Default;
        for (int index = 0; index < prefix.Length; index++)
        {
            if (!comparer.Equals(prefix[index], values[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Recognises one specific ArgumentException by its parameter name and the ordinal start of its
    /// message, so other argument failures from the same constructor are not treated as an
    /// aggregation mismatch.
    /// </summary>
    private static bool IsDeterministicAggregationMismatch(ArgumentException exception)
    {
        return string.Equals(exception.ParamName, "analysis", StringComparison.Ordinal)
            && exception.Message.StartsWith(
                "A durable analysis revision must retain the exact deterministic aggregation of its request outcomes.",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds a mapping only when the stored aggregation version, mapping version, source
    /// provenance and asset hash all equal the known household mapping constants. The versions and
    /// provenance are compared case-sensitively, while the SHA-256 hex text ignores case. Any
    /// mismatch yields false with a null mapping. On success, the stored entries are combined with
    /// the constant household context entries.
    /// </summary>
    private static bool TryRestoreKnownMappingContext(
        StoredEventClassificationRevision storedRevision,
        ImmutableArray<ProductLabelMappingEntry> mappingEntries,
        out ProductLabelMapping? mapping)
    {
        if (!string.Equals(storedRevision.AggregationVersion, "event-classification-aggregation-v3", StringComparison.Ordinal)
            || !string.Equals(storedRevision.MappingVersion, YamNetHouseholdMappingVersion, StringComparison.Ordinal)
            || !string.Equals(
                storedRevision.MappingSourceProvenance,
                YamNetHouseholdMappingSourceProvenance,
                StringComparison.Ordinal)
            || !string.Equals(
                storedRevision.MappingAssetSha256,
                YamNetHouseholdMappingAssetSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            mapping = null;
            return false;
        }

        mapping = new ProductLabelMapping(
            storedRevision.MappingVersion,
            storedRevision.MappingSourceProvenance,
            mappingEntries,
            YamNetHouseholdContextEntries);
        return true;
    }

    /// <summary>
    /// Callers pass a running counter as expectedOrdinal. For example, rows with ordinals 0, 1 and
    /// 3 fail on the third row, where 2 was expected and 3 was found.
    /// </summary>
    private static void EnsureSequentialOrdinal(int actualOrdinal, int expectedOrdinal, string entityName)
    {
        if (actualOrdinal != expectedOrdinal)
        {
            throw new InvalidDataException(
                $"Stored {entityName} ordinals must begin at zero and increase without gaps.");
        }
    }

    /// <summary>
    /// A legacy event has no metadata snapshot, so its metadata is built only from the event's own
    /// start and end times. Level samples are not allowed without a snapshot and are rejected as
    /// corrupt.
    /// </summary>
    private static NoiseEventMetadata ReadLegacyMetadata(
        StoredEvent storedEvent,
        ImmutableArray<LevelSample> levelSamples)
    {
        if (!levelSamples.IsEmpty)
        {
            throw new InvalidDataException("A legacy event cannot contain level samples without a metadata snapshot.");
        }

        return NoiseEventMetadata.LegacyNotProvided(
            storedEvent.StartedAtUtc,
            storedEvent.StartedAt,
            storedEvent.EndedAtUtc,
            storedEvent.EndedAt);
    }

    /// <summary>
    /// Reads every level-sample row for the event in the order SelectLevelSamplesSql returns them.
    /// An event with no rows yields an empty array rather than a default one.
    /// </summary>
    private static async Task<ImmutableArray<LevelSample>> ReadLevelSamplesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        NoiseEventId eventId,
        CancellationToken cancellationToken)
    {
        ImmutableArray<LevelSample>.Builder samples = ImmutableArray.CreateBuilder<LevelSample>();
        await using SqliteCommand command = CreateCommand(
            connection,
            transaction,
            SelectLevelSamplesSql,
            c => Add(c, "$eventId", ToId(eventId)));
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            samples.Add(ReadLevelSample(reader));
        }

        return samples.ToImmutable();
    }

    /// <summary>
    /// Numeric columns are read as nullable text first, so that the available and unavailable
    /// shapes can be checked before anything is parsed.
    /// </summary>
    private static LevelSample ReadLevelSample(SqliteDataReader reader)
    {
        DateTimeOffset observedUtc = SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "observed_at_utc_ticks"));
        MonotonicTimestamp observedMonotonic = SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "observed_at_monotonic_ticks"));
        CalibrationStatus calibrationStatus = ReadEnum<CalibrationStatus>(reader, "calibration_status");
        InputUnavailableReason? unavailableReason = ReadNullableEnum<InputUnavailableReason>(reader, "unavailable_reason");
        LevelSampleHealth health = ReadLevelSampleHealth(reader, "health");

        string? rawDbfs = ReadNullableString(reader, "raw_dbfs");
        string? aWeightedDbfs = ReadNullableString(reader, "a_weighted_dbfs");
        string? centerDecibelsA = ReadNullableString(reader, "center_decibels_a");
        string? peakDecibelsA = ReadNullableString(reader, "peak_decibels_a");
        string? lowerBoundDecibelsA = ReadNullableString(reader, "lower_bound_decibels_a");
        string? upperBoundDecibelsA = ReadNullableString(reader, "upper_bound_decibels_a");

        // An unavailable sample must have all six numeric columns NULL; a reason stored alongside
        // any value, for example a non-NULL peak_decibels_a, is rejected as corrupt.
        if (unavailableReason is { } reason)
        {
            if (rawDbfs is not null
                || aWeightedDbfs is not null
                || centerDecibelsA is not null
                || peakDecibelsA is not null
                || lowerBoundDecibelsA is not null
                || upperBoundDecibelsA is not null)
            {
                throw new InvalidDataException("An unavailable level sample cannot contain numeric values.");
            }

            return LevelSample.Unavailable(observedUtc, observedMonotonic, calibrationStatus, reason, health);
        }

        // In the available case, the raw, A-weighted, centre and peak values are read as required
        // text, while the lower and upper bounds may be NULL.
        return new LevelSample(
            observedUtc,
            observedMonotonic,
            SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "raw_dbfs"), "raw_dbfs"),
            SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "a_weighted_dbfs"), "a_weighted_dbfs"),
            SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "center_decibels_a"), "center_decibels_a"),
            SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "peak_decibels_a"), "peak_decibels_a"),
            calibrationStatus,
            SqliteEntityCodec.ParseNullableDouble(lowerBoundDecibelsA, "lower_bound_decibels_a"),
            SqliteEntityCodec.ParseNullableDouble(upperBoundDecibelsA, "upper_bound_decibels_a"),
            health);
    }

    /// <summary>
    /// A NULL recovering-epoch column parses to Unknown and is rejected here. An ArgumentException
    /// from parsing or construction is rewrapped with the entity name. The InvalidDataException
    /// thrown inside the try block is not an ArgumentException, so it passes through the catch
    /// unchanged.
    /// </summary>
    private static RecoveryObservation CreateStoredRecoveryObservation(
        long observedAtUtcTicks,
        string? recoveredByEpochId,
        MonitoringInterruptionReason reason,
        string entityName)
    {
        try
        {
            MonotonicEpochId recoveredByEpoch = ParseMonotonicEpoch(recoveredByEpochId, "recovered_by_epoch_id");
            if (recoveredByEpoch.IsUnknown)
            {
                throw new InvalidDataException(
                    $"Stored {entityName} recovery observation has an unknown recovering epoch.");
            }

            return new RecoveryObservation(
                SqliteEntityCodec.FromUtcTicks(observedAtUtcTicks),
                recoveredByEpoch,
                reason);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                $"Stored {entityName} recovery observation is invalid.",
                exception);
        }
    }

    /// <summary>
    /// A NULL column maps to MonotonicEpochId.Unknown instead of failing.
    /// </summary>
    private static MonotonicEpochId ReadMonotonicEpoch(SqliteDataReader reader, string column)
        => ParseMonotonicEpoch(ReadNullableString(reader, column), column);

    /// <summary>
    /// Because NULL maps to Unknown, this also rejects a NULL column as well as an explicitly
    /// unknown epoch.
    /// </summary>
    private static MonotonicEpochId ReadRequiredMonotonicEpoch(SqliteDataReader reader, string column)
    {
        MonotonicEpochId epoch = ReadMonotonicEpoch(reader, column);
        if (epoch.IsUnknown)
        {
            throw new InvalidDataException($"Stored column '{column}' requires a known monotonic epoch.");
        }

        return epoch;
    }

    /// <summary>
    /// Stored epochs use the compact "N" GUID form of 32 hex digits without hyphens. A hyphenated
    /// or otherwise malformed value raises FormatException, while the ArgumentException branch
    /// covers values that MonotonicEpochId itself refuses. Both are rethrown as
    /// InvalidDataException naming the column.
    /// </summary>
    private static MonotonicEpochId ParseMonotonicEpoch(string? value, string column)
    {
        if (value is null)
        {
            return MonotonicEpochId.Unknown;
        }

        try
        {
            return new MonotonicEpochId(Guid.ParseExact(value, "N"));
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                $"Stored column '{column}' is not a known compact monotonic epoch GUID.",
                exception);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException(
                $"Stored column '{column}' is not a compact monotonic epoch GUID.",
                exception);
        }
    }

    private static SqliteCommand CreateCommand(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string commandText,
        Action<SqliteCommand>? configure = null)
    {
        SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = commandText;
        configure?.Invoke(command);
        return command;
    }

    /// <summary>
    /// Creates, runs and disposes one command and returns the affected-row count reported by the
    /// provider.
    /// </summary>
    private static async Task<int> ExecuteNonQueryAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string commandText,
        Action<SqliteCommand>? configure,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = CreateCommand(connection, transaction, commandText, configure);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the first column of the first row, or null when the query yields no row;
    /// EnsureVersionSixColumnAsync relies on that null.
    /// </summary>
    private static async Task<object?> ExecuteScalarAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string commandText,
        Action<SqliteCommand>? configure,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = CreateCommand(connection, transaction, commandText, configure);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts a C# null to DBNull.Value, so optional values bind as SQL NULL.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object? value)
    {
        SqliteParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Reads the columns in the record's constructor order, and parent_operation_id is optional and
    /// parsed from compact "N" GUID text. An ArgumentException from Validate is rethrown as
    /// InvalidDataException, so a bad stored row surfaces as corrupt data like the other readers.
    /// </summary>
    private static SoundResponseSuppressedDecisionRecord ReadSuppressedDecision(
        SqliteDataReader reader)
    {
        var fact = new SoundResponseSuppressedDecisionRecord(
            ReadGuid(reader, "operation_id"),
            ReadGuid(reader, "root_decision_id"),
            ReadNullableString(reader, "parent_operation_id") is { } parentOperationId
                ? Guid.ParseExact(parentOperationId, "N")
                : null,
            ReadRequiredString(reader, "ancestor_operation_ids_json"),
            ReadGuid(reader, "rule_id"),
            ReadInt32(reader, "rule_revision"),
            ReadInt32(reader, "trigger_path"),
            ReadRequiredString(reader, "trigger_candidate_id"),
            ReadNullableString(reader, "trigger_event_id"),
            ReadRequiredString(reader, "trigger_snapshot_json"),
            ReadRequiredString(reader, "trigger_snapshot_sha256"),
            ReadRequiredString(reader, "suppression_reason"),
            SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "detected_at_utc_ticks")),
            ReadInt64(reader, "detected_at_monotonic_ticks"),
            SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "decided_at_utc_ticks")),
            ReadInt64(reader, "decided_at_monotonic_ticks"),
            ReadGuid(reader, "monotonic_epoch_id"),
            ReadGuid(reader, "audit_id"),
            ReadRequiredString(reader, "actor"),
            ReadRequiredString(reader, "idempotency_fingerprint"));
        try
        {
            fact.Validate();
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                "Stored suppressed-decision fact is invalid.",
                exception);
        }

        return fact;
    }
    /// <summary>
    /// Follows the same pattern as ReadSuppressedDecision for candidate suppressions, and also
    /// decodes the contamination admission as an enum. A record rejected by Validate is reported as
    /// InvalidDataException with the original exception kept as its inner exception.
    /// </summary>
    private static SoundResponseCandidateSuppressionRecord ReadCandidateSuppression(
        SqliteDataReader reader)
    {
        var fact = new SoundResponseCandidateSuppressionRecord(
            ReadGuid(reader, "suppression_id"),
            ReadRequiredString(reader, "trigger_candidate_id"),
            ReadInt64(reader, "candidate_sequence_number"),
            ReadInt32(reader, "trigger_path"),
            ReadRequiredString(reader, "trigger_snapshot_json"),
            ReadRequiredString(reader, "trigger_snapshot_sha256"),
            ReadRequiredString(reader, "suppression_reason"),
            ReadEnum<SoundResponseContaminationAdmission>(
                reader, "contamination_admission"),
            ReadRequiredString(reader, "contamination_sources_json"),
            SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "detected_at_utc_ticks")),
            ReadInt64(reader, "window_starts_at_monotonic_ticks"),
            ReadInt64(reader, "window_ends_at_monotonic_ticks"),
            SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "decided_at_utc_ticks")),
            ReadInt64(reader, "decided_at_monotonic_ticks"),
            ReadGuid(reader, "monotonic_epoch_id"),
            ReadInt64(reader, "capture_attempt"),
            ReadInt64(reader, "continuity_epoch"),
            ReadRequiredString(reader, "input_endpoint_identity"),
            ReadRequiredString(reader, "input_format_configuration_hash"),
            ReadRequiredString(reader, "monitoring_mode"),
            ReadGuid(reader, "audit_id"),
            ReadRequiredString(reader, "actor"),
            ReadRequiredString(reader, "idempotency_fingerprint"));
        try
        {
            fact.Validate();
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                "Stored candidate-suppression fact is invalid.",
                exception);
        }

        return fact;
    }
}
