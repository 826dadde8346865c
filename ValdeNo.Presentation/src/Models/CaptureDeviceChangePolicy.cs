/*
 * Decides how a live capture session reacts when an audio endpoint changes, given the endpoint it
 * is capturing from: ignore the change, wake a reconnect, or end the current segment and reopen
 * with a disconnected reason. Endpoints match by an ordinal, case-sensitive comparison of their
 * identifiers, and a null snapshot never matches. Callers pass the decision from Evaluate to
 * CreateUnavailableSignal, which throws for any decision that does not end a segment. The
 * resulting unavailable signal is stamped at a continuity boundary from ResolveContinuityBoundary,
 * the later of the last accepted PCM end and the moment the change was observed.
 */
using ValdeNo.Core.Devices;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Presentation.Models;

public static class CaptureDeviceChangePolicy
{
    public static CaptureDeviceChangeDecision Evaluate(
        AudioDeviceChange change,
        AudioDeviceSnapshot? activeDevice)
    {
        ArgumentNullException.ThrowIfNull(change);

        // A live session without an active endpoint is already non-receiving. Reconnect rather than
        // returning Ignore and leaving the user stuck on an input-permission error.
        if (activeDevice is null)
        {
            return CaptureDeviceChangeDecision.WakeReconnect;
        }

        // A removal or state change ends the segment only when the active endpoint is involved. A
        // default-endpoint change ends it when the new default is absent or is a different
        // endpoint, even if the active one still exists. Any other kind is ignored.
        return change.Kind switch
        {
            AudioDeviceChangeKind.DefaultEndpointChanged =>
                DefaultEndpointChangedAwayFromActive(change, activeDevice)
                    ? EndSegment(InputUnavailableReason.DeviceDisconnected)
                    : CaptureDeviceChangeDecision.Ignore,

            AudioDeviceChangeKind.EndpointRemoved =>
                AffectsActiveEndpoint(change, activeDevice)
                    ? EndSegment(InputUnavailableReason.DeviceDisconnected)
                    : CaptureDeviceChangeDecision.Ignore,

            AudioDeviceChangeKind.EndpointStateChanged =>
                AffectsActiveEndpoint(change, activeDevice)
                    ? EndSegment(InputUnavailableReason.DeviceDisconnected)
                    : CaptureDeviceChangeDecision.Ignore,

            _ => CaptureDeviceChangeDecision.Ignore
        };
    }

    /// <summary>
    /// Example: if accepted PCM ended at 1200 and the change was observed at 1000, the boundary is
    /// 1200, so it never falls before audio already accepted. If there is no PCM end, or it is at
    /// or before 1000, the boundary is 1000.
    /// </summary>
    public static MonotonicTimestamp ResolveContinuityBoundary(
        AudioDeviceChange change,
        MonotonicTimestamp? lastAcceptedPcmEndedAt)
    {
        ArgumentNullException.ThrowIfNull(change);

        return lastAcceptedPcmEndedAt is { } captured && captured > change.ObservedAt
            ? captured
            : change.ObservedAt;
    }

    public static AudioInputSignal CreateUnavailableSignal(
        CaptureDeviceChangeDecision decision,
        AudioDeviceChange change,
        MonotonicTimestamp? lastAcceptedPcmEndedAt)
    {
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(change);

        // Ignore and WakeReconnect both carry a null reason and are rejected here. A decision
        // built by hand with the end-and-reopen action but no reason is rejected too.
        if (!decision.RequiresExplicitUnavailable ||
            decision.UnavailableReason is not { } reason)
        {
            throw new ArgumentException(
                "Only a segment-ending device change can create an unavailable signal.",
                nameof(decision));
        }

        return AudioInputSignal.Unavailable(
            ResolveContinuityBoundary(change, lastAcceptedPcmEndedAt),
            reason);
    }

    private static CaptureDeviceChangeDecision EndSegment(InputUnavailableReason reason) =>
        new(CaptureDeviceChangeAction.EndCurrentSegmentAndReopen, reason);

    /// <summary>
    /// A match on either snapshot counts. For a removal, Previous can name the active endpoint even
    /// when Current is null.
    /// </summary>
    private static bool AffectsActiveEndpoint(
        AudioDeviceChange change,
        AudioDeviceSnapshot activeDevice) =>
        MatchesEndpoint(change.Previous, activeDevice)
        || MatchesEndpoint(change.Current, activeDevice);

    private static bool DefaultEndpointChangedAwayFromActive(
        AudioDeviceChange change,
        AudioDeviceSnapshot activeDevice) =>
        change.Current is null || !MatchesEndpoint(change.Current, activeDevice);

    private static bool MatchesEndpoint(AudioDeviceSnapshot? candidate, AudioDeviceSnapshot activeDevice) =>
        candidate is not null && string.Equals(
            candidate.EndpointId,
            activeDevice.EndpointId,
            StringComparison.Ordinal);
}

/// <summary>
/// Result of Evaluate: the action to take, plus the reason for an unavailable signal, which is set
/// only for segment-ending decisions built by EndSegment.
/// </summary>
public sealed record CaptureDeviceChangeDecision(
    CaptureDeviceChangeAction Action,
    InputUnavailableReason? UnavailableReason)
{
    public static CaptureDeviceChangeDecision Ignore { get; } = new(
        CaptureDeviceChangeAction.Ignore,
        UnavailableReason: null);

    public static CaptureDeviceChangeDecision WakeReconnect { get; } = new(
        CaptureDeviceChangeAction.WakeReconnect,
        UnavailableReason: null);

    /// <summary>
    /// Checks only the action. CreateUnavailableSignal separately requires that a reason is
    /// present.
    /// </summary>
    public bool RequiresExplicitUnavailable =>
        Action == CaptureDeviceChangeAction.EndCurrentSegmentAndReopen;
}
