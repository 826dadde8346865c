/*
 * Holds the immutable result of a device self-check as a positional record: timing windows,
 * incident counts, preformatted text and status values from the monitoring layer, compared by
 * value as records are.
 */
using System;
using ValdeNo.Application.Monitoring;

namespace ValdeNo.Presentation.Models;

/// <summary>
/// The first twelve parameters are required, and every later one has a default, so a caller passing
/// only those twelve gets each extra analysis marked insufficient, not enough data, unknown, not
/// provided or absent, with its measured value null.
/// </summary>
public sealed record DeviceSelfCheckReport(
    TimeSpan RequestedDuration,
    TimeSpan FirstValueLatency,
    bool ReceivedFirstValue,
    TimeSpan ValidWindowDuration,
    TimeSpan UnavailableWindowDuration,
    TimeSpan LongestContinuousSilence,
    int ClippingIncidentCount,
    int DroppedFrameIncidentCount,
    int ReconnectCount,
    string AudioFormatText,
    string QualityGradeText,
    string LastQualityText,
    EffectiveBandwidthStatus EffectiveBandwidthStatus =
        EffectiveBandwidthStatus.Insufficient,
    AgcPumpingStatus AgcPumpingStatus = AgcPumpingStatus.Insufficient,
    SignalToNoiseStatus SignalToNoiseStatus = SignalToNoiseStatus.NotEnoughData,
    double? SignalToNoiseDecibels = null,
    CallbackAnalysisLatencyStatus CallbackAnalysisLatencyStatus =
        CallbackAnalysisLatencyStatus.Unknown,
    TimeSpan? MaximumCallbackAnalysisLatency = null,
    CaptureOverflowStatus CaptureOverflowStatus =
        CaptureOverflowStatus.NotProvided,
    SensitivityMetadataStatus SensitivityMetadataStatus =
        SensitivityMetadataStatus.NotProvided,
    double? SensitivityInDbfs2 = null,
    RawCaptureMetadataStatus RawCaptureMetadataStatus =
        RawCaptureMetadataStatus.Absent);
