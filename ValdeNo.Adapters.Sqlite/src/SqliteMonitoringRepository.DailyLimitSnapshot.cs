/*
 * Reads the activation ledger rows for a bounded set of daily-limit keys from SQLite and returns
 * them as a snapshot. Keys are deduplicated and validated first, then one parameterized query
 * combines a clause per key with OR. The query asks for one row more than the caller's bound, so
 * an overflow is detected rather than silently truncated. Each row is rebuilt into a key plus
 * operation id, and malformed stored data surfaces as InvalidDataException.
 */
using System.Globalization;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Diagnostics;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    public async ValueTask<SoundResponseDailyLimitSnapshot> GetDailyLimitSnapshotAsync(
        IReadOnlyCollection<SoundResponseDailyLimitKey> keys,
        int maxEntries,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // A bound of zero, a negative bound or one above 10,000 throws before any database work.
        if (maxEntries is < 1 or > 10_000)
            throw new ArgumentOutOfRangeException(nameof(maxEntries), "Daily-limit snapshot bounds must be in [1, 10000].");

        // Deduplication uses the key type's equality, so repeated keys add no extra clauses or
        // parameters.
        SoundResponseDailyLimitKey[] requested = keys.Distinct().ToArray();
        // Each key adds four parameters, so this cap also limits the size of the generated SQL.
        if (requested.Length > SqliteMonitoringRepository.MaximumContaminationReadEventIds)
            throw new ArgumentOutOfRangeException(nameof(keys), "Daily-limit snapshot key requests must be bounded.");

        foreach (SoundResponseDailyLimitKey key in requested)
            key.Validate();

        // Initialization runs before the empty check, so an empty request still initializes, then
        // returns an empty snapshot without opening a connection.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        if (requested.Length == 0)
            return new SoundResponseDailyLimitSnapshot();

        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var predicate = new System.Text.StringBuilder();
        await using SqliteCommand command = connection.CreateCommand();
        for (int index = 0; index < requested.Length; index++)
        {
            if (index != 0)
                predicate.Append(" OR ");

            // Only fixed text and the loop index enter the SQL. For example, key 0 binds $ruleId0
            // through $timeZone0 and key 1 binds $ruleId1 onward, while the values themselves go
            // in as parameters.
            predicate.Append("(rule_id=$ruleId").Append(index)
                .Append(" AND rule_revision=$ruleRevision").Append(index)
                .Append(" AND local_date=$localDate").Append(index)
                .Append(" AND windows_timezone_id=$timeZone").Append(index)
                .Append(')');
            SoundResponseDailyLimitKey key = requested[index];
            Add(command, "$ruleId" + index, ToCompactId(key.RuleId));
            Add(command, "$ruleRevision" + index, key.RuleRevision);
            // Dates are matched as invariant yyyy-MM-dd text, the same format the reader requires
            // when parsing rows back.
            Add(command, "$localDate" + index, key.LocalDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Add(command, "$timeZone" + index, key.WindowsTimeZoneId);
        }
        // The ORDER BY makes the snapshot order independent of the order in which keys were
        // requested.
        command.CommandText = "SELECT rule_id,rule_revision,local_date,windows_timezone_id,operation_id " +
            "FROM sound_response_daily_limit_ledger WHERE " + predicate +
            " ORDER BY rule_id,rule_revision,local_date,windows_timezone_id,operation_id LIMIT $limit;";
        // With maxEntries 3 the query may return a fourth row, and that row makes the loop throw
        // instead of returning a partial snapshot.
        Add(command, "$limit", maxEntries + 1);
        var entries = new List<SoundResponseDailyLimitLedgerEntry>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (entries.Count == maxEntries)
                throw new InvalidDataException("Daily activation ledger exceeds the requested bounded snapshot.");

            // Stored dates not in exactly this format are treated as corrupt data.
            if (!DateOnly.TryParseExact(ReadRequiredString(reader, "local_date"),
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly localDate))
                throw new InvalidDataException("Stored daily-limit local date is not canonical.");

            try
            {
                entries.Add(new SoundResponseDailyLimitLedgerEntry(
                    new SoundResponseDailyLimitKey(
                        ReadGuid(reader, "rule_id"),
                        ReadInt32(reader, "rule_revision"),
                        localDate,
                        ReadRequiredString(reader, "windows_timezone_id")),
                    ReadGuid(reader, "operation_id")));
            }
            catch (ArgumentException exception)
            {
                // Argument errors raised while rebuilding a key or entry from stored values are
                // reported as data corruption, with the original kept as the inner exception.
                throw new InvalidDataException("Stored daily-limit ledger row is invalid.", exception);
            }
        }

        return new SoundResponseDailyLimitSnapshot(entries);
    }
}
