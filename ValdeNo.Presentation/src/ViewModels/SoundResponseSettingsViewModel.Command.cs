/*
 * Asynchronous ports used by sound-response settings commands. They pick a local PCM wave asset,
 * play a test tone on an output endpoint, read and set Windows endpoint master volume for output
 * and capture endpoints, and request a manual test either for a saved rule at a given revision or
 * for a draft preview. Every method returns a ValueTask result and accepts an optional
 * cancellation token.
 */
using ValdeNo.Application.SoundResponse.Runtime;

namespace ValdeNo.Presentation.ViewModels;

public interface ISoundResponseLocalAssetPicker
{
    ValueTask<SoundResponseLocalAssetSelection> SelectPcmWaveAsync(CancellationToken cancellationToken = default);
}

public interface ISoundResponseOutputDeviceTestPlayer
{
    ValueTask<SoundResponseOutputDeviceTestPlaybackResult> PlayTestToneAsync(
        string endpointIdentity,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Endpoints are addressed by their identity string, and the new volume is passed as a percentage.
/// </summary>
public interface ISoundResponseWindowsEndpointMasterVolumePort
{
    ValueTask<SoundResponseWindowsEndpointMasterVolumeResult> GetWindowsEndpointMasterVolumeAsync(
        string endpointIdentity,
        CancellationToken cancellationToken = default);

    ValueTask<SoundResponseWindowsEndpointMasterVolumeResult> SetWindowsEndpointMasterVolumeAsync(
        string endpointIdentity,
        double volumePercent,
        CancellationToken cancellationToken = default);
}

public interface ISoundResponseManualTestRequest
{
    ValueTask<SoundResponseManualTestRequestResult> RequestAsync(
        Guid ruleId,
        int revision,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Tests an unsaved draft, where RequestAsync instead targets a stored rule by id and revision.
    /// </summary>
    ValueTask<SoundResponseManualTestRequestResult> RequestDraftAsync(
        SoundResponseDraftPreviewRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The capture-side counterpart of the output volume port, with its own result type.
/// </summary>
public interface ICaptureWindowsEndpointMasterVolumePort
{
    ValueTask<CaptureWindowsEndpointMasterVolumeResult> GetWindowsEndpointMasterVolumeAsync(
        string endpointIdentity,
        CancellationToken cancellationToken = default);

    ValueTask<CaptureWindowsEndpointMasterVolumeResult> SetWindowsEndpointMasterVolumeAsync(
        string endpointIdentity,
        double volumePercent,
        CancellationToken cancellationToken = default);
}
