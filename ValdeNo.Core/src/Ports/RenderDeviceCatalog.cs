/*
 * Render-device counterpart of the capture catalog, with an added default-device query. Its change
 * kinds match the first four capture kinds but have no FormatChanged value and no aliases.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Devices;

namespace ValdeNo.Core.Ports;

public interface IRenderDeviceCatalog
{
    ValueTask<ImmutableArray<RenderDeviceSnapshot>> GetRenderDevicesAsync(
        CancellationToken cancellationToken = default);

    ValueTask<RenderDeviceSnapshot> GetDefaultRenderDeviceAsync(
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<RenderDeviceChange> WatchRenderDeviceChangesAsync(
        CancellationToken cancellationToken = default);
}

public enum RenderDeviceChangeKind
{
    Added = 0,
    Removed = 1,
    Changed = 2,
    DefaultChanged = 3
}
