/*
 * Pairs a new session identity with its capture continuity, and checks both against an isolation
 * state before candidate admission may reopen with them.
 */
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>A complete new-session identity required to reopen response candidates.</summary>
public sealed record ResponseMonitoringSessionResume(
    MonitoringSessionId SessionId,
    ResponseMonitoringCaptureContinuity Capture)
{
    public void ValidateFor(ResponseMonitoringIsolationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // An empty Guid counts as no identity. This check runs before the Capture check, so a
        // missing session is reported first.
        if (SessionId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A resumed monitoring session requires an identity.",
                nameof(state));
        }

        ArgumentNullException.ThrowIfNull(Capture);
        Capture.ValidateFor(state);
    }
}
