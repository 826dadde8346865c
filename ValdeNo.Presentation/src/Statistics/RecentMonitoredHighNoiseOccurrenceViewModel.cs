/*
 * Wraps one high-noise occurrence for display. The source is validated once at construction and
 * then only read. Each property formats one aspect: a short identifier, local times, which time
 * basis the local time came from, the decibel values, and the saved-noise status. Missing level
 * values show as an em dash. The tooltip combines the full time, the time basis and the level
 * summary on separate lines.
 */
using System.Globalization;
using ValdeNo.Application.Statistics;

namespace ValdeNo.Presentation.Statistics;

/// <summary>
/// Display adapter for one currently loaded occurrence. It does not refilter or
/// mutate the enumerated application input.
/// </summary>
public sealed class RecentMonitoredHighNoiseOccurrenceViewModel
{
    private readonly MonitoredHighNoiseRangeOccurrence _source;

    public RecentMonitoredHighNoiseOccurrenceViewModel(
        MonitoredHighNoiseRangeOccurrence source)
    {
        // Validate runs before any property can read the source, so the formatters work only on a
        // source that passed it.
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _source.Validate();
    }

    public MonitoredHighNoiseRangeOccurrence Source => _source;

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. Only the first 8 are kept and
    /// upper-cased, so this is a short label and not guaranteed unique.
    /// </summary>
    public string OccurrenceIdText
        => _source.OccurrenceId
            .ToString("N", CultureInfo.InvariantCulture)[..8]
            .ToUpperInvariant();

    /// <summary>
    /// The zzz specifier adds the UTC offset, so the full text shows which offset the wall time is
    /// in.
    /// </summary>
    public string LocalTimeText
        => _source.DetectedAtLocal.ToString(
            "yyyy-MM-dd HH:mm:ss zzz",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// A short month-day and minute form without year, seconds or offset, for tight layouts.
    /// </summary>
    public string CompactLocalTimeText
        => _source.DetectedAtLocal.ToString(
            "MM-dd HH:mm",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Distinguishes preserved local wall time from the legacy fallback
    /// that could only map retained UTC onto the current query time zone.
    /// </summary>
    public string TimeBasisText
        => _source.UsesSavedLocalTimeBasis
            ? $"发生时本地时间 · {_source.DetectedWindowsTimeZoneId}"
            : "旧记录 · 按当前查询时区换算";

    /// <summary>
    /// Passed straight through from the source.
    /// </summary>
    public bool HasLevelData => _source.HasLevelData;

    public string TriggerVolumeValueText
        => FormatMetricValue(_source.TriggerDecibelsA);

    public string PeakNumericValueText
        => FormatMetricValue(_source.PeakDecibelsA);

    public string ThresholdNumericValueText
        => FormatMetricValue(_source.ThresholdDecibelsA);

    public string TriggerVolumeText
        => FormatMetricWithUnit(_source.TriggerDecibelsA);

    public string PeakValueText
        => FormatMetricWithUnit(_source.PeakDecibelsA);

    public string ThresholdValueText
        => FormatMetricWithUnit(_source.ThresholdDecibelsA);

    /// <summary>
    /// Unlike the other text properties, an unlisted status throws when this property is read
    /// instead of showing a fallback label.
    /// </summary>
    public string SavedNoiseText => _source.SavedNoiseStatus switch
    {
        MonitoredHighNoiseSavedNoiseStatus.Yes => "是",
        MonitoredHighNoiseSavedNoiseStatus.No => "否",
        MonitoredHighNoiseSavedNoiseStatus.InProgress => "保存中",
        MonitoredHighNoiseSavedNoiseStatus.Unknown => "未知",
        _ => throw new InvalidOperationException("The saved-noise status is not supported.")
    };

    /// <summary>
    /// Null file names display as empty text.
    /// </summary>
    public string SavedNoiseFileText => _source.SavedNoiseFileNames ?? string.Empty;

    /// <summary>
    /// Each value shows "—" with no unit when it is missing.
    /// </summary>
    public string SummaryText
        => $"触发 {TriggerVolumeText} · 触发时峰值 {PeakValueText} · 当时阈值 {ThresholdValueText}";

    /// <summary>
    /// Environment.NewLine puts each part on its own line.
    /// </summary>
    public string ToolTipText
        => string.Join(
            Environment.NewLine,
            LocalTimeText,
            TimeBasisText,
            SummaryText);

    /// <summary>
    /// Null shows as an em dash. "0.#" keeps at most one decimal place, so 65.37 gives "65.4" and
    /// 70.0 gives "70".
    /// </summary>
    private static string FormatMetricValue(double? value)
        => value is not { } measuredValue
            ? "—"
            : measuredValue.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Same rounding as FormatMetricValue, with " dBA" added only when a value is present.
    /// </summary>
    private static string FormatMetricWithUnit(double? value)
        => value is not { } measuredValue
            ? "—"
            : $"{measuredValue.ToString("0.#", CultureInfo.InvariantCulture)} dBA";
}
