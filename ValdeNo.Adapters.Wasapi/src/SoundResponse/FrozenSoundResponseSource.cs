using NAudio.Wave;
using ValdeNo.Application.SoundResponseAssets;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// Owns both the asset handle and the sample provider, and releases them together on disposal.
/// </summary>
public sealed class FrozenSoundResponseSource : IDisposable, IAsyncDisposable
{
    private readonly IFrozenSoundResponseAssetHandle _handle;
    private readonly IDisposable? _disposableProvider;
    private bool _disposed;

    internal FrozenSoundResponseSource(IFrozenSoundResponseAssetHandle handle, ISampleProvider provider)
    {
        _handle = handle;
        Provider = provider;
        // Only providers that implement IDisposable are disposed; others need no cleanup.
        _disposableProvider = provider as IDisposable;
    }

    public ISampleProvider Provider { get; }
    public SoundResponseAssetInspection Inspection => _handle.Inspection;

    public void Dispose()
    {
        // Dispose and DisposeAsync share one flag, so whichever runs first does the cleanup once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The provider is released before the handle because it may still read from the handle's
        // stream.
        _disposableProvider?.Dispose();
        _handle.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _disposableProvider?.Dispose();
        await _handle.DisposeAsync().ConfigureAwait(false);
    }
}
