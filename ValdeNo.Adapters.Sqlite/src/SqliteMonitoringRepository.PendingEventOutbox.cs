/*
 * Streams the outbox items whose delivery state is pending from the SQLite store as an
 * asynchronous sequence. Rows are read and mapped one at a time while the caller enumerates, and
 * the connection stays open until enumeration ends.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Events;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.Export;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Storage;
using ValdeNo.Application.Statistics;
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
    /// As an async iterator, nothing runs until the first MoveNextAsync. A token passed through
    /// WithCancellation reaches this parameter via EnumeratorCancellation.
    /// </summary>
    public async IAsyncEnumerable<EventOutboxItem> GetPendingEventOutboxAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Initialization is awaited before any query on the first move.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        // The await using disposals run only when enumeration completes or is abandoned, so a slow
        // consumer keeps this connection and reader open.
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, null, SelectPendingEventOutboxSql, c =>
        {
            // The pending state is bound as the enum's integer value.
            Add(c, "$pendingState", (int)EventOutboxDeliveryState.Pending);
        });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Each row is mapped as it is read, so no full result list is built.
            yield return ReadEventOutboxItem(reader);
        }
    }
}
