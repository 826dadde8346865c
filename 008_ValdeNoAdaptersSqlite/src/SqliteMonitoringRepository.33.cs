using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Events;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Statistics;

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
    /// Streams the recorded gaps of one session as they are read; the connection, command and
    /// reader stay open until the caller finishes or abandons enumeration, so a slow consumer holds
    /// the connection that long.
    /// </summary>
    private async IAsyncEnumerable<SystemGap> SelectSystemGapsAsync(
        MonitoringSessionId sessionId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Initialization must run before the disposal check and before opening a connection, so
        // the schema exists for the first query.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();

        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using SqliteCommand command = CreateCommand(
            connection,
            null,
            SelectSystemGapsSql,
            selected => selected.Parameters.AddWithValue("$session", sessionId.Value));
        await using SqliteDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return ReadSystemGap(reader);
        }
    }
    /// <summary>
    /// Loads the ledger entries for the requested local days. An empty or all-duplicate key set
    /// returns the empty snapshot without touching the database.
    /// </summary>
    private async ValueTask<SoundResponseDailyLimitSnapshot> SelectSoundResponseDailyLimitAsync(
        IReadOnlyCollection<SoundResponseDailyLimitKey> keys,
        int maxEntries,
        CancellationToken cancellationToken)
    {
        // Duplicate keys are removed first so each day contributes one predicate and one parameter
        // pair.
        SoundResponseDailyLimitKey[] selected = keys.Distinct().ToArray();
        if (selected.Length == 0)
        {
            return SoundResponseDailyLimitSnapshot.Empty;
        }

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();

        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        List<string> predicates = [];
        // Each key becomes its own parameter pair, so key values never enter the SQL text; two
        // keys give "$offset0/$date0 OR $offset1/$date1".
        for (int index = 0; index < selected.Length; index++)
        {
            SoundResponseDailyLimitKey key = selected[index];
            // A day is identified by both the offset and the local date key, so the same date
            // under two offsets gives two separate rows.
            predicates.Add(
                $"(timezoneOffsetSeconds = $offset{index} AND localDateKey = $date{index})");
            _ = command.Parameters.AddWithValue($"$offset{index}", key.TimezoneOffsetSeconds);
            _ = command.Parameters.AddWithValue($"$date{index}", key.LocalDateKey);
        }

        // The row cap is applied in SQL, so with more matching days than maxEntries the later rows
        // in offset-then-date order are dropped silently.
        _ = command.Parameters.AddWithValue("$maxEntries", maxEntries);
        command.CommandText = $"""
            SELECT timezoneOffsetSeconds,
                   localDateKey,
                   acceptedPostCount,
                   acceptedPreDelayReservationCount,
                   dailyExposureTotalMetric,
                   dailyExposureDurabilityState,
                   lastActivityConfirmedAt,
                   updatedAt,
                   version
            FROM sound_response_daily_limit
            WHERE {string.Join(" OR ", predicates)}
            ORDER BY timezoneOffsetSeconds, localDateKey
            LIMIT $maxEntries;
            """;
        List<SoundResponseDailyLimitLedgerEntry> entries = [];
        await using SqliteDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column ordinals follow the SELECT list order; reordering the columns there requires
            // changing these indexes.
            entries.Add(new SoundResponseDailyLimitLedgerEntry(
                new SoundResponseDailyLimitKey(
                    reader.GetInt32(0),
                    reader.GetString(1)),
                new SoundResponseDailyLimitCounters(
                    reader.GetInt32(2),
                    reader.GetInt32(3),
                    SoundResponseDailyLimitExposureTotal.FromMetric(reader.GetDouble(4))),
                (SoundResponseDailyLimitExposureDurabilityState)reader.GetInt32(5),
                ParseRequiredInstant(reader.GetString(6)),
                ParseRequiredInstant(reader.GetString(7)),
                ValidateStoredVersion(reader.GetInt64(8), nameof(reader.GetInt64))));
        }

        return new SoundResponseDailyLimitSnapshot(entries);
    }
}
