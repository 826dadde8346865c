/*
 * Defines the capture sink for sound response. It freezes a live context from a capture
 * configuration and sets the active candidate admission context. ProcessFast turns each analysis
 * batch into an admission context, and state can be cleared for one endpoint or all of them.
 */
namespace ValdeNo.App.Wpf.SoundResponse;

using ValdeNo.Application.Classification;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.SoundResponse.Candidates;
using ValdeNo.Presentation.Models;

internal interface IRealtimeSoundResponseCaptureSink : IRealtimeAudioAnalysisDemandSource
{
    LiveYamNetSoundResponseContext FreezeContext(MonitoringCaptureConfiguration configuration);
    void SetActiveContext(SoundResponseCandidateAdmissionContext context);
    SoundResponseCandidateAdmissionContext ProcessFast(
        MonitoringCaptureConfiguration configuration,
        AudioAnalysisBatch batch);
    void ClearEndpoint(string endpointIdentity);
    void Clear();

    /// <summary>
    /// Through a default interface implementation, every sink reports a combined demand of
    /// high-noise recording and sound response unless it implements the property itself.
    /// </summary>
    RealtimeAudioAnalysisDemand IRealtimeAudioAnalysisDemandSource.AnalysisDemand
        => RealtimeAudioAnalysisDemand.HighNoiseRecording | RealtimeAudioAnalysisDemand.SoundResponse;
}
