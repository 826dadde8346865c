namespace ValdeNo.Core.Audio;

/// <summary>
/// Pcm32 and IeeeFloat32 both use four bytes, so only the format value tells them apart.
/// </summary>
public enum AudioSampleFormat
{
    Pcm8,
    Pcm16,
    Pcm24,
    Pcm32,
    IeeeFloat32
}
