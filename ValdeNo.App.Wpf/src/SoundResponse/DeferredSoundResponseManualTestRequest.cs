/*
 * Gates manual rule tests and draft previews on a single attached runtime bundle. Requests
 * snapshot the bundle under a lock, refuse when no bundle is attached or when its recovery
 * boundary is uncertain, then forward the request. Accepted or suppressed outcomes are translated
 * into user-facing results. A bundle may be attached only while it is not manually armed, and
 * detached only after it is disarmed.
 */
namespace ValdeNo.App.Wpf.SoundResponse;

using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Presentation.ViewModels;

internal sealed class DeferredSoundResponseManualTestRequest : ISoundResponseManualTestRequest
{
    private readonly object _gate = new();
    private SoundResponseProductRuntimeBundle? _bundle;

    public void Attach(SoundResponseProductRuntimeBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // Armed state is checked before locking, so only an unarmed bundle can become the gate's
        // bundle.
        if (bundle.IsManuallyArmed)
        {
            throw new InvalidOperationException(
                "A sound-response bundle must be attached to the manual-test gate before it can be armed.");
        }

        lock (_gate)
        {
            if (_bundle is not null)
            {
                throw new InvalidOperationException("A sound-response manual-test bundle is already attached.");
            }

            _bundle = bundle;
        }
    }

    public void Detach(SoundResponseProductRuntimeBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        lock (_gate)
        {
            if (!ReferenceEquals(_bundle, bundle))
            {
                throw new InvalidOperationException("The supplied sound-response manual-test bundle is not attached.");
            }

            // An armed bundle stays attached, so a Detach call before StopAll completes throws and
            // leaves the gate unchanged.
            if (bundle.IsManuallyArmed)
            {
                throw new InvalidOperationException(
                    "An armed sound-response bundle cannot be detached before StopAll completes.");
            }

            _bundle = null;
        }
    }

    public async ValueTask<SoundResponseManualTestRequestResult> RequestAsync(Guid ruleId, int revision,
        CancellationToken cancellationToken = default)
    {
        // Input is checked before the bundle, so Guid.Empty or revision 0 is refused even when no
        // bundle is attached.
        if (ruleId == Guid.Empty || revision < 1)
        {
            return new SoundResponseManualTestRequestResult(false,
                "测试未执行：必须选择一个有效的规则及其精确修订版本。");
        }

        SoundResponseProductRuntimeBundle? bundle;
        // A snapshot is taken so that the await below runs outside the lock. A concurrent Detach
        // does not affect this request.
        lock (_gate) bundle = _bundle;
        if (bundle is null)
        {
            return new SoundResponseManualTestRequestResult(false,
                "测试未执行：当前麦克风录音输入尚未就绪，请等待设备连接后开启响应。");
        }

        // While the recovery boundary is uncertain, no test reaches the runtime at all.
        if (bundle.HasRecoveryUncertainty)
        {
            return new SoundResponseManualTestRequestResult(false,
                "测试未执行：恢复边界尚未确认，正在等待建立新的录音连续性。");
        }

        var result = await bundle.RequestManualTestAsync(ruleId, revision, cancellationToken).ConfigureAwait(false);
        // Only an accepted result carries the resolved output endpoint. A refusal is described
        // from the suppression reason.
        return result.Accepted
            ? new SoundResponseManualTestRequestResult(true,
                "试听请求已发送；播放设备实际开始后会显示正在试听。",
                result.ResolvedOutputEndpoint)
            : new SoundResponseManualTestRequestResult(false,
                $"测试未执行：{DescribeSuppression(result.SuppressionReason)}。");
    }

    public async ValueTask<SoundResponseManualTestRequestResult> RequestDraftAsync(
        SoundResponseDraftPreviewRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request validates itself before any bundle is consulted.
        request.Validate();

        SoundResponseProductRuntimeBundle? bundle;
        lock (_gate) bundle = _bundle;
        if (bundle is null)
        {
            return new SoundResponseManualTestRequestResult(false,
                "试听未执行：当前麦克风录音输入尚未就绪，请等待设备连接后开启响应。");
        }

        if (bundle.HasRecoveryUncertainty)
        {
            return new SoundResponseManualTestRequestResult(false,
                "试听未执行：恢复边界尚未确认，正在等待建立新的录音连续性。");
        }

        var result = await bundle.RequestDraftPreviewAsync(request, cancellationToken).ConfigureAwait(false);
        return result.Accepted
            ? new SoundResponseManualTestRequestResult(true,
                "试听请求已发送；播放设备实际开始后会显示正在试听。",
                result.ResolvedOutputEndpoint)
            : new SoundResponseManualTestRequestResult(false,
                $"试听未执行：{DescribeSuppression(result.SuppressionReason)}。");
    }

    /// <summary>
    /// A null reason, or a reason not listed here, falls through to the generic message.
    /// </summary>
    private static string DescribeSuppression(SoundResponseSuppressionReason? reason) => reason switch
    {
        SoundResponseSuppressionReason.StateMismatch => "当前麦克风录音上下文尚未就绪",
        SoundResponseSuppressionReason.CandidateContaminated => "检测到的声音可能来自本机播放，为避免循环响应，本次不试听",
        SoundResponseSuppressionReason.CandidateContaminationUnknown => "暂时无法确认声音是否来自本机播放",
        SoundResponseSuppressionReason.EndpointChanged => "播放设备发生变化，需要重新确认",
        SoundResponseSuppressionReason.RuleDisabled => "这条规则已停用或已被修改",
        SoundResponseSuppressionReason.StaleContinuity => "录音连续性已变化",
        _ => "当前条件不允许试听"
    };
}
