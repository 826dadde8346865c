/*
 * Declares three private immutable records inside the SQLite repository, each grouping values kept
 * for one event: its full stored data, its evidence journal header, or its retention facts. Being
 * records, they compare by value, and being private and nested, only code in this partial class
 * can create or read them.
 */
using System.Collections.Immutable;
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.Classification;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Storage;
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;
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
    /// Each end of the event is held twice, as a UTC wall-clock time and as a monotonic timestamp;
    /// device, calibration and rule snapshots travel with it, while extra metadata stays an
    /// unparsed JSON string.
    /// </summary>
    private sealed record StoredEvent(
        NoiseEventId Id,
        MonitoringSessionId SessionId,
        DateTimeOffset StartedAtUtc,
        DateTimeOffset EndedAtUtc,
        MonotonicTimestamp StartedAt,
        MonotonicTimestamp EndedAt,
        EventLevelSummary Levels,
        ValdeNo.Core.Devices.AudioDeviceSnapshot Device,
        ValdeNo.Core.Calibration.CalibrationState Calibration,
        ValdeNo.Core.Rules.NoiseRuleSnapshot Rules,
        string MetadataJson);

    /// <summary>
    /// Ties an event and session to one operation id, with a protocol version and a planned segment
    /// count.
    /// </summary>
    private sealed record StoredEvidenceJournalHeader(
        NoiseEventId EventId,
        MonitoringSessionId SessionId,
        Guid OperationId,
        int ProtocolVersion,
        int PlannedSegmentCount);

    /// <summary>
    /// The recycle-bin entry time is nullable, unlike the other fields.
    /// </summary>
    private sealed record StoredRetentionEvent(
        NoiseEventId EventId,
        DateTimeOffset EndedAtUtc,
        long StoredEvidenceBytes,
        StorageEvidenceState State,
        bool IsLocked,
        DateTimeOffset? RecycleBinEnteredAtUtc);
}
