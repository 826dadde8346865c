using NAudio.Wave;

namespace ValdeNo.Adapters.Wasapi;

public enum EvidencePlaybackVerificationFailure
{
    Unreadable,
    LengthMismatch,
    HashMismatch
}

/// <summary>
/// Plays evidence audio through a shared-mode output; the source must be initialized before Play.
/// </summary>
public interface IWasapiEvidenceOutput : IDisposable
{
    event EventHandler<WasapiEvidencePlaybackStoppedEventArgs>? PlaybackStopped;

    void Initialize(IWaveProvider source);

    void Play();

    /// <summary>
    /// A stop is only requested; completion is reported through PlaybackStopped.
    /// </summary>
    void RequestStop();
}

public interface IWasapiEvidenceOutputFactory
{
    IWasapiEvidenceOutput CreateSharedOutput();
}
