/*
 * Streams the monitoring sessions that the query reports as open, reading them lazily from a fresh
 * SQLite connection. Nothing runs until the caller starts enumerating, and rows are produced one
 * at a time as it advances.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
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
    /// The EnumeratorCancellation attribute lets a token given through WithCancellation reach every
    /// awaited step here. The connection, command and reader stay open until enumeration finishes
    /// or is disposed.
    /// </summary>
    public async IAsyncEnumerable<MonitoringSession> GetOpenSessionsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // This check runs after initialization, so an enumeration started while disposal is under
        // way throws instead of opening a new connection.
        ThrowIfDisposalStarted();

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, null, SelectOpenSessionsSql, target =>
        {
            Add(target, "$activeState", 0);
        });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Each row is mapped only when the caller asks for the next item. Stopping early
            // disposes the reader, command and connection at that point.
            yield return ReadSession(reader);
        }
    }
}
