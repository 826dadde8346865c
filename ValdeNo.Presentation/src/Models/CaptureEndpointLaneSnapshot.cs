/*
 * Defines the lifecycle states of one capture endpoint lane and an immutable snapshot of that lane
 * for display, where some states are alternate names for others.
 */
using ValdeNo.Core.Devices;

namespace ValdeNo.Presentation.Models;

public enum CaptureEndpointLaneState
{
    Pending,
    Active,
    Unavailable,
    Failed,
    Stopping,
    Stopped,
    Disposed,
    /// <summary>
    /// These aliases share values with the base members, so Connecting, Starting and Pending
    /// compare equal, and formatting may print either name.
    /// </summary>
    Connecting = Pending,
    Starting = Pending,
    Streaming = Active,
    Disabled = Disposed
}

/// <summary>
/// Immutable UI facts for one independently monitored capture endpoint.
/// </summary>
public sealed record CaptureEndpointLaneSnapshot(
    string RouteIdentity,
    string? RequestedEndpointIdentity,
    bool IsPrimary,
    CaptureEndpointLaneState State,
    AudioDeviceSnapshot? ActiveDevice,
    MonitoringSnapshot? LatestSnapshot,
    string? FailureText = null)
{
    public const string WindowsDefaultRouteIdentity = "windows-default-capture";
    public bool FollowsSystemDefault => RequestedEndpointIdentity is null;
    /// <summary>
    /// Only Active counts as available, and Streaming is the same value.
    /// </summary>
    public bool IsAvailable => State == CaptureEndpointLaneState.Active;
}
