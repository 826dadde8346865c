/*
 * Stores event classification revisions in SQLite and reads back their canonical payload. The
 * public append methods check their argument, await InitializeAsync, then pass a callback to
 * ExecuteWriteAsync that does all reads and inserts on one connection and transaction. Inside that
 * callback the parent event, its session epoch and its evidence coverage are checked first. An
 * existing row with the same id is accepted only as an exact replay, and new revision numbers must
 * continue the per-event sequence with no gaps. The revision row is inserted first, then its
 * mapping entries, category aggregates, raw frames with their top-k scores, and frame failures;
 * the canonical JSON is stored Brotli-compressed behind a one-byte format tag.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Storage;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository
    : IMonitoringRepository,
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
    public async ValueTask AppendClassificationRevisionContaminationQualificationAsync(
        ClassificationRevisionContaminationQualification qualification,
        CancellationToken cancellationToken = default)
    {
        // Validate runs before InitializeAsync, so an invalid qualification throws before any
        // storage work starts. The whole append then goes through ExecuteWriteAsync, which
        // supplies the connection, transaction and token to the callback.
        ArgumentNullException.ThrowIfNull(qualification);
        qualification.Validate();
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The shared contamination-qualification writer is reused with the classification storage
        // descriptor and the revision id converted by ToId, so classification qualifications
        // follow the same append and idempotency path as other qualifications.
        await ExecuteWriteAsync(
                (connection, transaction, token) =>
                    AppendContaminationQualificationWithinTransactionAsync(
                        connection,
                        transaction,
                        ClassificationContaminationQualificationStorage,
                        ToId(qualification.RevisionId),
                        qualification.Overlay,
                        qualification.QualifiedAtUtc,
                        qualification.IdempotencyFingerprint,
                        token),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask AppendEventClassificationRevisionAsync(
        EventClassificationRevision revision,
        CancellationToken cancellationToken = default)
    {
        // Only a null check happens here. Every content rule (parent event, epochs, coverage,
        // replay and numbering) is enforced later inside the transaction by
        // AppendEventClassificationRevisionWithinTransactionAsync.
        ArgumentNullException.ThrowIfNull(revision);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(
                (connection, transaction, token) =>
                    AppendEventClassificationRevisionWithinTransactionAsync(
                        connection,
                        transaction,
                        revision,
                        token),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Streams revisions for one event by forwarding each item from
    /// LoadClassificationRevisionsAsync. Because the token parameter has EnumeratorCancellation, a
    /// token supplied through WithCancellation reaches the underlying load.
    /// </summary>
    public async IAsyncEnumerable<EventClassificationRevision> GetEventClassificationRevisionsAsync(
        NoiseEventId eventId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var revision in LoadClassificationRevisionsAsync(eventId, cancellationToken).ConfigureAwait(false))
        {
            yield return revision;
        }
    }

    private static void BindClassification(
        SqliteCommand command,
        NoiseEventId eventId,
        int ordinal,
        SoundClassification classification)
    {
        // The ordinal is the classification's position chosen by the caller, so rows for one event
        // can be told apart and ordered.
        Add(command, "$eventId", ToId(eventId));
        Add(command, "$ordinal", ordinal);
        Add(command, "$label", classification.Label);
        // Confidence goes through SqliteEntityCodec.FormatDouble rather than being bound as a raw
        // double, so reads must decode it with the matching codec routine.
        Add(command, "$confidence", SqliteEntityCodec.FormatDouble(classification.Confidence));
        Add(command, "$modelVersion", classification.ModelVersion);
        // IsUnknown is stored as the integer 1 or 0.
        Add(command, "$isUnknown", classification.IsUnknown ? 1 : 0);
    }

    private static void BindEventClassificationRevision(
        SqliteCommand command,
        EventClassificationRevision revision)
    {
        // Fills every parameter of InsertEventClassificationRevisionSql from the revision, its
        // analysis request and its decision. Enum values are bound as their integer values, so
        // renumbering those enums would change the meaning of rows already stored.
        ClassificationAnalysisRequest request = revision.Analysis.Request;
        EventClassificationDecision decision = revision.Analysis.Decision;
        // The creation epoch and the analysis epoch are mandatory: if ToEpochId yields null for
        // either, binding throws ArgumentException and nothing is inserted.
        string createdEpochId = ToEpochId(revision.CreatedMonotonicEpoch)
            ?? throw new ArgumentException("A persisted analysis revision requires a known creation epoch.", nameof(revision));
        string analyzedEpochId = ToEpochId(request.AnalyzedMonotonicEpoch)
            ?? throw new ArgumentException("A persisted analysis revision requires a known analysis execution epoch.", nameof(revision));
        Add(command, "$revisionId", ToId(revision.Id));
        Add(command, "$eventId", ToId(revision.EventId));
        Add(command, "$revisionNumber", revision.RevisionNumber);
        Add(command, "$createdAtUtcTicks", SqliteEntityCodec.ToUtcTicks(revision.CreatedAtUtc));
        Add(command, "$createdAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(revision.CreatedAt));
        Add(command, "$createdMonotonicEpochId", createdEpochId);
        // Unlike the two epochs above, the source epoch id is bound even when ToEpochId returns
        // null. Its equality with the session epoch is checked earlier in
        // ValidateClassificationRevisionParentAsync.
        Add(command, "$sourceMonotonicEpochId", ToEpochId(revision.SourceMonotonicEpoch));
        Add(command, "$availability", (int)revision.Availability);
        Add(command, "$failureReason", revision.FailureReason);
        Add(command, "$analyzedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(request.AnalyzedAtUtc));
        Add(command, "$analyzedAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(request.AnalyzedAt));
        Add(command, "$analyzedMonotonicEpochId", analyzedEpochId);
        Add(command, "$modelVersion", request.ModelVersion);
        Add(command, "$mappingVersion", request.Mapping.MappingVersion);
        Add(command, "$mappingSourceProvenance", request.Mapping.SourceProvenance);
        Add(command, "$aggregationVersion", request.Provenance.AggregatorVersion);
        Add(command, "$classifierAdapter", request.Provenance.ClassifierAdapter);
        Add(command, "$modelAssetSha256", revision.Assets.ModelAssetSha256);
        Add(command, "$modelAssetProvenance", revision.Assets.ModelAssetProvenance);
        Add(command, "$mappingAssetSha256", revision.Assets.MappingAssetSha256);
        Add(command, "$mappingAssetProvenance", revision.Assets.MappingAssetProvenance);
        // The frame stride is stored as a raw TimeSpan tick count.
        Add(command, "$frameStrideTicks", request.Policy.FrameStride.Ticks);
        Add(command, "$smoothingWindowFrames", request.Policy.SmoothingWindowFrames);
        Add(command, "$minimumSmoothedWindows", request.Policy.MinimumSmoothedWindows);
        Add(command, "$minimumEventConfidence", SqliteEntityCodec.FormatDouble(request.Policy.MinimumEventConfidence));
        Add(command, "$eventHighPercentile", SqliteEntityCodec.FormatDouble(request.Policy.EventHighPercentile));
        Add(command, "$decisionAvailability", (int)decision.Availability);
        Add(command, "$decisionCategory", (int)decision.Category);
        Add(command, "$decisionConfidence", SqliteEntityCodec.FormatDouble(decision.Confidence));
        Add(command, "$decisionMedianConfidence", SqliteEntityCodec.FormatDouble(decision.MedianConfidence));
        Add(command, "$decisionHighPercentileConfidence", SqliteEntityCodec.FormatDouble(decision.HighPercentileConfidence));
        Add(command, "$decisionContributingWindowCount", decision.ContributingWindowCount);
        Add(command, "$decisionExplanation", decision.Explanation);
        // The plain-text JSON column is always written empty because the payload goes into the
        // Brotli column below. ReadClassificationCanonicalPayloadJson rejects any row that has
        // both a compressed payload and a non-empty text copy.
        Add(command, "$canonicalPayloadJson", string.Empty);
        Add(command, "$canonicalPayloadSha256", revision.CanonicalPayloadSha256);
        Add(
            command,
            "$canonicalPayloadBrotli",
            CompressCanonicalPayload(revision.CanonicalPayloadJson));
    }

    /// <summary>
    /// Produces the stored form: a one-byte format tag of 1 followed by Brotli output of the UTF-8
    /// payload at quality 9 with the CanonicalPayloadBrotliWindow window.
    /// DecompressCanonicalPayload reverses exactly this layout.
    /// </summary>
    internal static byte[] CompressCanonicalPayload(string canonicalPayloadJson)
    {
        var payload = Encoding.UTF8.GetBytes(canonicalPayloadJson);
        // The buffer reserves one byte for the tag plus BrotliEncoder.GetMaxCompressedLength.
        // Compression is written from index 1 so the tag at index 0 is not overwritten.
        var stored = new byte[1 + BrotliEncoder.GetMaxCompressedLength(payload.Length)];
        stored[0] = 1;
        if (!BrotliEncoder.TryCompress(
                payload,
                stored.AsSpan(1),
                out int written,
                quality: 9,
                window: CanonicalPayloadBrotliWindow))
            throw new InvalidOperationException("The classification canonical payload could not be compressed.");
        // Trims the oversized buffer to the tag plus the bytes actually written. For example, if
        // 120 compressed bytes are written, the returned array has 121 bytes.
        return stored.AsSpan(0, 1 + written).ToArray();
    }

    /// <summary>
    /// Accepts only arrays that start with tag 1 and carry at least one byte of Brotli data.
    /// Anything else, including an empty or tag-only array, raises InvalidDataException before
    /// decoding starts.
    /// </summary>
    internal static string DecompressCanonicalPayload(byte[] stored)
    {
        if (stored.Length < 2 || stored[0] != 1)
            throw new InvalidDataException(
                "Stored classification canonical payload has an unknown compression format.");
        // The read-only MemoryStream begins at offset 1, so the Brotli decoder never sees the
        // format tag.
        using var source = new MemoryStream(stored, 1, stored.Length - 1, writable: false);
        using var decoder = new BrotliStream(source, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        // Decompresses in 81920-byte chunks until Read returns 0.
        while ((read = decoder.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The size cap is checked before each chunk is appended, so output never grows past
            // 268435456 bytes. A payload that would pass that limit throws InvalidDataException
            // instead of being partly returned.
            if (output.Length + read > 268435456L)
                throw new InvalidDataException(
                    "Stored classification canonical payload exceeds the supported size.");
            output.Write(buffer, 0, read);
        }

        // GetBuffer avoids copying the stream's contents, but the buffer can be longer than the
        // data, so only output.Length bytes are decoded. The checked cast guards the conversion to
        // int.
        return Encoding.UTF8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
    }

    /// <summary>
    /// Supports two row shapes. If canonical_payload_brotli is NULL, the text column holds the
    /// JSON. If it is not NULL, the text column must be empty and the JSON comes from decompressing
    /// the blob.
    /// </summary>
    private static string ReadClassificationCanonicalPayloadJson(SqliteDataReader reader)
    {
        string uncompressed = reader.GetString(reader.GetOrdinal("canonical_payload_json"));
        int brotliOrdinal = reader.GetOrdinal("canonical_payload_brotli");
        if (reader.IsDBNull(brotliOrdinal))
            return ReadRequiredString(reader, "canonical_payload_json");
        if (uncompressed.Length != 0)
            throw new InvalidDataException(
                "A compressed classification canonical payload must not also retain an uncompressed copy.");
        return DecompressCanonicalPayload((byte[])reader.GetValue(brotliOrdinal));
    }

    /// <summary>
    /// The ordinal is the entry's index in Mapping.Entries, so stored entries keep the mapping's
    /// original order.
    /// </summary>
    private static void BindEventClassificationRevisionMappingEntry(
        SqliteCommand command,
        EventClassificationRevisionId revisionId,
        int ordinal,
        ProductLabelMappingEntry entry)
    {
        Add(command, "$revisionId", ToId(revisionId));
        Add(command, "$ordinal", ordinal);
        Add(command, "$sourceClassIndex", entry.SourceClassIndex);
        Add(command, "$sourceLabel", entry.SourceLabel);
        Add(command, "$category", (int)entry.Category);
    }

    /// <summary>
    /// The ordinal is the aggregate's index in CategoryAggregates. Both confidences use the same
    /// FormatDouble encoding as the revision row.
    /// </summary>
    private static void BindEventClassificationRevisionAggregate(
        SqliteCommand command,
        EventClassificationRevisionId revisionId,
        int ordinal,
        EventCategoryAggregate aggregate)
    {
        Add(command, "$revisionId", ToId(revisionId));
        Add(command, "$ordinal", ordinal);
        Add(command, "$category", (int)aggregate.Category);
        Add(command, "$contributingWindowCount", aggregate.ContributingWindowCount);
        Add(command, "$medianConfidence", SqliteEntityCodec.FormatDouble(aggregate.MedianConfidence));
        Add(command, "$highPercentileConfidence", SqliteEntityCodec.FormatDouble(aggregate.HighPercentileConfidence));
    }

    /// <summary>
    /// Binds one raw inference frame. Each timestamp is stored twice, as UTC ticks and as monotonic
    /// ticks, including both ends of the frame's source-coverage interval.
    /// </summary>
    private static void BindEventClassificationRevisionRawFrame(
        SqliteCommand command,
        EventClassificationRevisionId revisionId,
        int ordinal,
        RawClassificationFrame frame)
    {
        Add(command, "$revisionId", ToId(revisionId));
        Add(command, "$ordinal", ordinal);
        Add(command, "$frameId", frame.FrameId);
        Add(command, "$observedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(frame.ObservedAtUtc));
        Add(command, "$observedAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(frame.ObservedAt));
        Add(command, "$sourceCoverageStartUtcTicks", SqliteEntityCodec.ToUtcTicks(frame.SourceCoverageStartUtc));
        Add(
            command,
            "$sourceCoverageStartMonotonicTicks",
            SqliteEntityCodec.ToMonotonicTicks(frame.SourceCoverageStart));
        Add(
            command,
            "$sourceCoverageEndExclusiveUtcTicks",
            SqliteEntityCodec.ToUtcTicks(frame.SourceCoverageEndExclusiveUtc));
        Add(
            command,
            "$sourceCoverageEndExclusiveMonotonicTicks",
            SqliteEntityCodec.ToMonotonicTicks(frame.SourceCoverageEndExclusive));
        Add(command, "$modelVersion", frame.ModelVersion);
        Add(command, "$inferenceProvenance", frame.InferenceProvenance);
    }

    /// <summary>
    /// Scores are keyed by the revision id, the parent frame's ordinal and the score's index within
    /// that frame's RawTopK. For example, the third score of the second frame is bound with
    /// frameOrdinal 1 and ordinal 2.
    /// </summary>
    private static void BindEventClassificationRevisionRawScore(
        SqliteCommand command,
        EventClassificationRevisionId revisionId,
        int frameOrdinal,
        int ordinal,
        RawClassifierScore score)
    {
        Add(command, "$revisionId", ToId(revisionId));
        Add(command, "$frameOrdinal", frameOrdinal);
        Add(command, "$ordinal", ordinal);
        Add(command, "$sourceClassIndex", score.SourceClassIndex);
        Add(command, "$sourceLabel", score.SourceLabel);
        Add(command, "$confidence", SqliteEntityCodec.FormatDouble(score.Confidence));
    }

    /// <summary>
    /// Binds a frame failure with the same time and provenance columns as a raw frame, plus the
    /// failure reason.
    /// </summary>
    private static void BindEventClassificationRevisionFailure(
        SqliteCommand command,
        EventClassificationRevisionId revisionId,
        int ordinal,
        ClassificationFrameFailure failure)
    {
        Add(command, "$revisionId", ToId(revisionId));
        Add(command, "$ordinal", ordinal);
        Add(command, "$frameId", failure.FrameId);
        Add(command, "$observedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(failure.ObservedAtUtc));
        Add(command, "$observedAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(failure.ObservedAt));
        Add(command, "$sourceCoverageStartUtcTicks", SqliteEntityCodec.ToUtcTicks(failure.SourceCoverageStartUtc));
        Add(
            command,
            "$sourceCoverageStartMonotonicTicks",
            SqliteEntityCodec.ToMonotonicTicks(failure.SourceCoverageStart));
        Add(
            command,
            "$sourceCoverageEndExclusiveUtcTicks",
            SqliteEntityCodec.ToUtcTicks(failure.SourceCoverageEndExclusiveUtc));
        Add(
            command,
            "$sourceCoverageEndExclusiveMonotonicTicks",
            SqliteEntityCodec.ToMonotonicTicks(failure.SourceCoverageEndExclusive));
        Add(command, "$modelVersion", failure.ModelVersion);
        Add(command, "$inferenceProvenance", failure.InferenceProvenance);
        Add(command, "$failureReason", failure.FailureReason);
    }

    /// <summary>
    /// The order of steps matters. Parent checks run first, so even a replay must still refer to a
    /// valid parent. The by-id lookup comes next, so an identical retry succeeds even after later
    /// revision numbers exist. The number-reuse and gap checks apply only to new ids.
    /// </summary>
    private static async Task AppendEventClassificationRevisionWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        EventClassificationRevision revision,
        CancellationToken cancellationToken)
    {
        await ValidateClassificationRevisionParentAsync(connection, transaction, revision, cancellationToken)
            .ConfigureAwait(false);

        StoredEventClassificationRevision? existingById = await ReadStoredEventClassificationRevisionByIdAsync(
                connection,
                transaction,
                revision.Id,
                cancellationToken)
            .ConfigureAwait(false);
        if (existingById is not null)
        {
            // A stored row with this id ends the append without writing, as long as
            // ValidateClassificationRevisionReplay finds the same content. Otherwise it throws.
            ValidateClassificationRevisionReplay(existingById, revision);
            return;
        }

        StoredEventClassificationRevision? existingByNumber = await ReadStoredEventClassificationRevisionByEventNumberAsync(
                connection,
                transaction,
                revision.EventId,
                revision.RevisionNumber,
                cancellationToken)
            .ConfigureAwait(false);
        // A different id already holding this event's revision number is a conflict, not a replay,
        // so the append throws rather than overwriting it.
        if (existingByNumber is not null)
            throw new InvalidOperationException(
                "An event classification revision number cannot be reused with a different stable revision identifier.");

        object? maximum = await ExecuteScalarAsync(
                connection,
                transaction,
                SelectMaxEventClassificationRevisionNumberSql,
                command => Add(command, "$eventId", ToId(revision.EventId)),
                cancellationToken)
            .ConfigureAwait(false);
        // With no prior revisions, MAX returns NULL and the first number must be 1. With a stored
        // maximum of 3, only 4 is accepted, so both 3 and 5 throw. The checked addition throws
        // OverflowException if the maximum is int.MaxValue.
        int expectedNumber = maximum is null or DBNull
            ? 1
            : checked(Convert.ToInt32(maximum, CultureInfo.InvariantCulture) + 1);
        if (revision.RevisionNumber != expectedNumber)
            throw new InvalidOperationException(
                $"Event classification revisions must append the next number {expectedNumber} without gaps.");

        int changes = await ExecuteNonQueryAsync(
                connection,
                transaction,
                InsertEventClassificationRevisionSql,
                command => BindEventClassificationRevision(command, revision),
                cancellationToken)
            .ConfigureAwait(false);
        // If the insert does not report exactly one changed row, the row is read again by id. A
        // matching stored revision is treated as a replay; if no row exists, the append fails, and
        // the child rows are not inserted in either case.
        if (changes != 1)
        {
            StoredEventClassificationRevision? replayed = await ReadStoredEventClassificationRevisionByIdAsync(
                    connection,
                    transaction,
                    revision.Id,
                    cancellationToken)
                .ConfigureAwait(false);
            if (replayed is not null)
            {
                ValidateClassificationRevisionReplay(replayed, revision);
                return;
            }

            throw new InvalidOperationException("The event classification revision could not be appended.");
        }

        // Child rows are written only after the revision row is inserted, so each of them refers
        // to a revision that is already stored in this transaction.
        await InsertEventClassificationRevisionChildrenAsync(
                connection,
                transaction,
                revision,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks, in order, that the parent event exists, that its metadata is Available with evidence
    /// writing Succeeded, that its session exists, that the session epoch equals the revision's
    /// source epoch, and that every raw frame and every failure is covered by the event's evidence.
    /// Missing or incomplete state throws InvalidOperationException, while a mismatched revision
    /// throws an argument exception.
    /// </summary>
    private static async Task ValidateClassificationRevisionParentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        EventClassificationRevision revision,
        CancellationToken cancellationToken)
    {
        NoiseEvent parentEvent = await ReadEventAsync(
                connection,
                transaction,
                revision.EventId,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                "An event classification revision requires an existing noise event.");
        if (parentEvent.Metadata.Availability != EventMetadataAvailability.Available ||
            parentEvent.EvidenceWrite.Status != EvidenceWriteStatus.Succeeded)
        {
            throw new InvalidOperationException(
                "An event classification revision requires a parent noise event with fully succeeded persistent evidence.");
        }

        MonitoringSession session = await ReadSessionAsync(
                connection,
                transaction,
                parentEvent.SessionId,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                "An event classification revision requires the parent event's monitoring session.");
        // Monotonic timestamps only compare meaningfully within one epoch, so the coverage checks
        // below are valid only once the epochs are known to match.
        if (session.MonotonicEpoch != revision.SourceMonotonicEpoch)
        {
            throw new ArgumentException(
                "The revision source monotonic epoch must exactly match the parent event's owning session epoch.",
                nameof(revision));
        }

        foreach (RawClassificationFrame frame in revision.Analysis.RawFrames)
        {
            ValidateClassificationSourceCoverage(
                frame.SourceCoverageStart,
                frame.SourceCoverageEndExclusive,
                parentEvent,
                parentEvent.Evidence,
                "raw inference frame");
        }

        foreach (ClassificationFrameFailure failure in revision.Analysis.Failures)
        {
            ValidateClassificationSourceCoverage(
                failure.SourceCoverageStart,
                failure.SourceCoverageEndExclusive,
                parentEvent,
                parentEvent.Evidence,
                "failed inference frame");
        }
    }

    /// <summary>
    /// First bounds the interval by the event's StartedAt and EndedAt, then walks the evidence in
    /// start order to make sure it is covered with no gaps. Any evidence list that never reaches
    /// the interval end, including an empty one, ends in the throw below.
    /// </summary>
    private static void ValidateClassificationSourceCoverage(
        MonotonicTimestamp sourceCoverageStart,
        MonotonicTimestamp sourceCoverageEndExclusive,
        NoiseEvent parentEvent,
        ImmutableArray<EvidenceReference> evidence,
        string sourceName)
    {
        if (sourceCoverageStart < parentEvent.StartedAt || sourceCoverageEndExclusive > parentEvent.EndedAt)
        {
            throw new ArgumentOutOfRangeException(
                sourceName,
                "A classification source-coverage interval must remain inside the parent event's source-epoch monotonic interval.");
        }

        // Worked example for the interval [10,30) with evidence [0,15), [12,25) and [25,40).
        // Coverage moves from 10 to 15, then to 25, then to 40, which reaches 30, so the method
        // returns. With evidence [0,15) and [20,40) instead, 20 is later than 15, so the loop
        // breaks and the method throws.
        MonotonicTimestamp coverage = sourceCoverageStart;
        foreach (EvidenceReference item in evidence.OrderBy(item => item.StartedAt.Elapsed))
        {
            // Skips evidence that ends at or before the covered point, since it adds nothing new.
            if (item.EndedAt <= coverage)
                continue;
            // The evidence is sorted by start, so an item that starts after the covered point
            // means a gap that no later item can fill.
            if (item.StartedAt > coverage)
                break;
            coverage = item.EndedAt;
            if (coverage >= sourceCoverageEndExclusive)
                return;
        }

        throw new ArgumentOutOfRangeException(
            sourceName,
            "A classification source-coverage interval must be continuously covered by persisted event evidence.");
    }

    /// <summary>
    /// A replay must match on id, event, revision number and both the canonical JSON and its
    /// SHA-256, compared ordinally. Other fields are not compared because the canonical payload is
    /// the identity being checked.
    /// </summary>
    private static void ValidateClassificationRevisionReplay(
        StoredEventClassificationRevision existing,
        EventClassificationRevision incoming)
    {
        if (existing.Id != incoming.Id ||
            existing.EventId != incoming.EventId ||
            existing.RevisionNumber != incoming.RevisionNumber ||
            !string.Equals(existing.CanonicalPayloadJson, incoming.CanonicalPayloadJson, StringComparison.Ordinal) ||
            !string.Equals(existing.CanonicalPayloadSha256, incoming.CanonicalPayloadSha256, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "An event classification revision identifier may only be replayed with byte-equivalent canonical content.");
        }
    }

    /// <summary>
    /// Ordinals are zero-based array indices, one insert per element, all on the caller's
    /// transaction. The order is mapping entries, aggregates, each raw frame followed by its
    /// scores, then failures, so every score row is inserted after its frame.
    /// </summary>
    private static async Task InsertEventClassificationRevisionChildrenAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        EventClassificationRevision revision,
        CancellationToken cancellationToken)
    {
        ClassificationAnalysisDraft analysis = revision.Analysis;
        for (int ordinal = 0; ordinal < analysis.Request.Mapping.Entries.Length; ordinal++)
        {
            ProductLabelMappingEntry entry = analysis.Request.Mapping.Entries[ordinal];
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    InsertEventClassificationRevisionMappingEntrySql,
                    command => BindEventClassificationRevisionMappingEntry(command, revision.Id, ordinal, entry),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        for (int ordinal = 0; ordinal < analysis.CategoryAggregates.Length; ordinal++)
        {
            EventCategoryAggregate aggregate = analysis.CategoryAggregates[ordinal];
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    InsertEventClassificationRevisionAggregateSql,
                    command => BindEventClassificationRevisionAggregate(command, revision.Id, ordinal, aggregate),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        for (int frameOrdinal = 0; frameOrdinal < analysis.RawFrames.Length; frameOrdinal++)
        {
            RawClassificationFrame frame = analysis.RawFrames[frameOrdinal];
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    InsertEventClassificationRevisionRawFrameSql,
                    command => BindEventClassificationRevisionRawFrame(command, revision.Id, frameOrdinal, frame),
                    cancellationToken)
                .ConfigureAwait(false);
            // The nested loop binds the current frameOrdinal with each score, tying every score
            // row to the frame inserted just above.
            for (int scoreOrdinal = 0; scoreOrdinal < frame.RawTopK.Length; scoreOrdinal++)
            {
                RawClassifierScore score = frame.RawTopK[scoreOrdinal];
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        InsertEventClassificationRevisionRawScoreSql,
                        command => BindEventClassificationRevisionRawScore(
                            command,
                            revision.Id,
                            frameOrdinal,
                            scoreOrdinal,
                            score),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        for (int ordinal = 0; ordinal < analysis.Failures.Length; ordinal++)
        {
            ClassificationFrameFailure failure = analysis.Failures[ordinal];
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    InsertEventClassificationRevisionFailureSql,
                    command => BindEventClassificationRevisionFailure(command, revision.Id, ordinal, failure),
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs the by-id select and materializes only the first row with
    /// ReadStoredEventClassificationRevision. It returns null when nothing matches.
    /// </summary>
    private static async Task<StoredEventClassificationRevision?> ReadStoredEventClassificationRevisionByIdAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        EventClassificationRevisionId revisionId,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = CreateCommand(
            connection,
            transaction,
            SelectEventClassificationRevisionByIdSql,
            command => Add(command, "$revisionId", ToId(revisionId)));
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? ReadStoredEventClassificationRevision(reader)
            : null;
    }

    /// <summary>
    /// Looks up a revision by event and revision number, reading only the first row.
    /// AppendEventClassificationRevisionWithinTransactionAsync uses it to detect a number already
    /// taken by a different id.
    /// </summary>
    private static async Task<StoredEventClassificationRevision?>
        ReadStoredEventClassificationRevisionByEventNumberAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            NoiseEventId eventId,
            int revisionNumber,
            CancellationToken cancellationToken)
    {
        await using SqliteCommand command = CreateCommand(
            connection,
            transaction,
            SelectEventClassificationRevisionByEventNumberSql,
            command =>
            {
                Add(command, "$eventId", ToId(eventId));
                Add(command, "$revisionNumber", revisionNumber);
            });
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? ReadStoredEventClassificationRevision(reader)
            : null;
    }
}
