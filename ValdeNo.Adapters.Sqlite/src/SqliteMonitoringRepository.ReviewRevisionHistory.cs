/*
 * Loads the full user-review revision history of one event. It reads the stored rows and builds
 * each revision inside one transaction on one connection. The method buffers every result before
 * it yields the first one. The transaction has therefore committed or rolled back before the
 * caller sees any revision.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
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
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    private async IAsyncEnumerable<EventReviewRevision> GetRevisionHistoryAsync(
        NoiseEventId eventId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // An empty identifier is rejected before initialization or any database work takes place.
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException("A user-review history lookup requires a non-empty event identifier.", nameof(eventId));
        }

        // Initialization runs first, then the disposal check, so no connection is opened on a
        // repository that has begun shutting down.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var revisions = new List<EventReviewRevision>();
        using (var transaction = connection.BeginTransaction())
        {
            // Raw rows are collected first, and the reader is closed before materialization, which
            // is handed the same connection and transaction.
            var stored = new List<StoredEventReviewRevision>();
            var command = CreateCommand(connection, transaction, SelectEventReviewRevisionsSql, sqliteCommand =>
            {
                // The identifier is bound as text in hyphenated "D" form. It matches a stored text
                // value only if that value uses the same form.
                sqliteCommand.Parameters.AddWithValue("$eventId", eventId.Value.ToString("D"));
            });
            await using (command)
            {
                var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                await using (reader)
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        stored.Add(ReadStoredEventReviewRevision(reader));
                    }
                }
            }

            foreach (var value in stored)
            {
                // This guards against a query that returns rows for another event. One such row
                // aborts the whole history instead of being skipped.
                if (value.EventId != eventId)
                {
                    throw new InvalidDataException("An event-review history query returned a revision for another event.");
                }

                revisions.Add(await MaterializeEventReviewRevisionAsync(connection, transaction, value, cancellationToken).ConfigureAwait(false));
            }

            // The commit comes only after every revision has been built. An exception raised
            // earlier disposes the transaction without committing it.
            transaction.Commit();
        }

        foreach (var revision in revisions)
        {
            yield return revision;
        }
    }
}
