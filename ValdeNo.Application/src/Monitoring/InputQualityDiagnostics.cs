/*
 * Builds a snapshot of capture-input diagnostics from an audio device's format and metadata, then
 * lets callers record later observations without mutating the record. FromDevice derives each
 * status from the device and its optional arguments. WithCallbackAnalysisLatency and
 * WithCaptureOverflowObserved return copies made with record `with`, so every update must be taken
 * from the return value. All latency values pass through one normalization that treats null or
 * negative spans as not observed.
 */
using ValdeNo.Application.Calibration;
using ValdeNo.Core.Devices;

namespace ValdeNo.Application.Monitoring;

public sealed record InputQualityDiagnostics(
    EffectiveBandwidthStatus EffectiveBandwidthStatus,
    AgcPumpingStatus AgcPumpingStatus,
    SignalToNoiseStatus SignalToNoiseStatus,
    double? SignalToNoiseDecibels,
    CallbackAnalysisLatencyStatus CallbackAnalysisLatencyStatus,
    TimeSpan? CallbackAnalysisLatency,
    CaptureOverflowStatus CaptureOverflowStatus,
    SensitivityMetadataStatus SensitivityMetadataStatus,
    double? SensitivityInDbfs2,
    RawCaptureMetadataStatus RawCaptureMetadataStatus)
{
    /// <summary>
    /// Signal-to-noise and AGC pumping start as unknown or not observed here; only bandwidth,
    /// latency, overflow, sensitivity and raw capture come from the inputs.
    /// </summary>
    public static InputQualityDiagnostics FromDevice(
        AudioDeviceSnapshot device,
        TimeSpan? callbackAnalysisLatency = null,
        bool captureOverflowObserved = false)
    {
        ArgumentNullException.ThrowIfNull(device);

        return new InputQualityDiagnostics(
            device.Format.SampleRate < 16000
                ? EffectiveBandwidthStatus.Reduced
                : EffectiveBandwidthStatus.Adequate,
            AgcPumpingStatus.NotObserved,
            SignalToNoiseStatus.Unknown,
            null,
            LatencyStatus(callbackAnalysisLatency),
            NormalizeLatency(callbackAnalysisLatency),
            captureOverflowObserved
                ? CaptureOverflowStatus.Observed
                : CaptureOverflowStatus.NotObserved,
            SensitivityStatus(device.SensitivityInDbfs2),
            device.SensitivityInDbfs2,
            RawStatus(device.RawCapture));
    }

    public InputQualityDiagnostics WithCallbackAnalysisLatency(TimeSpan? latency)
    {
        var normalized = NormalizeLatency(latency);
        if (normalized is null)
        {
            return this;
        }

        // Keeps the largest latency seen: with 20 ms stored, a new 15 ms or 20 ms returns this
        // record unchanged, while 30 ms replaces it.
        if (CallbackAnalysisLatency is { } existing && existing >= normalized)
        {
            return this;
        }

        return this with
        {
            CallbackAnalysisLatencyStatus = CallbackAnalysisLatencyStatus.Observed,
            CallbackAnalysisLatency = normalized
        };
    }

    public InputQualityDiagnostics WithCaptureOverflowObserved() =>
        this with { CaptureOverflowStatus = CaptureOverflowStatus.Observed };

    /// <summary>
    /// Null sensitivity is Unknown; any present value is judged against the calibration profile's
    /// supported Windows range.
    /// </summary>
    private static SensitivityMetadataStatus SensitivityStatus(double? sensitivityInDbfs2)
    {
        if (sensitivityInDbfs2 is not { } value)
        {
            return SensitivityMetadataStatus.Unknown;
        }

        return AutomaticCalibrationProfileDefinition.IsSupportedWindowsSensitivity(value)
            ? SensitivityMetadataStatus.Reasonable
            : SensitivityMetadataStatus.OutsideSupportedRange;
    }

    /// <summary>
    /// Any raw-capture state besides the three named ones maps to Unknown.
    /// </summary>
    private static RawCaptureMetadataStatus RawStatus(RawCaptureState rawCapture) => rawCapture switch
    {
        RawCaptureState.Active => RawCaptureMetadataStatus.Active,
        RawCaptureState.Requested => RawCaptureMetadataStatus.Requested,
        RawCaptureState.NotSupported => RawCaptureMetadataStatus.NotSupported,
        _ => RawCaptureMetadataStatus.Unknown
    };

    private static CallbackAnalysisLatencyStatus LatencyStatus(TimeSpan? latency) =>
        NormalizeLatency(latency) is null
            ? CallbackAnalysisLatencyStatus.NotObserved
            : CallbackAnalysisLatencyStatus.Observed;

    /// <summary>
    /// The lifted comparison is false for null, so null and negative spans both become null, while
    /// zero and positive spans pass through unchanged.
    /// </summary>
    private static TimeSpan? NormalizeLatency(TimeSpan? latency) =>
        latency >= TimeSpan.Zero ? latency : null;
}
