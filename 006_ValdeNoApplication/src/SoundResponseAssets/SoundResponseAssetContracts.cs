using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.SoundResponse.Audio;

namespace ValdeNo.Application.SoundResponseAssets;

public enum SoundResponseAssetContainerFormat
{
    PcmWave,
    GeneratedNoise
}

/// <summary>
/// GeneratedFloat32 is used only for the GeneratedNoise container.
/// </summary>
public enum SoundResponseAssetSampleFormat
{
    Pcm8,
    Pcm16,
    Pcm24,
    Pcm32,
    GeneratedFloat32
}

public enum SoundResponseAssetStorageMode
{
    Referenced,
    ManagedCopy,
    Generated
}

/// <summary>
/// Only Validated assets are admitted for playback.
/// </summary>
public enum SoundResponseAssetValidationState
{
    Validated,
    Missing,
    Changed,
    Unsupported,
    Unreadable,
    Deleted
}

public enum SoundResponseAssetAdmission
{
    Allowed,
    RequiresReconfirmation,
    Rejected
}
