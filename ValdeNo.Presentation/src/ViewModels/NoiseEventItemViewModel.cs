/*
 * Turns one saved NoiseEvent into display text, flags and a plotted level curve for list and
 * detail views. The constructor does all the up-front work. It wraps the classifications, highest
 * confidence first, and the evidence files. Only when metadata was captured, it builds a private
 * EventCurvePlotScale from the saved samples and threshold, maps each sample to canvas coordinates
 * and joins neighbouring points that have a center value into segments. Every other member is a
 * getter over the wrapped event and these cached arrays, choosing between saved-snapshot wording
 * and legacy-record fallback text via HasCapturedMetadata. Static formatters at the end fix
 * number, time, offset and flag wording; five of them are internal rather than private.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.Review;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Holds no mutable state of its own: every field is readonly and set once in the constructor, so
/// property values can change only if the wrapped event does.
/// </summary>
public sealed class NoiseEventItemViewModel
{
    private readonly NoiseEvent _noiseEvent;
    private readonly EventClassificationViewModel[] _classifications;
    private readonly EvidenceFileViewModel[] _evidenceFiles;
    /// <summary>
    /// Empty rather than default for records without captured metadata, so getters such as
    /// LevelCurvePoints and HasPlottableLevelCurveCenter never meet an uninitialized
    /// ImmutableArray.
    /// </summary>
    private readonly ImmutableArray<EventCurvePointViewModel> _levelCurvePoints;
    private readonly ImmutableArray<EventCurveSegmentViewModel> _levelCurveCenterSegments;
    /// <summary>
    /// Null exactly when metadata was not captured; LevelCurveThresholdPlotY then yields null
    /// through the null-conditional call.
    /// </summary>
    private readonly EventCurvePlotScale? _levelCurvePlotScale;

    public NoiseEventItemViewModel(NoiseEvent noiseEvent)
    {
        // Must be assigned before anything else, because HasCapturedMetadata, read further down in
        // this constructor, dereferences _noiseEvent.
        _noiseEvent = noiseEvent ?? throw new ArgumentNullException(nameof(noiseEvent));
        ClassificationRevisionHistory = new ClassificationRevisionHistoryViewModel(_noiseEvent.Id);
        ReviewHistory = new EventReviewHistoryViewModel(_noiseEvent.Id);
        // OrderByDescending is a stable sort, so index 0 holds the highest-confidence
        // classification and ties keep their saved order; PrimaryClassification and every
        // classification text depend on this ordering.
        _classifications = noiseEvent.Classifications
            .OrderByDescending(classification => classification.Confidence)
            .Select(classification => new EventClassificationViewModel(classification))
            .ToArray();
        // The index passed is 1-based, so the first evidence item is numbered 1, the second 2, and
        // so on.
        _evidenceFiles = noiseEvent.Evidence
            .Select((evidence, index) => new EvidenceFileViewModel(evidence, index + 1))
            .ToArray();
        // Only captured metadata gets a curve; otherwise the else branch assigns empty arrays and
        // a null scale, so the curve getters work on legacy records without null checks.
        if (HasCapturedMetadata)
        {
            EventTimelineSnapshot timeline = noiseEvent.Metadata.Timeline;
            double? savedThreshold = noiseEvent.Metadata.Trigger.UserThresholdDecibelsA;
            // The scale is built once from all samples plus the saved threshold before any point
            // is mapped, so every point and the threshold line share one Y range.
            EventCurvePlotScale scale = EventCurvePlotScale.Create(
                noiseEvent.Metadata.LevelSamples,
                timeline.Started.OccurredAt.Elapsed,
                timeline.Ended.OccurredAt.Elapsed,
                savedThreshold);
            _levelCurvePoints = noiseEvent.Metadata.LevelSamples
                .Select(sample =>
                {
                    // X is measured from the event start on the Elapsed clock; a sample observed
                    // before the start gets a negative offset, which MapX clamps to the left plot
                    // edge.
                    TimeSpan relative = sample.ObservedAt.Elapsed - timeline.Started.OccurredAt.Elapsed;
                    // Center, lower and upper bound are mapped separately; MapY returns null for a
                    // missing value, so gaps survive into the point view models instead of
                    // becoming zero.
                    return new EventCurvePointViewModel(
                        sample,
                        relative,
                        scale.MapX(relative),
                        scale.MapY(sample.CenterDecibelsA),
                        scale.MapY(sample.LowerBoundDecibelsA),
                        scale.MapY(sample.UpperBoundDecibelsA));
                })
                .ToImmutableArray();
            // Segments are built only after all points exist, because each segment links a point
            // to its predecessor.
            _levelCurveCenterSegments = CreateCenterSegments(_levelCurvePoints);
            _levelCurvePlotScale = scale;
        }
        else
        {
            _levelCurvePoints = ImmutableArray<EventCurvePointViewModel>.Empty;
            _levelCurveCenterSegments = ImmutableArray<EventCurveSegmentViewModel>.Empty;
            _levelCurvePlotScale = null;
        }
    }

    public NoiseEvent Source => _noiseEvent;

    public NoiseEventId EventId => _noiseEvent.Id;

    /// <summary>
    /// The "N" format yields 32 hex digits without hyphens; the first eight are taken and
    /// uppercased to give a short label.
    /// </summary>
    public string EventIdText
        => EventId.Value.ToString("N", CultureInfo.InvariantCulture)[..8].ToUpperInvariant();

    public DateTimeOffset StartedAtUtc => _noiseEvent.StartedAtUtc;

    public DateTimeOffset EndedAtUtc => _noiseEvent.EndedAtUtc;

    public TimeSpan Duration => _noiseEvent.Duration;

    public bool HasCapturedMetadata
        => _noiseEvent.Metadata.Availability == EventMetadataAvailability.Captured;

    public string MetadataAvailabilityText
        => HasCapturedMetadata ? "现代记录 · 已保存元数据" : "旧记录未提供";

    public string StartTimeText => FormatEventTime(_noiseEvent.Timeline.Started);

    public string EndTimeText => FormatEventTime(_noiseEvent.Timeline.Ended);

    public string TimeRangeText => StartTimeText + " 至 " + EndTimeText;

    /// <summary>保存的事件开始本地日历日；无可靠本地偏移时退回 UTC 日历日。</summary>
    public DateTime SavedCalendarDate
    {
        get
        {
            EventTimePoint started = _noiseEvent.Timeline.Started;
            // Uses the saved local offset only when the context is marked Captured and an offset
            // is present. For example, 20:00 UTC with a +08:00 offset is 04:00 local, which is the
            // next calendar day.
            if (started.LocalTimeContextStatus == EventLocalTimeContextStatus.Captured
                && started.LocalUtcOffset is TimeSpan offset)
            {
                return started.OccurredAtUtc.ToOffset(offset).Date;
            }

            return started.OccurredAtUtc.UtcDateTime.Date;
        }
    }

    public string EventTimeContextText
        => HasCapturedMetadata
            ? "保存的本地时区 / UTC 偏移：开始 " + FormatLocalTimeContext(_noiseEvent.Timeline.Started) +
              "；结束 " + FormatLocalTimeContext(_noiseEvent.Timeline.Ended)
            : "本地时区未提供；以 UTC 表示。";

    public string EventTimelineText
    {
        get
        {
            var timeline = _noiseEvent.Timeline;
            // Legacy records show only start and end in UTC; captured records add the
            // first-threshold-crossing and confirmation points, each with its saved time-zone
            // context.
            if (!HasCapturedMetadata)
            {
                return string.Join(
                    Environment.NewLine,
                    "开始：" + FormatUtcDateTime(timeline.Started.OccurredAtUtc),
                    "结束：" + FormatUtcDateTime(timeline.Ended.OccurredAtUtc),
                    "首达阈与确认：旧记录未提供");
            }

            return string.Join(
                Environment.NewLine,
                "开始：" + FormatEventTimeWithContext(timeline.Started),
                "首达阈：" + FormatEventTimeWithContext(timeline.FirstThresholdCrossed),
                "确认：" + FormatEventTimeWithContext(timeline.Confirmed),
                "结束：" + FormatEventTimeWithContext(timeline.Ended));
        }
    }

    public string DurationText => FormatDuration(Duration);

    public string CenterDbaText => "中心/平均 " + FormatDba(_noiseEvent.Levels.AverageDecibelsA) + " dBA";

    public string PeakDbaText => "峰值 " + FormatDba(_noiseEvent.Levels.PeakDecibelsA) + " dBA";

    public bool IsUncalibrated
        => _noiseEvent.Levels.CalibrationStatus == CalibrationStatus.Uncalibrated;

    /// <summary>
    /// Any status other than the two named ones, including Uncalibrated itself, falls through to
    /// the uncalibrated text with its ±5 dB note.
    /// </summary>
    public string CalibrationStatusText
        => _noiseEvent.Levels.CalibrationStatus switch
        {
            CalibrationStatus.DeviceSupplied => "设备自动校准",
            CalibrationStatus.ExternalReference => "参考校准（非计量级）",
            _ => "未校准 · ±5 dB",
        };

    public string CalibrationSymbol => IsUncalibrated ? "○" : "✓";

    /// <summary>
    /// Ranges are shown only for uncalibrated levels; calibrated events get an empty string, and
    /// the summary properties choose their format on the same flag so no empty brackets appear.
    /// </summary>
    public string AverageRangeText => IsUncalibrated
        ? FormatRange(
            _noiseEvent.Levels.AverageLowerBoundDecibelsA,
            _noiseEvent.Levels.AverageUpperBoundDecibelsA)
        : string.Empty;

    public string PeakRangeText => IsUncalibrated
        ? FormatRange(
            _noiseEvent.Levels.PeakLowerBoundDecibelsA,
            _noiseEvent.Levels.PeakUpperBoundDecibelsA)
        : string.Empty;

    /// <summary>
    /// The list summary shows only the average range, while LevelSummaryText below also includes
    /// the peak range.
    /// </summary>
    public string ListLevelSummaryText => IsUncalibrated
        ? $"{CenterDbaText}（{AverageRangeText}） · {PeakDbaText} · {CalibrationStatusText}"
        : $"{CenterDbaText} · {PeakDbaText} · {CalibrationStatusText}";

    public string LevelSummaryText => IsUncalibrated
        ? $"{CenterDbaText}（{AverageRangeText}） · {PeakDbaText}（{PeakRangeText}） · {CalibrationStatusText}"
        : $"{CenterDbaText} · {PeakDbaText} · {CalibrationStatusText}";

    public IReadOnlyList<EventClassificationViewModel> Classifications => _classifications;

    public ClassificationRevisionHistoryViewModel ClassificationRevisionHistory { get; }

    public EventReviewHistoryViewModel ReviewHistory { get; }

    public bool HasClassifications => _classifications.Length != 0;

    public EventClassificationViewModel? PrimaryClassification
        => _classifications.Length == 0 ? null : _classifications[0];

    /// <summary>
    /// False when no classification was saved. Otherwise the primary counts as unknown if it is
    /// flagged unknown or its confidence is below the event's saved rule threshold; with a
    /// threshold of 0.6, a confidence of 0.55 counts as unknown.
    /// </summary>
    public bool IsUnknownClassification
        => PrimaryClassification is { } classification
            && (classification.IsUnknown
                || classification.Confidence < _noiseEvent.Rules.UnknownClassificationThreshold);

    /// <summary>
    /// The null check comes first, so IsUnknownClassification and the label are only consulted when
    /// a primary classification exists.
    /// </summary>
    public string ClassificationText
        => PrimaryClassification is null
            ? "捕获时分类快照未提供"
            : IsUnknownClassification ? "未知杂音" : "疑似" + PrimaryClassification.Label;

    public string ClassificationConfidenceText
    {
        get
        {
            if (PrimaryClassification is null)
            {
                return "未保存分类结果";
            }

            // "P0" rounds to a whole percent under the invariant culture, so a confidence of 0.876
            // is shown as 88 percent.
            string percentage = PrimaryClassification.Confidence.ToString(
                "P0",
                CultureInfo.InvariantCulture);
            return IsUnknownClassification
                ? "低置信或未知 · " + percentage
                : percentage + " 置信度";
        }
    }

    /// <summary>Honest snapshot text: a suspected acoustic type, never a direction, room or source attribution.</summary>
    public string ClassificationSummaryText
        => PrimaryClassification is null
            ? "捕获时分类快照：未提供"
            : "捕获时分类快照：疑似声音类型 " + ClassificationText + " · " + ClassificationConfidenceText;

    /// <summary>
    /// Arms are tested in order against the display text and the first substring match wins, so the
    /// order matters when a label contains several keywords; text matching no arm, such as the
    /// unknown or missing-snapshot wording, gets "?".
    /// </summary>
    public string ClassificationSymbol
        => ClassificationText switch
        {
            var text when text.Contains('敲') => "🔨",
            var text when text.Contains("音乐", StringComparison.Ordinal) => "♫",
            var text when text.Contains('犬') || text.Contains('狗') => "🐾",
            var text when text.Contains("人声", StringComparison.Ordinal) || text.Contains('喊') => "◌",
            var text when text.Contains("装修", StringComparison.Ordinal) => "⚒",
            _ => "?",
        };

    public string DeviceName => _noiseEvent.Device.DisplayName;

    public string DeviceSummaryText
        => $"{DeviceName} · {DeviceKindText} · {CaptureFormatText}";

    public string DeviceSnapshotText
    {
        get
        {
            // Five lines joined with the platform newline; the snapshot time is always shown in
            // UTC, unlike event times, which use the saved local offset.
            return string.Join(
                Environment.NewLine,
                "端点 ID：" + _noiseEvent.Device.EndpointId,
                "设备快照时间（保存的 UTC）：" + FormatUtcDateTime(_noiseEvent.Device.ObservedAtUtc),
                "采集格式：" + CaptureFormatText,
                "输入增益：" + InputGainText + " · 蓝牙模式：" + BluetoothModeText,
                "增强：" + ProcessingStateText + " · 原始采集：" + RawCaptureText);
        }
    }

    public string EventGroupIdText
    {
        get
        {
            // For captured metadata a missing group id gets its own text; the "D" format prints
            // the GUID with hyphens.
            if (HasCapturedMetadata)
            {
                return _noiseEvent.EventGroupId is { } eventGroupId
                    ? eventGroupId.Value.ToString("D", CultureInfo.InvariantCulture)
                    : "保存记录未提供";
            }

            return "旧记录未提供";
        }
    }

    public string GroupContinuationText
        => HasCapturedMetadata ? "保存模型未提供，无法判定" : "旧记录未提供";

    public string TriggerSnapshotText
        => HasCapturedMetadata
            ? $"触发原因：{TriggerReasonsText}{Environment.NewLine}保存的触发阈值：{FormatDba(_noiseEvent.Trigger.UserThresholdDecibelsA!.Value)} dBA"
            : "旧记录未提供";

    public string TriggerReasonsText
        => HasCapturedMetadata ? FormatTriggerReasons(_noiseEvent.Trigger.Reasons) : "旧记录未提供";

    public string IntegrityFlagsText
        => HasCapturedMetadata ? FormatIntegrityFlags(_noiseEvent.Integrity) : "旧记录未提供";

    /// <summary>
    /// Unavailable maps to the legacy text even for captured records, and any value outside the
    /// listed cases falls to the last arm.
    /// </summary>
    public string EvidenceWriteStatusText
        => HasCapturedMetadata
            ? _noiseEvent.EvidenceWrite.Status switch
            {
                EvidenceWriteStatus.NotAttempted => "未请求写入证据",
                EvidenceWriteStatus.Succeeded => "证据写入成功",
                EvidenceWriteStatus.Failed => "证据写入失败",
                EvidenceWriteStatus.Partial => "证据部分写入成功；部分失败",
                EvidenceWriteStatus.Unavailable => "旧记录未提供",
                _ => "保存记录未提供",
            }
            : "旧记录未提供";

    /// <summary>
    /// The failure detail is only read when HasFailure is true; a null detail falls back to the
    /// not-provided text.
    /// </summary>
    public string EvidenceWriteFailureDetailText
        => HasCapturedMetadata
            ? (_noiseEvent.EvidenceWrite.HasFailure
                ? _noiseEvent.EvidenceWrite.FailureDetail ?? "保存记录未提供"
                : "状态未报告写入失败")
            : "旧记录未提供";

    public string EstimationProvenanceText
        => HasCapturedMetadata
            ? $"估算配置：{_noiseEvent.Estimation.EstimationProfileId} · 配置版本 {_noiseEvent.Estimation.EstimationProfileVersion} · 测量算法 {_noiseEvent.Estimation.MeasurementAlgorithmVersion}"
            : "旧记录未提供";

    /// <summary>
    /// The sample count comes from _noiseEvent.LevelSamples.Length, while the plotted points come
    /// from Metadata.LevelSamples in the constructor.
    /// </summary>
    public string LevelCurveSampleCountText
        => HasCapturedMetadata
            ? "保存的曲线样本：" + _noiseEvent.LevelSamples.Length.ToString(CultureInfo.InvariantCulture) +
              " 个（样本时间均为保存的 UTC）"
            : "旧记录未提供";

    public string LevelCurveFirstSampleText
        => HasCapturedMetadata ? FormatLevelSample("首", _noiseEvent.LevelSamples[0]) : "旧记录未提供";

    public string LevelCurveLastSampleText
        => HasCapturedMetadata
            ? FormatLevelSample("末", _noiseEvent.LevelSamples[^1])
            : "旧记录未提供";

    public string LevelCurveHealthSummaryText
        => HasCapturedMetadata
            ? FormatLevelCurveHealth(_noiseEvent.LevelSamples)
            : "旧记录未提供";

    public ImmutableArray<EventCurvePointViewModel> LevelCurvePoints => _levelCurvePoints;

    public ImmutableArray<EventCurveSegmentViewModel> LevelCurveCenterSegments
        => _levelCurveCenterSegments;

    /// <summary>
    /// Requires both captured metadata and at least one mapped point; the accessibility text uses
    /// it to choose between a description and the empty-state message.
    /// </summary>
    public bool HasLevelCurvePoints => HasCapturedMetadata && !_levelCurvePoints.IsEmpty;

    /// <summary>
    /// True when at least one point has a center value; records without captured metadata have no
    /// points, so this is false for them.
    /// </summary>
    public bool HasPlottableLevelCurveCenter
        => _levelCurvePoints.Any(point => point.HasCenterValue);

    public double? SavedTriggerThresholdDecibelsA
        => HasCapturedMetadata ? _noiseEvent.Metadata.Trigger.UserThresholdDecibelsA : null;

    /// <summary>
    /// Null when there is no scale or no saved threshold; because Create already includes the
    /// threshold in its range, the mapped value lies inside the plot area.
    /// </summary>
    public double? LevelCurveThresholdPlotY
        => _levelCurvePlotScale?.MapY(SavedTriggerThresholdDecibelsA);

    public string LevelCurveThresholdText
        => SavedTriggerThresholdDecibelsA is { } threshold
            ? "保存的触发阈值：" + FormatDba(threshold) + " dBA"
            : "保存的触发阈值：旧记录未提供";

    public string LevelCurvePreRollBoundaryText
        => HasCapturedMetadata
            ? "前录边界（保存的事件开始）：" + FormatEventTime(_noiseEvent.Metadata.Timeline.Started) +
              "；首达阈：" + FormatEventTime(_noiseEvent.Metadata.Timeline.FirstThresholdCrossed)
            : "前录边界：旧记录未提供";

    public string LevelCurveConfirmationBoundaryText
        => HasCapturedMetadata
            ? "确认边界：" + FormatEventTime(_noiseEvent.Metadata.Timeline.Confirmed)
            : "确认边界：旧记录未提供";

    public string LevelCurvePostRollBoundaryText
        => HasCapturedMetadata
            ? "后录/结束边界（保存的事件结束）：" + FormatEventTime(_noiseEvent.Metadata.Timeline.Ended) +
              "；后录起点未保存"
            : "后录边界：旧记录未提供";

    /// <summary>
    /// The three boundary lines are always joined, each supplying its own legacy fallback when
    /// metadata is missing.
    /// </summary>
    public string LevelCurveBoundaryText
        => string.Join(
            Environment.NewLine,
            LevelCurvePreRollBoundaryText,
            LevelCurveConfirmationBoundaryText,
            LevelCurvePostRollBoundaryText);

    /// <summary>
    /// An empty string when captured points exist, so the view shows no empty-state message
    /// alongside a drawn curve.
    /// </summary>
    public string LevelCurveEmptyStateText
        => HasCapturedMetadata
            ? (_levelCurvePoints.IsEmpty
                ? "保存的事件曲线没有样本；不会以缺失值代替。"
                : string.Empty)
            : "旧记录未提供保存的事件曲线；不会以缺失值代替。";

    public string LevelCurveNoticeText
        => HasCapturedMetadata
            ? "保存的事件曲线 · 非专业计量；仅显示保存样本，不补算缺失值，输入不可用空档不会连接为有效曲线。"
            : "旧记录未提供保存的事件曲线；不会补算缺失值或把缺失显示为 0。";

    /// <summary>
    /// Falls back to the empty-state text when HasLevelCurvePoints is false, so screen readers
    /// always get one complete sentence.
    /// </summary>
    public string LevelCurveAccessibilityText
        => HasLevelCurvePoints
            ? $"保存的事件曲线图，{_levelCurvePoints.Length.ToString(CultureInfo.InvariantCulture)} 个保存样本。{LevelCurveThresholdText}。{LevelCurvePreRollBoundaryText}。{LevelCurveConfirmationBoundaryText}。{LevelCurvePostRollBoundaryText}。输入不可用点以空档标记且不连接。"
            : LevelCurveEmptyStateText;

    public string RuleVersionText => "规则版本 " + _noiseEvent.Rules.Version;

    public string RuleSnapshotText
        => $"用户设定值 {FormatDba(_noiseEvent.Rules.TriggerThresholdDecibelsA)} dBA · 持续 {FormatDuration(_noiseEvent.Rules.SustainedTriggerDuration)} · 释放滞回 {FormatDba(_noiseEvent.Rules.ReleaseHysteresisDecibels)} dB · 非专业计量/非法律阈值";

    public IReadOnlyList<EvidenceFileViewModel> EvidenceFiles => _evidenceFiles;

    public bool HasEvidence => _evidenceFiles.Length != 0;

    public string EvidenceSummaryText
        => HasEvidence
            ? "证据文件 " + _evidenceFiles.Length.ToString(CultureInfo.InvariantCulture) + " 个"
            : "未关联证据文件";

    public string DetailsTitleText => StartTimeText + " · " + ClassificationText;

    public string SnapshotNoticeText
        => HasCapturedMetadata
            ? "以下内容均为事件保存时的快照；事件时间按保存的本地时区和 UTC 偏移显示，设备快照时间仅以保存的 UTC 表示。捕获时分类快照与后续只读分析修订分别展示；疑似声音类型不表示方向、房间或具体来源。"
            : "以下基础字段来自保存时快照；扩展事件元数据为旧记录未提供，本地时区以 UTC 表示。捕获时分类快照与后续只读分析修订分别展示；疑似声音类型不表示方向、房间或具体来源。";

    public string AccessibilitySummary
        => $"{StartTimeText}，{ClassificationText}，{DurationText}，{ListLevelSummaryText}，{EvidenceSummaryText}";

    private string DeviceKindText
        => _noiseEvent.Device.Kind switch
        {
            AudioDeviceKind.BuiltInMicrophone => "内置麦克风",
            AudioDeviceKind.UsbMicrophone => "USB 麦克风",
            AudioDeviceKind.AnalogInput => "模拟输入",
            AudioDeviceKind.BluetoothMicrophone => "蓝牙麦克风",
            AudioDeviceKind.VirtualInput => "虚拟输入",
            _ => "设备类型未知",
        };

    private string CaptureFormatText
        => AudioFormatDisplayText.Format(_noiseEvent.Device.Format, absentIsUnavailable: true);

    /// <summary>
    /// The gain prints with invariant formatting, so 75.5 becomes "75.5%"; a missing gain prints as
    /// unknown.
    /// </summary>
    private string InputGainText
        => _noiseEvent.Device.InputGainPercent is decimal gain
            ? gain.ToString(CultureInfo.InvariantCulture) + "%"
            : "未知";

    private string BluetoothModeText
        => _noiseEvent.Device.BluetoothMode switch
        {
            BluetoothAudioMode.HandsFree => "经典免提模式（HFP）",
            BluetoothAudioMode.LowEnergyAudio => "低功耗音频（LE Audio）",
            BluetoothAudioMode.NotApplicable => "不适用",
            _ => "未知",
        };

    private string ProcessingStateText
        => _noiseEvent.Device.Enhancements switch
        {
            DeviceProcessingState.Disabled => "已禁用",
            DeviceProcessingState.Enabled => "已启用",
            _ => "未知",
        };

    private string RawCaptureText
        => _noiseEvent.Device.RawCapture switch
        {
            RawCaptureState.Enabled => "已启用",
            RawCaptureState.Requested => "已请求",
            RawCaptureState.Unsupported => "不支持",
            _ => "未知",
        };

    /// <summary>
    /// Walks the points in order and links each point that has a center value to the previous such
    /// point. For example, A, B, gap, C, D gives the segments A–B and C–D, with nothing across the
    /// gap.
    /// </summary>
    private static ImmutableArray<EventCurveSegmentViewModel> CreateCenterSegments(
        ImmutableArray<EventCurvePointViewModel> points)
    {
        ImmutableArray<EventCurveSegmentViewModel>.Builder segments =
            ImmutableArray.CreateBuilder<EventCurveSegmentViewModel>();
        EventCurvePointViewModel? previous = null;
        foreach (EventCurvePointViewModel point in points)
        {
            // A point without a center value resets previous, so the next valid point starts a new
            // run instead of being joined across the gap.
            if (!point.HasCenterValue)
            {
                previous = null;
                continue;
            }

            if (previous is not null)
            {
                segments.Add(new EventCurveSegmentViewModel(previous, point));
            }

            previous = point;
        }

        return segments.ToImmutable();
    }

    /// <summary>
    /// If either bound is null, the unavailable text is shown rather than a half-filled range.
    /// </summary>
    private static string FormatRange(double? lower, double? upper)
        => lower is null || upper is null
            ? "估算范围不可用"
            : $"估算 {FormatDba(lower.Value)}—{FormatDba(upper.Value)} dBA";

    /// <summary>
    /// Uses the saved local offset only when the context is Captured and an offset exists. For
    /// example, 12:00 UTC with +02:00 prints as 14:00:00 followed by UTC+02:00; otherwise the time
    /// is printed in UTC.
    /// </summary>
    private static string FormatEventTime(EventTimePoint point)
    {
        ArgumentNullException.ThrowIfNull(point);

        if (point.LocalTimeContextStatus == EventLocalTimeContextStatus.Captured
            && point.LocalUtcOffset is TimeSpan offset)
        {
            DateTimeOffset localValue = point.OccurredAtUtc.ToOffset(offset);
            return localValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + " " + FormatUtcOffset(offset);
        }

        return FormatUtcDateTime(point.OccurredAtUtc);
    }

    private static string FormatEventTimeWithContext(EventTimePoint point)
    {
        ArgumentNullException.ThrowIfNull(point);
        // Without local context the UTC time is marked as having no zone. Otherwise
        // FormatEventTime, whose condition is the same, takes its local branch, and the saved zone
        // id and offset are appended.
        if (point.LocalTimeContextStatus != EventLocalTimeContextStatus.Captured
            || point.LocalUtcOffset is not TimeSpan offset)
        {
            return FormatUtcDateTime(point.OccurredAtUtc) + " · 本地时区未提供";
        }

        return FormatEventTime(point)
            + " · 保存时区 " + point.LocalTimeZoneId + " · " + FormatUtcOffset(offset);
    }

    /// <summary>
    /// Prints only the zone id and offset, with no timestamp; the same captured-and-offset test as
    /// the other time formatters decides the fallback.
    /// </summary>
    private static string FormatLocalTimeContext(EventTimePoint point)
    {
        ArgumentNullException.ThrowIfNull(point);
        if (point.LocalTimeContextStatus != EventLocalTimeContextStatus.Captured
            || point.LocalUtcOffset is not TimeSpan offset)
        {
            return "本地时区未提供";
        }

        return point.LocalTimeZoneId + " · " + FormatUtcOffset(offset);
    }

    /// <summary>
    /// ToOffset(TimeSpan.Zero) converts any stored offset to UTC before formatting, so the "UTC"
    /// suffix is always accurate.
    /// </summary>
    private static string FormatUtcDateTime(DateTimeOffset value)
        => value.ToOffset(TimeSpan.Zero).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";

    private static string FormatUtcOffset(TimeSpan offset)
    {
        // The sign comes from the original offset and the digits from its absolute value, so −5:30
        // becomes "UTC-05:30" and zero becomes "UTC+00:00".
        string sign = offset < TimeSpan.Zero ? "-" : "+";
        TimeSpan absolute = offset.Duration();
        return $"UTC{sign}{absolute.Hours.ToString("00", CultureInfo.InvariantCulture)}:{absolute.Minutes.ToString("00", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Labels follow a fixed order, whatever order the flags were set in; a value with none of the
    /// four recognised flags gets the not-provided text.
    /// </summary>
    private static string FormatTriggerReasons(LoudnessTriggerReason reasons)
    {
        List<string> labels = [];
        if (reasons.HasFlag(LoudnessTriggerReason.SustainedLoudness))
        {
            labels.Add("持续超阈");
        }

        if (reasons.HasFlag(LoudnessTriggerReason.RepeatingImpulses))
        {
            labels.Add("重复冲击");
        }

        if (reasons.HasFlag(LoudnessTriggerReason.StrongImpulse))
        {
            labels.Add("强冲击");
        }

        if (reasons.HasFlag(LoudnessTriggerReason.SemanticRetention))
        {
            labels.Add("语义请求保留");
        }

        return labels.Count == 0
            ? "保存记录未提供"
            : string.Join(" · ", labels);
    }

    private static string FormatIntegrityFlags(EventIntegrityState integrity)
    {
        // Normal is tested first and gets its own text. A non-Normal value carrying no recognised
        // flag falls through to the not-provided text at the end.
        if (integrity == EventIntegrityState.Normal)
        {
            return "未记录完整性限制";
        }

        List<string> labels = [];
        if (integrity.HasFlag(EventIntegrityState.EvidenceWriteFailed))
        {
            labels.Add("证据写入失败");
        }

        if (integrity.HasFlag(EventIntegrityState.EvidenceIncomplete))
        {
            labels.Add("证据不完整");
        }

        if (integrity.HasFlag(EventIntegrityState.ContainsClipping))
        {
            labels.Add("检测到削波");
        }

        if (integrity.HasFlag(EventIntegrityState.ContainsDroppedFrames))
        {
            labels.Add("检测到丢帧");
        }

        if (integrity.HasFlag(EventIntegrityState.ContainsInputInterruption))
        {
            labels.Add("输入中断");
        }

        if (integrity.HasFlag(EventIntegrityState.ContainsClockAnomaly))
        {
            labels.Add("时钟异常");
        }

        return labels.Count == 0
            ? "保存记录未提供"
            : string.Join(" · ", labels);
    }

    /// <summary>
    /// Expects UnavailableReason to be set on unavailable samples and all four levels to be set on
    /// available ones; the null-forgiving .Value calls throw InvalidOperationException if that does
    /// not hold.
    /// </summary>
    private static string FormatLevelSample(string position, LevelSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        string prefix = position + "样本（保存的 UTC）：" + FormatUtcDateTime(sample.ObservedAtUtc);
        string health = "健康：" + FormatLevelSampleHealth(sample.Health);

        if (!sample.IsAvailable)
        {
            return $"{prefix} · 输入不可用：{FormatUnavailableReason(sample.UnavailableReason!.Value)} · {health}";
        }

        return $"{prefix} · 原始 {FormatDbfs(sample.RawDbfs!.Value)} dBFS · A 加权 {FormatDbfs(sample.AWeightedDbfs!.Value)} dBFS · 中心 {FormatDba(sample.CenterDecibelsA!.Value)} dBA · 峰值 {FormatDba(sample.PeakDecibelsA!.Value)} dBA · {health}";
    }

    /// <summary>
    /// Combines every sample's health flags with bitwise OR, so the summary lists each condition
    /// that occurred in any sample. For example, one sample with clipping and another with dropped
    /// frames give both labels, plus a count of unavailable samples when there are any.
    /// </summary>
    private static string FormatLevelCurveHealth(IEnumerable<LevelSample> samples)
    {
        LevelSampleHealth health = LevelSampleHealth.Normal;
        int unavailableCount = 0;
        foreach (LevelSample sample in samples)
        {
            health |= sample.Health;
            if (!sample.IsAvailable)
            {
                unavailableCount++;
            }
        }

        return unavailableCount == 0
            ? "健康摘要：" + FormatLevelSampleHealth(health)
            : $"健康摘要：{FormatLevelSampleHealth(health)} · 输入不可用样本 {unavailableCount.ToString(CultureInfo.InvariantCulture)} 个";
    }

    /// <summary>
    /// Flags are checked in a fixed order and each set flag adds one label; Normal and values with
    /// no recognised flag get distinct texts.
    /// </summary>
    internal static string FormatLevelSampleHealth(LevelSampleHealth health)
    {
        if (health == LevelSampleHealth.Normal)
        {
            return "未记录健康限制";
        }

        List<string> labels = [];
        if (health.HasFlag(LevelSampleHealth.ClippingDetected))
        {
            labels.Add("削波");
        }

        if (health.HasFlag(LevelSampleHealth.DroppedFrames))
        {
            labels.Add("丢帧");
        }

        if (health.HasFlag(LevelSampleHealth.DeviceDisconnected))
        {
            labels.Add("设备断开");
        }

        if (health.HasFlag(LevelSampleHealth.InputMuted))
        {
            labels.Add("输入静音");
        }

        if (health.HasFlag(LevelSampleHealth.CapturePermissionDenied))
        {
            labels.Add("采集权限被拒绝");
        }

        if (health.HasFlag(LevelSampleHealth.StreamFault))
        {
            labels.Add("采集流故障");
        }

        if (health.HasFlag(LevelSampleHealth.SystemSleeping))
        {
            labels.Add("系统休眠/恢复断续");
        }

        if (health.HasFlag(LevelSampleHealth.Reconnected))
        {
            labels.Add("设备重连");
        }

        if (health.HasFlag(LevelSampleHealth.ClockAnomaly))
        {
            labels.Add("时钟异常");
        }

        if (health.HasFlag(LevelSampleHealth.NoInput))
        {
            labels.Add("无输入设备");
        }

        return labels.Count == 0
            ? "保存记录未提供"
            : string.Join(" · ", labels);
    }

    /// <summary>
    /// Any reason not listed, including values added later to the enum, falls back to the
    /// not-provided text.
    /// </summary>
    internal static string FormatUnavailableReason(InputUnavailableReason reason)
        => reason switch
        {
            InputUnavailableReason.NoInputDevice => "无输入设备",
            InputUnavailableReason.PermissionDenied => "采集权限被拒绝",
            InputUnavailableReason.DeviceDisconnected => "设备断开",
            InputUnavailableReason.Silenced => "输入静音",
            InputUnavailableReason.StreamFault => "采集流故障",
            InputUnavailableReason.SystemSleeping => "系统休眠/恢复断续",
            InputUnavailableReason.DroppedFrames => "丢帧",
            _ => "保存记录未提供",
        };

    /// <summary>
    /// One decimal place with an invariant decimal point, so −23.456 becomes "-23.5".
    /// </summary>
    internal static string FormatDbfs(double value)
        => value.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to whole decibels with midpoints away from zero, so 62.5 becomes 63 and −0.5 becomes
    /// −1.
    /// </summary>
    internal static string FormatDba(double value)
        => Math.Round(value, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);

    internal static string FormatDuration(TimeSpan duration)
    {
        // Negative durations are clamped to zero, then rounded to tenths of a second. For example,
        // 3725.25 s gives 37253 tenths, split into 1 hour, 2 minutes and 53 tenths.
        TimeSpan nonNegative = duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
        long totalTenths = (long)Math.Round(
            nonNegative.TotalSeconds * 10d,
            MidpointRounding.AwayFromZero);
        long hours = totalTenths / (60L * 60L * 10L);
        long remainingTenths = totalTenths % (60L * 60L * 10L);
        long minutes = remainingTenths / (60L * 10L);
        long tenths = remainingTenths % (60L * 10L);
        // Whole seconds print without a decimal (53 tenths would show "5.3", 50 tenths "5"),
        // keeping short durations such as "5 秒" compact.
        string seconds = tenths % 10L == 0
            ? (tenths / 10L).ToString(CultureInfo.InvariantCulture)
            : (tenths / 10d).ToString("0.0", CultureInfo.InvariantCulture);

        // With hours, zero minutes and seconds give "1 小时". Zero seconds with minutes drop the
        // seconds, so 3660 s gives "1 小时 1 分". Non-zero seconds print all three parts, even when
        // minutes are zero.
        if (hours > 0)
        {
            if (minutes == 0 && tenths == 0)
            {
                return hours.ToString(CultureInfo.InvariantCulture) + " 小时";
            }

            return tenths != 0
                ? $"{hours.ToString(CultureInfo.InvariantCulture)} 小时 {minutes.ToString(CultureInfo.InvariantCulture)} 分 {seconds} 秒"
                : hours.ToString(CultureInfo.InvariantCulture) + " 小时 " + minutes.ToString(CultureInfo.InvariantCulture) + " 分";
        }

        if (minutes > 0)
        {
            return tenths != 0
                ? minutes.ToString(CultureInfo.InvariantCulture) + " 分 " + seconds + " 秒"
                : minutes.ToString(CultureInfo.InvariantCulture) + " 分";
        }

        return seconds + " 秒";
    }

    /// <summary>
    /// Maps saved samples onto a fixed 520 × 164 canvas whose plot area spans x from 36 to 510 and
    /// y from 18 to 132; X is time since event start and Y is decibels.
    /// </summary>
    private sealed class EventCurvePlotScale
    {
        public const double CanvasWidth = 520d;
        public const double CanvasHeight = 164d;
        public const double PlotLeft = 36d;
        public const double PlotRight = 510d;
        public const double PlotTop = 18d;
        public const double PlotBottom = 132d;

        private readonly double _durationSeconds;
        private readonly double _minimum;
        private readonly double _maximum;

        private EventCurvePlotScale(double durationSeconds, double minimum, double maximum)
        {
            _durationSeconds = durationSeconds;
            _minimum = minimum;
            _maximum = maximum;
        }

        public static EventCurvePlotScale Create(
            IEnumerable<LevelSample> samples,
            TimeSpan eventStartedAt,
            TimeSpan eventEndedAt,
            double? savedThreshold)
        {
            // Gathers every non-null center, lower and upper bound from all samples, plus the
            // threshold, so the range fits the whole band and the threshold line.
            List<double> finiteValues = [];
            foreach (LevelSample sample in samples)
            {
                if (sample.CenterDecibelsA is double center)
                {
                    finiteValues.Add(center);
                }

                if (sample.LowerBoundDecibelsA is double lower)
                {
                    finiteValues.Add(lower);
                }

                if (sample.UpperBoundDecibelsA is double upper)
                {
                    finiteValues.Add(upper);
                }
            }

            if (savedThreshold is double threshold)
            {
                finiteValues.Add(threshold);
            }

            double minimum;
            double maximum;
            // With no values at all, a fixed range from −1 to 1 keeps _maximum − _minimum
            // non-zero, so MapY never divides by zero.
            if (finiteValues.Count == 0)
            {
                minimum = -1d;
                maximum = 1d;
            }
            else
            {
                minimum = finiteValues.Min();
                maximum = finiteValues.Max();
                // A flat set gets 5% of its magnitude, at least 1 dB: all values at 60 give 57 to
                // 63. Otherwise 8% of the span, at least 0.5 dB, is used: values from 50 to 70
                // give 48.4 to 71.6.
                double padding = minimum == maximum
                    ? Math.Max(Math.Abs(minimum) * 0.05d, 1d)
                    : Math.Max((maximum - minimum) * 0.08d, 0.5d);
                minimum -= padding;
                maximum += padding;
            }

            // The duration is clamped at zero, so an end recorded before the start behaves like a
            // zero-length event.
            return new EventCurvePlotScale(
                Math.Max(0d, (eventEndedAt - eventStartedAt).TotalSeconds),
                minimum,
                maximum);
        }

        public double MapX(TimeSpan relativeToEventStart)
        {
            // For a zero-length event every point sits at the horizontal center (273); otherwise
            // the ratio is clamped, so with 10 s duration a point 2.5 s in lands at 36 + 474 ×
            // 0.25 = 154.5.
            double ratio = _durationSeconds <= 0d
                ? 0.5d
                : Math.Clamp(relativeToEventStart.TotalSeconds / _durationSeconds, 0d, 1d);
            return PlotLeft + (PlotRight - PlotLeft) * ratio;
        }

        public double? MapY(double? value)
        {
            if (value is not double number)
            {
                return null;
            }

            // The range always has positive width because Create pads it. For example, 60 dB in
            // 48.4 to 71.6 gives a ratio of 0.5.
            double ratio = (number - _minimum) / (_maximum - _minimum);
            // Canvas Y grows downward, so the ratio is subtracted from PlotBottom: a ratio of 0.5
            // maps to 132 − 114 × 0.5 = 75, and values outside the range are clamped to the plot
            // edges.
            return PlotBottom - (PlotBottom - PlotTop) * Math.Clamp(ratio, 0d, 1d);
        }
    }
}
