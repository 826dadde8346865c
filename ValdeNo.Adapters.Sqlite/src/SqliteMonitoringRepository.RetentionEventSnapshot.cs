/*
 * Reads every stored retention event from SQLite and yields them as a fully buffered sequence. One
 * transaction covers the raw row scan and the per-event materialization, and nothing is yielded
 * until that transaction commits.
 */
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
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    public async IAsyncEnumerable<StorageRetentionEvent> ReadRetentionEventsAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Iterator bodies run lazily, so initialization and the disposal check happen on the first
        // enumeration rather than when the method is called.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var records = new List<StorageRetentionEvent>();

        // The row scan and every materialization query share this transaction, so they all read
        // the same database state.
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            var storedEvents = new List<StoredRetentionEvent>();

            // The reader is disposed before materialization starts, so follow-up commands on this
            // connection never run while it is still open.
            await using (SqliteCommand command = CreateCommand(connection, transaction, SelectRetentionEventsSql))
            {
                await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    storedEvents.Add(ReadStoredRetentionEvent(reader));
                }
            }

            foreach (StoredRetentionEvent storedEvent in storedEvents)
            {
                records.Add(await MaterializeRetentionEventAsync(connection, transaction, storedEvent, cancellationToken).ConfigureAwait(false));
            }

            // With no rows the transaction still commits, and the caller gets an empty sequence.
            transaction.Commit();
        }

        // Consumer code runs only after the commit, though the connection stays open until
        // enumeration ends or is disposed.
        foreach (StorageRetentionEvent record in records)
        {
            yield return record;
        }
    }
}
