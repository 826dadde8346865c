/*
 * Defines private positional records nested in the repository partial class. They group the values
 * for a home-activity declaration, a link from a declaration to an event review revision, a
 * monitoring lifecycle state, and a lifecycle audit operation. Being sealed records, they compare
 * by value and cannot be changed after construction.
 */
using System.Collections.Immutable;
using System.IO.Compression;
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
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Holds the declaration time twice: as a UTC wall-clock value, and as a monotonic timestamp
    /// paired with its monotonic epoch identifier.
    /// </summary>
    private sealed record StoredHomeActivityDeclaration(
        HomeActivityDeclarationId Id,
        MonitoringSessionId SessionId,
        DateTimeOffset DeclaredAtUtc,
        MonotonicTimestamp DeclaredAt,
        MonotonicEpochId MonotonicEpoch,
        HomeActivityDeclarationScopeKind Scope,
        string Actor,
        AuditEntryId AuditId);

    /// <summary>
    /// Ties one declaration to one noise event and one review revision, along with an audit entry
    /// identifier.
    /// </summary>
    private sealed record StoredHomeActivityReviewLink(
        HomeActivityDeclarationId DeclarationId,
        NoiseEventId EventId,
        EventReviewRevisionId RevisionId,
        AuditEntryId AuditId);

    /// <summary>
    /// Both end times, wall-clock and monotonic, are nullable and sit beside a recovery
    /// observation.
    /// </summary>
    private sealed record StoredLifecycle(
        MonitoringLifecycleState State,
        DateTimeOffset? EndedAtUtc,
        MonotonicTimestamp? EndedAt,
        RecoveryObservation RecoveryObservation);

    /// <summary>
    /// Names the audited entity by a kind plus a raw Guid instead of a typed identifier, with a
    /// string operation key.
    /// </summary>
    private sealed record StoredLifecycleAuditOperation(
        string OperationKey,
        LifecycleAuditEntityKind EntityKind,
        Guid EntityId,
        AuditAction LifecycleAction,
        AuditEntryId AuditId);
}
