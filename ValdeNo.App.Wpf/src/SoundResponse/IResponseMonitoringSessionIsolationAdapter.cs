/*
 * Declares async operations to open or close admission of new events, pause monitoring, and resume
 * in a new session.
 */
using ValdeNo.Application.SoundResponse.Isolation;

namespace ValdeNo.App.Wpf.SoundResponse;

public interface IResponseMonitoringSessionIsolationAdapter
{
    ValueTask SetNewEventAdmissionAsync(bool isOpen, CancellationToken cancellationToken = default);

    ValueTask PauseMonitoringAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an isolation state and returns a ResponseMonitoringSessionResume value.
    /// </summary>
    ValueTask<ResponseMonitoringSessionResume> ResumeInNewSessionAsync(
        ResponseMonitoringIsolationState state,
        CancellationToken cancellationToken = default);
}
