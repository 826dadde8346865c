/*
 * Turns a request's per-window inference outcomes into one event decision. Analyze sorts the
 * outcomes and splits them into raw frames and failures, returning Unavailable when no frame
 * succeeded. Otherwise AggregateCategories maps each frame's raw top-k to product categories,
 * SmoothCategory runs a rolling median per category over contiguous frames, and Quantile reduces
 * each smoothed series to a median and a high percentile. The best aggregate that passes the
 * policy thresholds becomes a Classified decision; otherwise UnknownDecision explains the
 * shortfall. The aggregator version in the request's provenance switches the unmapped-dominance
 * rules on or off.
 */
using System.Collections.Immutable;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Deterministically aggregates successful raw windows and failure markers into one event analysis.
/// </summary>
public sealed class EventClassificationAggregator
{
    /// <summary>
    /// Only the two newer constants are compared in Analyze. Any other version string,
    /// LegacyVersion included, gets the behaviour where unmapped labels never suppress a frame.
    /// </summary>
    public const string LegacyVersion = "event-classification-aggregation-v1";
    public const string UnmappedDominanceVersion = "event-classification-aggregation-v2";
    public const string CurrentVersion = "event-classification-aggregation-v3";

    public static ClassificationAnalysisDraft Analyze(ClassificationAnalysisRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Sorting by elapsed time, then UTC ticks, then ordinal frame id gives the same order
        // whatever the input order. SmoothCategory depends on this because its stride check
        // compares neighbouring frames.
        var orderedOutcomes = request.Outcomes
            .OrderBy(outcome => outcome.ObservedAt.Elapsed)
            .ThenBy(outcome => outcome.ObservedAtUtc.UtcDateTime.Ticks)
            .ThenBy(outcome => outcome.FrameId, StringComparer.Ordinal)
            .ToImmutableArray();
        // The null-forgiving accesses rely on an available outcome carrying a Frame and an
        // unavailable one carrying a Failure.
        var availableFrames = orderedOutcomes
            .Where(outcome => outcome.IsAvailable)
            .Select(outcome => outcome.Frame!)
            .ToImmutableArray();
        var failures = orderedOutcomes
            .Where(outcome => !outcome.IsAvailable)
            .Select(outcome => outcome.Failure!)
            .ToImmutableArray();

        // With no successful frame, no aggregates are built, but the failures are still carried on
        // the draft.
        if (availableFrames.IsEmpty)
        {
            return new ClassificationAnalysisDraft(
                request,
                UnavailableDecision(failures.Length),
                ImmutableArray<EventCategoryAggregate>.Empty,
                availableFrames,
                failures);
        }

        // Both v2 and v3 drop frames dominated by unmapped labels. Only v3 also stops context-only
        // labels from counting as unmapped.
        var rejectsUnmappedDominance =
            string.Equals(request.Provenance.AggregatorVersion, UnmappedDominanceVersion, StringComparison.Ordinal)
            || string.Equals(request.Provenance.AggregatorVersion, CurrentVersion, StringComparison.Ordinal);
        var allowsContextOnlyCoexistence =
            string.Equals(request.Provenance.AggregatorVersion, CurrentVersion, StringComparison.Ordinal);
        var (aggregates, hadUnmappedDominantFrames) = AggregateCategories(
            request,
            availableFrames,
            rejectsUnmappedDominance,
            allowsContextOnlyCoexistence);

        // A candidate must meet both the window-count and confidence thresholds. Ties on median
        // fall to the high percentile, then to more windows, then to the lower category value, so
        // the pick is deterministic.
        var bestAggregate = aggregates
            .Where(aggregate =>
                aggregate.ContributingWindowCount >= request.Policy.MinimumSmoothedWindows &&
                aggregate.MedianConfidence >= request.Policy.MinimumEventConfidence)
            .OrderByDescending(aggregate => aggregate.MedianConfidence)
            .ThenByDescending(aggregate => aggregate.HighPercentileConfidence)
            .ThenByDescending(aggregate => aggregate.ContributingWindowCount)
            .ThenBy(aggregate => aggregate.Category)
            .FirstOrDefault();
        // This is computed on raw scores, ignoring dominance rejection, so UnknownDecision can
        // tell "nothing mapped" apart from "mapped but too few windows".
        var hasMappedRawScores = HasMappedRawScores(request, availableFrames);
        var decision = bestAggregate is null
            ? UnknownDecision(aggregates, request, failures.Length, hasMappedRawScores, hadUnmappedDominantFrames)
            : ClassifiedDecision(bestAggregate, failures.Length, hadUnmappedDominantFrames);
        return new ClassificationAnalysisDraft(request, decision, aggregates, availableFrames, failures);
    }

    private static CategoryAggregationResult
        AggregateCategories(
            ClassificationAnalysisRequest request,
            ImmutableArray<RawClassificationFrame> rawFrames,
            bool rejectUnmappedDominance,
            bool allowContextOnlyCoexistence)
    {
        // Categories come from the mapping, de-duplicated and sorted, so aggregates are built in a
        // stable sequence before the final sort.
        var mappedCategories = request.Mapping.Entries
            .Select(entry => entry.Category)
            .Distinct()
            .OrderBy(category => category)
            .ToImmutableArray();
        var mappedScoresByFrame = new List<IReadOnlyDictionary<ProductSoundCategory, double>>(rawFrames.Length);
        var mappedCategoryUnion = new HashSet<ProductSoundCategory>();
        var hadUnmappedDominantFrames = false;

        foreach (var frame in rawFrames)
        {
            // For each frame this keeps the highest confidence per mapped category, plus the
            // single highest mapped and unmapped confidence. Both maxima start at negative
            // infinity.
            var mappedScores = new Dictionary<ProductSoundCategory, double>();
            var bestMappedConfidence = double.NegativeInfinity;
            var bestUnmappedConfidence = double.NegativeInfinity;
            foreach (var score in frame.RawTopK)
            {
                if (!request.Mapping.TryMap(score, out var category))
                {
                    // Under v3 a context-only unmapped label is skipped entirely, so it cannot
                    // outrank mapped labels. Under other versions it competes as unmapped.
                    if (!allowContextOnlyCoexistence || !request.Mapping.IsContextOnly(score))
                    {
                        bestUnmappedConfidence = Math.Max(bestUnmappedConfidence, score.Confidence);
                    }

                    continue;
                }

                bestMappedConfidence = Math.Max(bestMappedConfidence, score.Confidence);
                if (!mappedScores.TryGetValue(category, out var existing) || score.Confidence > existing)
                {
                    mappedScores[category] = score.Confidence;
                }
            }

            // Do not smooth labels occupying a strictly higher rank. A co-maximum
            // two-sided leaf remains ambiguous rather than disappearing silently.
            if (rejectUnmappedDominance && bestUnmappedConfidence > bestMappedConfidence)
            {
                // A frame with no mapped score but any unmapped score also lands here, because its
                // mapped best stays at negative infinity. Its mapped scores are already empty, but
                // the flag is still set.
                mappedScores.Clear();
                hadUnmappedDominantFrames = true;
            }
            else
            {
                // Only categories seen in kept frames enter the union, so a category that appears
                // solely in rejected frames produces no aggregate.
                mappedCategoryUnion.UnionWith(mappedScores.Keys);
            }

            // Every frame, cleared ones included, gets an entry so that indexes stay aligned with
            // rawFrames when SmoothCategory reads them.
            mappedScoresByFrame.Add(mappedScores);
        }

        var aggregates = ImmutableArray.CreateBuilder<EventCategoryAggregate>();
        foreach (var category in mappedCategories)
        {
            if (!mappedCategoryUnion.Contains(category))
            {
                continue;
            }

            // A category can still yield nothing when no run of contiguous frames fills a whole
            // window; such categories are left out.
            var smoothedValues = SmoothCategory(rawFrames, mappedScoresByFrame, category, request.Policy);
            if (smoothedValues.IsEmpty)
            {
                continue;
            }

            aggregates.Add(new EventCategoryAggregate(
                category,
                smoothedValues.Length,
                Quantile(smoothedValues, 0.5),
                Quantile(smoothedValues, request.Policy.EventHighPercentile)));
        }

        // This order has no window-count tie-break; Analyze and UnknownDecision re-sort with their
        // own.
        var orderedAggregates = aggregates
            .OrderByDescending(aggregate => aggregate.MedianConfidence)
            .ThenByDescending(aggregate => aggregate.HighPercentileConfidence)
            .ThenBy(aggregate => aggregate.Category)
            .ToImmutableArray();
        return new CategoryAggregationResult(orderedAggregates, hadUnmappedDominantFrames);
    }

    /// <summary>
    /// Returns at the first raw score that maps, ignoring version and dominance rejection.
    /// </summary>
    private static bool HasMappedRawScores(
        ClassificationAnalysisRequest request,
        ImmutableArray<RawClassificationFrame> rawFrames)
    {
        foreach (var frame in rawFrames)
        {
            foreach (var score in frame.RawTopK)
            {
                if (request.Mapping.TryMap(score, out _))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Produces a rolling median of one category's confidence, with frames lacking the category
    /// contributing 0. For example, with a window of 3 and contiguous confidences 0.8, 0, 0.9, 0.7,
    /// the medians are 0.8 from (0.8, 0, 0.9) and 0.7 from (0, 0.9, 0.7).
    /// </summary>
    private static ImmutableArray<double> SmoothCategory(
        ImmutableArray<RawClassificationFrame> rawFrames,
        List<IReadOnlyDictionary<ProductSoundCategory, double>> mappedScoresByFrame,
        ProductSoundCategory category,
        ClassificationAggregationPolicy policy)
    {
        var window = new Queue<double>(policy.SmoothingWindowFrames);
        var smoothedValues = ImmutableArray.CreateBuilder<double>();
        RawClassificationFrame? previousFrame = null;

        for (var index = 0; index < rawFrames.Length; index++)
        {
            var rawFrame = rawFrames[index];
            if (previousFrame is not null)
            {
                var actualStride = rawFrame.ObservedAt.Elapsed - previousFrame.ObservedAt.Elapsed;
                // A stride more than one tick away from policy.FrameStride counts as a gap. The
                // first frame has no predecessor and never triggers this check.
                if (Math.Abs((actualStride - policy.FrameStride).Ticks) > 1)
                {
                    // A failed or unavailable window breaks continuity; zero-filled
                    // convolution must never connect evidence across the gap.
                    window.Clear();
                }
            }

            var confidence = mappedScoresByFrame[index].TryGetValue(category, out var mappedConfidence)
                ? mappedConfidence
                : 0d;
            window.Enqueue(confidence);
            // The queue holds at most SmoothingWindowFrames values, dropping the oldest first.
            if (window.Count > policy.SmoothingWindowFrames)
            {
                window.Dequeue();
            }

            // A value is emitted only for a full window, so after a gap the next
            // SmoothingWindowFrames minus one frames yield nothing.
            if (window.Count == policy.SmoothingWindowFrames)
            {
                smoothedValues.Add(Quantile(window, 0.5));
            }

            previousFrame = rawFrame;
        }

        return smoothedValues.ToImmutable();
    }

    private static EventClassificationDecision ClassifiedDecision(
        EventCategoryAggregate primary,
        int failureCount,
        bool hadUnmappedDominantFrames)
    {
        // The failure-count and dominance notes only extend the message; neither changes the
        // chosen category or its numbers.
        var failureText = failureCount == 0
            ? "多个平滑窗口的事件级中位数达到分类阈值。"
            : $"多个平滑窗口的事件级中位数达到分类阈值；另有 {failureCount} 个推理窗口失败并已保留。";
        if (hadUnmappedDominantFrames)
        {
            failureText += " 部分窗口由未映射标签主导并按未知处理；其余连续窗口仍满足事件级分类阈值。";
        }

        // The median is passed for both of the first two confidence arguments.
        return new EventClassificationDecision(
            ClassificationAvailability.Classified,
            primary.Category,
            primary.MedianConfidence,
            primary.MedianConfidence,
            primary.HighPercentileConfidence,
            primary.ContributingWindowCount,
            failureText);
    }

    private static EventClassificationDecision UnknownDecision(
        ImmutableArray<EventCategoryAggregate> aggregates,
        ClassificationAnalysisRequest request,
        int failureCount,
        bool hasMappedRawScores,
        bool hadUnmappedDominantFrames)
    {
        // Any aggregate reaching this point failed at least one threshold, or none exist. The top
        // one is chosen with the same tie-breaks Analyze uses.
        var bestAggregate = aggregates
            .OrderByDescending(aggregate => aggregate.MedianConfidence)
            .ThenByDescending(aggregate => aggregate.HighPercentileConfidence)
            .ThenByDescending(aggregate => aggregate.ContributingWindowCount)
            .ThenBy(aggregate => aggregate.Category)
            .FirstOrDefault();
        if (bestAggregate is null)
        {
            // The reason follows a fixed precedence. Dominance rejection comes first, then mapped
            // scores that never filled a window, then no mapping match, split by whether failures
            // occurred.
            var reason = hadUnmappedDominantFrames
                ? "高置信原始 top-k 由未映射标签主导；原始结果已保留，产品类别保持未知。"
                : hasMappedRawScores
                ? "没有足够连续的 0.48 秒分类窗口形成事件级聚合。"
                : failureCount == 0
                    ? "原始 top-k 没有匹配版本 " + request.Mapping.MappingVersion + " 的产品类别映射。"
                    : $"原始 top-k 没有匹配版本 {request.Mapping.MappingVersion} 的产品类别映射；另有 {failureCount} 个推理窗口失败。";
            return new EventClassificationDecision(
                ClassificationAvailability.Unknown,
                ProductSoundCategory.UnknownHighNoise,
                0d,
                0d,
                0d,
                0,
                reason);
        }

        // A window shortfall is reported ahead of low confidence, even when both apply.
        var confidencetext = bestAggregate.ContributingWindowCount < request.Policy.MinimumSmoothedWindows
            ? $"可靠平滑窗口不足 {request.Policy.MinimumSmoothedWindows} 个。"
            : $"事件级中位置信度低于 {request.Policy.MinimumEventConfidence:P0}。";
        if (failureCount > 0)
        {
            confidencetext += $" 另有 {failureCount} 个推理窗口失败并已保留。";
        }

        if (hadUnmappedDominantFrames)
        {
            confidencetext += " 部分窗口由未映射标签主导并按未知处理。";
        }

        // The category is UnknownHighNoise, but the best aggregate's confidences and window count
        // are still carried on the decision.
        return new EventClassificationDecision(
            ClassificationAvailability.Unknown,
            ProductSoundCategory.UnknownHighNoise,
            bestAggregate.MedianConfidence,
            bestAggregate.MedianConfidence,
            bestAggregate.HighPercentileConfidence,
            bestAggregate.ContributingWindowCount,
            confidencetext);
    }

    private static EventClassificationDecision UnavailableDecision(int failureCount)
    {
        // Exactly one failure gets the singular message. Any other count, including zero when the
        // request had no outcomes, gets the count form.
        var reason = failureCount == 1
            ? "分类不可用：唯一推理窗口失败，响度事件仍应保留。"
            : $"分类不可用：{failureCount} 个推理窗口均失败，响度事件仍应保留。";
        return new EventClassificationDecision(
            ClassificationAvailability.Unavailable,
            ProductSoundCategory.UnknownHighNoise,
            0d,
            0d,
            0d,
            0,
            reason);
    }

    /// <summary>
    /// Computes a quantile by linear interpolation over a sorted copy. For 0.2, 0.4, 0.9, 1.0 at
    /// 0.5, the position is 1.5, so the result is 0.4 + (0.9 - 0.4) × 0.5 = 0.65. Three values at
    /// 0.5 land exactly on index 1.
    /// </summary>
    private static double Quantile(IEnumerable<double> values, double percentile)
    {
        var ordered = values.OrderBy(value => value).ToArray();
        // Empty input throws; in this class the callers pass only full windows or non-empty
        // smoothed series.
        if (ordered.Length == 0)
        {
            throw new ArgumentException("A quantile requires at least one value.", nameof(values));
        }

        var position = (ordered.Length - 1) * percentile;
        var lowerIndex = (int)Math.Floor(position);
        var upperIndex = (int)Math.Ceiling(position);
        if (lowerIndex == upperIndex)
        {
            return ordered[lowerIndex];
        }

        var fraction = position - lowerIndex;
        return ordered[lowerIndex] + (ordered[upperIndex] - ordered[lowerIndex]) * fraction;
    }

    /// <summary>
    /// Pairs the aggregates with whether any frame was dropped for unmapped dominance.
    /// </summary>
    private sealed record CategoryAggregationResult(
        ImmutableArray<EventCategoryAggregate> Aggregates,
        bool HadUnmappedDominantFrames);
}
