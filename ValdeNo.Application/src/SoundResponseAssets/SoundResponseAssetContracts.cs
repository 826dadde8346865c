using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponseAssets;

public enum SoundResponseAssetContainerFormat
{
    PcmWave,
    GeneratedNoise,

    // Name the asset validation uses for the PCM WAVE container.
    Wav = PcmWave,
    PcmWav = PcmWave,
    GeneratedAudio = GeneratedNoise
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
    GeneratedFloat32,
    Float32 = GeneratedFloat32
}

public enum SoundResponseAssetStorageMode
{
    Referenced,
    ManagedCopy,
    Generated,
    ExternalOriginal = Referenced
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
    Deleted,
    Available = Validated
}

public enum SoundResponseAssetAdmission
{
    Allowed,
    RequiresReconfirmation,
    Rejected,

    // Name the asset configuration service uses for an allowed asset.
    Admitted = Allowed
}
