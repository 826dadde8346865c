using System.Globalization;
using ValdeNo.Application.Statistics;

namespace ValdeNo.Presentation.Statistics;

/// <summary>
/// Presentation adapter for the hourly high-noise occurrence count. Heights are
/// exposed normalized; callers choose the chart's pixel scale at render time.
/// </summary>
public sealed class MonitoredHighNoiseHourlyStatisticsViewModel
    : IHourlyCountStatisticsPoint
{
    private readonly MonitoredHighNoiseRangeHourlyCount _source;
    private readonly int _maximumOccurrenceCount;

    /// <summary>
    /// The maximum is taken from the caller so that every bar in one chart shares the same scale.
    /// </summary>
    public MonitoredHighNoiseHourlyStatisticsViewModel(
        MonitoredHighNoiseRangeHourlyCount source,
        int maximumOccurrenceCount)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _source.Validate();

        // A count above the maximum would give a height greater than 1, so it is rejected up
        // front.
        ArgumentOutOfRangeException.ThrowIfNegative(maximumOccurrenceCount);
        if (_source.OccurrenceCount > maximumOccurrenceCount)
        {
            throw new ArgumentException(
                "An hourly occurrence count cannot exceed the supplied chart maximum.",
                nameof(maximumOccurrenceCount));
        }

        _maximumOccurrenceCount = maximumOccurrenceCount;
    }

    public int Hour => _source.HourOfDay;

    public int EventCount => _source.OccurrenceCount;

    public int OccurrenceCount => _source.OccurrenceCount;

    public int MaximumOccurrenceCount => _maximumOccurrenceCount;

    /// <summary>
    /// Zero is the zero baseline and one is the largest bar in the supplied
    /// selected occurrence range.
    /// </summary>
    public double NormalizedHeight
        => _maximumOccurrenceCount == 0
            ? 0.0
            : (double)OccurrenceCount / _maximumOccurrenceCount;

    /// <summary>
    /// A 0–100 numeric projection kept for callers that render pixel heights
    /// directly. Prefer <see cref="NormalizedHeight" /> for resolution-
    /// independent chart geometry.
    /// </summary>
    public double ChartValue => NormalizedHeight * 100.0;

    /// <summary>
    /// Only every third hour gets a label, to avoid crowding the axis. The other hours return an
    /// empty string instead of null.
    /// </summary>
    public string AxisLabelText => Hour % 3 == 0
        ? $"{Hour.ToString("D2", CultureInfo.InvariantCulture)}:00"
        : string.Empty;

    public string HourRangeText
        => $"{Hour.ToString("D2", CultureInfo.InvariantCulture)}:00—{((Hour + 1) % 24).ToString("D2", CultureInfo.InvariantCulture)}:00";

    public string SummaryText
        => OccurrenceCount == 0
            ? $"{HourRangeText} · 0 次"
            : $"{HourRangeText} · {OccurrenceCount.ToString(CultureInfo.InvariantCulture)} 次";
}
