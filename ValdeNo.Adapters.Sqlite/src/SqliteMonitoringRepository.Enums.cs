/*
 * Declares the enumerations for the SQLite monitoring repository: three private ones nested in the
 * partial repository class, plus internal enums for transaction fault points and evidence-layout
 * migration checkpoints, and a public migration status. Declaring a partial class that lists the
 * interfaces lets the nested enums sit beside the members in the class's other parts.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Ports;
using AppStorage = ValdeNo.Application.Storage;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository :
    IMonitoringRepository,
    IAuditOperationLookup,
    IEventEvidenceJournalRepository,
    AppStorage.IStorageRetentionRepository,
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
    /// Three members with default values 0 to 2, so an unassigned field of this type reads as
    /// Event.
    /// </summary>
    private enum ContaminationQualificationKind
    {
        Event,
        Evidence,
        Classification
    }
    private enum EventWriteDisposition
    {
        Idempotent,
        FinalizeEvidenceWrite
    }
    /// <summary>
    /// Session is pinned to 1, which makes SystemGap 2, so the default value 0 matches no named
    /// member.
    /// </summary>
    private enum LifecycleAuditEntityKind
    {
        Session = 1,
        SystemGap
    }
}
/// <summary>
/// Each member's name marks a point between two writes inside one transaction.
/// </summary>
internal enum SqliteTransactionFaultPoint
{
    AfterTerminalEventBeforeAudit,
    AfterTerminalAuditBeforeOutbox,
    AfterLifecycleTransitionBeforeAudit,
    AfterHomeActivityDeclarationAuditBeforeDeclaration,
    AfterHomeActivityReviewBeforeLink,
    AfterTerminalOutboxBeforeHomeActivityReview
}

/// <summary>
/// The values follow declaration order, 0 for JournalPrepared up to 5 for CleanupCompleted, so
/// numeric comparisons between checkpoints keep this sequence.
/// </summary>
internal enum SqliteEvidenceLayoutMigrationCheckpoint
{
    JournalPrepared,
    FileCopied,
    FilesVerified,
    DatabaseCommitted,
    BeforeCleanup,
    CleanupCompleted
}

/// <summary>
/// NoMigrationNeeded is 0, so a default or unset status reads as no migration needed rather than as
/// a failure.
/// </summary>
public enum SqliteEvidenceLayoutMigrationStatus
{
    NoMigrationNeeded,
    MigratedAndCleaned,
    CleanupPending,
    DeferredPendingEvidenceJournal,
    Blocked,
    /// <summary>
    /// The data directory could not be inspected or changed; startup must not open the store.
    /// </summary>
    ApplyFailed
}
