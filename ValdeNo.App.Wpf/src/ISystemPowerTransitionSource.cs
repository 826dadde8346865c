namespace ValdeNo.App.Wpf;

/// <summary>
/// Stream of system suspend and resume boundaries, stamped with the monotonic clock.
/// </summary>
internal interface ISystemPowerTransitionSource : IAsyncDisposable
{
    IAsyncEnumerable<SystemPowerTransition> WatchTransitionsAsync(CancellationToken cancellationToken = default);
}
