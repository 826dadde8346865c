using System.Globalization;
using ValdeNo.Application.Statistics;

namespace ValdeNo.Presentation.Statistics;

/// <summary>
/// Presentation adapter for a daily high-noise occurrence bucket. Height is
/// supplied as a 0..1 proportion of the supplied maximum, so the chart height
/// and tooltip summary stay in agreement.
/// </summary>
public sealed class MonitoredHighNoiseDailyStatisticsViewModel
{
    private readonly MonitoredHighNoiseRangeDailyCount _source;
    private readonly int _maximumOccurrenceCount;

    /// <summary>
    /// The maximum is supplied by the caller so that all bars in one range share the same scale.
    /// </summary>
    public MonitoredHighNoiseDailyStatisticsViewModel(
        MonitoredHighNoiseRangeDailyCount source,
        int maximumOccurrenceCount)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _source.Validate();

        ArgumentOutOfRangeException.ThrowIfNegative(maximumOccurrenceCount);
        // Rejecting a count above the maximum keeps every height within 0..1.
        if (_source.OccurrenceCount > maximumOccurrenceCount)
        {
            throw new ArgumentException(
                "A daily occurrence count cannot exceed the supplied chart maximum.",
                nameof(maximumOccurrenceCount));
        }

        _maximumOccurrenceCount = maximumOccurrenceCount;
    }

    public DateOnly Date => _source.Date;

    public string DateText
        => Date.ToString("M/d", CultureInfo.CurrentCulture);

    public int OccurrenceCount => _source.OccurrenceCount;

    public int EventCount => OccurrenceCount;

    public int MaximumOccurrenceCount => _maximumOccurrenceCount;

    /// <summary>
    /// Zero is the chart baseline and one is the maximum daily high-noise
    /// occurrence count supplied for the selected range.
    /// </summary>
    public double NormalizedHeight
        => _maximumOccurrenceCount == 0
            ? 0.0
            : (double)OccurrenceCount / _maximumOccurrenceCount;

    /// <summary>
    /// Same 0..1 height as <see cref="NormalizedHeight" />. Kept beside the 0..100
    /// value property below so callers can adopt the resolution-independent
    /// convention without losing compatibility with pixel projections.
    /// </summary>
    public double BarHeight => NormalizedHeight;

    /// <summary>
    /// A 0..100 numeric projection kept for callers that already render pixel
    /// height directly. Prefer <see cref="NormalizedHeight" /> for new layouts.
    /// </summary>
    public double BarValue => NormalizedHeight * 100.0;

    /// <summary>
    /// Compatibility alias for the normalized height.
    /// </summary>
    public double NormalizedValue => NormalizedHeight;

    public string ToolTipText
        => $"{Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} · {OccurrenceCount.ToString(CultureInfo.InvariantCulture)} 次";

    public string SummaryText => ToolTipText;
}
