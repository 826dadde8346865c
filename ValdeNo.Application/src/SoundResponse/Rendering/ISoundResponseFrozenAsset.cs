/*
 * A fixed asset view with an optional id and revision, an identity and a fingerprint, released by
 * async disposal.
 */
using ValdeNo.Application.SoundResponseAssets;

namespace ValdeNo.Application.SoundResponse.Rendering;

public interface ISoundResponseFrozenAsset : IAsyncDisposable
{
    Guid? AssetId { get; }

    int? Revision { get; }

    string GeneratorVersion { get; }

    string AssetIdentity { get; }

    string ContentFingerprint { get; }
}
