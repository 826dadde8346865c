/*
 * Builds the frozen configuration for one capture session from a device and a user-confirmed dBA
 * threshold. The two-argument FreezeFor starts from an uncalibrated state and hands off to the
 * three-argument overload. That overload validates the threshold, resolves the device's estimate
 * profile and lets the calibration state machine observe the device. It then builds the rule
 * snapshot and records the estimate's source and version, together with the measurement algorithm
 * version, as provenance. Every threshold check goes through IsReasonableUserThreshold, so
 * FreezeFor and CreateRules accept and reject the same values.
 */
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Rules;

namespace ValdeNo.Presentation.Models;

/// <summary>
/// 由产品口径生成一次捕获会话的只读配置快照。
/// </summary>
public static class MonitoringProductDefaults
{
    /// <summary>
    /// Both bounds are inclusive: 20 and 140 pass, while 19.9 and 140.1 are rejected.
    /// </summary>
    public const double MinimumUserThresholdDba = 20;
    public const double MaximumUserThresholdDba = 140;
    /// <summary>
    /// Stamped into every NoiseRuleSnapshot produced by CreateRules.
    /// </summary>
    public const string RulesVersion = "p2-user-confirmed-threshold-v2";
    /// <summary>
    /// Stored in the provenance next to the estimate profile's own source and version.
    /// </summary>
    public const string MeasurementAlgorithmVersion = "a-weighted-rms-v3";

    /// <summary>
    /// 开发版候选起点；非生产默认，不能作为真实测量结论使用。
    /// </summary>
    public const double DevelopmentBetaInitialCandidateThresholdDba = 72;

    /// <summary>
    /// Fails on a null device before an uncalibrated state is created for the fuller overload.
    /// </summary>
    public static MonitoringCaptureConfiguration FreezeFor(AudioDeviceSnapshot device, double confirmedThresholdDba)
    {
        ArgumentNullException.ThrowIfNull(device);

        return FreezeFor(
            device,
            confirmedThresholdDba,
            CalibrationState.Uncalibrated());
    }

    public static MonitoringCaptureConfiguration FreezeFor(
        AudioDeviceSnapshot device,
        double confirmedThresholdDba,
        CalibrationState calibration)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(calibration);
        // Validation runs before any resolver or state-machine call, so a bad threshold throws
        // without doing device work.
        ValidateUserThreshold(confirmedThresholdDba);

        var estimate = DeviceEstimateProfileResolver.Resolve(device);
        // The caller's calibration is not used as is; the state machine's result for this device
        // is what gets frozen.
        var effectiveCalibration = CalibrationStateMachine.ObserveDevice(calibration, device);
        var rules = CreateRules(confirmedThresholdDba);
        var provenance = new EstimationProvenanceSnapshot(
            estimate.Source,
            estimate.Version,
            MeasurementAlgorithmVersion);

        // CalibrationAvailability is not passed, so it stays null in configurations built here.
        return new MonitoringCaptureConfiguration(
            device,
            effectiveCalibration,
            rules,
            estimate,
            provenance);
    }

    /// <summary>
    /// 先由用户确认绝对 dBA 提醒阈值；系统不会依据环境噪声自动调整该值。
    /// </summary>
    public static NoiseRuleSnapshot CreateRules(double confirmedThresholdDba)
    {
        ValidateUserThreshold(confirmedThresholdDba);

        // Only the threshold varies per call; every duration, offset, count and classification
        // value below is fixed, and the threshold is stored unchanged.
        return new NoiseRuleSnapshot(
            RulesVersion,
            confirmedThresholdDba,
            sustainedTriggerDuration: TimeSpan.FromSeconds(2),
            releaseHysteresisDecibels: 4,
            releaseDuration: TimeSpan.FromSeconds(5),
            preRoll: TimeSpan.FromSeconds(10),
            postRoll: TimeSpan.FromSeconds(10),
            mergeWindow: TimeSpan.FromSeconds(20),
            maximumEvidenceDuration: TimeSpan.FromMinutes(15),
            strongImpulseOffsetDecibels: 12,
            repeatingImpulseCount: 3,
            repeatingImpulseWindow: TimeSpan.FromSeconds(10),
            unknownClassificationThreshold: 0.35);
    }

    public static bool IsReasonableUserThreshold(double thresholdDba)
    {
        // NaN and positive or negative infinity fail the IsFinite check; finite values must then
        // lie within the inclusive 20–140 range.
        return double.IsFinite(thresholdDba)
            && thresholdDba >= MinimumUserThresholdDba
            && thresholdDba <= MaximumUserThresholdDba;
    }

    public static void ValidateUserThreshold(double thresholdDba)
    {
        if (!IsReasonableUserThreshold(thresholdDba))
        {
            // The bounds are formatted with "0", so the message reads 20 and 140 without decimals.
            throw new ArgumentOutOfRangeException(
                nameof(thresholdDba),
                thresholdDba,
                $"用户 dBA 阈值必须是 {MinimumUserThresholdDba:0} 到 {MaximumUserThresholdDba:0} 之间的有限数值。");
        }
    }
}
