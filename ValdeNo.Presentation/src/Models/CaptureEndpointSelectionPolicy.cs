using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Presentation.Models;

/// <summary>
/// Presentation policy for changing the capture source.
/// </summary>
public static class CaptureEndpointSelectionPolicy
{
    /// <summary>
    /// A new input is needed only when the requested selection targets a
    /// different route than the opened one.
    /// </summary>
    public static bool RequiresNewInput(
        CaptureEndpointSelection openedSelection,
        CaptureEndpointSelection requestedSelection)
    {
        ArgumentNullException.ThrowIfNull(openedSelection);
        ArgumentNullException.ThrowIfNull(requestedSelection);

        // A different primary is never shown here, because single routes carry no primary; only a
        // change of endpoint id or of default-versus-named reopens the input.
        return !openedSelection.TargetsSameRouteAs(requestedSelection);
    }

    /// <summary>
    /// Creates the unavailable-input gap that separates audio accepted under
    /// the old configuration from the new one. The gap starts at the later of
    /// the request time and the end of the last accepted PCM.
    /// </summary>
    public static AudioInputSignal CreateOldConfigurationGap(
        MonotonicTimestamp requestedAt,
        MonotonicTimestamp? lastAcceptedPcmEndedAt)
    {
        // The gap starts no earlier than the end of audio already accepted, so it never overlaps
        // old-configuration PCM; e.g. request at 10 s with PCM ending at 12 s gives a gap start of
        // 12 s.
        MonotonicTimestamp gapStart = lastAcceptedPcmEndedAt is { } endedAt && endedAt > requestedAt
            ? endedAt
            : requestedAt;
        return AudioInputSignal.Unavailable(
            gapStart,
            ValdeNo.Core.Levels.InputUnavailableReason.DeviceDisconnected);
    }

    /// <summary>
    /// Explicit endpoint routes ignore changes of the Windows default
    /// endpoint. All other changes use the shared device change policy.
    /// </summary>
    public static CaptureDeviceChangeDecision EvaluateCatalogChange(
        CaptureEndpointSelection openedSelection,
        AudioDeviceChange change,
        AudioDeviceSnapshot activeDevice)
    {
        ArgumentNullException.ThrowIfNull(openedSelection);
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(activeDevice);

        // A named route keeps its endpoint when the Windows default moves, so reopening would only
        // interrupt capture for nothing.
        if (!openedSelection.FollowsSystemDefault &&
            change.Kind == AudioDeviceChangeKind.DefaultChanged)
            return CaptureDeviceChangeDecision.Ignore;

        return CaptureDeviceChangePolicy.Evaluate(change, activeDevice);
    }
}
