/*
 * Builds the format text from sample rate, channel count and a sample-format label. Digits use the
 * invariant culture, so 48000 never gains a group separator. The caller chooses whether a null
 * format reads as unavailable or as unknown.
 */
using System.Globalization;
using ValdeNo.Core.Audio;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// One-line text for a capture or evidence audio format, e.g. "48000 Hz · 2 声道 · 16 位 PCM".
/// </summary>
internal static class AudioFormatDisplayText
{
    public static string Format(AudioFormat? format, bool absentIsUnavailable)
    {
        if (format is null)
        {
            return absentIsUnavailable ? "不可用" : "未知";
        }

        // A format outside the five listed gets a generic label instead of an exception.
        string sample = format.SampleFormat switch
        {
            AudioSampleFormat.Pcm8 => "8 位 PCM",
            AudioSampleFormat.Pcm16 => "16 位 PCM",
            AudioSampleFormat.Pcm24 => "24 位 PCM",
            AudioSampleFormat.Pcm32 => "32 位 PCM",
            AudioSampleFormat.IeeeFloat32 => "32 位浮点",
            _ => "未知采样格式"
        };
        return format.SampleRate.ToString(CultureInfo.InvariantCulture) + " Hz · "
            + format.Channels.ToString(CultureInfo.InvariantCulture) + " 声道 · "
            + sample;
    }
}
