using System.Collections.Concurrent;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Dsp;
using NAudio.MediaFoundation;
using NAudio.Utils;
using NAudio.Wave;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// Renders a sample provider to a single endpoint; Initialize must come before Play.
/// </summary>
public interface IWasapiSoundResponseOutput : IDisposable
{
    event EventHandler<WasapiRenderOutputStoppedEventArgs>? PlaybackStopped;

    void Initialize(ISampleProvider provider);

    void Play();

    void RequestStop();
}

public interface IWasapiSoundResponseOutputFactory
{
    /// <summary>
    /// Each output is tied to the endpoint given when it is created.
    /// </summary>
    IWasapiSoundResponseOutput Create(ValdeNo.Core.Devices.RenderDeviceSnapshot endpoint);
}
