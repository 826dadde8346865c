/*
 * Validates and builds an immutable, persisted classification revision for one event, then fixes
 * its content as canonical JSON plus a SHA-256 digest. The constructor checks identifiers, UTC and
 * monotonic timestamps, and asset provenance. It also checks that the stored analysis equals a
 * fresh run of EventClassificationAggregator.Analyze over its own request, using the Has* helpers
 * to compare element by element. It then maps availability, enforces the failure-reason rule and
 * assigns the stored properties; only after that does it serialize the nested private Canonical*
 * records and hash the resulting JSON. FromAnalysis derives the exact failure reason the
 * constructor demands.
 */
namespace ValdeNo.Application.Classification;

using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

/// <summary>An immutable durable classification revision for one event.</summary>
public sealed record EventClassificationRevision
{
    /// <summary>
    /// General defaults keep property names exactly as declared on the Canonical* records, so each
    /// record member name becomes a JSON key. Indentation is off, so no whitespace in the JSON
    /// varies the hashed bytes.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJsonOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = false,
    };

    /// <summary>Creates a validated revision.</summary>
    /// <param name="id">Durable revision identifier.</param>
    /// <param name="revisionNumber">One-based monotonic revision number within its event.</param>
    /// <param name="createdAtUtc">Wall-clock time when the revision was persisted.</param>
    /// <param name="createdAt">Monotonic timestamp observed when the revision was persisted.</param>
    /// <param name="createdMonotonicEpoch">Non-empty process epoch for the creation timestamp.</param>
    /// <param name="sourceMonotonicEpoch">Known origin epoch for event coverage, including restored persisted revisions.</param>
    /// <param name="assets">SHA-256 snapshots of the exact active model and mapping assets.</param>
    /// <param name="analysis">Immutable aggregation and raw frame output.</param>
    /// <param name="failureReason">Typed domain reason for an unavailable result.</param>
    public EventClassificationRevision(
        EventClassificationRevisionId id,
        int revisionNumber,
        DateTimeOffset createdAtUtc,
        MonotonicTimestamp createdAt,
        MonotonicEpochId createdMonotonicEpoch,
        MonotonicEpochId sourceMonotonicEpoch,
        ClassificationAssetSnapshot assets,
        ClassificationAnalysisDraft analysis,
        string? failureReason)
    {
        // An all-zero Guid is rejected; the id is later written into the canonical payload in "N"
        // format.
        if (id.Value == Guid.Empty)
        {
            throw new ArgumentException("An analysis revision requires a non-empty identifier.", nameof(id));
        }

        // Revision numbers start at one; zero or a negative value throws
        // ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfLessThan(revisionNumber, 1);
        // Only a zero offset passes, so 12:00+02:00 is rejected even though it denotes 10:00 UTC;
        // callers must convert before constructing.
        if (createdAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The revision creation time must use UTC.", nameof(createdAtUtc));
        }

        // Only the creation epoch must be known; sourceMonotonicEpoch may be unknown and is
        // written as JSON null by ToCanonicalEpochId.
        if (createdMonotonicEpoch.IsUnknown)
        {
            throw new ArgumentException("A persisted analysis revision requires a known monotonic epoch.", nameof(createdMonotonicEpoch));
        }

        // Both null checks run before analysis.EventId and assets.ModelAssetProvenance are
        // dereferenced below.
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentNullException.ThrowIfNull(analysis);
        if (analysis.EventId.Value == Guid.Empty)
        {
            throw new ArgumentException("An analysis revision requires a non-empty event identifier.", nameof(analysis));
        }

        // Recomputes the aggregation from the draft's own request and requires the decision,
        // category aggregates, raw frames and failures to match it exactly. A draft whose outputs
        // were edited or built by other logic therefore cannot become a durable revision.
        if (!HasSameDeterministicAggregation(EventClassificationAggregator.Analyze(analysis.Request), analysis))
        {
            throw new ArgumentException("A durable analysis revision must retain the exact deterministic aggregation of its request outcomes.", nameof(analysis));
        }

        // Monotonic timestamps only compare meaningfully inside one epoch. Requiring a known,
        // identical epoch here is what makes the ordering check that follows valid.
        if (analysis.Request.AnalyzedMonotonicEpoch.IsUnknown || analysis.Request.AnalyzedMonotonicEpoch != createdMonotonicEpoch)
        {
            throw new ArgumentException("A persisted analysis execution timestamp must use the same known epoch as the revision creation timestamp.", nameof(analysis));
        }

        // Equal timestamps are allowed. For example, analysis at 5 s and creation at 5 s passes,
        // but analysis at 6 s and creation at 5 s throws.
        if (analysis.Request.AnalyzedAt > createdAt)
        {
            throw new ArgumentException("The analysis execution timestamp cannot be later than the revision creation timestamp in their shared epoch.", nameof(analysis));
        }

        // Ordinal comparison means provenance strings differing only in case or culture-equivalent
        // characters still fail. The snapshot and the request must carry byte-for-byte identical
        // text.
        if (!string.Equals(assets.ModelAssetProvenance, analysis.Request.Provenance.ModelAssetProvenance, StringComparison.Ordinal)
            || !string.Equals(assets.MappingAssetProvenance, analysis.Request.Provenance.MappingAssetProvenance, StringComparison.Ordinal))
        {
            throw new ArgumentException("The asset snapshot provenance must exactly match the analysis provenance.", nameof(assets));
        }

        // Translates the analysis enum to the storage enum; an undefined value throws inside
        // ToRevisionAvailability before any failure-reason check runs.
        ClassificationRevisionAvailability availability = ToRevisionAvailability(analysis.Decision.Availability);
        // A null reason stays null, a blank or whitespace-only reason throws, and anything else is
        // trimmed, so "  x  " becomes "x" before comparison and storage.
        string? normalized = failureReason is null
            ? null
            : string.IsNullOrWhiteSpace(failureReason)
                ? throw new ArgumentException("A failure reason cannot be blank when it is supplied.", nameof(failureReason))
                : failureReason.Trim();
        // An unavailable revision must carry failed windows and a reason equal to their joined
        // summary. The other two availabilities must pass null.
        if (availability == ClassificationRevisionAvailability.Unavailable)
        {
            // Checked after normalization, so a blank reason passed alongside empty failures is
            // reported as a blank reason rather than as missing windows.
            if (analysis.Failures.IsEmpty)
            {
                throw new ArgumentException("An unavailable revision must retain one or more failed inference windows.", nameof(analysis));
            }

            if (normalized is null)
            {
                throw new ArgumentException("An unavailable revision requires a durable failure reason.", nameof(failureReason));
            }

            // With failures whose reasons are "a" and "b" in that order, the only accepted reason
            // is "a | b"; reordering the failures changes the expected text.
            string expected = CreateFailureReason(analysis.Failures);
            if (!string.Equals(normalized, expected, StringComparison.Ordinal))
            {
                throw new ArgumentException("An unavailable revision failure reason must be the deterministic summary of its retained failed windows.", nameof(failureReason));
            }
        }
        else if (normalized is not null)
        {
            // Available and unknown revisions may still hold failed windows in Analysis.Failures;
            // only the revision-wide reason is forbidden.
            throw new ArgumentException("Available and unknown revisions retain individual failed windows but do not use a revision-wide failure reason.", nameof(failureReason));
        }

        // Every stored property is assigned before the canonical payload is built, because
        // CreateCanonicalPayloadJson reads these properties, including EventId through Analysis.
        Id = id;
        RevisionNumber = revisionNumber;
        CreatedAtUtc = createdAtUtc;
        CreatedAt = createdAt;
        CreatedMonotonicEpoch = createdMonotonicEpoch;
        SourceMonotonicEpoch = sourceMonotonicEpoch;
        Assets = assets;
        Analysis = analysis;
        Availability = availability;
        FailureReason = normalized;
        // Must stay after the assignments above; moving it earlier would serialize default values.
        CanonicalPayloadJson = CreateCanonicalPayloadJson();
        // Hashes the UTF-8 bytes of the canonical JSON and lowercases the hex, giving a
        // 64-character string that changes whenever any serialized field changes.
        CanonicalPayloadSha256 = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(CanonicalPayloadJson))).ToLowerInvariant();
    }

    /// <summary>Creates a revision from a completed analysis without flattening confidence to an invented success.</summary>
    public static EventClassificationRevision FromAnalysis(
        EventClassificationRevisionId id,
        int revisionNumber,
        DateTimeOffset createdAtUtc,
        MonotonicTimestamp createdAt,
        MonotonicEpochId createdMonotonicEpoch,
        MonotonicEpochId sourceMonotonicEpoch,
        ClassificationAssetSnapshot assets,
        ClassificationAnalysisDraft analysis)
    {
        // The explicit null check gives ArgumentNullException instead of a NullReferenceException
        // on analysis.Decision.
        ArgumentNullException.ThrowIfNull(analysis);
        // Builds the reason with the same CreateFailureReason the constructor compares against, so
        // an unavailable analysis passes that check by construction. If such an analysis has no
        // failures, the joined text is empty and the constructor rejects it with an
        // ArgumentException.
        string? failureReason = analysis.Decision.Availability == ClassificationAvailability.Unavailable
            ? CreateFailureReason(analysis.Failures)
            : null;
        // All remaining validation, including the aggregation and provenance checks, happens in
        // the constructor.
        return new(
            id,
            revisionNumber,
            createdAtUtc,
            createdAt,
            createdMonotonicEpoch,
            sourceMonotonicEpoch,
            assets,
            analysis,
            failureReason);
    }

    /// <summary>Durable revision identifier.</summary>
    public EventClassificationRevisionId Id { get; }

    /// <summary>One-based monotonic revision number within its event.</summary>
    public int RevisionNumber { get; }

    /// <summary>Event that owns the immutable revision.</summary>
    public NoiseEventId EventId => Analysis.EventId;

    /// <summary>Wall-clock time when the revision was persisted.</summary>
    public DateTimeOffset CreatedAtUtc { get; }

    /// <summary>Monotonic timestamp observed when the revision was persisted.</summary>
    public MonotonicTimestamp CreatedAt { get; }

    /// <summary>Process epoch containing <see cref="CreatedAt"/>.</summary>
    public MonotonicEpochId CreatedMonotonicEpoch { get; }

    /// <summary>Known origin epoch for event coverage, preserved across restored revision histories.</summary>
    public MonotonicEpochId SourceMonotonicEpoch { get; }

    /// <summary>Exact SHA-256 provenance of the active classifier and mapping assets.</summary>
    public ClassificationAssetSnapshot Assets { get; }

    /// <summary>Immutable raw frame output and deterministic aggregation.</summary>
    public ClassificationAnalysisDraft Analysis { get; }

    /// <summary>Revision availability normalized for storage and display integrity validation.</summary>
    public ClassificationRevisionAvailability Availability { get; }

    /// <summary>Typed unavailable reason, or <see langword="null"/> for available and unknown revisions.</summary>
    public string? FailureReason { get; }

    /// <summary>Exact, culture-invariant JSON payload covered by <see cref="CanonicalPayloadSha256"/>.</summary>
    public string CanonicalPayloadJson { get; }

    /// <summary>Lowercase hexadecimal SHA-256 of <see cref="CanonicalPayloadJson"/>.</summary>
    public string CanonicalPayloadSha256 { get; }

    /// <summary>
    /// Maps Classified to Available, and Unknown and Unavailable to their same-named storage
    /// values.
    /// </summary>
    private static ClassificationRevisionAvailability ToRevisionAvailability(ClassificationAvailability availability)
    {
        // The discard arm catches any value outside the three named members, such as a cast
        // integer, and throws.
        return availability switch
        {
            ClassificationAvailability.Classified => ClassificationRevisionAvailability.Available,
            ClassificationAvailability.Unknown => ClassificationRevisionAvailability.Unknown,
            ClassificationAvailability.Unavailable => ClassificationRevisionAvailability.Unavailable,
            _ => throw new ArgumentOutOfRangeException(nameof(availability), availability, "Unknown analysis availability."),
        };
    }

    /// <summary>
    /// Keeps the failures' order and separates their reasons with " | "; a single failure yields
    /// its reason unchanged.
    /// </summary>
    private static string CreateFailureReason(ImmutableArray<ClassificationFrameFailure> failures)
    {
        // Each element contributes its FailureReason verbatim, so any surrounding spaces in a
        // window's reason are kept.
        return string.Join(" | ", failures.Select(static failure => failure.FailureReason));
    }

    /// <summary>
    /// Compares with short-circuiting in the order decision, aggregates, frames, failures. EventId
    /// and Request are not compared, because the expected draft is computed from the actual draft's
    /// request.
    /// </summary>
    private static bool HasSameDeterministicAggregation(ClassificationAnalysisDraft expected, ClassificationAnalysisDraft actual)
    {
        // Decision is compared with ==, while the collections use the element-by-element helpers
        // below.
        return expected.Decision == actual.Decision
            && HasSameCategoryAggregates(expected.CategoryAggregates, actual.CategoryAggregates)
            && HasSameRawFrames(expected.RawFrames, actual.RawFrames)
            && HasSameFailures(expected.Failures, actual.Failures);
    }

    /// <summary>
    /// Compares aggregates position by position, so the same categories in a different order count
    /// as a mismatch.
    /// </summary>
    private static bool HasSameCategoryAggregates(
        ImmutableArray<EventCategoryAggregate> expected,
        ImmutableArray<EventCategoryAggregate> actual)
    {
        // Checking lengths first keeps the indexed loop inside both arrays.
        if (expected.Length != actual.Length)
        {
            return false;
        }

        for (int index = 0; index < expected.Length; index++)
        {
            EventCategoryAggregate left = expected[index];
            EventCategoryAggregate right = actual[index];
            // Confidences are compared with exact double equality and no tolerance, so
            // recomputation must produce identical bits of value.
            if (left.Category != right.Category
                || left.ContributingWindowCount != right.ContributingWindowCount
                || left.MedianConfidence != right.MedianConfidence
                || left.HighPercentileConfidence != right.HighPercentileConfidence)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Compares raw frames position by position on every field the canonical payload serializes,
    /// including the nested top-K scores.
    /// </summary>
    private static bool HasSameRawFrames(
        ImmutableArray<RawClassificationFrame> expected,
        ImmutableArray<RawClassificationFrame> actual)
    {
        // Unequal frame counts fail immediately, which also guards the indexed access below.
        if (expected.Length != actual.Length)
        {
            return false;
        }

        for (int index = 0; index < expected.Length; index++)
        {
            RawClassificationFrame left = expected[index];
            RawClassificationFrame right = actual[index];
            // Identifiers, versions and provenance use ordinal comparison. Both the UTC and
            // monotonic forms of each timestamp must match.
            if (!string.Equals(left.FrameId, right.FrameId, StringComparison.Ordinal)
                || left.ObservedAtUtc != right.ObservedAtUtc
                || left.ObservedAt != right.ObservedAt
                || left.SourceCoverageStartUtc != right.SourceCoverageStartUtc
                || left.SourceCoverageStart != right.SourceCoverageStart
                || left.SourceCoverageEndExclusiveUtc != right.SourceCoverageEndExclusiveUtc
                || left.SourceCoverageEndExclusive != right.SourceCoverageEndExclusive
                || !string.Equals(left.ModelVersion, right.ModelVersion, StringComparison.Ordinal)
                || !string.Equals(left.InferenceProvenance, right.InferenceProvenance, StringComparison.Ordinal)
                || !HasSameRawTopK(left.RawTopK, right.RawTopK))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Top-K scores are compared in order, so an equal set of scores ranked differently is treated
    /// as different.
    /// </summary>
    private static bool HasSameRawTopK(
        ImmutableArray<RawClassifierScore> expected,
        ImmutableArray<RawClassifierScore> actual)
    {
        // Guards the shared index in the loop below.
        if (expected.Length != actual.Length)
        {
            return false;
        }

        for (int index = 0; index < expected.Length; index++)
        {
            RawClassifierScore left = expected[index];
            RawClassifierScore right = actual[index];
            // Class index, label and confidence must all match exactly; confidence uses plain
            // double equality.
            if (left.SourceClassIndex != right.SourceClassIndex
                || !string.Equals(left.SourceLabel, right.SourceLabel, StringComparison.Ordinal)
                || left.Confidence != right.Confidence)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Mirrors HasSameRawFrames for failed windows but compares FailureReason in place of top-K
    /// scores. This is the same text CreateFailureReason joins.
    /// </summary>
    private static bool HasSameFailures(
        ImmutableArray<ClassificationFrameFailure> expected,
        ImmutableArray<ClassificationFrameFailure> actual)
    {
        // A different number of failed windows fails before any element is read.
        if (expected.Length != actual.Length)
        {
            return false;
        }

        for (int index = 0; index < expected.Length; index++)
        {
            ClassificationFrameFailure left = expected[index];
            ClassificationFrameFailure right = actual[index];
            // Every field of the failure that the canonical payload writes is compared here.
            if (!string.Equals(left.FrameId, right.FrameId, StringComparison.Ordinal)
                || left.ObservedAtUtc != right.ObservedAtUtc
                || left.ObservedAt != right.ObservedAt
                || left.SourceCoverageStartUtc != right.SourceCoverageStartUtc
                || left.SourceCoverageStart != right.SourceCoverageStart
                || left.SourceCoverageEndExclusiveUtc != right.SourceCoverageEndExclusiveUtc
                || left.SourceCoverageEndExclusive != right.SourceCoverageEndExclusive
                || !string.Equals(left.ModelVersion, right.ModelVersion, StringComparison.Ordinal)
                || !string.Equals(left.InferenceProvenance, right.InferenceProvenance, StringComparison.Ordinal)
                || !string.Equals(left.FailureReason, right.FailureReason, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Projects the revision into the private Canonical* records. Guids become 32-digit "N" hex,
    /// times become tick counts, doubles become round-trip strings, and enums become their integer
    /// values. Array order is preserved throughout.
    /// </summary>
    private string CreateCanonicalPayloadJson()
    {
        // Cached locally because the request supplies most of the nested analysis document.
        ClassificationAnalysisRequest request = Analysis.Request;
        // CreatedMonotonicEpoch is always written as a Guid string because the constructor
        // rejected an unknown one. SourceMonotonicEpoch goes through ToCanonicalEpochId and may be
        // null.
        var document = new CanonicalRevisionDocument(
            Id.Value.ToString("N"),
            EventId.Value.ToString("N"),
            RevisionNumber,
            CreatedAtUtc.UtcDateTime.Ticks,
            CreatedAt.Elapsed.Ticks,
            CreatedMonotonicEpoch.Value.ToString("N"),
            ToCanonicalEpochId(SourceMonotonicEpoch),
            (int)Availability,
            FailureReason,
            new CanonicalAssetDocument(
                Assets.ModelAssetSha256,
                Assets.ModelAssetProvenance,
                Assets.MappingAssetSha256,
                Assets.MappingAssetProvenance),
            new CanonicalAnalysisDocument(
                request.AnalyzedAtUtc.UtcDateTime.Ticks,
                request.AnalyzedAt.Elapsed.Ticks,
                request.AnalyzedMonotonicEpoch.Value.ToString("N"),
                request.ModelVersion,
                new CanonicalMappingDocument(
                    request.Mapping.MappingVersion,
                    request.Mapping.SourceProvenance,
                    request.Mapping.Entries.Select(entry => new CanonicalMappingEntryDocument(
                        entry.SourceClassIndex,
                        entry.SourceLabel,
                        (int)entry.Category)).ToImmutableArray()),
                new CanonicalPolicyDocument(
                    request.Policy.FrameStride.Ticks,
                    request.Policy.SmoothingWindowFrames,
                    request.Policy.MinimumSmoothedWindows,
                    FormatDouble(request.Policy.MinimumEventConfidence),
                    FormatDouble(request.Policy.EventHighPercentile)),
                new CanonicalProvenanceDocument(
                    request.Provenance.AggregatorVersion,
                    request.Provenance.ClassifierAdapter,
                    request.Provenance.ModelAssetProvenance,
                    request.Provenance.MappingAssetProvenance),
                new CanonicalDecisionDocument(
                    (int)Analysis.Decision.Availability,
                    (int)Analysis.Decision.Category,
                    FormatDouble(Analysis.Decision.Confidence),
                    FormatDouble(Analysis.Decision.MedianConfidence),
                    FormatDouble(Analysis.Decision.HighPercentileConfidence),
                    Analysis.Decision.ContributingWindowCount,
                    Analysis.Decision.Explanation),
                Analysis.CategoryAggregates.Select(aggregate => new CanonicalAggregateDocument(
                    (int)aggregate.Category,
                    aggregate.ContributingWindowCount,
                    FormatDouble(aggregate.MedianConfidence),
                    FormatDouble(aggregate.HighPercentileConfidence))).ToImmutableArray(),
                Analysis.RawFrames.Select(frame => new CanonicalRawFrameDocument(
                    frame.FrameId,
                    frame.ObservedAtUtc.UtcDateTime.Ticks,
                    frame.ObservedAt.Elapsed.Ticks,
                    frame.SourceCoverageStartUtc.UtcDateTime.Ticks,
                    frame.SourceCoverageStart.Elapsed.Ticks,
                    frame.SourceCoverageEndExclusiveUtc.UtcDateTime.Ticks,
                    frame.SourceCoverageEndExclusive.Elapsed.Ticks,
                    frame.ModelVersion,
                    frame.InferenceProvenance,
                    frame.RawTopK.Select(score => new CanonicalRawScoreDocument(
                        score.SourceClassIndex,
                        score.SourceLabel,
                        FormatDouble(score.Confidence))).ToImmutableArray())).ToImmutableArray(),
                Analysis.Failures.Select(failure => new CanonicalFailureDocument(
                    failure.FrameId,
                    failure.ObservedAtUtc.UtcDateTime.Ticks,
                    failure.ObservedAt.Elapsed.Ticks,
                    failure.SourceCoverageStartUtc.UtcDateTime.Ticks,
                    failure.SourceCoverageStart.Elapsed.Ticks,
                    failure.SourceCoverageEndExclusiveUtc.UtcDateTime.Ticks,
                    failure.SourceCoverageEndExclusive.Elapsed.Ticks,
                    failure.ModelVersion,
                    failure.InferenceProvenance,
                    failure.FailureReason)).ToImmutableArray()));
        // The resulting text depends on the Canonical* member names and their declaration order.
        // Renaming or reordering a member changes both the JSON and its SHA-256 for the same
        // revision.
        return JsonSerializer.Serialize(document, CanonicalJsonOptions);
    }

    /// <summary>
    /// The "R" format with the invariant culture always uses a period as the decimal point, so 0.1
    /// becomes "0.1" and never "0,1" regardless of the machine's culture.
    /// </summary>
    private static string FormatDouble(double value)
    {
        // Emitting doubles as JSON strings keeps their text fixed by this formatter rather than by
        // the serializer's number writer.
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps an unknown epoch to null, which the serializer writes as JSON null; a known epoch
    /// becomes its "N" Guid text.
    /// </summary>
    private static string? ToCanonicalEpochId(MonotonicEpochId value)
    {
        return value.IsUnknown ? null : value.Value.ToString("N");
    }

    /// <summary>
    /// The top-level JSON object; its member order fixes the key order of the hashed payload.
    /// </summary>
    private sealed record CanonicalRevisionDocument(
        string RevisionId,
        string EventId,
        int RevisionNumber,
        long CreatedAtUtcTicks,
        long CreatedAtMonotonicTicks,
        string CreatedMonotonicEpochId,
        string? SourceMonotonicEpochId,
        int Availability,
        string? FailureReason,
        CanonicalAssetDocument Assets,
        CanonicalAnalysisDocument Analysis);

    /// <summary>
    /// Records both asset digests and their provenance text, which the constructor already matched
    /// against the request.
    /// </summary>
    private sealed record CanonicalAssetDocument(
        string ModelAssetSha256,
        string ModelAssetProvenance,
        string MappingAssetSha256,
        string MappingAssetProvenance);

    /// <summary>
    /// Captures the analysis inputs (time, epoch, model, mapping, policy, provenance) together with
    /// all of its outputs.
    /// </summary>
    private sealed record CanonicalAnalysisDocument(
        long AnalyzedAtUtcTicks,
        long AnalyzedAtMonotonicTicks,
        string AnalyzedMonotonicEpochId,
        string ModelVersion,
        CanonicalMappingDocument Mapping,
        CanonicalPolicyDocument Policy,
        CanonicalProvenanceDocument Provenance,
        CanonicalDecisionDocument Decision,
        ImmutableArray<CanonicalAggregateDocument> CategoryAggregates,
        ImmutableArray<CanonicalRawFrameDocument> RawFrames,
        ImmutableArray<CanonicalFailureDocument> Failures);

    /// <summary>
    /// Serializes mapping entries in the order the request holds them.
    /// </summary>
    private sealed record CanonicalMappingDocument(
        string MappingVersion,
        string SourceProvenance,
        ImmutableArray<CanonicalMappingEntryDocument> Entries);

    /// <summary>
    /// Category is stored as the enum's integer value, so renumbering that enum changes the hash.
    /// </summary>
    private sealed record CanonicalMappingEntryDocument(
        int SourceClassIndex,
        string SourceLabel,
        int Category);

    /// <summary>
    /// Doubles in the policy are pre-formatted strings from FormatDouble; the frame stride is
    /// stored as ticks.
    /// </summary>
    private sealed record CanonicalPolicyDocument(
        long FrameStrideTicks,
        int SmoothingWindowFrames,
        int MinimumSmoothedWindows,
        string MinimumEventConfidence,
        string EventHighPercentile);

    /// <summary>
    /// Mirrors the request provenance as four plain strings.
    /// </summary>
    private sealed record CanonicalProvenanceDocument(
        string AggregatorVersion,
        string ClassifierAdapter,
        string ModelAssetProvenance,
        string MappingAssetProvenance);

    /// <summary>
    /// Availability here is the analysis enum's integer value, which can differ from the top-level
    /// storage Availability value.
    /// </summary>
    private sealed record CanonicalDecisionDocument(
        int Availability,
        int Category,
        string Confidence,
        string MedianConfidence,
        string HighPercentileConfidence,
        int ContributingWindowCount,
        string Explanation);

    /// <summary>
    /// One entry per category aggregate, kept in the aggregator's order.
    /// </summary>
    private sealed record CanonicalAggregateDocument(
        int Category,
        int ContributingWindowCount,
        string MedianConfidence,
        string HighPercentileConfidence);

    /// <summary>
    /// Each timestamp appears twice, as UTC ticks and as monotonic elapsed ticks.
    /// </summary>
    private sealed record CanonicalRawFrameDocument(
        string FrameId,
        long ObservedAtUtcTicks,
        long ObservedAtMonotonicTicks,
        long SourceCoverageStartUtcTicks,
        long SourceCoverageStartMonotonicTicks,
        long SourceCoverageEndExclusiveUtcTicks,
        long SourceCoverageEndExclusiveMonotonicTicks,
        string ModelVersion,
        string InferenceProvenance,
        ImmutableArray<CanonicalRawScoreDocument> RawTopK);

    /// <summary>
    /// Confidence is a round-trip string so the hashed value is culture-independent.
    /// </summary>
    private sealed record CanonicalRawScoreDocument(
        int SourceClassIndex,
        string SourceLabel,
        string Confidence);

    /// <summary>
    /// Same shape as the raw frame document, with the window's failure text in place of scores.
    /// </summary>
    private sealed record CanonicalFailureDocument(
        string FrameId,
        long ObservedAtUtcTicks,
        long ObservedAtMonotonicTicks,
        long SourceCoverageStartUtcTicks,
        long SourceCoverageStartMonotonicTicks,
        long SourceCoverageEndExclusiveUtcTicks,
        long SourceCoverageEndExclusiveMonotonicTicks,
        string ModelVersion,
        string InferenceProvenance,
        string FailureReason);
}
