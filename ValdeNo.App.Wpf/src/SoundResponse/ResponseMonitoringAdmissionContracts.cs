using ValdeNo.Application.SoundResponse.Candidates;
using ValdeNo.Application.SoundResponse.Isolation;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// Opens or closes event classification for new events as one isolation gate.
/// </summary>
public interface IResponseMonitoringEventClassificationAdmission
{
    ValueTask SetEventClassificationAdmissionAsync(
        bool isOpen,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Marks incoming monitoring input as possibly contaminated by the app's own output.
/// </summary>
public interface IResponseMonitoringIncomingInputMark
{
    ValueTask SetIncomingInputMarkedAsync(
        bool isMarked,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Opens or closes response-candidate admission for the given isolation state; reopening may
/// carry the new-session resume that confirmed the capture.
/// </summary>
public interface IResponseMonitoringCandidateAdmission
{
    bool IsOpen { get; }

    ValueTask SetCandidateAdmissionAsync(
        bool isOpen,
        ResponseMonitoringIsolationState state,
        ResponseMonitoringSessionResume? sessionResume,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Resolves the current capture's candidate-admission context; null when no complete capture
/// identity is available.
/// </summary>
public interface IResponseMonitoringCandidateContextProvider
{
    ValueTask<SoundResponseCandidateAdmissionContext?> ResolveAsync(
        ResponseMonitoringIsolationState state,
        ResponseMonitoringSessionResume? sessionResume,
        CancellationToken cancellationToken = default);
}
