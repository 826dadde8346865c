/*
 * Defines the immutable records that carry one revision's classification. These are the validated
 * request, the per-category aggregates, the user-facing decision, and the draft that bundles them
 * for persistence. Each constructor rejects bad input up front, so later code can rely on the
 * invariants. A request has at least one outcome, unique frame ids and cadence anchors, a single
 * model version, and anchors spaced at least one policy stride apart. A decision ties availability
 * to category, and a draft ties availability to whether raw frames exist. The draft reads its
 * event id, model version and mapping version through its request, so they cannot disagree.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Everything required to combine one revision's ordered model outcomes. The request remains outside
/// the pure provenance record: repository ids, mapping, thresholds and failures are not audio context.
/// </summary>
public sealed record ClassificationAnalysisRequest
{
    public ClassificationAnalysisRequest(
        NoiseEventId eventId,
        DateTimeOffset analyzedAtUtc,
        MonotonicTimestamp analyzedAt,
        ProductLabelMapping mapping,
        ClassificationAggregationPolicy policy,
        ClassificationProvenance provenance,
        ImmutableArray<ClassificationFrameOutcome> outcomes,
        MonotonicEpochId? analyzedMonotonicEpoch = null)
    {
        // A request whose event id is Guid.Empty is rejected before any other argument is
        // inspected.
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException("An analysis request requires a non-empty event identifier.", nameof(eventId));
        }

        // Only a zero offset is accepted, so the same instant expressed with a +08:00 offset still
        // throws; callers must convert to UTC first.
        if (analyzedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The analysis time must use UTC.", nameof(analyzedAtUtc));
        }

        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(provenance);

        // A default ImmutableArray cannot be enumerated, so it is treated as empty and reaches the
        // same at-least-one-outcome error instead of failing inside the loop.
        var normalized = outcomes.IsDefault ? ImmutableArray<ClassificationFrameOutcome>.Empty : outcomes;
        if (normalized.IsEmpty)
        {
            throw new ArgumentException("An analysis request requires at least one inference outcome.", nameof(outcomes));
        }

        string? modelVersion = null;
        // Ordinal comparison means frame ids differing only by case, such as "a" and "A", count as
        // distinct.
        var seenFrames = new HashSet<string>(StringComparer.Ordinal);
        // Anchors are keyed on the elapsed part of each outcome's observation time, and the set is
        // reused below for the spacing check.
        var seenCadence = new HashSet<TimeSpan>();
        foreach (var outcome in normalized)
        {
            // A null element is reported against the outcomes parameter, because the array itself
            // is what the caller passed.
            ArgumentNullException.ThrowIfNull(outcome, nameof(outcomes));

            if (!seenFrames.Add(outcome.FrameId))
            {
                throw new ArgumentException(
                    "An analysis request cannot repeat an inference frame identifier.",
                    nameof(outcomes));
            }

            // Two outcomes at the same elapsed offset are rejected even when their frame ids
            // differ.
            if (!seenCadence.Add(outcome.ObservedAt.Elapsed))
            {
                throw new ArgumentException(
                    "An analysis request cannot repeat a source inference cadence anchor.",
                    nameof(outcomes));
            }

            // The first outcome's version becomes the reference, and every later outcome must
            // match it ordinally.
            if (modelVersion is null)
            {
                modelVersion = outcome.ModelVersion;
            }
            else if (!string.Equals(modelVersion, outcome.ModelVersion, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "One analysis revision cannot combine different model versions.",
                    nameof(outcomes));
            }
        }

        // Sorting the anchors means only neighbours need comparing. For example, anchors 1.0s,
        // 0.0s and 0.5s sort to 0.0, 0.5 and 1.0, and each 0.5s gap is checked against
        // RequiredFrameStride. Duplicates were already rejected, so every gap is positive.
        TimeSpan? previousCadence = null;
        foreach (var cadence in seenCadence.Order())
        {
            if (previousCadence is { } previous &&
                cadence - previous < ClassificationAggregationPolicy.RequiredFrameStride)
            {
                throw new ArgumentException(
                    "Adjacent source inference cadence anchors must be at least one 0.48-second model stride apart.",
                    nameof(outcomes));
            }

            previousCadence = cadence;
        }

        EventId = eventId;
        AnalyzedAtUtc = analyzedAtUtc;
        AnalyzedAt = analyzedAt;
        // An absent epoch is stored as MonotonicEpochId.Unknown rather than left unset.
        AnalyzedMonotonicEpoch = analyzedMonotonicEpoch ?? MonotonicEpochId.Unknown;
        Mapping = mapping;
        Policy = policy;
        Provenance = provenance;
        // The normalized array is stored, so Outcomes is never a default ImmutableArray.
        Outcomes = normalized;
        // The null-forgiving operator relies on the loop having visited at least one outcome,
        // which the emptiness check guarantees.
        ModelVersion = modelVersion!;
    }

    public NoiseEventId EventId { get; }

    public DateTimeOffset AnalyzedAtUtc { get; }

    public MonotonicTimestamp AnalyzedAt { get; }

    public MonotonicEpochId AnalyzedMonotonicEpoch { get; }

    public ProductLabelMapping Mapping { get; }

    public ClassificationAggregationPolicy Policy { get; }

    public ClassificationProvenance Provenance { get; }

    public ImmutableArray<ClassificationFrameOutcome> Outcomes { get; }

    public string ModelVersion { get; }
}

/// <summary>
/// The combined evidence for one source category across the contributing windows of a revision.
/// </summary>
public sealed record EventCategoryAggregate
{
    public EventCategoryAggregate(
        ProductSoundCategory category,
        int contributingWindowCount,
        double medianConfidence,
        double highPercentileConfidence)
    {
        // Enum.IsDefined rejects integers cast to the enum that name no member. UnknownHighNoise
        // is excluded because aggregates describe only concrete categories.
        if (!Enum.IsDefined(category) || category == ProductSoundCategory.UnknownHighNoise)
        {
            throw new ArgumentOutOfRangeException(
                nameof(category),
                category,
                "Unknown is not an aggregated source category.");
        }

        // Zero windows is allowed; only negative counts throw.
        ArgumentOutOfRangeException.ThrowIfNegative(contributingWindowCount);
        ValidateConfidence(medianConfidence, nameof(medianConfidence));
        ValidateConfidence(highPercentileConfidence, nameof(highPercentileConfidence));

        Category = category;
        ContributingWindowCount = contributingWindowCount;
        MedianConfidence = medianConfidence;
        HighPercentileConfidence = highPercentileConfidence;
    }

    public ProductSoundCategory Category { get; }

    public int ContributingWindowCount { get; }

    public double MedianConfidence { get; }

    public double HighPercentileConfidence { get; }

    /// <summary>
    /// NaN and infinities fail IsFinite, and the bounds are inclusive. So 0 and 1 pass, while
    /// 1.0000001 or -0.0001 throws.
    /// </summary>
    private static void ValidateConfidence(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value is < 0d or > 1d)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Confidence must be a finite value between zero and one.");
        }
    }
}

/// <summary>
/// What the user sees once a revision's evidence has been combined. The raw confidences are also
/// present so a future UI can explain both the central source value and the stable high percentile.
/// </summary>
public sealed record EventClassificationDecision
{
    public EventClassificationDecision(
        ClassificationAvailability availability,
        ProductSoundCategory category,
        double confidence,
        double medianConfidence,
        double highPercentileConfidence,
        int contributingWindowCount,
        string explanation)
    {
        if (!Enum.IsDefined(availability))
        {
            throw new ArgumentOutOfRangeException(nameof(availability), availability, "Unknown classification availability.");
        }

        if (!Enum.IsDefined(category))
        {
            throw new ArgumentOutOfRangeException(nameof(category), category, "Unknown product sound category.");
        }

        // Classified must pair with a concrete category, and both Unknown and Unavailable must use
        // UnknownHighNoise. For example, Classified with UnknownHighNoise throws here, and Unknown
        // with a concrete category throws below.
        if (availability == ClassificationAvailability.Classified &&
            category == ProductSoundCategory.UnknownHighNoise)
        {
            throw new ArgumentException("A classified decision requires a concrete product category.", nameof(category));
        }

        if (availability != ClassificationAvailability.Classified &&
            category != ProductSoundCategory.UnknownHighNoise)
        {
            throw new ArgumentException(
                "Unknown and unavailable decisions must use the unknown product category.",
                nameof(category));
        }

        ValidateConfidence(confidence, nameof(confidence));
        ValidateConfidence(medianConfidence, nameof(medianConfidence));
        ValidateConfidence(highPercentileConfidence, nameof(highPercentileConfidence));
        ArgumentOutOfRangeException.ThrowIfNegative(contributingWindowCount);
        // A whitespace-only explanation throws here, and accepted text is stored trimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(explanation);

        Availability = availability;
        Category = category;
        Confidence = confidence;
        MedianConfidence = medianConfidence;
        HighPercentileConfidence = highPercentileConfidence;
        ContributingWindowCount = contributingWindowCount;
        Explanation = explanation.Trim();
    }

    public ClassificationAvailability Availability { get; }

    public ProductSoundCategory Category { get; }

    /// <summary>
    /// The label is computed on every access. Classified delegates to the category's display name,
    /// and the other two states use fixed text. The default arm cannot be reached through this
    /// constructor, because undefined availability values are rejected above.
    /// </summary>
    public string DisplayLabel => Availability switch
    {
        ClassificationAvailability.Classified => ProductSoundCategoryText.DisplayName(Category),
        ClassificationAvailability.Unknown => "未知杂音",
        ClassificationAvailability.Unavailable => "分类不可用",
        _ => throw new ArgumentOutOfRangeException(nameof(Availability), Availability, "Unknown classification availability."),
    };

    public double Confidence { get; }

    public double MedianConfidence { get; }

    public double HighPercentileConfidence { get; }

    public int ContributingWindowCount { get; }

    public string Explanation { get; }

    /// <summary>
    /// Same inclusive zero-to-one rule as the aggregate's check, applied to all three confidences
    /// of a decision.
    /// </summary>
    private static void ValidateConfidence(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value is < 0d or > 1d)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Confidence must be a finite value between zero and one.");
        }
    }
}

/// <summary>
/// The complete revision to persist together. Partial raw frames and individual model failures are
/// intentionally included, while unusable windows remain only in <see cref="Failures"/>.
/// </summary>
public sealed record ClassificationAnalysisDraft
{
    public ClassificationAnalysisDraft(
        ClassificationAnalysisRequest request,
        EventClassificationDecision decision,
        ImmutableArray<EventCategoryAggregate> categoryAggregates,
        ImmutableArray<RawClassificationFrame> rawFrames,
        ImmutableArray<ClassificationFrameFailure> failures)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(decision);

        // The arrays are normalized before the availability checks, so RawFrames.Length is never
        // read on a default array.
        CategoryAggregates = Normalize(categoryAggregates, nameof(categoryAggregates));
        RawFrames = Normalize(rawFrames, nameof(rawFrames));
        Failures = Normalize(failures, nameof(failures));

        // Unavailable means no successful raw frames, while Classified and Unknown both need at
        // least one. Failures and aggregates are not checked against availability, so an
        // unavailable draft may list failures or none.
        if (decision.Availability == ClassificationAvailability.Unavailable &&
            RawFrames.Length != 0)
        {
            throw new ArgumentException(
                "An unavailable analysis cannot contain successful raw frames.",
                nameof(rawFrames));
        }

        if (decision.Availability != ClassificationAvailability.Unavailable &&
            RawFrames.Length == 0)
        {
            throw new ArgumentException(
                "An available analysis requires at least one raw model frame.",
                nameof(rawFrames));
        }

        Request = request;
        Decision = decision;
    }

    public ClassificationAnalysisRequest Request { get; }

    public EventClassificationDecision Decision { get; }

    public ImmutableArray<EventCategoryAggregate> CategoryAggregates { get; }

    public ImmutableArray<RawClassificationFrame> RawFrames { get; }

    public ImmutableArray<ClassificationFrameFailure> Failures { get; }

    /// <summary>
    /// These values are read through Request rather than stored, so they always match the request
    /// the draft was built from.
    /// </summary>
    public NoiseEventId EventId => Request.EventId;

    public string ModelVersion => Request.ModelVersion;

    public string MappingVersion => Request.Mapping.MappingVersion;

    /// <summary>
    /// The class constraint makes the per-element null check meaningful. Default input becomes
    /// empty, and any null element throws under the caller's parameter name.
    /// </summary>
    private static ImmutableArray<T> Normalize<T>(ImmutableArray<T> values, string parameterName)
        where T : class
    {
        var normalized = values.IsDefault ? ImmutableArray<T>.Empty : values;
        foreach (var value in normalized)
        {
            ArgumentNullException.ThrowIfNull(value, parameterName);
        }

        return normalized;
    }
}
