using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Core.Time;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// UI-owned authority for which production capture session may remove an active
/// monitoring pause. <see cref="ControlBoundary"/> is captured when the pause is
/// accepted by this owner, never taken from capture snapshots.
/// </summary>
public sealed record ResponseMonitoringCaptureContinuity(
    MonotonicEpochId Epoch,
    long IsolationGeneration,
    long CaptureAttemptGeneration,
    long ContinuityGeneration,
    MonotonicTimestamp ControlBoundary)
{
    /// <summary>
    /// Throws when the epoch is unknown or differs, the isolation generation differs, or either
    /// generation is not positive; the control boundary is not checked here.
    /// </summary>
    public void ValidateFor(ResponseMonitoringIsolationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (Epoch.IsUnknown || Epoch != state.Epoch || IsolationGeneration != state.Generation
            || CaptureAttemptGeneration <= 0 || ContinuityGeneration <= 0)
        {
            throw new ArgumentException(
                "A monitoring resume requires a known same-epoch capture attempt and continuity generation.",
                nameof(state));
        }
    }
}
