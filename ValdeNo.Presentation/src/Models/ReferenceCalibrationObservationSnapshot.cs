using ValdeNo.Application.Calibration;
using ValdeNo.Core.Devices;

namespace ValdeNo.Presentation.Models;

/// <summary>
/// Observes direct external digital-input dBFS averages without treating UI-integrated dB(A) values as calibration readings.
/// </summary>
public sealed record ReferenceCalibrationObservationSnapshot(
    DeviceChainFingerprint DeviceChainFingerprint,
    ReferenceCalibrationObservationState State,
    double? ObservedAWeightedDbfs,
    TimeSpan AveragingWindow,
    double? ObservedSpreadDecibels,
    ReferenceCalibrationObservationCoverage? Coverage = null)
{
    /// <summary>Gets whether a same-source trustworthy observation is ready for explicit human confirmation.</summary>
    public bool IsReady => State is ReferenceCalibrationObservationState.ReadyForUserConfirmation && Coverage is not null;

    /// <summary>Gets concise Simplified Chinese copy that does not imply an automatic trustworthy reference.</summary>
    public string UserVisibleMessage => State switch
    {
        ReferenceCalibrationObservationState.WaitingForLiveAudio
            => "等待当前设备提供实际 A 计权 dBFS 输入；不会从界面 dBA 估算值反推校准读数。",
        ReferenceCalibrationObservationState.CollectingStableWindow
            => $"正在收集实际 A 计权 dBFS 稳定窗口（{AveragingWindow.TotalSeconds:0.0}/{ReferenceCalibrationInputValidator.MinimumAveragingWindow.TotalSeconds:0} 秒）。",
        ReferenceCalibrationObservationState.NotStableOrContinuous
            => "当前 A 计权数字输入不连续、存在质量问题或波动过大；请在稳定声场中重新等待至少 5 秒。",
        ReferenceCalibrationObservationState.ReadyForUserConfirmation
            => $"已获得 {AveragingWindow.TotalSeconds:0.0} 秒实际 A 计权 dBFS 平均值；仍需由用户确认参考设备与稳定声场。",
        ReferenceCalibrationObservationState.TimingUnavailableOrStale
            => "当前稳定窗口缺少可信同一时钟覆盖、已超过 2 秒或时间在未来；请重新收集至少 5 秒实际输入。",
        _ => "当前参考校准观测状态未知；不会创建校准档案。"
    };
}
