/*
 * Derives a mono 16-bit PCM format at the capture sample rate. IsAcceptedFor accepts either that
 * derived format or the capture format itself, and it compares them by record value equality.
 */
namespace ValdeNo.Core.Audio;

public static class EvidenceStorageFormat
{
    public static AudioFormat For(AudioFormat captureFormat)
    {
        ArgumentNullException.ThrowIfNull(captureFormat);
        return new AudioFormat(
            captureFormat.SampleRate,
            1,
            AudioSampleFormat.Pcm16);
    }

    public static bool IsAcceptedFor(
        AudioFormat evidenceFormat,
        AudioFormat captureFormat)
    {
        ArgumentNullException.ThrowIfNull(evidenceFormat);
        ArgumentNullException.ThrowIfNull(captureFormat);
        return evidenceFormat == captureFormat ||
            evidenceFormat == For(captureFormat);
    }
}
