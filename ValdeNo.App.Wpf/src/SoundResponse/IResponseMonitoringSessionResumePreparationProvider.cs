/*
 * Declares one async, cancellable step that builds a resume preparation from a given isolation
 * state.
 */
using ValdeNo.Application.SoundResponse.Isolation;

namespace ValdeNo.App.Wpf.SoundResponse;

public interface IResponseMonitoringSessionResumePreparationProvider
{
    ValueTask<ResponseMonitoringSessionResumePreparation> PrepareAsync(
        ResponseMonitoringIsolationState state,
        CancellationToken cancellationToken = default);
}
