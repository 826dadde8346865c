using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// Plays a short quiet sine tone on one Windows render endpoint in shared mode, one test at a
/// time; a new test or disposal stops the one playing.
/// </summary>
public sealed class WpfSoundResponseOutputDeviceTestPlayer :
    ISoundResponseOutputDeviceTestPlayer,
    IAsyncDisposable
{
    private static readonly TimeSpan ToneDuration = TimeSpan.FromSeconds(1);
    private const double ToneFrequencyHz = 880;
    private const double ToneGain = 0.2;

    private readonly SemaphoreSlim _serial = new(1, 1);
    private CancellationTokenSource? _current;
    private int _disposed;

    public async ValueTask<SoundResponseOutputDeviceTestPlaybackResult> PlayTestToneAsync(
        string endpointIdentity,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The test that is playing is cancelled before waiting for the permit, so a new request
        // stops the old tone instead of queueing behind its full second.
        Interlocked.Exchange(ref _current, null)?.Cancel();
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        using var playback = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Published only while the permit is held, so a later request or disposal cancels exactly
        // this playback.
        Volatile.Write(ref _current, playback);
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using MMDevice device = enumerator.GetDevice(endpointIdentity);
            if (device.State != DeviceState.Active)
                return SoundResponseOutputDeviceTestPlaybackResult.Failure("播放设备当前不可用。");

            // Shared mode with event sync and 100 ms latency. The tone is generated at the
            // endpoint's own output format.
            using var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
            var format = output.OutputWaveFormat;
            ISampleProvider tone = new SignalGenerator(format.SampleRate, format.Channels)
            {
                Type = SignalGeneratorType.Sin,
                Frequency = ToneFrequencyHz,
                Gain = ToneGain
            }.Take(ToneDuration);
            var stopped = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Completes when the tone ends, when Stop runs on cancellation, or when the device
            // reports an error, which is carried as the result.
            output.PlaybackStopped += (_, e) => stopped.TrySetResult(e.Exception);
            output.Init(tone);
            output.Play();
            using (playback.Token.Register(() => output.Stop()))
            {
                Exception? failure = await stopped.Task.ConfigureAwait(false);
                if (failure is not null)
                    return SoundResponseOutputDeviceTestPlaybackResult.Failure(failure.Message);
            }

            // A cancelled playback returns a failure result rather than throwing; only a cancelled
            // wait for the permit throws.
            return playback.IsCancellationRequested
                ? SoundResponseOutputDeviceTestPlaybackResult.Failure("测试音已停止。")
                : SoundResponseOutputDeviceTestPlaybackResult.Success("播放设备已播放测试音。");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return SoundResponseOutputDeviceTestPlaybackResult.Failure(exception.Message);
        }
        finally
        {
            // The slot is cleared only if it still holds this playback, so a newer request's
            // source is not erased.
            Interlocked.CompareExchange(ref _current, null, playback);
            _serial.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        Interlocked.Exchange(ref _current, null)?.Cancel();
        // Waiting for the permit lets a test that is stopping finish releasing the device.
        await _serial.WaitAsync().ConfigureAwait(false);
        _serial.Release();
    }
}
