/*
 * Port for listing capture devices as an immutable snapshot and for streaming device changes
 * asynchronously until cancelled.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Devices;

namespace ValdeNo.Core.Ports;

public interface IAudioDeviceCatalog
{
    ValueTask<ImmutableArray<AudioDeviceSnapshot>> GetCaptureDevicesAsync(CancellationToken cancellationToken = default);

    IAsyncEnumerable<AudioDeviceChange> WatchCaptureDeviceChangesAsync(CancellationToken cancellationToken = default);
}

public enum AudioDeviceChangeKind
{
    Added = 0,
    Removed = 1,
    Changed = 2,
    DefaultChanged = 3,
    FormatChanged = 4,
    /// <summary>
    /// These last three names alias values above, so DefaultEndpointChanged equals DefaultChanged
    /// (3).
    /// </summary>
    DefaultEndpointChanged = DefaultChanged,
    EndpointRemoved = Removed,
    EndpointStateChanged = Changed
}
