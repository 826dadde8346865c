using ValdeNo.Application.SoundResponse.Isolation;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// Stable monitoring-isolation port handed to the sound-response runtime before the WPF port
/// exists. Until a port is attached, the newest transition that needs applying is kept; attaching
/// applies it to the new port, and later transitions are forwarded. Disposing detaches.
/// </summary>
public sealed class SoundResponseMonitoringIsolationPortRelay : IResponseMonitoringIsolationPort, IDisposable
{
    private readonly SemaphoreSlim _serial = new(1, 1);
    private IResponseMonitoringIsolationPort? _target;
    private ResponseIsolationTransition? _pending;
    private bool _disposed;

    public async ValueTask ApplyAsync(
        ResponseIsolationTransition transition,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transition);
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_target is null)
            {
                if (transition.RequiresPortApply)
                    _pending = transition;
                return;
            }

            await _target.ApplyAsync(transition, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _serial.Release();
        }
    }

    public async ValueTask AttachAsync(
        IResponseMonitoringIsolationPort port,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(port);
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_target is not null)
                throw new InvalidOperationException("A monitoring-isolation port is already attached to the relay.");
            // The port is attached only after it accepted the newest pending state.
            if (_pending is { } pending)
                await port.ApplyAsync(pending, cancellationToken).ConfigureAwait(false);
            _pending = null;
            _target = port;
        }
        finally
        {
            _serial.Release();
        }
    }

    public void Dispose()
    {
        _serial.Wait();
        try
        {
            _disposed = true;
            _target = null;
            _pending = null;
        }
        finally
        {
            _serial.Release();
        }
    }
}
