/*
 * Holds the result of classifying one cadence position: either a successful raw top-k model output
 * or a recorded failure, each with the same UTC and monotonic timestamps, model version and
 * provenance. Both constructors apply the same checks: non-blank strings, zero-offset UTC values,
 * non-empty half-open coverage intervals on both clocks, and an observation instant inside each
 * interval. The outcome record wraps exactly one of the two and forwards the shared fields from
 * whichever is present, so callers can read timestamps without branching on availability. Callers
 * build a frame or a failure first, then hand it to Available or Unavailable.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Preserves the approved raw-model output for observed source coverage.
/// </summary>
public sealed record RawClassificationFrame
{
    /// <summary>
    /// The coverage interval is review metadata for the exact monotonic interval that was
    /// observed upstream.
    /// </summary>
    public RawClassificationFrame(
        string frameId,
        DateTimeOffset observedAtUtc,
        MonotonicTimestamp observedAt,
        DateTimeOffset sourceCoverageStartUtc,
        MonotonicTimestamp sourceCoverageStart,
        DateTimeOffset sourceCoverageEndExclusiveUtc,
        MonotonicTimestamp sourceCoverageEndExclusive,
        string modelVersion,
        string inferenceProvenance,
        ImmutableArray<RawClassifierScore> rawTopK)
    {
        // Null throws ArgumentNullException and empty or whitespace-only text throws
        // ArgumentException; other values are kept but trimmed when stored below, so " v1 "
        // becomes "v1".
        ArgumentException.ThrowIfNullOrWhiteSpace(frameId);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(inferenceProvenance);

        // Only the offset is checked, so an equal instant written with another offset, such as
        // 12:00+02:00, is rejected rather than converted.
        if (observedAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("The cadence-anchor time must use UTC.", nameof(observedAtUtc));
        if (sourceCoverageStartUtc.Offset != TimeSpan.Zero ||
            sourceCoverageEndExclusiveUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "Source coverage review timestamps must use UTC.",
                nameof(sourceCoverageStartUtc));
        }
        // The interval is half-open, [start, end), so equal bounds count as empty and throw; end
        // must be strictly after start.
        if (sourceCoverageEndExclusiveUtc <= sourceCoverageStartUtc)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourceCoverageEndExclusiveUtc),
                "Source coverage must have a non-empty half-open UTC review interval.");
        }
        // The monotonic interval is checked on its own; nothing here compares the monotonic values
        // with the UTC values.
        if (sourceCoverageEndExclusive <= sourceCoverageStart)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourceCoverageEndExclusive),
                "Source coverage must have a non-empty half-open monotonic interval.");
        }
        // The anchor must satisfy start <= observedAt < end, so an anchor equal to the exclusive
        // end is rejected.
        if (observedAt < sourceCoverageStart || observedAt >= sourceCoverageEndExclusive)
        {
            throw new ArgumentOutOfRangeException(
                nameof(observedAt),
                "The cadence anchor must fall inside its source-coverage interval.");
        }
        // For coverage from 10:00:00 to 10:00:01 UTC, an anchor at 10:00:00 passes and one at
        // 10:00:01 throws, because the end bound is exclusive.
        if (observedAtUtc < sourceCoverageStartUtc || observedAtUtc >= sourceCoverageEndExclusiveUtc)
        {
            throw new ArgumentOutOfRangeException(
                nameof(observedAtUtc),
                "The UTC cadence anchor must fall inside its source-coverage review interval.");
        }

        // A default (uninitialized) array is first mapped to an empty one, so it is reported by
        // the emptiness check below with the same ArgumentException.
        var topK = rawTopK.IsDefault ? [] : rawTopK;
        if (topK.IsEmpty)
        {
            throw new ArgumentException(
                "A successful model observation requires raw top-k output.",
                nameof(rawTopK));
        }

        // A single pass checks every entry for null, a repeated SourceClassIndex and rising
        // confidence. Starting from positive infinity lets the first entry carry any confidence.
        // Only a strictly greater value throws, so ties are allowed: 0.7, 0.7, 0.2 is accepted,
        // while 0.5 followed by 0.6 fails at the second entry.
        var sourceClassIndexes = new HashSet<int>();
        var previousConfidence = double.PositiveInfinity;
        foreach (var score in topK)
        {
            // A null entry is reported under the rawTopK parameter name rather than an index.
            ArgumentNullException.ThrowIfNull(score, nameof(rawTopK));
            if (!sourceClassIndexes.Add(score.SourceClassIndex))
            {
                throw new ArgumentException(
                    "A raw top-k list cannot repeat a source class index.",
                    nameof(rawTopK));
            }

            if (score.Confidence > previousConfidence)
            {
                throw new ArgumentException(
                    "Raw top-k entries must be ordered by descending confidence.",
                    nameof(rawTopK));
            }

            previousConfidence = score.Confidence;
        }

        // Fields are assigned only after every check has passed, and strings are stored trimmed.
        // RawTopK receives the checked array, so it is never default.
        FrameId = frameId.Trim();
        ObservedAtUtc = observedAtUtc;
        ObservedAt = observedAt;
        SourceCoverageStartUtc = sourceCoverageStartUtc;
        SourceCoverageStart = sourceCoverageStart;
        SourceCoverageEndExclusiveUtc = sourceCoverageEndExclusiveUtc;
        SourceCoverageEndExclusive = sourceCoverageEndExclusive;
        ModelVersion = modelVersion.Trim();
        InferenceProvenance = inferenceProvenance.Trim();
        RawTopK = topK;
    }

    public string FrameId { get; }
    public DateTimeOffset ObservedAtUtc { get; }
    public MonotonicTimestamp ObservedAt { get; }
    public DateTimeOffset SourceCoverageStartUtc { get; }
    public MonotonicTimestamp SourceCoverageStart { get; }
    public DateTimeOffset SourceCoverageEndExclusiveUtc { get; }
    public MonotonicTimestamp SourceCoverageEndExclusive { get; }
    public string ModelVersion { get; }
    public string InferenceProvenance { get; }
    public ImmutableArray<RawClassifierScore> RawTopK { get; }
}

/// <summary>
/// The source cadence position with no manufactured classifier output or class.
/// </summary>
public sealed record ClassificationFrameFailure
{
    /// <summary>
    /// The checks match those of RawClassificationFrame, with a required failure reason in place of
    /// top-k output. This keeps both records under the same timestamp rules that
    /// ClassificationFrameOutcome forwards.
    /// </summary>
    public ClassificationFrameFailure(
        string frameId,
        DateTimeOffset observedAtUtc,
        MonotonicTimestamp observedAt,
        DateTimeOffset sourceCoverageStartUtc,
        MonotonicTimestamp sourceCoverageStart,
        DateTimeOffset sourceCoverageEndExclusiveUtc,
        MonotonicTimestamp sourceCoverageEndExclusive,
        string modelVersion,
        string inferenceProvenance,
        string failureReason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(frameId);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(inferenceProvenance);
        // A failure must state its reason; blank text throws like the other required strings.
        ArgumentException.ThrowIfNullOrWhiteSpace(failureReason);

        if (observedAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("The cadence-anchor time must use UTC.", nameof(observedAtUtc));
        if (sourceCoverageStartUtc.Offset != TimeSpan.Zero ||
            sourceCoverageEndExclusiveUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "Source coverage review timestamps must use UTC.",
                nameof(sourceCoverageStartUtc));
        }
        if (sourceCoverageEndExclusiveUtc <= sourceCoverageStartUtc)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourceCoverageEndExclusiveUtc),
                "Source coverage must have a non-empty half-open UTC review interval.");
        }
        if (sourceCoverageEndExclusive <= sourceCoverageStart)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourceCoverageEndExclusive),
                "Source coverage must have a non-empty half-open monotonic interval.");
        }
        if (observedAt < sourceCoverageStart || observedAt >= sourceCoverageEndExclusive)
        {
            throw new ArgumentOutOfRangeException(
                nameof(observedAt),
                "The cadence anchor must fall inside its source-coverage interval.");
        }
        if (observedAtUtc < sourceCoverageStartUtc || observedAtUtc >= sourceCoverageEndExclusiveUtc)
        {
            throw new ArgumentOutOfRangeException(
                nameof(observedAtUtc),
                "The UTC cadence anchor must fall inside its source-coverage review interval.");
        }

        FrameId = frameId.Trim();
        ObservedAtUtc = observedAtUtc;
        ObservedAt = observedAt;
        SourceCoverageStartUtc = sourceCoverageStartUtc;
        SourceCoverageStart = sourceCoverageStart;
        SourceCoverageEndExclusiveUtc = sourceCoverageEndExclusiveUtc;
        SourceCoverageEndExclusive = sourceCoverageEndExclusive;
        ModelVersion = modelVersion.Trim();
        InferenceProvenance = inferenceProvenance.Trim();
        // No scores or class are stored for a failed position, only its timing, model identity and
        // reason.
        FailureReason = failureReason.Trim();
    }

    public string FrameId { get; }
    public DateTimeOffset ObservedAtUtc { get; }
    public MonotonicTimestamp ObservedAt { get; }
    public DateTimeOffset SourceCoverageStartUtc { get; }
    public MonotonicTimestamp SourceCoverageStart { get; }
    public DateTimeOffset SourceCoverageEndExclusiveUtc { get; }
    public MonotonicTimestamp SourceCoverageEndExclusive { get; }
    public string ModelVersion { get; }
    public string InferenceProvenance { get; }
    public string FailureReason { get; }
}

/// <summary>
/// Exactly one outcome exists for each cadence position. Failed positions are data;
/// they do not erase their timestamp or create a substitute observation.
/// </summary>
public sealed record ClassificationFrameOutcome
{
    /// <summary>
    /// The constructor is private, so instances come only from Available or Unavailable. The
    /// equality test throws when both arguments are null and also when both are present.
    /// </summary>
    private ClassificationFrameOutcome(
        RawClassificationFrame? frame,
        ClassificationFrameFailure? failure)
    {
        if ((frame is null) == (failure is null))
            throw new ArgumentException("Exactly one frame outcome must be supplied.");

        Frame = frame;
        Failure = failure;
    }

    public RawClassificationFrame? Frame { get; }
    public ClassificationFrameFailure? Failure { get; }
    /// <summary>
    /// True exactly when Frame is set; Failure is then null, and the reverse holds when this is
    /// false.
    /// </summary>
    public bool IsAvailable => Frame is not null;

    /// <summary>
    /// Each forwarded property reads Frame when present and otherwise Failure. The null-forgiving
    /// operator relies on the constructor rule that exactly one of them is non-null.
    /// </summary>
    public string FrameId => Frame?.FrameId ?? Failure!.FrameId;
    public DateTimeOffset ObservedAtUtc => Frame?.ObservedAtUtc ?? Failure!.ObservedAtUtc;
    public MonotonicTimestamp ObservedAt => Frame?.ObservedAt ?? Failure!.ObservedAt;
    public DateTimeOffset SourceCoverageStartUtc => Frame?.SourceCoverageStartUtc ?? Failure!.SourceCoverageStartUtc;
    public MonotonicTimestamp SourceCoverageStart => Frame?.SourceCoverageStart ?? Failure!.SourceCoverageStart;
    public DateTimeOffset SourceCoverageEndExclusiveUtc =>
        Frame?.SourceCoverageEndExclusiveUtc ?? Failure!.SourceCoverageEndExclusiveUtc;
    public MonotonicTimestamp SourceCoverageEndExclusive =>
        Frame?.SourceCoverageEndExclusive ?? Failure!.SourceCoverageEndExclusive;
    public string ModelVersion => Frame?.ModelVersion ?? Failure!.ModelVersion;
    public string InferenceProvenance => Frame?.InferenceProvenance ?? Failure!.InferenceProvenance;

    /// <summary>
    /// Wraps a validated raw frame; a null argument throws here before the private constructor
    /// runs.
    /// </summary>
    public static ClassificationFrameOutcome Available(RawClassificationFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return new ClassificationFrameOutcome(frame, failure: null);
    }

    /// <summary>
    /// Wraps a failure so the position keeps its timestamps and frame id without any substitute
    /// observation; a null argument throws.
    /// </summary>
    public static ClassificationFrameOutcome Unavailable(ClassificationFrameFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return new ClassificationFrameOutcome(frame: null, failure);
    }
}
