/*
 * Bundles an asset with its inspection, frozen content stream and generated definition. It
 * supports both synchronous and asynchronous disposal.
 */
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponseAssets;

public interface IFrozenSoundResponseAssetHandle : IDisposable, IAsyncDisposable
{
    SoundResponseAsset Asset { get; }

    SoundResponseAssetInspection Inspection { get; }

    Stream FrozenContentStream { get; }

    SoundResponseGeneratedNoiseDefinition GeneratedDefinition { get; }
}
