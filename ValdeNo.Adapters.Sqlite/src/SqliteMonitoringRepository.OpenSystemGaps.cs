/*
 * Streams system gap rows from the SQLite store as an async sequence. It initializes the store,
 * checks for disposal, opens a connection and runs one query with the Active lifecycle state bound
 * as a parameter, mapping each row through ReadSystemGap. As an async iterator, none of this runs
 * until enumeration starts, and the connection, command and reader stay open until enumeration
 * ends.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Events;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Review;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Export;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Storage;
using ValdeNo.Core;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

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
    /// The EnumeratorCancellation attribute lets a token supplied through WithCancellation reach
    /// this body, as well as one passed directly.
    /// </summary>
    public async IAsyncEnumerable<SystemGap> GetOpenSystemGapsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);

        // This check runs after the initialization await, so a disposal that began during it is
        // still caught before any connection opens.
        ThrowIfDisposalStarted();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(
            connection,
            null,
            SelectOpenSystemGapsSql,
            command => Add(command, "$activeState", (int)MonitoringLifecycleState.Active));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Each row is yielded as soon as it is read, so a caller that stops early leaves the
            // remaining rows unread, and the await using declarations then dispose the reader,
            // command and connection.
            yield return ReadSystemGap(reader);
        }
    }
}
