/*
 * Declares the full set of persistence interfaces the repository class implements and gives its
 * other parts one shared way to format identifiers. Each identifier type with an overload here,
 * and any raw Guid through ToCompactId, is written to SQLite text columns in the compact "N" form.
 * ReadGuid parses that same form back.
 */
using Microsoft.Data.Sqlite;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository :
    IMonitoringRepository,
    IAuditOperationLookup,
    ValdeNo.Application.Events.IEventEvidenceJournalRepository,
    ValdeNo.Application.Storage.IStorageRetentionRepository,
    ValdeNo.Application.Monitoring.IMonitoringLifecycleRecoveryRepository,
    IMonitoringLifecycleAuditRepository,
    ValdeNo.Application.Events.IEventTerminalCommitRepository,
    ValdeNo.Application.Classification.IEventClassificationRevisionRepository,
    ValdeNo.Application.Review.IEventReviewRevisionRepository,
    ValdeNo.Application.Review.IHomeActivityDeclarationRepository,
    ValdeNo.Application.Export.IExportSnapshotRepository,
    ValdeNo.Application.Monitoring.IMonitoringContaminationPersistenceRepository,
    ValdeNo.Application.SoundResponse.Persistence.ISoundResponsePersistenceRepository,
    ValdeNo.Application.SoundResponse.Runtime.ISoundResponseDailyLimitLedger,
    ValdeNo.Application.Statistics.IMonitoredHighNoiseOccurrenceRepository,
    ValdeNo.Application.Statistics.IMonitoredHighNoiseOccurrenceDurableSpool,
    ValdeNo.Application.Statistics.IMonitoredLevelMinuteAggregateRepository,
    IDisposable,
    IAsyncDisposable
{
    /// <summary>
    /// Each overload unwraps the identifier's Value and formats it with "N", the same compact text
    /// ToCompactId produces for a raw Guid. Stored keys are later compared with ordinal string
    /// equality, so every writer must use this one form.
    /// </summary>
    private static string ToId(MonitoringSessionId value) => value.Value.ToString("N");
    private static string ToId(NoiseEventId value) => value.Value.ToString("N");
    private static string ToId(EventClassificationRevisionId value) => value.Value.ToString("N");
    private static string ToId(ValdeNo.Application.Review.EventReviewRevisionId value) => value.Value.ToString("N");
    private static string ToId(ValdeNo.Application.Review.HomeActivityDeclarationId value) => value.Value.ToString("N");
    private static string ToId(SystemGapId value) => value.Value.ToString("N");
    private static string ToId(AuditEntryId value) => value.Value.ToString("N");
    private static string ToId(EvidenceId value) => value.Value.ToString("N");
    /// <summary>
    /// Used for raw Guid properties that have no wrapper type. Guid "N" formatting yields 32
    /// lowercase hex digits with no hyphens or braces, so exact ordinal comparisons against stored
    /// ids hold.
    /// </summary>
    private static string ToCompactId(Guid value) => value.ToString("N");
}
