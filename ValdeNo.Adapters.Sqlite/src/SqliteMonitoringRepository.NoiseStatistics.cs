/*
 * Stores and reads the monitored high-noise occurrences and per-minute level aggregates kept in
 * SQLite, links events to their occurrences, and decides which sound-response state moves are
 * legal. Writes run inside the callback given to ExecuteWriteAsync, which supplies a connection
 * and a transaction. Reads open their own connection and pass no transaction. Every public store
 * method calls InitializeAsync before touching the database. Occurrence and aggregate writes are
 * idempotent: repeating a write with identical content succeeds quietly, while reusing a key with
 * different content throws InvalidOperationException. The durable-spool methods do no database
 * work and hand each call to a separate spool object.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Events;
using ValdeNo.Application.Storage;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Export;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Sqlite;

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
    /// Allowed state moves form the one-way graph of the operation state machine: Created goes to
    /// Enqueued, Enqueued to OpeningDevice, OpeningDevice to Rendering; a stop may be requested and
    /// a failure recorded before any terminal, Completed and SemanticUnconfirmed follow Rendering or
    /// StopRequested, AuditPending follows an ended outcome, and recovery may close any started
    /// operation. A state never moves to itself.
    /// </summary>
    private static bool IsSoundResponseTransitionAllowed(
        SoundResponsePersistedOperationState previous,
        SoundResponsePersistedOperationState next)
    {
        // The tuple switch checks the pair (previous, next) against each arm in turn, and any pair
        // not listed falls to false. For example, Rendering to Completed is true, and Completed to
        // AuditPending is true. StopRequested to StopRequested reaches the shared
        // Rendering/StopRequested arm but returns false through previous != next. Completed to
        // Failed matches no arm and is false. RecoveredPhysicalOutputUnknown, Suppressed and
        // AuditPending appear only as targets, so nothing can move out of them.
        return (previous, next) switch
        {
            (SoundResponsePersistedOperationState.Created,
                SoundResponsePersistedOperationState.Enqueued or
                SoundResponsePersistedOperationState.Suppressed or
                SoundResponsePersistedOperationState.StopRequested) => true,
            (SoundResponsePersistedOperationState.Enqueued,
                SoundResponsePersistedOperationState.Suppressed or
                SoundResponsePersistedOperationState.OpeningDevice or
                SoundResponsePersistedOperationState.StopRequested or
                SoundResponsePersistedOperationState.Failed or
                SoundResponsePersistedOperationState.RecoveredPhysicalOutputUnknown) => true,
            (SoundResponsePersistedOperationState.OpeningDevice,
                SoundResponsePersistedOperationState.Rendering or
                SoundResponsePersistedOperationState.StopRequested or
                SoundResponsePersistedOperationState.Failed or
                SoundResponsePersistedOperationState.RecoveredPhysicalOutputUnknown) => true,
            (SoundResponsePersistedOperationState.Rendering or
                SoundResponsePersistedOperationState.StopRequested,
                SoundResponsePersistedOperationState.StopRequested or
                SoundResponsePersistedOperationState.Completed or
                SoundResponsePersistedOperationState.Failed or
                SoundResponsePersistedOperationState.SemanticUnconfirmed or
                SoundResponsePersistedOperationState.RecoveredPhysicalOutputUnknown) => previous != next,
            (SoundResponsePersistedOperationState.Completed or
                SoundResponsePersistedOperationState.Failed or
                SoundResponsePersistedOperationState.SemanticUnconfirmed,
                SoundResponsePersistedOperationState.AuditPending) => true,
            _ => false
        };
    }

    /// <summary>
    /// Inserts or overwrites the link from the event to its monitored high-noise occurrence. An
    /// event without an occurrence has no link. The caller's transaction must be active.
    /// </summary>
    private static async Task EnsureEventOccurrenceLinkWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        NoiseEvent noiseEvent,
        CancellationToken cancellationToken)
    {
        // With no occurrence id, the method returns before any SQL runs. A link row that already
        // exists for this event is neither removed nor changed.
        if (noiseEvent.Metadata.MonitoredHighNoiseOccurrenceId is not { } occurrenceId)
        {
            return;
        }

        // The ON CONFLICT target keeps one link per event_id. Calling this again with another
        // occurrence re-points the existing row instead of failing.
        const string sql = """
            INSERT INTO event_monitored_high_noise_occurrence_links(event_id, occurrence_id)
            VALUES($eventId, $occurrenceId)
            ON CONFLICT(event_id) DO UPDATE SET
                occurrence_id = excluded.occurrence_id;
            """;

        await ExecuteNonQueryAsync(
            connection,
            transaction,
            sql,
            command =>
            {
                // The event id is encoded with ToId and the occurrence id with ToCompactId. Any
                // query that joins or filters on these columns has to use the same encodings.
                Add(command, "$eventId", ToId(noiseEvent.Id));
                Add(command, "$occurrenceId", ToCompactId(occurrenceId));
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts overlays by assessment through the application's statistics projector.
    /// </summary>
    private static MonitoringStatisticsContaminationSnapshot BuildContaminationStatistics(
        IEnumerable<MonitoringContaminationOverlay> overlays)
        => ValdeNo.Application.SoundResponse.Isolation.MonitoringContaminationStatisticsProjector.Project(overlays);

    /// <summary>
    /// The four spool methods hand each call straight to _monitoredHighNoiseOccurrenceSpool. No
    /// database connection or transaction is involved here.
    /// </summary>
    public void StageOccurrence(MonitoredHighNoiseOccurrenceRecord occurrence)
    {
        _monitoredHighNoiseOccurrenceSpool.StageOccurrence(occurrence);
    }

    public IReadOnlyList<Guid> GetPendingOccurrenceIds()
    {
        return _monitoredHighNoiseOccurrenceSpool.GetPendingOccurrenceIds();
    }

    public MonitoredHighNoiseOccurrenceRecord ReadPendingOccurrence(Guid occurrenceId)
    {
        return _monitoredHighNoiseOccurrenceSpool.ReadPendingOccurrence(occurrenceId);
    }

    public void CompleteOccurrence(Guid occurrenceId)
    {
        _monitoredHighNoiseOccurrenceSpool.CompleteOccurrence(occurrenceId);
    }

    public async ValueTask<bool> TryAppendOccurrenceAsync(
        MonitoredHighNoiseOccurrenceRecord occurrence,
        CancellationToken cancellationToken = default)
    {
        // The record is validated before InitializeAsync and before any write, so a malformed
        // record fails without touching the store.
        ArgumentNullException.ThrowIfNull(occurrence);
        occurrence.Validate();
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The write callback returns no value, so the lambda records success in this captured
        // flag. It stays false when an identical row was already present.
        var appended = false;
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // INSERT OR IGNORE skips the row instead of raising an error. In that case the command
            // reports zero changed rows, and the replay check below decides what the call means.
            const string insertSql = """
                INSERT OR IGNORE INTO monitored_high_noise_occurrences(
                    occurrence_id,
                    detected_at_utc_ticks,
                    trigger_decibels_a,
                    peak_decibels_a,
                    threshold_decibels_a,
                    detected_utc_offset_ticks,
                    detected_windows_timezone_id,
                    saved_noise_linkage_version)
                VALUES(
                    $occurrenceId,
                    $detectedAtUtcTicks,
                    $triggerDecibelsA,
                    $peakDecibelsA,
                    $thresholdDecibelsA,
                    $detectedUtcOffsetTicks,
                    $detectedWindowsTimeZoneId,
                    $savedNoiseLinkageVersion);
                """;
            // A result of 1 means a new row was written. Any other count drops through to
            // comparing against the stored row.
            if (await ExecuteNonQueryAsync(connection, transaction, insertSql, command =>
            {
                Add(command, "$occurrenceId", ToCompactId(occurrence.OccurrenceId));
                Add(command, "$detectedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(occurrence.DetectedAtUtc));
                // The decibel values are stored as text produced by the codec. Because of this,
                // the replay check can compare them with an exact ordinal string comparison rather
                // than a floating-point equality test.
                Add(command, "$triggerDecibelsA", SqliteEntityCodec.FormatNullableDouble(occurrence.TriggerDecibelsA));
                Add(command, "$peakDecibelsA", SqliteEntityCodec.FormatNullableDouble(occurrence.PeakDecibelsA));
                Add(command, "$thresholdDecibelsA", SqliteEntityCodec.FormatNullableDouble(occurrence.ThresholdDecibelsA));
                Add(command, "$detectedUtcOffsetTicks", occurrence.DetectedUtcOffset?.Ticks);
                Add(command, "$detectedWindowsTimeZoneId", occurrence.DetectedWindowsTimeZoneId);
                // SupportsSavedNoiseStatus is stored as 1 or as NULL. GetOccurrencesAsync accepts
                // only these two values when reading.
                Add(command, "$savedNoiseLinkageVersion", occurrence.SupportsSavedNoiseStatus ? 1 : null);
            }, token).ConfigureAwait(false) == 1)
            {
                appended = true;
                return;
            }

            // The stored row is read back inside the same transaction, and each column is compared
            // in the encoding the insert used.
            const string replaySql = """
                SELECT
                    detected_at_utc_ticks,
                    trigger_decibels_a,
                    peak_decibels_a,
                    threshold_decibels_a,
                    detected_utc_offset_ticks,
                    detected_windows_timezone_id,
                    saved_noise_linkage_version
                FROM monitored_high_noise_occurrences
                WHERE occurrence_id = $occurrenceId;
                """;
            await using var replayCommand = CreateCommand(
                connection,
                transaction,
                replaySql,
                command => Add(command, "$occurrenceId", ToCompactId(occurrence.OccurrenceId)));
            await using var stored = await replayCommand.ExecuteReaderAsync(token).ConfigureAwait(false);
            // Every column must match. The nullable comparisons treat NULL as equal to NULL. For
            // example, a stored offset of NULL matches an occurrence with no offset, but a stored
            // offset of 36000000000 ticks against no offset fails. If no row is found at all, the
            // condition is also false.
            if (await stored.ReadAsync(token).ConfigureAwait(false)
                && ReadInt64(stored, "detected_at_utc_ticks") == SqliteEntityCodec.ToUtcTicks(occurrence.DetectedAtUtc)
                && string.Equals(
                    ReadNullableString(stored, "trigger_decibels_a"),
                    SqliteEntityCodec.FormatNullableDouble(occurrence.TriggerDecibelsA),
                    StringComparison.Ordinal)
                && string.Equals(
                    ReadNullableString(stored, "peak_decibels_a"),
                    SqliteEntityCodec.FormatNullableDouble(occurrence.PeakDecibelsA),
                    StringComparison.Ordinal)
                && string.Equals(
                    ReadNullableString(stored, "threshold_decibels_a"),
                    SqliteEntityCodec.FormatNullableDouble(occurrence.ThresholdDecibelsA),
                    StringComparison.Ordinal)
                && ReadNullableInt64(stored, "detected_utc_offset_ticks") == occurrence.DetectedUtcOffset?.Ticks
                && string.Equals(
                    ReadNullableString(stored, "detected_windows_timezone_id"),
                    occurrence.DetectedWindowsTimeZoneId,
                    StringComparison.Ordinal)
                && ReadNullableInt32(stored, "saved_noise_linkage_version")
                    == (occurrence.SupportsSavedNoiseStatus ? 1 : null))
            {
                // An identical replay counts as success. The method returns false because nothing
                // new was appended.
                return;
            }

            // This is reached on any column mismatch, or when the reread finds no row. The
            // exception escapes the write callback.
            throw new InvalidOperationException(
                "A monitored high-noise occurrence identifier is already bound to a different payload.");
        }, cancellationToken).ConfigureAwait(false);
        return appended;
    }

    public async ValueTask<IReadOnlyList<MonitoredHighNoiseOccurrenceRecord>> GetOccurrencesAsync(
        DateOnly firstDate,
        int dayCount,
        string windowsTimeZoneId,
        DateTimeOffset observedAtUtc,
        CancellationToken cancellationToken = default)
    {
        // A rolling range is widened by up to two days on each side before it reaches the store.
        if (dayCount is < 1
            or > MonitoredHighNoiseRangeStatisticsQuery.MaximumDayCount + 4)
        {
            // The upper limit adds the four widening days to MaximumDayCount. A dayCount of zero
            // or less is rejected.
            throw new ArgumentOutOfRangeException(nameof(dayCount));
        }

        // For an id the system does not recognise, FindSystemTimeZoneById throws
        // TimeZoneNotFoundException before any database work.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(windowsTimeZoneId);

        // The range is half-open and runs from local midnight of firstDate to local midnight of
        // firstDate plus dayCount, both converted to UTC. For example, day D with dayCount 3
        // covers midnight of D up to, but not including, midnight of D+3 in that zone. On days
        // with a clock change, the span is therefore not always a multiple of 24 hours.
        DateTimeOffset[] boundaries =
        [
            GetLocalMidnightUtc(firstDate, timeZone),
            GetLocalMidnightUtc(firstDate.AddDays(dayCount), timeZone)
        ];
        // The query ends with a strict less-than, so an occurrence exactly at the final midnight
        // belongs to the next range. Sorting by time and then by id gives a stable order when two
        // occurrences share a tick.
        const string sql = """
            SELECT occurrence_id, detected_at_utc_ticks, trigger_decibels_a, peak_decibels_a,
                   threshold_decibels_a, detected_utc_offset_ticks,
                   detected_windows_timezone_id, saved_noise_linkage_version
            FROM monitored_high_noise_occurrences
            WHERE detected_at_utc_ticks >= $firstBoundaryUtcTicks
              AND detected_at_utc_ticks < $finalBoundaryUtcTicks
            ORDER BY detected_at_utc_ticks, occurrence_id;
            """;
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, null, sql, command =>
        {
            Add(command, "$firstBoundaryUtcTicks", boundaries[0].Ticks);
            Add(command, "$finalBoundaryUtcTicks", boundaries[^1].Ticks);
        });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<MonitoredHighNoiseOccurrenceRecord>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                var savedNoiseVersion = ReadNullableInt32(reader, "saved_noise_linkage_version");
                // Only NULL or 1 is accepted. Any other stored version, such as 2, is treated as
                // corrupt rather than read as supported.
                if (savedNoiseVersion is not (null or 1))
                {
                    throw new InvalidDataException("An unsupported two-phase direct-link state was stored.");
                }
                var detectedAtUtc = SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "detected_at_utc_ticks"));
                var boundaryStart = boundaries[0];
                var boundaryEnd = boundaries[^1];
                // After decoding the stored ticks, the value is checked against the same bounds
                // the SQL used. A row that decodes outside the range is reported as invalid data
                // instead of being returned.
                if (detectedAtUtc < boundaryStart || detectedAtUtc >= boundaryEnd)
                {
                    throw new InvalidDataException(
                        "A monitored high-noise occurrence lies outside the fixed seven-date arithmetic boundary.");
                }
                result.Add(new MonitoredHighNoiseOccurrenceRecord(
                    ReadGuid(reader, "occurrence_id"),
                    detectedAtUtc,
                    SqliteEntityCodec.ParseDouble(
                        ReadRequiredString(reader, "trigger_decibels_a"),
                        "trigger_decibels_a"),
                    SqliteEntityCodec.ParseDouble(
                        ReadRequiredString(reader, "peak_decibels_a"),
                        "peak_decibels_a"),
                    SqliteEntityCodec.ParseDouble(
                        ReadRequiredString(reader, "threshold_decibels_a"),
                        "threshold_decibels_a"),
                    ReadNullableInt64(reader, "detected_utc_offset_ticks") is { } ticks
                        ? TimeSpan.FromTicks(ticks)
                        : null,
                    ReadNullableString(reader, "detected_windows_timezone_id"),
                    savedNoiseVersion == 1));
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException)
            {
                // Conversion failures from the codec and readers are wrapped with the row error as
                // the inner exception. The InvalidDataException thrown earlier in the try block is
                // not one of the filtered types, so it passes through unchanged.
                throw new InvalidDataException(
                    "The monitored high-noise occurrence store contains an invalid row.",
                    exception);
            }
        }
        return result;
    }

    private static DateTimeOffset GetLocalMidnightUtc(DateOnly date, TimeZoneInfo timeZone)
    {
        // The kind is Unspecified so that ConvertTimeToUtc reads the value as a wall-clock time in
        // the given zone, not in the machine's zone.
        var local = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        // A midnight skipped by a daylight-saving shift starts the day at the first valid instant.
        while (timeZone.IsInvalidTime(local))
            local = local.AddMinutes(30);
        // The UTC instant is returned with a zero offset, so its Ticks can be compared directly
        // with the stored UTC tick columns.
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, timeZone), TimeSpan.Zero);
    }

    public async ValueTask UpsertMonitoredLevelMinuteAggregateAsync(
        MonitoredLevelMinuteAggregateSnapshot aggregate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(aggregate);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // A row is identified by the pair of series id and minute start in UTC ticks. The
            // current row, if any, is read first and inside the same transaction as the write.
            const string currentSql = """
                SELECT revision, valid_duration_ticks, energy_reference_dba,
                       scaled_energy_duration_seconds, maximum_threshold_dba
                FROM monitored_level_minute_aggregates
                WHERE series_id = $seriesId AND minute_start_utc_ticks = $minuteStartUtcTicks;
                """;
            await using var currentCommand = CreateCommand(connection, transaction, currentSql, command =>
            {
                Add(command, "$seriesId", ToCompactId(aggregate.SeriesId));
                Add(command, "$minuteStartUtcTicks", SqliteEntityCodec.ToUtcTicks(aggregate.MinuteStartUtc));
            });
            await using var currentReader = await currentCommand.ExecuteReaderAsync(token).ConfigureAwait(false);
            if (await currentReader.ReadAsync(token).ConfigureAwait(false))
            {
                // Every field must match, including the revision. Doubles are compared as
                // codec-formatted text. A single difference, such as the same revision carrying
                // another valid duration, throws. Identical content returns without writing.
                if (ReadInt64(currentReader, "revision") != aggregate.Revision
                    || ReadInt64(currentReader, "valid_duration_ticks") != aggregate.ValidDuration.Ticks
                    || !string.Equals(
                        ReadRequiredString(currentReader, "energy_reference_dba"),
                        SqliteEntityCodec.FormatDouble(aggregate.EnergyReferenceDecibelsA),
                        StringComparison.Ordinal)
                    || !string.Equals(
                        ReadRequiredString(currentReader, "scaled_energy_duration_seconds"),
                        SqliteEntityCodec.FormatDouble(aggregate.ScaledEnergyDurationSeconds),
                        StringComparison.Ordinal)
                    || !string.Equals(
                        ReadRequiredString(currentReader, "maximum_threshold_dba"),
                        SqliteEntityCodec.FormatDouble(aggregate.MaximumThresholdDecibelsA),
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Different aggregate content cannot reuse the same series and minute revision.");
                }
                return;
            }
            // Because an existing row always returns or throws above, this statement runs only
            // when the read found no row for the key.
            const string upsertSql = """
                INSERT INTO monitored_level_minute_aggregates(
                    series_id, minute_start_utc_ticks, revision, valid_duration_ticks,
                    energy_reference_dba, scaled_energy_duration_seconds, maximum_threshold_dba)
                VALUES($seriesId, $minuteStartUtcTicks, $revision, $validDurationTicks,
                    $energyReferenceDecibelsA, $scaledEnergyDurationSeconds, $maximumThresholdDecibelsA)
                ON CONFLICT(series_id, minute_start_utc_ticks) DO UPDATE SET
                    revision = excluded.revision,
                    valid_duration_ticks = excluded.valid_duration_ticks,
                    energy_reference_dba = excluded.energy_reference_dba,
                    scaled_energy_duration_seconds = excluded.scaled_energy_duration_seconds,
                    maximum_threshold_dba = excluded.maximum_threshold_dba;
                """;
            await ExecuteNonQueryAsync(connection, transaction, upsertSql, command =>
            {
                Add(command, "$seriesId", ToCompactId(aggregate.SeriesId));
                Add(command, "$minuteStartUtcTicks", SqliteEntityCodec.ToUtcTicks(aggregate.MinuteStartUtc));
                Add(command, "$revision", aggregate.Revision);
                Add(command, "$validDurationTicks", aggregate.ValidDuration.Ticks);
                Add(command, "$energyReferenceDecibelsA", SqliteEntityCodec.FormatDouble(aggregate.EnergyReferenceDecibelsA));
                Add(command, "$scaledEnergyDurationSeconds", SqliteEntityCodec.FormatDouble(aggregate.ScaledEnergyDurationSeconds));
                Add(command, "$maximumThresholdDecibelsA", SqliteEntityCodec.FormatDouble(aggregate.MaximumThresholdDecibelsA));
            }, token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<IReadOnlyList<MonitoredLevelMinuteAggregateSnapshot>> GetMonitoredLevelMinuteAggregatesAsync(
        DateTimeOffset firstMinuteStartUtc,
        DateTimeOffset lastMinuteStartUtc,
        CancellationToken cancellationToken = default)
    {
        // Both bounds are checked by ValidateUtcMinuteBoundary before any query runs, and the
        // first bound is checked first.
        ValidateUtcMinuteBoundary(firstMinuteStartUtc, nameof(firstMinuteStartUtc));
        ValidateUtcMinuteBoundary(lastMinuteStartUtc, nameof(lastMinuteStartUtc));
        // Equal bounds are allowed and select a single minute.
        if (lastMinuteStartUtc < firstMinuteStartUtc)
        {
            throw new ArgumentException(
                "The final ordinary-monitoring UTC minute cannot precede the first minute.",
                nameof(lastMinuteStartUtc));
        }

        // Unlike the occurrence query, both ends of this range are inclusive. For example, first
        // 10:00 and last 10:02 return the minutes 10:00, 10:01 and 10:02 for every series. The
        // results are ordered by minute and then by series.
        const string sql = """
            SELECT
                series_id,
                minute_start_utc_ticks,
                revision,
                valid_duration_ticks,
                energy_reference_dba,
                scaled_energy_duration_seconds,
                maximum_threshold_dba
            FROM monitored_level_minute_aggregates
            WHERE minute_start_utc_ticks >= $firstMinuteStartUtcTicks
              AND minute_start_utc_ticks <= $lastMinuteStartUtcTicks
            ORDER BY minute_start_utc_ticks, series_id;
            """;
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var aggregates = new List<MonitoredLevelMinuteAggregateSnapshot>();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, null, sql, configure =>
        {
            Add(configure, "$firstMinuteStartUtcTicks", SqliteEntityCodec.ToUtcTicks(firstMinuteStartUtc));
            Add(configure, "$lastMinuteStartUtcTicks", SqliteEntityCodec.ToUtcTicks(lastMinuteStartUtc));
        });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                // The valid duration is passed to the snapshot constructor as raw ticks. The three
                // level fields are parsed from the text written by the upsert.
                aggregates.Add(new MonitoredLevelMinuteAggregateSnapshot(
                    ReadGuid(reader, "series_id"),
                    SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "minute_start_utc_ticks")),
                    ReadInt64(reader, "revision"),
                    ReadInt64(reader, "valid_duration_ticks"),
                    SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "energy_reference_dba"), "energy_reference_dba"),
                    SqliteEntityCodec.ParseDouble(
                        ReadRequiredString(reader, "scaled_energy_duration_seconds"),
                        "scaled_energy_duration_seconds"),
                    SqliteEntityCodec.ParseDouble(
                        ReadRequiredString(reader, "maximum_threshold_dba"),
                        "maximum_threshold_dba")));
            }
            catch (Exception exception) when (exception is ArgumentException or OverflowException)
            {
                // Argument and overflow failures raised while building a row are reported as
                // corrupt stored data, with the original exception kept as the inner exception.
                throw new InvalidDataException(
                    "The ordinary-monitoring minute aggregate store contains an invalid row.",
                    exception);
            }
        }
        return aggregates;
    }

    private static string? ToSavedNoiseFileNames(string? relativePaths)
    {
        // NULL, empty and whitespace-only input all give null rather than an empty name list.
        if (string.IsNullOrWhiteSpace(relativePaths))
        {
            return null;
        }
        // The input is a list of relative paths separated by newlines. Entries are trimmed,
        // reduced to their final file name, emptied names are dropped, and duplicates are removed
        // in first-seen order. For example, "a\b.wav", " c/b.wav " and "d/" produce "b.wav" once,
        // because the last entry ends in an empty segment.
        var names = relativePaths
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(path =>
            {
                // Backslashes are turned into forward slashes before splitting. This makes paths
                // written with either separator break apart the same way on any operating system.
                var segments = path.Replace('\\', '/').Split('/');
                return Path.GetFileName(segments[^1]);
            })
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Names are joined with the full-width separator. If every entry was dropped, the result
        // is null so it matches the empty-input case.
        return names.Length == 0 ? null : string.Join("；", names);
    }
}
