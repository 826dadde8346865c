using System.Globalization;

using ValdeNo.Core.Calibration;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// One stored low-frequency level report, scaled for a local plot and explicitly marked as a gap
/// when the saved source sample was unavailable. It never synthesizes a missing sample from
/// neighboring values.
/// </summary>
public sealed partial class EventCurvePointViewModel
{
    private readonly LevelSample _sample;

    internal EventCurvePointViewModel(
        LevelSample sample,
        TimeSpan relativeToEventStart,
        double plotX,
        double? centerPlotY,
        double? lowerBoundPlotY,
        double? upperBoundPlotY)
    {
        // The saved sample is required; every level, health and gap property reads through it
        // rather than copying values.
        _sample = sample ?? throw new ArgumentNullException(nameof(sample));
        RelativeToEventStart = relativeToEventStart;
        PlotX = plotX;
        CenterPlotY = centerPlotY;
        LowerBoundPlotY = lowerBoundPlotY;
        UpperBoundPlotY = upperBoundPlotY;
    }

    public LevelSample Source => _sample;

    /// <summary>
    /// This is the stored observation time, independent of RelativeToEventStart, which is supplied
    /// by the builder.
    /// </summary>
    public DateTimeOffset ObservedAtUtc => _sample.ObservedAtUtc;

    public TimeSpan RelativeToEventStart { get; }

    public double RelativeSeconds => RelativeToEventStart.TotalSeconds;

    public double? RawDbfs => _sample.RawDbfs;

    /// <summary>
    /// Unweighted digital reference in dBFS. <see cref="AWeightedDbfs"/> has its own meaning and is
    /// never used as a substitute for this value.
    /// </summary>
    public double? Dbfs => RawDbfs;

    public double? AWeightedDbfs => _sample.AWeightedDbfs;

    /// <summary>Calibrated center in dBA. Uncalibrated samples keep this value empty.</summary>
    public double? CenterDecibelsA => _sample.CenterDecibelsA;

    public double? LowerBoundDecibelsA => _sample.LowerBoundDecibelsA;

    public double? UpperBoundDecibelsA => _sample.UpperBoundDecibelsA;

    /// <summary>Per-point calibration state, independently of device calibrated/uncalibrated UI.</summary>
    public CalibrationStatus CalibrationStatus => _sample.CalibrationStatus;

    /// <summary>Saved watcher sample health. This is not owned by the view or the native device API.</summary>
    public LevelSampleHealth Health => _sample.Health;

    public InputUnavailableReason? UnavailableReason => _sample.UnavailableReason;

    public bool IsUnavailable => !_sample.IsAvailable;

    /// <summary>
    /// True only when there is no usable saved sample at this observed time. Callers must draw a
    /// break/empty region instead of interpolating a replacement value.
    /// </summary>
    public bool IsGap => IsUnavailable;

    public double PlotX { get; }

    public double? CenterPlotY { get; }

    public double? LowerBoundPlotY { get; }

    public double? UpperBoundPlotY { get; }

    /// <summary>
    /// XAML circle marker height is eight DIPs; this keeps the data point directly over the
    /// canvas Y rather than at the marker's top-left corner.
    /// </summary>
    public double? CenterMarkerTop => CenterPlotY is { } y ? y - 4d : null;

    /// <summary>An available sample with a plotted center; only such points join a curve segment.</summary>
    public bool HasCenterValue => !IsUnavailable && CenterPlotY is not null;

    public bool HasUncalibratedRange =>
        CalibrationStatus == CalibrationStatus.Uncalibrated &&
        LowerBoundDecibelsA is not null &&
        UpperBoundDecibelsA is not null;

    /// <summary>
    /// Seconds use invariant culture with up to three decimals, so 1.5 s shows as "+1.5" and 2 s as
    /// "+2" regardless of the UI locale.
    /// </summary>
    public string RelativeTimeText =>
        "相对时间 +" + RelativeSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " 秒";

    /// <summary>The persisted UTC evidence for this row. It is never rewritten with the event-local clock.</summary>
    public string ObservedAtUtcText =>
        ObservedAtUtc.ToOffset(TimeSpan.Zero).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
        " UTC";

    public string HealthText => NoiseEventItemViewModel.FormatLevelSampleHealth(Health);

    public string UnavailableReasonText => UnavailableReason is not { } reason
        ? string.Empty
        : NoiseEventItemViewModel.FormatUnavailableReason(reason);

    /// <summary>
    /// The null-forgiving reads rely on HasUncalibratedRange being true only when both bounds have
    /// values; empty text is returned otherwise.
    /// </summary>
    public string UncalibratedRangeText => !HasUncalibratedRange
        ? string.Empty
        : $"未校准范围 {NoiseEventItemViewModel.FormatDba(LowerBoundDecibelsA!.Value)}—{NoiseEventItemViewModel.FormatDba(UpperBoundDecibelsA!.Value)} dBA";

    public string PointSummaryText
    {
        get
        {
            var summary = $"{RelativeTimeText}（保存的 UTC：{ObservedAtUtcText}）";
            // A gap row reports only its reason and health; any level values the sample carries
            // are left out so a gap never reads like a measurement.
            if (IsUnavailable)
            {
                return $"{summary} · 输入不可用/空档：{UnavailableReasonText} · 健康：{HealthText}";
            }

            // Each reading is added only when present, so a point with no dBA center still lists
            // its dBFS values without a placeholder.
            var values = new List<string> { summary };
            if (RawDbfs is { } raw)
            {
                values.Add($"原始 {NoiseEventItemViewModel.FormatDbfs(raw)} dBFS");
            }

            if (AWeightedDbfs is { } weighted)
            {
                values.Add($"A 加权 {NoiseEventItemViewModel.FormatDbfs(weighted)} dBFS");
            }

            if (CenterDecibelsA is { } center)
            {
                values.Add($"中心 {NoiseEventItemViewModel.FormatDba(center)} dBA");
            }

            if (HasUncalibratedRange)
            {
                values.Add(UncalibratedRangeText);
            }

            // Health is always the last item, joined with " · " after whichever readings exist.
            values.Add($"健康：{HealthText}");
            return string.Join(" · ", values);
        }
    }

    public string AccessibilityText => PointSummaryText;
}
