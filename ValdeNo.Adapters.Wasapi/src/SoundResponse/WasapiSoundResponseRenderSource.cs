using ValdeNo.Application.SoundResponse.Rendering;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// Wraps an adapter-built render source so the application host can dispose a composed long-running
/// request while still avoiding a hard project or assembly reference from Application to the adapter.
/// </summary>
public sealed class WasapiSoundResponseRenderSource : ISoundResponseRenderSource, IDisposable
{
    /// <summary>
    /// When an owned source is given, it alone is disposed and Provider is left to that owner.
    /// </summary>
    private readonly IDisposable? _ownedSource;
    private int _disposed;

    public WasapiSoundResponseRenderSource(
        NAudio.Wave.ISampleProvider provider,
        IDisposable? ownedSource = null)
    {
        ArgumentNullException.ThrowIfNull(provider);
        Provider = provider;
        _ownedSource = ownedSource;
    }

    public WasapiSoundResponseRenderSource(FrozenSoundResponseSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The frozen source owns its provider, so disposing it covers both.
        Provider = source.Provider;
        _ownedSource = source;
    }

    public NAudio.Wave.ISampleProvider Provider { get; }

    public void Dispose()
    {
        // Interlocked.Exchange makes Dispose idempotent and race-free: only the first caller
        // disposes anything.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (_ownedSource is not null)
        {
            _ownedSource.Dispose();
            return;
        }

        // Without an owned source, this wrapper disposes the provider itself if it is disposable.
        if (Provider is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}
