using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ValdeNo.Adapters.Wasapi;

/// <summary>
/// Opens evidence playback on the Windows default render endpoint in shared mode.
/// </summary>
internal sealed class NAudioWasapiEvidenceOutputFactory : IWasapiEvidenceOutputFactory
{
    public IWasapiEvidenceOutput CreateSharedOutput() =>
        new NAudioWasapiEvidenceOutput(new WasapiOut(AudioClientShareMode.Shared, useEventSync: true, latency: 100));
}

internal sealed class NAudioWasapiEvidenceOutput : IWasapiEvidenceOutput
{
    private readonly WasapiOut _output;
    private int _disposed;

    public NAudioWasapiEvidenceOutput(WasapiOut output)
    {
        _output = output;
        _output.PlaybackStopped += OnStopped;
    }

    public event EventHandler<WasapiEvidencePlaybackStoppedEventArgs>? PlaybackStopped;

    public void Initialize(IWaveProvider source)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        _output.Init(source);
    }

    public void Play()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        _output.Play();
    }

    public void RequestStop()
    {
        if (Volatile.Read(ref _disposed) == 0)
        {
            _output.Stop();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _output.PlaybackStopped -= OnStopped;
        _output.Dispose();
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
        => PlaybackStopped?.Invoke(this, new WasapiEvidencePlaybackStoppedEventArgs(e.Exception));
}
