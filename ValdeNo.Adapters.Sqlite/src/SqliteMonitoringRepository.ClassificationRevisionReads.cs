/*
 * Rebuilds a stored event classification revision from SQLite rows and proves the rebuilt object
 * reproduces the canonical payload saved with it. ReadStoredEventClassificationRevision maps one
 * header row. MaterializeEventClassificationRevisionAsync then reads the mapping entries, category
 * aggregates, raw frames with their scores, and failed frames on the caller's connection and
 * transaction. It reassembles the analysis request, decision and asset snapshot, builds the
 * revision, and compares its availability, canonical JSON and SHA-256 with the stored values.
 * Malformed rows or a mismatch surface as InvalidDataException; the constructor sets up the path,
 * connection string, spool and one-time initialization that the repository's other parts share.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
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
    private readonly object _lifecycleSync = new();
    /// <summary>
    /// A semaphore with initial and maximum count 1, so at most one caller can hold it at a time;
    /// callers must release what they acquire or every later waiter blocks.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    /// <summary>
    /// Public entry point; delegates with no fault injector, so no fault points fire.
    /// </summary>
    public SqliteMonitoringRepository(string databasePath)
        : this(databasePath, faultInjector: null)
    {
    }

    /// <summary>
    /// The fault injector may be null, as the public constructor passes; it is only stored here.
    /// </summary>
    internal SqliteMonitoringRepository(
        string databasePath,
        Action<SqliteTransactionFaultPoint>? faultInjector)
    {
        // Null, empty and whitespace-only paths are rejected before any path resolution.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // The path is resolved to an absolute path once, so the connection string and the spool
        // get the same location whatever the working directory later becomes.
        var fullPath = Path.GetFullPath(databasePath);
        _databasePath = fullPath;
        // Path.GetDirectoryName returns null for a root path such as "C:\", which has no parent
        // folder, so such a path is rejected here.
        _databaseDirectory = Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("The database path must have a parent directory.", nameof(databasePath));
        // ReadWriteCreate creates the database file if it is absent. Pooling is off, so closing a
        // connection releases the file instead of keeping it in a pool.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
        _monitoredHighNoiseOccurrenceSpool = new MonitoredHighNoiseOccurrenceFileSpool(_databasePath);
        _faultInjector = faultInjector;
        // ExecutionAndPublication runs InitializeCoreAsync at most once; concurrent first callers
        // all receive the same Task, and a faulted Task stays cached.
        _initialization = new Lazy<Task>(InitializeCoreAsync, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Rebuilds a revision from its header and its four child tables, all read with the given
    /// transaction, and rejects it unless it reproduces the stored canonical payload exactly.
    /// </summary>
    private static async Task<EventClassificationRevision> MaterializeEventClassificationRevisionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        StoredEventClassificationRevision storedRevision,
        CancellationToken cancellationToken)
    {
        // Any ArgumentException raised while building domain objects, including one from the retry
        // path, is turned into InvalidDataException by the outer catch. InvalidDataException
        // thrown inside this block is not an ArgumentException and passes through unchanged.
        try
        {
            // The four child reads run one after another on the same connection and transaction.
            // Each read returns an empty array when the revision has no rows in that table.
            var mappingEntries = await ReadEventClassificationRevisionMappingEntriesAsync(
                connection,
                transaction,
                storedRevision.Id,
                cancellationToken)
                .ConfigureAwait(false);
            var aggregates = await ReadEventClassificationRevisionAggregatesAsync(
                connection,
                transaction,
                storedRevision.Id,
                cancellationToken)
                .ConfigureAwait(false);
            var rawFrames = await ReadEventClassificationRevisionRawFramesAsync(
                connection,
                transaction,
                storedRevision.Id,
                cancellationToken)
                .ConfigureAwait(false);
            var failures = await ReadEventClassificationRevisionFailuresAsync(
                connection,
                transaction,
                storedRevision.Id,
                cancellationToken)
                .ConfigureAwait(false);
            // The first attempt passes a default, uninitialized context array. Only the retry
            // below uses a mapping whose context comes from TryRestoreKnownMappingContext.
            var mapping = new ProductLabelMapping(
                storedRevision.MappingVersion,
                storedRevision.MappingSourceProvenance,
                mappingEntries,
                default(ImmutableArray<ProductLabelContextEntry>));
            // Frame stride is stored as ticks of 100 ns each. For example, 4,800,000 ticks gives a
            // 0.48 second stride.
            var policy = new ClassificationAggregationPolicy(
                TimeSpan.FromTicks(storedRevision.FrameStrideTicks),
                storedRevision.SmoothingWindowFrames,
                storedRevision.MinimumSmoothedWindows,
                storedRevision.MinimumEventConfidence,
                storedRevision.EventHighPercentile);
            var provenance = new ClassificationProvenance(
                storedRevision.AggregationVersion,
                storedRevision.ClassifierAdapter,
                storedRevision.ModelAssetProvenance,
                storedRevision.MappingAssetProvenance);
            // Available frames and failures are merged into one sequence ordered by monotonic
            // elapsed time, then UTC ticks, then frame id by ordinal comparison. Two outcomes at
            // the same times with ids "f10" and "f9" order as "f10" first, because '1' sorts
            // before '9'. Rebuilding from the same rows always yields the same order.
            var orderedOutcomes = rawFrames.Select(static frame =>
                    ClassificationFrameOutcome.Available(frame))
                .Concat(failures.Select(static failure =>
                    ClassificationFrameOutcome.Unavailable(failure)))
                .OrderBy(static outcome => outcome.ObservedAt.Elapsed)
                .ThenBy(static outcome => outcome.ObservedAtUtc.UtcDateTime.Ticks)
                .ThenBy(static outcome => outcome.FrameId, StringComparer.Ordinal)
                .ToImmutableArray();
            // The request reuses the stored analysis timestamps and epoch rather than the current
            // time, so the rebuilt analysis is tied to when it was first made.
            var analysisRequest = new ClassificationAnalysisRequest(
                storedRevision.EventId,
                storedRevision.AnalyzedAtUtc,
                storedRevision.AnalyzedAt,
                mapping,
                policy,
                provenance,
                orderedOutcomes,
                storedRevision.AnalyzedMonotonicEpoch);
            // The decision comes straight from the stored header columns; it is not recomputed
            // from the frames here.
            var decision = new EventClassificationDecision(
                storedRevision.DecisionAvailability,
                storedRevision.DecisionCategory,
                storedRevision.DecisionConfidence,
                storedRevision.DecisionMedianConfidence,
                storedRevision.DecisionHighPercentileConfidence,
                storedRevision.DecisionContributingWindowCount,
                storedRevision.DecisionExplanation);
            var analysis = new ClassificationAnalysisDraft(
                analysisRequest,
                decision,
                aggregates,
                rawFrames,
                failures);
            var assets = new ClassificationAssetSnapshot(
                storedRevision.ModelAssetSha256,
                storedRevision.ModelAssetProvenance,
                storedRevision.MappingAssetSha256,
                storedRevision.MappingAssetProvenance);
            // The first attempt uses the mapping exactly as stored. The catch below retries only
            // when IsDeterministicAggregationMismatch accepts the exception and a known mapping
            // context can be restored. Otherwise the exception reaches the outer catch.
            EventClassificationRevision revision;
            try
            {
                revision = CreateMaterializedEventClassificationRevision(
                    storedRevision,
                    assets,
                    analysis);
            }
            catch (ArgumentException exception)
                when (IsDeterministicAggregationMismatch(exception) &&
                    TryRestoreKnownMappingContext(
                        storedRevision,
                        mappingEntries,
                        out var compatibilityMapping))
            {
                // The retry changes only the mapping. Policy, provenance, ordered outcomes,
                // decision, aggregates, frames and failures are identical to the first attempt.
                var compatibilityAnalysis = new ClassificationAnalysisDraft(
                    new ClassificationAnalysisRequest(
                        storedRevision.EventId,
                        storedRevision.AnalyzedAtUtc,
                        storedRevision.AnalyzedAt,
                        compatibilityMapping,
                        policy,
                        provenance,
                        orderedOutcomes,
                        storedRevision.AnalyzedMonotonicEpoch),
                    decision,
                    aggregates,
                    rawFrames,
                    failures);
                revision = CreateMaterializedEventClassificationRevision(
                    storedRevision,
                    assets,
                    compatibilityAnalysis);
            }

            // A successfully built revision must still match the stored availability, canonical
            // JSON and SHA-256 character for character (ordinal). Any single differing character
            // rejects the row.
            if (revision.Availability != storedRevision.Availability ||
                !string.Equals(
                    revision.CanonicalPayloadJson,
                    storedRevision.CanonicalPayloadJson,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    revision.CanonicalPayloadSha256,
                    storedRevision.CanonicalPayloadSha256,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Stored event classification revision does not match its immutable canonical payload.");
            }

            return revision;
        }
        catch (ArgumentException exception)
        {
            // The inner exception is kept, so the original validation message survives the
            // conversion to InvalidDataException.
            throw new InvalidDataException(
                "Stored event classification revision is invalid.",
                exception);
        }
    }

    /// <summary>
    /// Both the first attempt and the retry call this, so they differ only in the analysis draft
    /// they pass.
    /// </summary>
    private static EventClassificationRevision CreateMaterializedEventClassificationRevision(
        StoredEventClassificationRevision storedRevision,
        ClassificationAssetSnapshot assets,
        ClassificationAnalysisDraft analysis)
    {
            return new EventClassificationRevision(
                storedRevision.Id,
                storedRevision.RevisionNumber,
                storedRevision.CreatedAtUtc,
                storedRevision.CreatedAt,
                storedRevision.CreatedMonotonicEpoch,
                storedRevision.SourceMonotonicEpoch,
                assets,
                analysis,
                storedRevision.FailureReason);
    }

    /// <summary>
    /// Reads mapping entries in query order. Each row's ordinal is checked against a counter that
    /// starts at 0 and rises by one per row. With rows 0, 1, 3, the third row is checked against 2.
    /// </summary>
    private static async Task<ImmutableArray<ProductLabelMappingEntry>> ReadEventClassificationRevisionMappingEntriesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        EventClassificationRevisionId revisionId,
        CancellationToken cancellationToken)
    {
        var entries = ImmutableArray.CreateBuilder<ProductLabelMappingEntry>();
        await using var command = CreateCommand(
            connection,
            transaction,
            SelectEventClassificationRevisionMappingEntriesSql,
            command => Add(command, "$revisionId", ToId(revisionId)));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var expectedOrdinal = 0;
        // List position in the result equals the checked ordinal, so later code can rely on index
        // i holding ordinal i.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            EnsureSequentialOrdinal(
                ReadInt32(reader, "ordinal"),
                expectedOrdinal,
                "classification mapping entry");
            entries.Add(new ProductLabelMappingEntry(
                ReadInt32(reader, "source_class_index"),
                ReadRequiredString(reader, "source_label"),
                ReadEnum<ProductSoundCategory>(reader, "category")));
            expectedOrdinal++;
        }

        return entries.ToImmutable();
    }

    /// <summary>
    /// Reads category aggregates with the same counter check as the mapping entries. The
    /// confidences are stored as text and parsed with ParseDouble, which is given the column name.
    /// </summary>
    private static async Task<ImmutableArray<EventCategoryAggregate>> ReadEventClassificationRevisionAggregatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        EventClassificationRevisionId revisionId,
        CancellationToken cancellationToken)
    {
        var aggregates = ImmutableArray.CreateBuilder<EventCategoryAggregate>();
        await using var command = CreateCommand(
            connection,
            transaction,
            SelectEventClassificationRevisionAggregatesSql,
            command => Add(command, "$revisionId", ToId(revisionId)));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var expectedOrdinal = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            EnsureSequentialOrdinal(
                ReadInt32(reader, "ordinal"),
                expectedOrdinal,
                "classification category aggregate");
            aggregates.Add(new EventCategoryAggregate(
                ReadEnum<ProductSoundCategory>(reader, "category"),
                ReadInt32(reader, "contributing_window_count"),
                SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "median_confidence"), "median_confidence"),
                SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "high_percentile_confidence"), "high_percentile_confidence")));
            expectedOrdinal++;
        }

        return aggregates.ToImmutable();
    }

    /// <summary>
    /// Runs two queries. The first loads frame headers and checks their ordinals from 0 upward. The
    /// second attaches scores to frames by frame ordinal. The result keeps frame-ordinal order.
    /// </summary>
    private static async Task<ImmutableArray<RawClassificationFrame>> ReadEventClassificationRevisionRawFramesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        EventClassificationRevisionId revisionId,
        CancellationToken cancellationToken)
    {
        var storedFrames = new List<StoredEventClassificationRawFrame>();
        // The scoped await using blocks dispose this reader and command before the score query
        // runs.
        await using (var command = CreateCommand(
            connection,
            transaction,
            SelectEventClassificationRevisionRawFramesSql,
            command => Add(command, "$revisionId", ToId(revisionId))))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            var expectedOrdinal = 0;
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var ordinal = ReadInt32(reader, "ordinal");
                EnsureSequentialOrdinal(
                    ordinal,
                    expectedOrdinal,
                    "classification raw frame");
                storedFrames.Add(new StoredEventClassificationRawFrame(
                    ordinal,
                    ReadRequiredString(reader, "frame_id"),
                    SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "observed_at_utc_ticks")),
                    SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "observed_at_monotonic_ticks")),
                    SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "source_coverage_start_utc_ticks")),
                    SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "source_coverage_start_monotonic_ticks")),
                    SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "source_coverage_end_exclusive_utc_ticks")),
                    SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "source_coverage_end_exclusive_monotonic_ticks")),
                    ReadRequiredString(reader, "model_version"),
                    ReadRequiredString(reader, "inference_provenance")));
                expectedOrdinal++;
            }
        }

        // Every frame gets an empty score builder up front, so a frame with no score rows still
        // ends up with an empty score array. The sequential ordinal check above makes the keys
        // unique before Dictionary.Add sees them.
        var scoresByFrameOrdinal = new Dictionary<int, ImmutableArray<RawClassifierScore>.Builder>();
        foreach (var frame in storedFrames)
            scoresByFrameOrdinal.Add(frame.Ordinal, ImmutableArray.CreateBuilder<RawClassifierScore>());

        await using (var command = CreateCommand(
            connection,
            transaction,
            SelectEventClassificationRevisionRawScoresSql,
            command => Add(command, "$revisionId", ToId(revisionId))))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            // Holds one score-ordinal counter per frame, so scores of different frames may
            // interleave as long as each frame's own ordinals run 0, 1, 2. For rows (frame 0, 0),
            // (frame 1, 0), (frame 0, 1), each row is checked against the expected value for its
            // own frame.
            var nextScoreOrdinalByFrame = new Dictionary<int, int>();
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var frameOrdinal = ReadInt32(reader, "frame_ordinal");
                // A score whose frame ordinal matches no loaded frame is rejected outright; it is
                // never added to an unrelated frame.
                if (!scoresByFrameOrdinal.TryGetValue(frameOrdinal, out var scores) || scores is null)
                    throw new InvalidDataException("Stored classification raw score references a missing raw frame.");

                var scoreOrdinal = ReadInt32(reader, "ordinal");
                // The first score seen for a frame has no counter yet, so it is checked against 0.
                var expectedScoreOrdinal = nextScoreOrdinalByFrame.TryGetValue(frameOrdinal, out var nextOrdinal)
                    ? nextOrdinal
                    : 0;
                EnsureSequentialOrdinal(
                    scoreOrdinal,
                    expectedScoreOrdinal,
                    "classification raw score");
                // The counter is advanced from the expected value, not the read one, so the next
                // row of this frame is checked against the next position.
                nextScoreOrdinalByFrame[frameOrdinal] = expectedScoreOrdinal + 1;
                scores.Add(new RawClassifierScore(
                    ReadInt32(reader, "source_class_index"),
                    ReadRequiredString(reader, "source_label"),
                    SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "confidence"), "confidence")));
            }
        }

        // Frames are emitted in the order they were read, each with its scores frozen in their
        // checked order.
        var rawFrames = ImmutableArray.CreateBuilder<RawClassificationFrame>();
        foreach (var storedFrame in storedFrames)
        {
            var scores = scoresByFrameOrdinal[storedFrame.Ordinal];
            rawFrames.Add(new RawClassificationFrame(
                storedFrame.FrameId,
                storedFrame.ObservedAtUtc,
                storedFrame.ObservedAt,
                storedFrame.SourceCoverageStartUtc,
                storedFrame.SourceCoverageStart,
                storedFrame.SourceCoverageEndExclusiveUtc,
                storedFrame.SourceCoverageEndExclusive,
                storedFrame.ModelVersion,
                storedFrame.InferenceProvenance,
                scores.ToImmutable()));
        }

        return rawFrames.ToImmutable();
    }

    /// <summary>
    /// Reads failed frames with the same 0-based ordinal counter check. Each row carries the same
    /// time and coverage columns as a raw frame, plus a required failure reason.
    /// </summary>
    private static async Task<ImmutableArray<ClassificationFrameFailure>> ReadEventClassificationRevisionFailuresAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        EventClassificationRevisionId revisionId,
        CancellationToken cancellationToken)
    {
        var failures = ImmutableArray.CreateBuilder<ClassificationFrameFailure>();
        await using var command = CreateCommand(
            connection,
            transaction,
            SelectEventClassificationRevisionFailuresSql,
            command => Add(command, "$revisionId", ToId(revisionId)));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var expectedOrdinal = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            EnsureSequentialOrdinal(
                ReadInt32(reader, "ordinal"),
                expectedOrdinal,
                "classification failed frame");
            failures.Add(new ClassificationFrameFailure(
                ReadRequiredString(reader, "frame_id"),
                SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "observed_at_utc_ticks")),
                SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "observed_at_monotonic_ticks")),
                SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "source_coverage_start_utc_ticks")),
                SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "source_coverage_start_monotonic_ticks")),
                SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "source_coverage_end_exclusive_utc_ticks")),
                SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "source_coverage_end_exclusive_monotonic_ticks")),
                ReadRequiredString(reader, "model_version"),
                ReadRequiredString(reader, "inference_provenance"),
                ReadRequiredString(reader, "failure_reason")));
            expectedOrdinal++;
        }

        return failures.ToImmutable();
    }

    /// <summary>
    /// Reads the plain label classifications of one event in whatever order the query returns.
    /// Unlike the revision child tables, there is no ordinal check here, and no rows yields an
    /// empty array.
    /// </summary>
    private static async Task<ImmutableArray<SoundClassification>> ReadClassificationsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        NoiseEventId eventId,
        CancellationToken cancellationToken)
    {
        var builder = ImmutableArray.CreateBuilder<SoundClassification>();
        await using var command = CreateCommand(
            connection,
            transaction,
            SelectClassificationsSql,
            command => Add(command, "$eventId", ToId(eventId)));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            builder.Add(new SoundClassification(
                ReadRequiredString(reader, "label"),
                SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "confidence"), "confidence"),
                ReadRequiredString(reader, "model_version"),
                ReadBoolean(reader, "is_unknown")));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Maps the current header row of the reader; the caller must already have advanced the reader
    /// onto a row. Created and analyzed epochs use the required reader, while the source epoch and
    /// failure reason use the non-required readers. Confidences and thresholds are parsed from
    /// text, and the canonical JSON is read through its own helper.
    /// </summary>
    private static StoredEventClassificationRevision ReadStoredEventClassificationRevision(SqliteDataReader reader)
    {
        return new StoredEventClassificationRevision(
            new EventClassificationRevisionId(ReadGuid(reader, "revision_id")),
            new NoiseEventId(ReadGuid(reader, "event_id")),
            ReadInt32(reader, "revision_number"),
            SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "created_at_utc_ticks")),
            SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "created_at_monotonic_ticks")),
            ReadRequiredMonotonicEpoch(reader, "created_monotonic_epoch_id"),
            ReadMonotonicEpoch(reader, "source_monotonic_epoch_id"),
            ReadEnum<ClassificationRevisionAvailability>(reader, "availability"),
            ReadNullableString(reader, "failure_reason"),
            SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "analyzed_at_utc_ticks")),
            SqliteEntityCodec.FromMonotonicTicks(ReadInt64(reader, "analyzed_at_monotonic_ticks")),
            ReadRequiredMonotonicEpoch(reader, "analyzed_monotonic_epoch_id"),
            ReadRequiredString(reader, "model_version"),
            ReadRequiredString(reader, "mapping_version"),
            ReadRequiredString(reader, "mapping_source_provenance"),
            ReadRequiredString(reader, "aggregation_version"),
            ReadRequiredString(reader, "classifier_adapter"),
            ReadRequiredString(reader, "model_asset_sha256"),
            ReadRequiredString(reader, "model_asset_provenance"),
            ReadRequiredString(reader, "mapping_asset_sha256"),
            ReadRequiredString(reader, "mapping_asset_provenance"),
            ReadInt64(reader, "frame_stride_ticks"),
            ReadInt32(reader, "smoothing_window_frames"),
            ReadInt32(reader, "minimum_smoothed_windows"),
            SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "minimum_event_confidence"), "minimum_event_confidence"),
            SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "event_high_percentile"), "event_high_percentile"),
            ReadEnum<ClassificationAvailability>(reader, "decision_availability"),
            ReadEnum<ProductSoundCategory>(reader, "decision_category"),
            SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "decision_confidence"), "decision_confidence"),
            SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "decision_median_confidence"), "decision_median_confidence"),
            SqliteEntityCodec.ParseDouble(ReadRequiredString(reader, "decision_high_percentile_confidence"), "decision_high_percentile_confidence"),
            ReadInt32(reader, "decision_contributing_window_count"),
            ReadRequiredString(reader, "decision_explanation"),
            ReadClassificationCanonicalPayloadJson(reader),
            ReadRequiredString(reader, "canonical_payload_sha256"));
    }
}
