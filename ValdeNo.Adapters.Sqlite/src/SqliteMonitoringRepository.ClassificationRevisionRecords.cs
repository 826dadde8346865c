/*
 * Declares two private, immutable positional record types inside the repository partial class: one
 * for a stored event classification revision and one for a raw classification frame. They hold
 * data only, with no logic beyond what C# records generate. Because they are private and nested,
 * only code inside this partial class can construct or read them. Their shapes can therefore
 * change without touching the repository's public interfaces.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using System.Collections.Immutable;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Application.Classification;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Each wall-clock instant is paired with a monotonic timestamp, and the revision also keeps
    /// several monotonic epoch ids. The canonical payload JSON sits beside a SHA-256 string. As a
    /// record, two instances are equal only when every positional value matches, including all
    /// strings and doubles.
    /// </summary>
    private sealed record StoredEventClassificationRevision(
        ValdeNo.Core.Monitoring.EventClassificationRevisionId Id,
        ValdeNo.Core.Monitoring.NoiseEventId EventId,
        int RevisionNumber,
        DateTimeOffset CreatedAtUtc,
        ValdeNo.Core.Time.MonotonicTimestamp CreatedAt,
        ValdeNo.Core.Time.MonotonicEpochId CreatedMonotonicEpoch,
        ValdeNo.Core.Time.MonotonicEpochId SourceMonotonicEpoch,
        ValdeNo.Application.Classification.ClassificationRevisionAvailability Availability,
        string FailureReason,
        DateTimeOffset AnalyzedAtUtc,
        ValdeNo.Core.Time.MonotonicTimestamp AnalyzedAt,
        ValdeNo.Core.Time.MonotonicEpochId AnalyzedMonotonicEpoch,
        string ModelVersion,
        string MappingVersion,
        string MappingSourceProvenance,
        string AggregationVersion,
        string ClassifierAdapter,
        string ModelAssetSha256,
        string ModelAssetProvenance,
        string MappingAssetSha256,
        string MappingAssetProvenance,
        long FrameStrideTicks,
        int SmoothingWindowFrames,
        int MinimumSmoothedWindows,
        double MinimumEventConfidence,
        double EventHighPercentile,
        ValdeNo.Application.Classification.ClassificationAvailability DecisionAvailability,
        ValdeNo.Application.Classification.ProductSoundCategory DecisionCategory,
        double DecisionConfidence,
        double DecisionMedianConfidence,
        double DecisionHighPercentileConfidence,
        int DecisionContributingWindowCount,
        string DecisionExplanation,
        string CanonicalPayloadJson,
        string CanonicalPayloadSha256);

    /// <summary>
    /// The source coverage window is stored as a start and an exclusive end, each as a UTC offset
    /// and as a monotonic timestamp. A frame therefore covers from its start up to, but not
    /// including, its end. The record compares by value across all ten fields.
    /// </summary>
    private sealed record StoredEventClassificationRawFrame(
        int Ordinal,
        string FrameId,
        DateTimeOffset ObservedAtUtc,
        ValdeNo.Core.Time.MonotonicTimestamp ObservedAt,
        DateTimeOffset SourceCoverageStartUtc,
        ValdeNo.Core.Time.MonotonicTimestamp SourceCoverageStart,
        DateTimeOffset SourceCoverageEndExclusiveUtc,
        ValdeNo.Core.Time.MonotonicTimestamp SourceCoverageEndExclusive,
        string ModelVersion,
        string InferenceProvenance);
}
