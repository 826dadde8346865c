/*
 * Bundles one immutable reading of monitoring state for presentation: input and calibration
 * status, run state, the current level against its threshold, the suspected sound with its
 * confidence, and recording progress.
 */
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Presentation.Models;

/// <summary>
/// Trailing parameters are optional; omitted ones default to null, false or Unavailable, so a
/// minimal snapshot needs only the first ten values.
/// </summary>
public sealed record MonitoringSnapshot(
    string DeviceName,
    AudioInputState InputState,
    CalibrationDisplayState CalibrationState,
    MonitoringRunState RunState,
    double? CurrentDba,
    double ThresholdDba,
    string SuspectedSoundType,
    double? ClassificationConfidence,
    bool IsRecording,
    TimeSpan RecordingElapsed,
    IReadOnlyList<TrendSample>? TrendSamples = null,
    string? DeviceConnectionText = null,
    string? InputQualityText = null,
    int? BatteryPercent = null,
    bool IsDemoInput = false,
    bool HasClippingOrInvalidSamples = false,
    SoundClassificationAvailability ClassificationAvailability = SoundClassificationAvailability.Unavailable,
    InputQualityDiagnostics? InputDiagnostics = null,
    MonotonicTimestamp? SourceObservedAt = null);
