using System.Linq;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Projects a finite sequence of raw YAMNet frames into one stable display
/// class when a class is independently observed in adjacent raw retained
/// frames. Boundary or churn-gate frames may therefore be deliberately absent.
/// This supports labels such as "Dog" even when the probabilistic identity
/// owner's speech-only startup vocabulary contains no usable speaker.
/// </summary>
public static class RawLabelDisplayProjector
{
    /// <summary>YAMNet's stock frame rhythm itself acts as the bounded temporal evidence: three consecutive raw agreements span roughly 1.92 seconds.</summary>
    public const int RequiredWindowCount = 3;
    /// <summary>A two-of-three majority rejects both an isolated earphone artifact and a single-context miss.</summary>
    public const int MinimumSupportingWindowCount = 2;
    /// <summary>Display is more permissive than speaker identity, which still owns its later enrolled-speaker posterior decision.</summary>
    public const double MinimumDisplayConfidence = 0.20d;

    public static RawLabelDisplayProjection? TryProject(IEnumerable<RawClassificationFrame> rawFrames)
    {
        ArgumentNullException.ThrowIfNull(rawFrames);

        // Orders by monotonic elapsed time first, then UTC ticks, then ordinal frame id, so ties
        // resolve the same way on every call. Only the newest three frames are kept.
        var frames = rawFrames
            .Select(static frame => frame
                ?? throw new ArgumentException("A raw-frame display projection cannot contain null.", nameof(rawFrames)))
            .OrderBy(static frame => frame.ObservedAt.Elapsed)
            .ThenBy(static frame => frame.ObservedAtUtc.UtcDateTime.Ticks)
            .ThenBy(static frame => frame.FrameId, StringComparer.Ordinal)
            .TakeLast(RequiredWindowCount)
            .ToArray();
        // Fewer than three frames yields no label rather than a weaker guess.
        if (frames.Length != RequiredWindowCount)
        {
            return null;
        }

        // Each label class gets exactly one retained score per bounded raw
        // frame. A missing component represents a below-capacity/boundary frame;
        // it is not separately ranked as a quieter identity candidate.
        var scoresByLabel = new Dictionary<RawLabelKey, double[]>();
        for (var frameIndex = 0; frameIndex < frames.Length; frameIndex++)
        {
            foreach (var score in frames[frameIndex].RawTopK)
            {
                var key = new RawLabelKey(score.SourceClassIndex, score.SourceLabel);
                if (!scoresByLabel.TryGetValue(key, out var frameScores))
                {
                    // Unfilled slots stay 0.0, so a class missing from one frame counts as
                    // unsupported there and pulls its median down.
                    frameScores = new double[RequiredWindowCount];
                    scoresByLabel.Add(key, frameScores);
                }

                // A class listed twice in one frame keeps only its last score for that frame.
                frameScores[frameIndex] = score.Confidence;
            }
        }

        // Picks the highest median first, then more support, then higher peak. Index and label
        // ordering break any remaining tie, so the result never depends on dictionary order.
        // Example: scores 0.4, 0, 0.3 give median 0.3 and support 2, so the class qualifies.
        return scoresByLabel
            .Select(static pair => Candidate.Create(pair.Key, pair.Value))
            .Where(static candidate =>
                candidate.SupportingWindowCount >= MinimumSupportingWindowCount &&
                candidate.MedianConfidence >= MinimumDisplayConfidence)
            .OrderByDescending(static candidate => candidate.MedianConfidence)
            .ThenByDescending(static candidate => candidate.SupportingWindowCount)
            .ThenByDescending(static candidate => candidate.MaximumConfidence)
            .ThenBy(static candidate => candidate.Key.SourceClassIndex)
            .ThenBy(static candidate => candidate.Key.SourceLabel, StringComparer.Ordinal)
            .Select(candidate => new RawLabelDisplayProjection(
                candidate.Key.SourceClassIndex,
                candidate.Key.SourceLabel,
                candidate.MedianConfidence,
                candidate.SupportingWindowCount,
                RequiredWindowCount))
            .FirstOrDefault();
    }

    /// <summary>
    /// Copies into a three-slot stack buffer so the caller's score array is not reordered. Index 1
    /// of the sorted values is the median.
    /// </summary>
    private static double Median(double[] values)
    {
        Span<double> sorted = stackalloc double[RequiredWindowCount];
        for (var index = 0; index < RequiredWindowCount; index++)
        {
            sorted[index] = values[index];
        }

        sorted.Sort();
        return sorted[RequiredWindowCount / 2];
    }

    private readonly record struct RawLabelKey(int SourceClassIndex, string SourceLabel);

    private sealed record Candidate(
        RawLabelKey Key,
        double MedianConfidence,
        int SupportingWindowCount,
        double MaximumConfidence)
    {
        public static Candidate Create(RawLabelKey key, double[] scores)
        {
            // Only scores strictly above zero count as support, so a reported confidence of
            // exactly 0 is treated like absence.
            return new Candidate(
                key,
                Median(scores),
                scores.Count(static score => score > 0.0d),
                scores.Max());
        }
    }
}
