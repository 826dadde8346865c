/*
 * Turns the run state the runtime reports after a failure into an instruction for the presentation
 * layer. The instruction says whether to apply a confirmed state, which state to apply, and
 * whether to clear the detection-failure latch. Paused and Stopped are applied as confirmed
 * states, and only Stopped clears the latch. Monitoring and any other state produce NoChange.
 */
namespace ValdeNo.Presentation.Models;

/// <summary>
/// 描述一次运行时失败后，Presentation 应如何与监测运行时协调。
/// </summary>
public sealed record MonitoringRuntimeFailureReconciliation(
    bool ShouldApplyConfirmedState,
    MonitoringRunState? ConfirmedRunState,
    bool ShouldResetDetectionFailureLatch)
{
    /// <summary>
    /// A single shared instance; because it is a record, comparisons against it are by value.
    /// </summary>
    public static MonitoringRuntimeFailureReconciliation NoChange { get; } =
        new(
            ShouldApplyConfirmedState: false,
            ConfirmedRunState: null,
            ShouldResetDetectionFailureLatch: false);
}

/// <summary>
/// 合并异步控制/状态回调和音频回调报告的运行失败。
/// 只有当同一份运行时状态已经证明监测仍在进行时，才保留当前 UI 状态。
/// 明确的暂停或停止结果不能被旧的音频失败回调覆盖。
/// </summary>
public static class MonitoringRuntimeFailureReconciler
{
    public static MonitoringRuntimeFailureReconciliation Resolve(
        MonitoringRunState runtimeState,
        bool hasCurrentSession)
    {
        // A runtime still reporting Monitoring means the failure did not end monitoring, so the
        // current UI state is kept.
        if (runtimeState == MonitoringRunState.Monitoring)
        {
            return MonitoringRuntimeFailureReconciliation.NoChange;
        }

        // With Stopped, Stopped is applied and the latch is reset. With Paused, Paused is applied
        // but the latch stays as it is. Any unlisted state falls through to NoChange.
        return runtimeState switch
        {
            MonitoringRunState.Paused => new MonitoringRuntimeFailureReconciliation(
                ShouldApplyConfirmedState: true,
                ConfirmedRunState: MonitoringRunState.Paused,
                ShouldResetDetectionFailureLatch: false),
            MonitoringRunState.Stopped => new MonitoringRuntimeFailureReconciliation(
                ShouldApplyConfirmedState: true,
                ConfirmedRunState: MonitoringRunState.Stopped,
                ShouldResetDetectionFailureLatch: true),
            _ => MonitoringRuntimeFailureReconciliation.NoChange,
        };
    }
}
