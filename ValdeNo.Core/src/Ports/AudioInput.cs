/*
 * OpenAsync turns a device snapshot into an input whose ReadAsync streams signals. The input is
 * disposed asynchronously.
 */
using ValdeNo.Core.Devices;

namespace ValdeNo.Core.Ports;

public interface IAudioInputFactory
{
    ValueTask<IAudioInput> OpenAsync(AudioDeviceSnapshot device, CancellationToken cancellationToken = default);
}

public interface IAudioInput : IAsyncDisposable
{
    AudioDeviceSnapshot Device { get; }

    IAsyncEnumerable<AudioInputSignal> ReadAsync(CancellationToken cancellationToken = default);
}
