namespace ValdeNo.App.Wpf.Services;

internal enum SingleInstanceActivationOutcome
{
    /// <summary>This process is the only running copy and owns activation requests.</summary>
    FirstInstance,

    /// <summary>A copy is already running; it was asked to show its window.</summary>
    ExistingInstance,
}

/// <summary>
/// Keeps one running copy per application id in the user's session. A second start signals the
/// first copy, which brings its window forward, and then exits.
/// </summary>
internal sealed class SingleInstanceActivationService : IDisposable
{
    private readonly Mutex _instanceMutex;
    private readonly EventWaitHandle _activationSignal;
    private readonly ManualResetEvent _stopSignal = new(false);
    private readonly Thread _listener;
    private readonly Action _activate;
    private int _disposed;

    private SingleInstanceActivationService(Mutex instanceMutex, EventWaitHandle activationSignal, Action activate)
    {
        _instanceMutex = instanceMutex;
        _activationSignal = activationSignal;
        _activate = activate;
        _listener = new Thread(Listen)
        {
            IsBackground = true,
            Name = "Lanlemex single-instance activation"
        };
        _listener.Start();
    }

    /// <summary>
    /// Returns the service when this process is the first copy; returns null and reports
    /// <see cref="SingleInstanceActivationOutcome.ExistingInstance"/> after signalling the running copy.
    /// </summary>
    public static SingleInstanceActivationService? TryStart(
        string applicationId,
        Action activate,
        out SingleInstanceActivationOutcome outcome)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        ArgumentNullException.ThrowIfNull(activate);

        var activationSignal = new EventWaitHandle(
            false,
            EventResetMode.AutoReset,
            @"Local\" + applicationId + ".Activate");
        var instanceMutex = new Mutex(true, @"Local\" + applicationId + ".Instance", out var createdNew);
        if (!createdNew)
        {
            instanceMutex.Dispose();
            try
            {
                activationSignal.Set();
            }
            finally
            {
                activationSignal.Dispose();
            }

            outcome = SingleInstanceActivationOutcome.ExistingInstance;
            return null;
        }

        outcome = SingleInstanceActivationOutcome.FirstInstance;
        return new SingleInstanceActivationService(instanceMutex, activationSignal, activate);
    }

    private void Listen()
    {
        var handles = new WaitHandle[] { _stopSignal, _activationSignal };
        while (WaitHandle.WaitAny(handles) == 1)
        {
            try
            {
                _activate();
            }
            catch (Exception exception)
            {
                LanlemexUiLog.Write("单实例", "激活已运行窗口失败：" + exception.Message);
            }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _stopSignal.Set();
        // The mutex is owned by the UI thread that created it; the listener is joined before the
        // handles it waits on are closed.
        _listener.Join(TimeSpan.FromSeconds(2));
        try
        {
            _instanceMutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
        }

        _instanceMutex.Dispose();
        _activationSignal.Dispose();
        _stopSignal.Dispose();
    }
}
