using System.Security.Cryptography;
using NAudio.Dsp;
using NAudio.Wave;
using ValdeNo.Core.Devices;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

public enum GeneratedNoiseKind
{
    White,
    Pink,
    Brown
}

/// <summary>
/// A provider whose position and length are measured in frames and which can restart from the
/// beginning.
/// </summary>
public interface IRewindableSampleProvider : ISampleProvider
{
    long TotalFrames { get; }

    long PositionFrames { get; }

    /// <summary>
    /// Returns whether the rewind succeeded.
    /// </summary>
    bool Rewind();
}

public interface ISoundResponseRandomIndexSource
{
    /// <summary>
    /// Returns an index from zero up to but not including the bound.
    /// </summary>
    int NextIndex(int exclusiveUpperBound);
}

public interface IWasapiRenderBackend
{
    System.Collections.Immutable.ImmutableArray<RenderDeviceSnapshot> GetRenderDevices();

    RenderDeviceSnapshot GetDefaultRenderDevice();

    IAsyncEnumerable<WasapiBackendRenderDeviceChange> WatchRenderDeviceChangesAsync(CancellationToken cancellationToken = default);
}
