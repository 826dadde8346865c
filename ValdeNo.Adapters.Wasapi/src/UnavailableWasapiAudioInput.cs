/*
 * Stands in for a capture input that cannot run: one permitted enumeration yields a single
 * Unavailable signal, stamped with the clock's current monotonic time and carrying the reason
 * fixed at construction, and then ends. Disposal does nothing.
 */
using ValdeNo.Core.Devices;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Wasapi;

/// <summary>
/// Returns a sanitized terminal state instead of making an async read method
/// fail before a consumer can observe or dispose the enumeration.
/// </summary>
internal sealed class UnavailableWasapiAudioInput : IAudioInput
{
    readonly IClock _clock;
    readonly InputUnavailableReason _reason;
    /// <summary>
    /// Becomes 1 once a reader has started and never resets.
    /// </summary>
    int _read;

    public UnavailableWasapiAudioInput(
        AudioDeviceSnapshot device,
        IClock clock,
        InputUnavailableReason reason)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(clock);

        Device = device;
        _clock = clock;
        _reason = reason;
    }

    public AudioDeviceSnapshot Device { get; }

    public async IAsyncEnumerable<AudioInputSignal> ReadAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Only the first enumeration swaps 0 to 1, so any later ReadAsync enumeration throws, even
        // one that starts after the first has completed.
        if (Interlocked.CompareExchange(ref _read, 1, 0) != 0)
        {
            throw new InvalidOperationException(
                "An unavailable input can only have one reader.");
        }

        yield return AudioInputSignal.Unavailable(_clock.MonotonicNow, _reason);
        await Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
