/*
 * Turns analyzed audio windows and input-quality assessments into MonitoringSnapshot records for
 * display, and keeps a rolling 60-second trend of A-weighted levels. Static factories build
 * connecting and unavailable snapshots before a device is bound. An instance holds one device, its
 * calibration display state, a threshold and route text. ProjectWindow is the per-window entry
 * point: it feeds the quality monitor, then returns a temporary silence snapshot, an unavailable
 * snapshot with a reconnect flag, or the result of Project, which appends a trend point. The trend
 * list and latest timestamp are mutable instance state shared by AddTrendPoint, AdvanceTrendClock
 * and CreateTrendSamples, and the class holds no lock around them.
 */
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Time;

namespace ValdeNo.Presentation.Models;

public sealed class LiveInputSnapshotMapper
{
    /// <summary>
    /// Default threshold for the constructor and every factory; it must pass the same
    /// user-threshold validation as any caller value.
    /// </summary>
    private const double DevelopmentBetaInitialCandidateThresholdDba = 72d;
    /// <summary>
    /// Points more than this far behind the newest observed timestamp are pruned from the trend.
    /// </summary>
    private static readonly TimeSpan TrendDuration = TimeSpan.FromSeconds(60);

    private readonly AudioDeviceSnapshot _device;
    private readonly CalibrationDisplayState _calibrationState;
    private readonly double _thresholdDba;
    private readonly string _connectionRouteText;
    /// <summary>
    /// Timestamps are non-decreasing in list order, because earlier readings are dropped before
    /// insertion; pruning from index 0 relies on that ordering.
    /// </summary>
    private readonly List<LiveTrendPoint> _trendPoints = [];
    /// <summary>
    /// Newest timestamp accepted by AddTrendPoint or AdvanceTrendClock; while it is null,
    /// CreateTrendSamples returns an empty array.
    /// </summary>
    private MonotonicTimestamp? _latestObservedAt;

    public LiveInputSnapshotMapper(
        AudioDeviceSnapshot device,
        CalibrationState calibration,
        double thresholdDba = DevelopmentBetaInitialCandidateThresholdDba,
        string? connectionRouteText = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(calibration);
        // Validation runs before any field is assigned, so an invalid threshold fails construction
        // outright.
        ValidateThreshold(thresholdDba);

        _device = device;
        // Converted once here for the waiting, temporary and applying-settings snapshots; Project
        // uses the reading's own calibration instead, so live snapshots can show a different
        // state.
        _calibrationState = ToDisplayState(calibration);
        _thresholdDba = thresholdDba;
        // A null or whitespace route falls back to the default-device text; otherwise it is
        // trimmed and shown after the connected prefix.
        _connectionRouteText = string.IsNullOrWhiteSpace(connectionRouteText)
            ? "默认录音设备"
            : connectionRouteText.Trim();
    }

    public static MonitoringSnapshot CreateInitialSnapshot(double thresholdDba = DevelopmentBetaInitialCandidateThresholdDba)
    {
        // Builds the state shown before any device lookup: connecting, uncalibrated, no level and
        // an empty trend.
        return CreateConnectingSnapshot("正在查找默认录音设备", thresholdDba: thresholdDba);
    }

    public static MonitoringSnapshot CreateConnectingSnapshot(
        string? deviceName = null,
        double thresholdDba = DevelopmentBetaInitialCandidateThresholdDba,
        string? connectionText = null)
    {
        ValidateThreshold(thresholdDba);

        // connectionText is trimmed but deviceName is not. Supplying any non-blank connectionText
        // also switches the quality text from default-device wording to selected-device wording.
        return new MonitoringSnapshot(
            DeviceName: string.IsNullOrWhiteSpace(deviceName) ? "默认录音设备" : deviceName,
            InputState: AudioInputState.Connecting,
            CalibrationState: CalibrationDisplayState.Uncalibrated,
            RunState: MonitoringRunState.Stopped,
            CurrentDba: null,
            ThresholdDba: thresholdDba,
            SuspectedSoundType: null,
            ClassificationConfidence: null,
            IsRecording: false,
            RecordingElapsed: TimeSpan.Zero,
            TrendSamples: Array.Empty<TrendSample>(),
            DeviceConnectionText: string.IsNullOrWhiteSpace(connectionText) ? "正在连接默认录音设备" : connectionText.Trim(),
            InputQualityText: string.IsNullOrWhiteSpace(connectionText) ? "等待默认录音设备提供音频" : "等待所选录音设备提供音频",
            BatteryPercent: null,
            IsDemoInput: false,
            HasClippingOrInvalidSamples: false,
            ClassificationAvailability: SoundClassificationAvailability.Unavailable);
    }

    public static MonitoringSnapshot CreateUnavailableSnapshot(
        InputUnavailableReason reason,
        string? deviceName = null,
        string? connectionText = null,
        string? inputQualityText = null,
        double thresholdDba = DevelopmentBetaInitialCandidateThresholdDba,
        bool hasClippingOrInvalidSamples = false,
        InputQualityDiagnostics? inputDiagnostics = null)
    {
        // Rejects integer values cast to the enum that have no named member; without this check,
        // ToInputState would map them to InputStreamFailed.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown input-unavailable reason.");
        }

        ValidateThreshold(thresholdDba);

        // Unlike the connecting factory, neither text argument is trimmed here, and a blank
        // inputQualityText falls back to a per-reason message.
        return new MonitoringSnapshot(
            DeviceName: string.IsNullOrWhiteSpace(deviceName) ? "默认录音设备" : deviceName,
            InputState: ToInputState(reason),
            CalibrationState: CalibrationDisplayState.Uncalibrated,
            RunState: MonitoringRunState.Stopped,
            CurrentDba: null,
            ThresholdDba: thresholdDba,
            SuspectedSoundType: null,
            ClassificationConfidence: null,
            IsRecording: false,
            RecordingElapsed: TimeSpan.Zero,
            TrendSamples: Array.Empty<TrendSample>(),
            DeviceConnectionText: string.IsNullOrWhiteSpace(connectionText)
                ? "输入中断，正在按退避策略重新连接"
                : connectionText,
            InputQualityText: string.IsNullOrWhiteSpace(inputQualityText)
                ? InputQualityTextFor(reason)
                : inputQualityText,
            BatteryPercent: null,
            IsDemoInput: false,
            HasClippingOrInvalidSamples: hasClippingOrInvalidSamples,
            ClassificationAvailability: SoundClassificationAvailability.Unavailable,
            InputDiagnostics: inputDiagnostics);
    }

    /// <summary>
    /// Used after the device is open but before any window has been analyzed, so the snapshot
    /// reports available input with no level and an empty trend.
    /// </summary>
    public MonitoringSnapshot CreateWaitingForFirstWindow(InputQualityAssessment quality)
    {
        ArgumentNullException.ThrowIfNull(quality);

        return new MonitoringSnapshot(
            DeviceName: _device.DisplayName,
            InputState: AudioInputState.Available,
            CalibrationState: _calibrationState,
            RunState: MonitoringRunState.Stopped,
            CurrentDba: null,
            ThresholdDba: _thresholdDba,
            SuspectedSoundType: null,
            ClassificationConfidence: null,
            IsRecording: false,
            RecordingElapsed: TimeSpan.Zero,
            TrendSamples: [],
            DeviceConnectionText: $"已连接 · {_connectionRouteText}",
            InputQualityText: quality.Summary,
            BatteryPercent: null,
            IsDemoInput: false,
            HasClippingOrInvalidSamples: HasClippingOrInvalidSamples(quality),
            ClassificationAvailability: SoundClassificationAvailability.Unavailable,
            InputDiagnostics: quality.Diagnostics);
    }

    public MonitoringSnapshot Project(LevelReading reading, InputQualityAssessment quality)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(quality);

        // Checks run in order: reading availability, then quality grade, then the level value; the
        // first failing check chooses the reason. A missing reason defaults to StreamFault here.
        if (!reading.IsAvailable)
        {
            return ProjectUnavailable(
                reading.UnavailableReason ?? InputUnavailableReason.StreamFault,
                quality);
        }

        if (quality.Grade == InputQualityGrade.Unavailable)
        {
            // A quality grade of Unavailable with no reason is reported as persistent silence.
            return ProjectUnavailable(
                quality.UnavailableReason ?? InputUnavailableReason.PersistentSilence,
                quality);
        }

        // A null, NaN or infinite level is reported as a stream fault and never shown or stored;
        // the pattern binds decibelsA only when the level is non-null.
        if (reading.DecibelsA is not { } decibelsA || !double.IsFinite(decibelsA))
        {
            return ProjectUnavailable(InputUnavailableReason.StreamFault, quality);
        }

        // The trend point is added only after every check passes, so unavailable readings never
        // enter the trend.
        AddTrendPoint(reading, decibelsA);

        return new MonitoringSnapshot(
            DeviceName: _device.DisplayName,
            InputState: AudioInputState.Available,
            CalibrationState: ToDisplayState(reading.Calibration),
            RunState: MonitoringRunState.Stopped,
            CurrentDba: decibelsA,
            ThresholdDba: _thresholdDba,
            SuspectedSoundType: null,
            ClassificationConfidence: null,
            IsRecording: false,
            RecordingElapsed: TimeSpan.Zero,
            TrendSamples: CreateTrendSamples(),
            DeviceConnectionText: $"已连接 · {_connectionRouteText}",
            InputQualityText: quality.Summary,
            BatteryPercent: null,
            IsDemoInput: false,
            HasClippingOrInvalidSamples: HasClippingOrInvalidSamples(quality),
            ClassificationAvailability: SoundClassificationAvailability.Unavailable,
            InputDiagnostics: quality.Diagnostics);
    }

    /// <summary>
    /// Returns a snapshot plus a reconnect flag. Observe runs first for every window, including
    /// unavailable ones, so the monitor's history covers all windows.
    /// </summary>
    public LiveInputWindowProjection ProjectWindow(
        AnalyzedLevelWindow window,
        InputQualityMonitor qualityMonitor,
        TimeSpan? callbackAnalysisLatency = null,
        bool captureOverflowObserved = false)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(qualityMonitor);

        var quality = qualityMonitor.Observe(window, callbackAnalysisLatency, captureOverflowObserved);

        if (!window.Reading.IsAvailable)
        {
            var reason = window.Reading.UnavailableReason ?? InputUnavailableReason.StreamFault;
            // Silence reported by the reading, while the monitor has not yet graded the input
            // Unavailable, counts as temporary. The trend clock advances without adding a point,
            // and no reconnect is requested. Example: with points at 0s and 30s, a silent window
            // at 61s prunes the 0s point, because 61 > 60.
            if (reason == InputUnavailableReason.PersistentSilence &&
                quality.Grade != InputQualityGrade.Unavailable)
            {
                AdvanceTrendClock(window.Reading.ObservedAt);
                return new LiveInputWindowProjection(
                    CreateTemporaryUnavailableSnapshot(quality),
                    ShouldReconnect: false);
            }

            // Every other unavailable reading, including silence the monitor has already graded
            // Unavailable, asks the caller to reconnect.
            return new LiveInputWindowProjection(
                ProjectUnavailable(reason, quality),
                ShouldReconnect: true);
        }

        if (quality.Grade == InputQualityGrade.Unavailable)
        {
            return new LiveInputWindowProjection(
                ProjectUnavailable(
                    quality.UnavailableReason ?? InputUnavailableReason.PersistentSilence,
                    quality),
                ShouldReconnect: true);
        }

        // Project repeats the availability and grade checks, which have already passed here, so
        // this path always adds a trend point unless the level is missing or non-finite.
        return new LiveInputWindowProjection(Project(window.Reading, quality), ShouldReconnect: false);
    }

    /// <summary>
    /// Fills in the bound device name, threshold, quality summary, clipping flag and diagnostics; a
    /// blank connectionText falls back to the reconnect-with-backoff text.
    /// </summary>
    public MonitoringSnapshot ProjectUnavailable(
        InputUnavailableReason reason,
        InputQualityAssessment quality,
        string? connectionText = null)
    {
        ArgumentNullException.ThrowIfNull(quality);

        return CreateUnavailableSnapshot(
            reason,
            _device.DisplayName,
            connectionText,
            quality.Summary,
            _thresholdDba,
            HasClippingOrInvalidSamples(quality),
            quality.Diagnostics);
    }

    /// <summary>
    /// Reuses the connecting snapshot but restores the bound calibration state. Because a blank
    /// argument is replaced by ApplyingSettingsText, the text passed on is never blank, so the
    /// quality text always uses the selected-device wording.
    /// </summary>
    public MonitoringSnapshot ProjectApplyingSettings(string? connectionText = null)
    {
        return CreateConnectingSnapshot(
            _device.DisplayName,
            _thresholdDba,
            string.IsNullOrWhiteSpace(connectionText) ? ApplyingSettingsText : connectionText) with
        {
            CalibrationState = _calibrationState
        };
    }

    public const string ApplyingSettingsText = "正在应用新设置";

    /// <summary>
    /// Keeps the existing trend samples on screen while silence is still being checked, and reports
    /// the input as available with no current level.
    /// </summary>
    private MonitoringSnapshot CreateTemporaryUnavailableSnapshot(InputQualityAssessment quality)
    {
        return new MonitoringSnapshot(
            DeviceName: _device.DisplayName,
            InputState: AudioInputState.Available,
            CalibrationState: _calibrationState,
            RunState: MonitoringRunState.Stopped,
            CurrentDba: null,
            ThresholdDba: _thresholdDba,
            SuspectedSoundType: null,
            ClassificationConfidence: null,
            IsRecording: false,
            RecordingElapsed: TimeSpan.Zero,
            TrendSamples: CreateTrendSamples(),
            DeviceConnectionText: "正在检查连续静音",
            InputQualityText: quality.Summary,
            BatteryPercent: null,
            IsDemoInput: false,
            HasClippingOrInvalidSamples: HasClippingOrInvalidSamples(quality),
            ClassificationAvailability: SoundClassificationAvailability.Unavailable,
            InputDiagnostics: quality.Diagnostics);
    }

    private void AddTrendPoint(LevelReading reading, double decibelsA)
    {
        var observedAt = reading.ObservedAt;
        // A reading older than the newest timestamp is ignored completely: it adds no point and
        // triggers no pruning. An equal timestamp is accepted.
        if (_latestObservedAt is { } latest && observedAt < latest)
        {
            return;
        }

        _latestObservedAt = observedAt;
        _trendPoints.Add(new LiveTrendPoint(
            observedAt,
            decibelsA,
            reading.LowerBoundDecibelsA,
            reading.UpperBoundDecibelsA));
        // The comparison is strict, so a point exactly 60s old stays. Example: when the newest
        // point is at 90s, a point at 29s (61s old) is removed and one at 30s is kept. The newly
        // added point always survives.
        while (_trendPoints.Count > 0 &&
               observedAt.Elapsed - _trendPoints[0].ObservedAt.Elapsed > TrendDuration)
        {
            _trendPoints.RemoveAt(0);
        }
    }

    private void AdvanceTrendClock(MonotonicTimestamp observedAt)
    {
        if (_latestObservedAt is { } latest && observedAt < latest)
        {
            return;
        }

        _latestObservedAt = observedAt;
        // Unlike AddTrendPoint, this can empty the list once silence has lasted more than 60s past
        // the last point.
        while (_trendPoints.Count > 0 &&
               observedAt.Elapsed - _trendPoints[0].ObservedAt.Elapsed > TrendDuration)
        {
            _trendPoints.RemoveAt(0);
        }
    }

    private TrendSample[] CreateTrendSamples()
    {
        // Both conditions must hold to produce samples: a known latest timestamp and at least one
        // stored point.
        if (_latestObservedAt is not { } latest || _trendPoints.Count == 0)
        {
            return [];
        }

        var samples = new TrendSample[_trendPoints.Count];
        for (var index = 0; index < _trendPoints.Count; index++)
        {
            var point = _trendPoints[index];
            // Ages are measured from the latest timestamp, which can be newer than the last point
            // after AdvanceTrendClock. Example: latest 70s and a point at 40s give 30 seconds ago.
            // Math.Max keeps the value non-negative.
            var secondsAgo = Math.Max(0, (latest.Elapsed - point.ObservedAt.Elapsed).TotalSeconds);
            samples[index] = new TrendSample(
                secondsAgo,
                point.DecibelsA,
                point.LowerBoundDecibelsA,
                point.UpperBoundDecibelsA);
        }

        return samples;
    }

    private static CalibrationDisplayState ToDisplayState(CalibrationState calibration)
    {
        // Any status other than the two listed displays as uncalibrated.
        return calibration.Status switch
        {
            CalibrationStatus.DeviceAutomatic => CalibrationDisplayState.DeviceAutoCalibrated,
            CalibrationStatus.Reference => CalibrationDisplayState.ReferenceCalibrated,
            _ => CalibrationDisplayState.Uncalibrated
        };
    }

    private static AudioInputState ToInputState(InputUnavailableReason reason)
    {
        // PersistentSilence is shown as a muted device. SystemSleeping and any unlisted reason map
        // to InputStreamFailed, even though InputQualityTextFor gives SystemSleeping its own
        // message.
        return reason switch
        {
            InputUnavailableReason.NoRecordingDevice => AudioInputState.NoRecordingDevice,
            InputUnavailableReason.PermissionDenied => AudioInputState.PermissionDenied,
            InputUnavailableReason.DeviceDisconnected => AudioInputState.DeviceDisconnected,
            InputUnavailableReason.PersistentSilence => AudioInputState.DeviceMuted,
            InputUnavailableReason.DroppedFrames => AudioInputState.DroppedFrames,
            _ => AudioInputState.InputStreamFailed
        };
    }

    private static string InputQualityTextFor(InputUnavailableReason reason)
    {
        return reason switch
        {
            InputUnavailableReason.NoRecordingDevice => "不可用 · 未找到可用的录音设备",
            InputUnavailableReason.PermissionDenied => "不可用 · 麦克风权限被拒绝",
            InputUnavailableReason.DeviceDisconnected => "不可用 · 录音设备已断开",
            InputUnavailableReason.PersistentSilence => "不可用 · 输入持续静音",
            InputUnavailableReason.DroppedFrames => "不可用 · 输入发生丢帧空档",
            InputUnavailableReason.SystemSleeping => "不可用 · 系统休眠导致输入中断",
            _ => "不可用 · 输入流故障"
        };
    }

    private static bool HasClippingOrInvalidSamples(InputQualityAssessment quality)
    {
        // Any clipped fraction above zero sets the flag, even a single clipped sample.
        return quality.ClippedFraction > 0 || quality.HasInvalidSamples;
    }

    private static void ValidateThreshold(double thresholdDba)
    {
        MonitoringProductDefaults.ValidateUserThreshold(thresholdDba);
    }

    /// <summary>
    /// Stored points keep monotonic timestamps, which are converted to relative seconds only when
    /// snapshots are built, so ages stay correct as time advances.
    /// </summary>
    private sealed record LiveTrendPoint(
        MonotonicTimestamp ObservedAt,
        double DecibelsA,
        double? LowerBoundDecibelsA,
        double? UpperBoundDecibelsA);
}

/// <summary>
/// ShouldReconnect is true only for unavailable outcomes other than the temporary-silence case.
/// </summary>
public sealed record LiveInputWindowProjection(
    MonitoringSnapshot Snapshot,
    bool ShouldReconnect);
