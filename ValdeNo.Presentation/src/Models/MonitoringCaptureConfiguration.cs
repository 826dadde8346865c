using ValdeNo.Application.Calibration;
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Rules;

namespace ValdeNo.Presentation.Models;

/// <summary>
/// 监测或校准在启动当前捕获会话前必须冻结的一组配置。
/// </summary>
public sealed record MonitoringCaptureConfiguration(
    AudioDeviceSnapshot Device,
    CalibrationState Calibration,
    NoiseRuleSnapshot Rules,
    DeviceEstimateProfile EstimateProfile,
    EstimationProvenanceSnapshot Estimation,
    CalibrationProfileAvailability? CalibrationAvailability = null);
