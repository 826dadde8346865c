/*
 * Adds up how long analyzed level windows from one input device were silent, clipped or invalid,
 * and grades the input's health from those totals. The grade stays Checking until the assessment
 * duration has been observed; after that it is Unavailable, Limited, Usable or Good, checked in
 * that order. Observe updates the counters and returns a new assessment. MarkUnavailable reports a
 * given reason using the same totals without changing them. Diagnostics start from the device and
 * are refreshed by both calls, and Reset clears everything except the device and assessment
 * duration. Fields are mutated without locking.
 */
using ValdeNo.Core.Devices;
using ValdeNo.Core.Levels;
using ValdeNo.Dsp;

namespace ValdeNo.Application.Monitoring;

/// <summary>Background input-health accounting without persisting or emitting audio.</summary>
public sealed class InputQualityMonitor
{
    public static TimeSpan DefaultAssessmentDuration { get; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Share of observed time that is clipped at or above which input is graded Limited; for
    /// example, 0.6 s clipped out of 10 s gives 0.06, which is Limited.
    /// </summary>
    private const double ClippingLimitedFraction = 0.05;
    private readonly AudioDeviceSnapshot _device;
    private readonly TimeSpan _assessmentDuration;
    private TimeSpan _observedDuration;
    private TimeSpan _silentDuration;
    /// <summary>
    /// Length of the current silence run, reset by any non-silent window; once it reaches the
    /// assessment duration, the input is graded Unavailable.
    /// </summary>
    private TimeSpan _consecutiveSilentDuration;
    private TimeSpan _clippedDuration;
    private TimeSpan _invalidDuration;
    private InputQualityDiagnostics _diagnostics;
    public InputQualityMonitor(AudioDeviceSnapshot device, TimeSpan? assessmentDuration = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _assessmentDuration = assessmentDuration ?? DefaultAssessmentDuration;
        // Checked after defaulting, so an explicit zero or negative duration throws while null
        // falls back to 10 seconds.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_assessmentDuration, TimeSpan.Zero);
        _diagnostics = InputQualityDiagnostics.FromDevice(device);
    }
    /// <summary>
    /// Recomputed on every read without changing any state.
    /// </summary>
    public InputQualityAssessment Current => Assess();
    public InputQualityAssessment Observe(
        AnalyzedLevelWindow window,
        TimeSpan? callbackAnalysisLatency = null,
        bool captureOverflowObserved = false)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Zero-length windows are rejected, so every accepted window adds to the observed total.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(window.Duration, TimeSpan.Zero);
        UpdateDiagnostics(callbackAnalysisLatency, captureOverflowObserved);
        _observedDuration += window.Duration;
        // A muted-input reading counts as silence even without the Silent flag, feeding both the
        // silence fraction and the silence run.
        if (window.Health.HasFlag(AudioHealth.Silent)
            || window.Reading.UnavailableReason == InputUnavailableReason.InputMuted)
        {
            _silentDuration += window.Duration;
            _consecutiveSilentDuration += window.Duration;
        }
        else
            _consecutiveSilentDuration = TimeSpan.Zero;
        // The flags are counted independently, so one window can add to the silent, clipped and
        // invalid totals at once.
        if (window.Health.HasFlag(AudioHealth.ClippingDetected))
            _clippedDuration += window.Duration;
        if (window.Health.HasFlag(AudioHealth.NonFiniteSamples))
            _invalidDuration += window.Duration;
        return Assess();
    }
    /// <summary>Promotes a fatal input/device condition immediately instead of waiting for later audio windows.</summary>
    public InputQualityAssessment MarkUnavailable(
        InputUnavailableReason reason,
        TimeSpan? callbackAnalysisLatency = null,
        bool captureOverflowObserved = false)
    {
        // Rejects numeric values cast into the enum; defined reasons without their own case get
        // the generic stream-fault label.
        if (!Enum.IsDefined(reason))
            throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown input-unavailable reason.");
        UpdateDiagnostics(callbackAnalysisLatency, captureOverflowObserved);
        var label = reason switch
        {
            InputUnavailableReason.CapturePermissionDenied => "不可用 · 麦克风权限被拒绝",
            InputUnavailableReason.DeviceDisconnected => "不可用 · 录音设备已断开",
            InputUnavailableReason.InputMuted => "不可用 · 输入持续静音",
            InputUnavailableReason.SystemSleeping => "不可用 · 系统休眠导致输入中断",
            InputUnavailableReason.DroppedFrames => "不可用 · 输入发生丢帧空档",
            InputUnavailableReason.NoInput => "不可用 · 没有录音设备",
            _ => "不可用 · 输入流故障"
        };
        // Grade is Unavailable whatever the observed time, and the counters stay untouched, so
        // later Observe calls grade from the same totals.
        return new(
            InputQualityGrade.Unavailable,
            label,
            _observedDuration,
            Fraction(_silentDuration),
            Fraction(_clippedDuration),
            reason,
            _invalidDuration > TimeSpan.Zero,
            _diagnostics);
    }
    public void Reset()
    {
        _observedDuration = _silentDuration = _consecutiveSilentDuration = _clippedDuration = _invalidDuration = TimeSpan.Zero;
        _diagnostics = InputQualityDiagnostics.FromDevice(_device);
    }
    private InputQualityAssessment Assess()
    {
        var silent = Fraction(_silentDuration);
        var clipped = Fraction(_clippedDuration);
        // The label shows whole seconds observed; for example, 7.8 s of 10 displays as 7/10.
        if (_observedDuration < _assessmentDuration)
            return new(
                InputQualityGrade.Checking,
                $"后台输入检查中 · {Math.Floor(_observedDuration.TotalSeconds):0}/{_assessmentDuration.TotalSeconds:0} 秒",
                _observedDuration,
                silent,
                clipped,
                HasInvalidSamples: _invalidDuration > TimeSpan.Zero,
                Diagnostics: _diagnostics);
        // Checked before clipping and invalid samples, so sustained silence outranks them.
        if (_consecutiveSilentDuration >= _assessmentDuration)
            return new(
                InputQualityGrade.Unavailable,
                "不可用 · 输入持续静音",
                _observedDuration,
                silent,
                clipped,
                InputUnavailableReason.InputMuted,
                _invalidDuration > TimeSpan.Zero,
                _diagnostics);
        // Any invalid window, however short, grades Limited; when both apply, the invalid-sample
        // label wins over the clipping label.
        if (_invalidDuration > TimeSpan.Zero || clipped >= ClippingLimitedFraction)
            return new(
                InputQualityGrade.Limited,
                _invalidDuration > TimeSpan.Zero ? "受限 · 输入包含无效采样" : "受限 · 检测到频繁削波",
                _observedDuration,
                silent,
                clipped,
                HasInvalidSamples: _invalidDuration > TimeSpan.Zero,
                Diagnostics: _diagnostics);
        // Device limits matter only once the audio itself is clean: a rate below 16 kHz, enabled
        // enhancements or unsupported raw capture each cap the grade at Limited.
        if (_device.Format.SampleRate < 16_000
            || _device.Enhancements == DeviceProcessingState.Enabled
            || _device.RawCapture == RawCaptureState.NotSupported)
            return new(
                InputQualityGrade.Limited,
                "受限 · 当前格式或设备处理可能影响估算",
                _observedDuration,
                silent,
                clipped,
                HasInvalidSamples: _invalidDuration > TimeSpan.Zero,
                Diagnostics: _diagnostics);
        // Unknown processing state yields Usable instead of Good.
        if (_device.Enhancements == DeviceProcessingState.Unknown || _device.RawCapture == RawCaptureState.Unknown)
            return new(
                InputQualityGrade.Usable,
                "可用 · 设备处理状态尚未完全确认",
                _observedDuration,
                silent,
                clipped,
                HasInvalidSamples: _invalidDuration > TimeSpan.Zero,
                Diagnostics: _diagnostics);
        return new(
            InputQualityGrade.Good,
            "良好 · 输入连续且未发现明显削波",
            _observedDuration,
            silent,
            clipped,
            HasInvalidSamples: _invalidDuration > TimeSpan.Zero,
            Diagnostics: _diagnostics);
    }
    private void UpdateDiagnostics(TimeSpan? callbackAnalysisLatency, bool captureOverflowObserved)
    {
        _diagnostics = _diagnostics.WithCallbackAnalysisLatency(callbackAnalysisLatency);
        if (captureOverflowObserved)
            _diagnostics = _diagnostics.WithCaptureOverflowObserved();
    }
    /// <summary>
    /// Share of observed time, 0 before any window and clamped to 0–1; for example, 3 s silent in
    /// 12 s gives 0.25.
    /// </summary>
    private double Fraction(TimeSpan duration)
        => _observedDuration <= TimeSpan.Zero
            ? 0
            : Math.Clamp(duration.TotalSeconds / _observedDuration.TotalSeconds, 0, 1);
}
