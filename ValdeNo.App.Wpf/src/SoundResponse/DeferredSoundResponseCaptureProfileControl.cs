/*
 * Holds at most one runtime bundle behind a lock and forwards capture-profile reads and changes to
 * it. Before Attach, or after Detach, CurrentProfile reports the Initial profile and SetAsync
 * throws. Detach accepts only the instance that is currently attached. A second Attach throws
 * until the first bundle is detached.
 */
namespace ValdeNo.App.Wpf.SoundResponse;

using ValdeNo.Application.SoundResponse;

internal sealed class DeferredSoundResponseCaptureProfileControl : ISoundResponseCaptureProfileControl
{
    private readonly object _gate = new();
    private SoundResponseProductRuntimeBundle? _bundle;

    public SoundResponseCaptureProfile CurrentProfile
    {
        get
        {
            lock (_gate) return _bundle?.CaptureProfile ?? SoundResponseCaptureProfile.Initial;
        }
    }

    public void Attach(SoundResponseProductRuntimeBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        lock (_gate)
        {
            if (_bundle is not null)
            {
                throw new InvalidOperationException("A capture profile controller is already attached.");
            }

            _bundle = bundle;
        }
    }

    public void Detach(SoundResponseProductRuntimeBundle bundle)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_bundle, bundle))
                throw new InvalidOperationException("The supplied profile bundle is not attached.");
            _bundle = null;
        }
    }

    public ValueTask SetAsync(string monitoringMode, SoundResponseCaptureHomePresence homePresence,
        CancellationToken cancellationToken = default)
    {
        SoundResponseProductRuntimeBundle bundle;
        lock (_gate)
        {
            // The bundle is captured under the lock, and the asynchronous call is made after the
            // lock is released, so the lock is never held across an await.
            bundle = _bundle ?? throw new InvalidOperationException(
                "当前麦克风录音输入尚未就绪；捕获 profile 保持日常/未知，响应保持关闭。");
        }

        return bundle.SetCaptureProfileAsync(monitoringMode, homePresence, cancellationToken);
    }
}
