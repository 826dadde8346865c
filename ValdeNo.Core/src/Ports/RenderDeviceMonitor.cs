using System.Collections.Immutable;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Ports;

/// <summary>
/// User-session render-device inventory and default-device notifications.
/// Concrete adapters own the COM registration/client lifecycle.
/// </summary>
public interface IRenderDeviceMonitor : IAsyncDisposable
{
    /// <summary>
    /// Starts non-blocking device notifications.
    /// </summary>
    ValueTask StartAsync(
        IRenderDeviceMonitorObserver observer,
        CancellationToken cancellationToken);

    /// <summary>Stops notifications.</summary>
    ValueTask StopAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Reads the current snapshot using the caller's cancellation token.
    /// </summary>
    ValueTask<RenderDeviceInventory> ReadInventoryAsync(
        CancellationToken cancellationToken);
}

/// <summary>
/// The render endpoints present at one read, and the current default among them.
/// </summary>
public sealed record RenderDeviceInventory(
    ImmutableArray<RenderDeviceSnapshot> Devices,
    RenderDeviceSnapshot? DefaultDevice);

/// <summary>
/// Adapter callback boundary.
/// </summary>
public interface IRenderDeviceMonitorObserver
{
    /// <summary>
    /// The observer receives each change with a token so a slow handler can be cancelled; the
    /// interface itself places no ordering rule on calls.
    /// </summary>
    ValueTask OnInventoryChangedAsync(
        RenderDeviceChange change,
        CancellationToken cancellationToken);
}

/// <summary>
/// One CoreAudio/Windows notification, carried without exposing provider
/// implementation types at the Core boundary.
/// </summary>
public sealed record RenderDeviceChange
{
    public RenderDeviceChange(
        RenderDeviceChangeKind kind,
        RenderDeviceSnapshot? previous,
        RenderDeviceSnapshot? current,
        MonotonicTimestamp observedAt)
    {
        // Enum.IsDefined rejects casts of arbitrary integers, so Kind is always one of the
        // declared members.
        if (!Enum.IsDefined(kind))
            throw new ArgumentOutOfRangeException(
                nameof(kind),
                kind,
                "Unknown render-device change kind.");
        // Either snapshot may be null on its own, for a device appearing or disappearing, but a
        // change with neither carries nothing to compare.
        if (previous is null && current is null)
            throw new ArgumentException(
                "A render-device change needs a previous or current snapshot.");

        Kind = kind;
        Previous = previous;
        Current = current;
        ObservedAt = observedAt;
    }

    public RenderDeviceChangeKind Kind { get; }
    public RenderDeviceSnapshot? Previous { get; }
    public RenderDeviceSnapshot? Current { get; }
    public MonotonicTimestamp ObservedAt { get; }
}
