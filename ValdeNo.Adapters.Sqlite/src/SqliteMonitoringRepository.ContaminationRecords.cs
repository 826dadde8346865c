/*
 * Declares private record types that the partial SqliteMonitoringRepository uses to carry
 * reconcile targets, per-kind table naming, and stored contamination-qualification and
 * review-revision rows; being records, they compare by value.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Buffers;
using System.Buffers.Binary;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Calibration;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.Storage;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Describes one target to reconcile: its identifier, its epoch identifier, a start and end
    /// held as raw tick counts, and a flag separating evidence targets from others.
    /// </summary>
    private sealed record ReconcileTarget(string TargetId, string EpochId, long StartsAtTicks, long EndsAtTicks, bool IsEvidence);

    /// <summary>
    /// Maps one qualification kind to the names of its qualification table, target column and link
    /// table, so each kind can be handled with the same code.
    /// </summary>
    private sealed record ContaminationQualificationStorage(
        ContaminationQualificationKind Kind,
        string QualificationTable,
        string TargetColumn,
        string LinkTable);

    /// <summary>
    /// Holds a qualification row as read back, with its idempotency fingerprint; the event
    /// identifier and classification ordinal are nullable and may be absent.
    /// </summary>
    private sealed record StoredContaminationQualification(
        string TargetId,
        MonitoringContaminationAssessment Assessment,
        DateTimeOffset QualifiedAtUtc,
        string IdempotencyFingerprint,
        string? EventId,
        int? ClassificationOrdinal);

    /// <summary>
    /// Holds a review revision as read back, keeping the canonical JSON payload beside the checksum
    /// string stored for it and the identifier of its audit entry.
    /// </summary>
    private sealed record StoredEventReviewRevision(
        EventReviewRevisionId Id,
        NoiseEventId EventId,
        int RevisionNumber,
        DateTimeOffset ReviewedAtUtc,
        UserEventReviewDisposition Disposition,
        string? Note,
        string CanonicalPayloadJson,
        string CanonicalPayloadSha256,
        AuditEntryId AuditId);
}
