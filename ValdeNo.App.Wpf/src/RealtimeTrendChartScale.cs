/*
 * Computes the vertical dBA range of a trend chart centred on a threshold, and maps dBA values to
 * canvas Y positions. `CalculateTargetHalfSpan` turns the samples into a desired half span.
 * `Update` applies hysteresis to it: a larger value is adopted at once, while a smaller one is
 * approached 1 dBA at a time, only after it has repeated. The resulting `RealtimeTrendChartRange`
 * does the pixel mapping with a 3 px edge inset.
 */
using ValdeNo.Presentation.Models;

namespace ValdeNo.App.Wpf;

/// <summary>
/// UI-thread-only presentation hysteresis. Growth is immediate; contraction
/// requires eight consecutive refreshes suggesting the exact same smaller value.
/// </summary>
internal sealed class RealtimeTrendChartScale
{
    internal const double MinimumVisibleSpanDba = 10;
    internal const double EdgeInsetPixels = 3;
    internal const int ContractionDelayUpdates = 8;

    /// <summary>
    /// Half of the 10 dBA minimum span, so the range never shows less than ±5 dBA around the
    /// threshold.
    /// </summary>
    private const double MinimumHalfSpanDba = MinimumVisibleSpanDba / 2;
    private const double MinimumPaddingDba = 0.75;
    private const double ProportionalPadding = 0.10; // 10% of peak distance.
    private const double ScaleGridDba = 1;
    private const double ContractionStepDba = 1;
    // Tolerance for floating-point rounding when comparing half spans.
    private const double ComparisonTolerance = 1e-6;

    /// <summary>
    /// Null until the first usable target arrives; after that it is the half span actually drawn.
    /// </summary>
    private double? _currentHalfSpanDba;
    /// <summary>
    /// Smaller target currently being counted, and how many qualifying refreshes have proposed it
    /// in a row.
    /// </summary>
    private double? _pendingContractionHalfSpanDba;
    private int _pendingContractionUpdates;
    /// <summary>
    /// Previous inputs, used only to detect a refresh with the same list instance and threshold.
    /// </summary>
    private IReadOnlyList<TrendSample>? _lastSamples;
    private double _lastThresholdDba = double.NaN;

    /// <summary>
    /// Non-finite thresholds are drawn at 0. The range is centred on that value while the span
    /// logic uses the raw threshold.
    /// </summary>
    internal RealtimeTrendChartRange Update(
        IReadOnlyList<TrendSample> samples,
        double thresholdDba)
    {
        var normalizedThreshold = double.IsFinite(thresholdDba) ? thresholdDba : 0;
        // Redraws with unchanged inputs must not advance the contraction count. Otherwise repeated
        // repaints alone could shrink the scale.
        var sameInputs = ReferenceEquals(samples, _lastSamples)
            && SameValue(thresholdDba, _lastThresholdDba);
        _lastSamples = samples;
        _lastThresholdDba = thresholdDba;

        double desiredHalfSpan;
        if (CalculateTargetHalfSpan(samples, normalizedThreshold) is { } target)
        {
            desiredHalfSpan = target;
        }
        else
        {
            // With no finite samples, the current span is kept (or 5 dBA before any span exists),
            // and any contraction in progress is abandoned.
            ResetPendingContraction();
            return CreateRange(normalizedThreshold, _currentHalfSpanDba ?? MinimumHalfSpanDba);
        }

        if (_currentHalfSpanDba is not { } current)
        {
            _currentHalfSpanDba = desiredHalfSpan;
            return CreateRange(normalizedThreshold, desiredHalfSpan);
        }

        // Growth bypasses both the same-input check and the counter, so a loud burst is never
        // clipped.
        if (desiredHalfSpan > current + ComparisonTolerance)
        {
            _currentHalfSpanDba = desiredHalfSpan;
            ResetPendingContraction();
            return CreateRange(normalizedThreshold, desiredHalfSpan);
        }

        if (sameInputs)
        {
            return CreateRange(normalizedThreshold, current);
        }

        if (NearlyEqual(current, desiredHalfSpan))
        {
            ResetPendingContraction();
            return CreateRange(normalizedThreshold, current);
        }

        // Only consecutive proposals of the same smaller value count. A different value restarts
        // the count at 1.
        if (_pendingContractionHalfSpanDba is { } pending
            && NearlyEqual(pending, desiredHalfSpan))
        {
            _pendingContractionUpdates++;
        }
        else
        {
            _pendingContractionHalfSpanDba = desiredHalfSpan;
            _pendingContractionUpdates = 1;
        }

        // Example: current 15 and desired 9 on eight refreshes gives 14 on the eighth. Each later
        // refresh still proposing 9 keeps the count at 8 or more, so the scale steps to 13, 12,
        // and so on down to 9.
        if (_pendingContractionUpdates < ContractionDelayUpdates)
        {
            return CreateRange(normalizedThreshold, current);
        }

        // One 1 dBA step per eligible refresh keeps a long after-burst recovery
        // gradual instead of snapping and remains stable under ordinary jitter.
        var nextHalfSpan = Math.Max(desiredHalfSpan, current - ContractionStepDba);
        _currentHalfSpanDba = nextHalfSpan;
        return CreateRange(normalizedThreshold, nextHalfSpan);
    }

    /// <summary>
    /// Uses the largest distance from the threshold to any finite sample centre, pads it, floors it
    /// at 5 and rounds it up to whole dBA. Example: threshold 70 with centres 62 and 83 gives a
    /// distance of 13. The padding is max(0.75, 1.3) = 1.3, and 14.3 rounds up to 15. Centres
    /// within 2 dBA give 2.75, which is raised to 5.
    /// </summary>
    internal static double? CalculateTargetHalfSpan(
        IReadOnlyList<TrendSample> samples,
        double thresholdDba)
    {
        if (samples is null || samples.Count == 0 || !double.IsFinite(thresholdDba))
        {
            return null;
        }

        var maximumDistance = double.NegativeInfinity;
        foreach (var sample in samples)
        {
            if (!double.IsFinite(sample.CenterDba))
            {
                continue;
            }

            var distance = Math.Abs(sample.CenterDba - thresholdDba);
            if (!double.IsFinite(distance))
            {
                distance = double.MaxValue; // Use a capped yet finite distance.
            }

            maximumDistance = Math.Max(maximumDistance, distance);
        }

        // Every sample centre was non-finite, which is treated the same as an empty list.
        if (double.IsNegativeInfinity(maximumDistance))
        {
            return null;
        }

        var padding = Math.Max(
            MinimumPaddingDba,
            maximumDistance * ProportionalPadding);
        var rawSpan = maximumDistance + padding;
        if (!double.IsFinite(rawSpan))
        {
            rawSpan = double.MaxValue; // Use a capped yet finite padding.
        }
        var roundedSpan = Math.Ceiling(
            Math.Max(MinimumHalfSpanDba, rawSpan) / ScaleGridDba) * ScaleGridDba;
        return double.IsFinite(roundedSpan) ? roundedSpan : double.MaxValue;
    }

    private static RealtimeTrendChartRange CreateRange(
        double thresholdDba,
        double halfSpanDba)
        => new(thresholdDba, halfSpanDba);

    private static bool SameValue(double left, double right)
        => left.Equals(right) || (double.IsNaN(left) && double.IsNaN(right));

    private static bool NearlyEqual(double left, double right)
        => Math.Abs(left - right) <= ComparisonTolerance;

    private void ResetPendingContraction()
    {
        _pendingContractionHalfSpanDba = null;
        _pendingContractionUpdates = 0;
    }
}

/// <summary>
/// Immutable geometry helper for mapping dBA values to canvas points. The
/// plot deliberately reserves a small 3 px inset from both edges.
/// </summary>
internal readonly record struct RealtimeTrendChartRange(
    double ThresholdDba,
    double HalfSpanDba)
{
    internal double MinimumDba => ThresholdDba - HalfSpanDba;

    internal double MaximumDba => ThresholdDba + HalfSpanDba;

    internal double SpanDba => HalfSpanDba * 2;

    /// <summary>
    /// The threshold always sits at mid-height, independent of the span.
    /// </summary>
    internal static double MapThresholdToY(double height)
    {
        if (!double.IsFinite(height) || height <= 0)
        {
            return 0;
        }

        return height / 2;
    }

    /// <summary>
    /// Maps threshold ± half span linearly onto mid-height ± (mid-height − 3 px), clamping values
    /// outside the range. Example: height 100 with range 70 ± 15 puts 85 at Y 3, 55 at Y 97 and 100
    /// at Y 3. Higher dBA gets a smaller Y, so it is drawn higher on the canvas.
    /// </summary>
    internal double MapCenterToY(double centerDba, double height)
    {
        if (!double.IsFinite(height) || height <= 0)
        {
            return 0;
        }

        const double edgeInset = RealtimeTrendChartScale.EdgeInsetPixels;
        var thresholdY = height / 2;
        // On very short canvases the inset shrinks to the half height. At height 4 the limit
        // becomes 0, so every value lands on the threshold line.
        var directionInset = Math.Min(edgeInset, thresholdY);
        var directionLimit = Math.Max(0, thresholdY - directionInset);

        if (!double.IsFinite(centerDba)
            || !double.IsFinite(ThresholdDba)
            || !double.IsFinite(HalfSpanDba)
            || HalfSpanDba <= 0)
        {
            return thresholdY;
        }

        var normalized = Math.Clamp(
            (centerDba - ThresholdDba) / HalfSpanDba,
            -1,
            1);
        return thresholdY - (directionLimit * normalized);
    }
}
