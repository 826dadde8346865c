/*
 * Bit flags for the consumers that need realtime audio analysis; the power-of-two values let
 * several combine.
 */
using ValdeNo.Application.SoundResponse.Runtime;

namespace ValdeNo.App.Wpf.SoundResponse;

[Flags]
internal enum RealtimeAudioAnalysisDemand
{
    None = 0,
    HighNoiseRecording = 1,
    SoundResponse = 2,
    LiveMonitoringDisplay = 4
}
