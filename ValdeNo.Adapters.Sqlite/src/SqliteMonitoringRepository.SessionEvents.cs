/*
 * Streams the noise events stored for one monitoring session out of SQLite. It reads the event
 * rows and turns each into a NoiseEvent, all inside one transaction on one connection. It commits
 * before handing out any result, then yields the buffered list, so the caller receives fully built
 * events. The repository is initialized, and disposal is checked, before any connection is opened.
 */
using System.Runtime.CompilerServices;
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
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    public async IAsyncEnumerable<NoiseEvent> GetEventsAsync(
        MonitoringSessionId sessionId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var events = new List<NoiseEvent>();
        using (var transaction = connection.BeginTransaction())
        {
            // Every row is read and the reader disposed before any materialization starts, so the
            // per-event work never runs while this reader is still open.
            var storedEvents = new List<StoredEvent>();
            await using (var command = CreateCommand(
                connection,
                transaction,
                SelectEventsSql,
                command => Add(command, "$sessionId", ToId(sessionId))))
            {
                await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        storedEvents.Add(ReadStoredEvent(reader));
                    }
                }
            }

            foreach (var storedEvent in storedEvents)
            {
                // Materialization gets the same connection and transaction, so its own reads share
                // the transaction with the event query.
                events.Add(await MaterializeEventAsync(connection, transaction, storedEvent, cancellationToken).ConfigureAwait(false));
            }

            // The commit comes before the first yield, so a slow consumer does not hold the
            // transaction open. The connection stays open until the enumeration finishes or is
            // disposed.
            transaction.Commit();
        }

        // Events come out in the order the query returned them. A session with no rows yields
        // nothing.
        foreach (var noiseEvent in events)
        {
            yield return noiseEvent;
        }
    }
}
