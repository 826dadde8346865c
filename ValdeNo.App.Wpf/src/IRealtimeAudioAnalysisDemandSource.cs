namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// Tells a capture lane which realtime analyses its consumers currently need.
/// </summary>
internal interface IRealtimeAudioAnalysisDemandSource
{
    RealtimeAudioAnalysisDemand AnalysisDemand { get; }
}
