/*
 * Tracks whether sound responses are armed and forwards stop requests to an optional stop-all
 * port; both disarming and stopping clear the armed flag first.
 */
namespace ValdeNo.Application.SoundResponse;

public sealed class SoundResponseSessionControl(
    ISoundResponseStopAllPort? stopAll = null
    ) : ISoundResponseSessionControl
{
    private readonly ISoundResponseStopAllPort? _stopAll = stopAll;

    public bool IsArmed { get; private set; }

    public ValueTask ArmAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IsArmed = true;
        return ValueTask.CompletedTask;
    }

    public async ValueTask DisarmAsync(CancellationToken cancellationToken = default)
    {
        // The flag is cleared before awaiting, so it stays false even if the port call is
        // cancelled or throws.
        IsArmed = false;
        if (_stopAll is not null) await _stopAll.StopAllAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask StopAllAsync(CancellationToken cancellationToken = default)
    {
        IsArmed = false;
        if (_stopAll is not null) await _stopAll.StopAllAsync(cancellationToken).ConfigureAwait(false);
    }
}
