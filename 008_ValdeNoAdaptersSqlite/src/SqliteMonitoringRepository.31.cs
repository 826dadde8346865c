using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Audit;
using ValdeNo.Application.Events;
using ValdeNo.Application.Identity;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.Export;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Storage;
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Contamination;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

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
    /// Streams pending outbox rows straight from an open reader, so the connection stays open until
    /// the caller finishes or stops enumerating.
    /// </summary>
    public async IAsyncEnumerable<EventOutboxItem> ListPendingAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Schema setup runs before the disposal check, and both run when enumeration starts, not
        // when the method is called.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, null, SelectPendingEventOutboxSql, c =>
        {
            Add(c, "$pendingState", (int)EventOutboxState.Pending);
        });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return ReadEventOutboxItem(reader);
        }
    }

    public async IAsyncEnumerable<StorageRetentionEvent> ListExpiredAsync(
        DateTimeOffset olderThan,
        int limit,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        var cutoff = olderThan.ToUniversalTime().ToString("O");
        // The connection is not in a using yet: if starting the transaction fails, the catch below
        // must dispose it, or it would leak.
        var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        SqliteTransaction transaction;
        try
        {
            transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // From here on, the connection and transaction are disposed together once enumeration ends
        // or is abandoned.
        await using (connection)
        await using (transaction)
        {
            // All expired rows are read into memory first, because each event's sources are loaded
            // with further commands on this same connection.
            var storedEvents = new List<StoredRetentionEvent>();
            await using (var command = CreateCommand(connection, transaction, SelectExpiredEventsSql, c =>
            {
                Add(c, "$cutoff", cutoff);
                Add(c, "$limit", limit);
            }))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    storedEvents.Add(ReadRetentionEvent(reader));
                }
            }

            var events = new List<StorageRetentionEvent>(storedEvents.Count);
            foreach (var storedEvent in storedEvents)
            {
                // Sources load inside the same transaction, so each event and its files come from
                // one consistent view of the database.
                var sources = await LoadRetentionSourcesAsync(connection, transaction, storedEvent, cancellationToken)
                    .ConfigureAwait(false);
                events.Add(new StorageRetentionEvent(
                    storedEvent.Event,
                    sources,
                    storedEvent.PreviousFingerprint is null
                        ? null
                        : StorageRetentionFingerprint.Create(storedEvent.PreviousFingerprint)));
            }

            // Committing before the first yield means no transaction stays open while the caller
            // deletes recordings between items.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            foreach (var retentionEvent in events)
            {
                yield return retentionEvent;
            }
        }
    }
}
