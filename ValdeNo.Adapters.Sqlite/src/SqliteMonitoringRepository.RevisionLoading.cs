/*
 * Loads the full revision history of one noise event from SQLite, either its classification
 * revisions or its review revisions. Both methods follow the same path: check the identifier, make
 * sure the store is initialized and not being disposed, and open a connection. Inside one
 * transaction they read the stored rows, check that each belongs to the requested event and
 * materialize it into a revision. Rows are buffered and the transaction is committed before
 * anything is yielded, so a failed load yields nothing.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Diagnostics;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Because this is an async iterator, none of the body runs until the caller starts
    /// enumerating, including the identifier check. A token passed through WithCancellation is
    /// combined with this parameter.
    /// </summary>
    public async IAsyncEnumerable<EventClassificationRevision> LoadClassificationRevisionsAsync(
        NoiseEventId eventId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The empty Guid is refused before any database work, so a default NoiseEventId fails with
        // an ArgumentException rather than producing an empty history.
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "An analysis-history lookup requires a non-empty event identifier.", nameof(eventId));
        }

        // The disposal check comes after the awaited initialization, so a disposal that starts
        // during that await is still caught before a connection is opened.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The connection stays open until enumeration finishes or the enumerator is disposed, even
        // though every read ends before the first yield.
        await using var _ = connection;
        var revisions = new List<EventClassificationRevision>();
        using (var transaction = connection.BeginTransaction())
        {
            // All rows are collected and the reader is closed before materialization starts, which
            // is handed this same connection and transaction.
            var stored = new List<StoredEventClassificationRevision>();
            var command = CreateCommand(connection, transaction, SelectEventClassificationRevisionsSql, bound =>
            {
                // The identifier is bound in the stored compact form, so it matches the stored text
                // exactly.
                bound.Parameters.AddWithValue("$eventId", ToId(eventId));
            });
            await using (command)
            {
                var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                await using (reader)
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        stored.Add(ReadStoredEventClassificationRevision(reader));
                    }
                }
            }

            foreach (var row in stored)
            {
                // A row for another event means the query or stored data is inconsistent, so the
                // whole load fails instead of yielding a mixed history.
                if (row.EventId != eventId)
                {
                    throw new InvalidDataException(
                        "An event-analysis history query returned a revision for another event.");
                }

                revisions.Add(await MaterializeEventClassificationRevisionAsync(
                        connection, transaction, row, cancellationToken)
                    .ConfigureAwait(false));
            }

            // The commit is reached only after every row is materialized. If any step throws, the
            // transaction is disposed uncommitted and nothing has been yielded.
            transaction.Commit();
        }

        // Yielding from the buffered list means a slow consumer does not hold the transaction
        // open.
        foreach (var revision in revisions)
        {
            yield return revision;
        }
    }

    /// <summary>
    /// Review revisions load the same way as classification revisions: deferred start,
    /// empty-identifier check, buffering, a per-row event check and commit before yield.
    /// </summary>
    public async IAsyncEnumerable<EventReviewRevision> LoadReviewRevisionsAsync(
        NoiseEventId eventId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "An event-review lookup requires a non-empty event identifier.", nameof(eventId));
        }

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var _ = connection;
        var revisions = new List<EventReviewRevision>();
        using (var transaction = connection.BeginTransaction())
        {
            var stored = new List<StoredEventReviewRevision>();
            var command = CreateCommand(connection, transaction, SelectEventReviewRevisionsSql, bound =>
            {
                bound.Parameters.AddWithValue("$eventId", ToId(eventId));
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

            // A mismatched row aborts the load before any review revision is yielded.
            foreach (var row in stored)
            {
                if (row.EventId != eventId)
                {
                    throw new InvalidDataException(
                        "An event-review history query returned a revision for another event.");
                }

                revisions.Add(await MaterializeEventReviewRevisionAsync(
                    connection, transaction, row, cancellationToken)
                    .ConfigureAwait(false));
            }

            transaction.Commit();
        }

        foreach (var revision in revisions)
        {
            yield return revision;
        }
    }
}
