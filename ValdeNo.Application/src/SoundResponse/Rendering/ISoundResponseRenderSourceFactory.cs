/*
 * Builds a render source from a frozen asset, asynchronously and cancellably.
 */
namespace ValdeNo.Application.SoundResponse.Rendering;

public interface ISoundResponseRenderSourceFactory
{
    ValueTask<ISoundResponseRenderSource> CreateAsync(
        ISoundResponseFrozenAsset asset,
        CancellationToken cancellationToken = default);
}
