/*
 * Serves render-device queries and change notifications by passing them through to an
 * IWasapiRenderBackend. The backend change record holds a defined kind plus at least one of a
 * previous or current snapshot. The catalog re-emits each change as a RenderDeviceChange stamped
 * with the clock's monotonic time. The parameterless constructors chain to a system clock and an
 * NAudio-based backend that shares that clock.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>A backend-owned render-device change in stable Windows endpoint identity vocabulary.</summary>
public sealed record WasapiBackendRenderDeviceChange
{
    /// <param name="kind">Physical-change category.</param>
    /// <param name="previous">Prior snapshot when known.</param>
    /// <param name="current">Current snapshot when known.</param>
    public WasapiBackendRenderDeviceChange(
        RenderDeviceChangeKind kind,
        RenderDeviceSnapshot? previous,
        RenderDeviceSnapshot? current)
    {
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown render-device change kind.");
        // At least one side of the change must be known; either side alone is accepted.
        if (previous is null && current is null) throw new ArgumentException("A render-device change needs a previous or current snapshot.");
        Kind = kind;
        Previous = previous;
        Current = current;
    }

    public RenderDeviceChangeKind Kind { get; }
    public RenderDeviceSnapshot? Previous { get; }
    public RenderDeviceSnapshot? Current { get; }
}

/// <summary>
/// Backend-only WASAPI render-device catalog that projects backend device changes into the cross-platform domain.
/// </summary>
public sealed class WasapiRenderDeviceCatalog : IRenderDeviceCatalog
{
    private readonly IWasapiRenderBackend _backend;
    private readonly IClock _clock;

    public WasapiRenderDeviceCatalog()
        : this(new SystemWasapiClock())
    {
    }

    public WasapiRenderDeviceCatalog(IClock clock)
        : this(new NAudioWasapiRenderBackend(clock), clock)
    {
    }

    public WasapiRenderDeviceCatalog(IWasapiRenderBackend backend, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(clock);
        _backend = backend;
        _clock = clock;
    }

    public ValueTask<ImmutableArray<RenderDeviceSnapshot>> GetRenderDevicesAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once before the synchronous backend call. The call itself cannot
        // be interrupted, and its result is wrapped in an already completed ValueTask.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_backend.GetRenderDevices());
    }

    public ValueTask<RenderDeviceSnapshot?> GetDefaultRenderDeviceAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The result is null when the backend reports no default render device.
        return ValueTask.FromResult(_backend.GetDefaultRenderDevice());
    }

    public async IAsyncEnumerable<RenderDeviceChange> WatchRenderDeviceChangesAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The token reaches the backend stream, and EnumeratorCancellation also lets a token
        // supplied through WithCancellation flow here.
        await foreach (var change in _backend.WatchRenderDeviceChangesAsync(cancellationToken).ConfigureAwait(false))
        {
            // The timestamp is read when the catalog forwards the change, so it reflects
            // forwarding time rather than when the backend saw the change.
            yield return new RenderDeviceChange(change.Kind, change.Previous, change.Current, _clock.MonotonicNow);
        }
    }
}
