/*
 * Declares one async lookup that resolves the sound-response manual-arm context from an isolation
 * state, with optional cancellation.
 */
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.App.Wpf.SoundResponse;

public interface ISoundResponseManualArmContextProvider
{
    ValueTask<SoundResponseManualArmContext> ResolveAsync(
        ResponseMonitoringIsolationState isolationState,
        CancellationToken cancellationToken = default);
}
