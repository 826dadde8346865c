/*
 * Lists the sample encodings; the later names are aliases that share the first five values.
 */
namespace ValdeNo.Core.Audio;

public enum AudioSampleFormat
{
    Pcm8,
    Pcm16,
    Pcm24,
    Pcm32,
    IeeeFloat32,
    UnsignedInt8 = Pcm8,
    SignedInt16 = Pcm16,
    SignedInt24 = Pcm24,
    SignedInt32 = Pcm32,
    Float32 = IeeeFloat32,
    Float32Ieee = IeeeFloat32,
    Float32LittleEndian = IeeeFloat32
}
