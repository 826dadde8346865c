using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse.Isolation;

/// <summary>
/// Synchronizes the application-owned closed-gate policy with a platform output guard.
/// </summary>
/// <remarks>
/// The port must be the immediate protective mechanism, not a queued notification, and any error
/// or successful apply that cannot prove the prior boundary intact collapses to
/// boundary-preservation unknown. Detached shared-session metadata is also uncertain because an
/// external claimant could disrupt the guarded stream after preparation.
/// </remarks>
public sealed class ResponseMonitoringIsolationOrchestrator
{
    private ResponseMonitoringIsolationController _controller;
    private readonly IResponseMonitoringIsolationPort _port;

    /// <summary>
    /// Creates an orchestrator around an existing protective boundary.
    /// </summary>
    public ResponseMonitoringIsolationOrchestrator(
        ResponseMonitoringIsolationController controller,
        IResponseMonitoringIsolationPort port)
    {
        _controller = controller;
        _port = port;
    }

    /// <summary>
    /// Gets the latest safely observable boundary state.
    /// </summary>
    public ResponseMonitoringIsolationState State => _controller.State;

    /// <summary>
    /// Applies the latest state after attaching a freshly observed platform guard.
    /// </summary>
    public ValueTask<ResponseIsolationTransition> SynchronizePortAsync(
        CancellationToken cancellationToken = default) =>
        ApplyAsync(
            new ResponseIsolationTransition(
                _controller.State,
                [],
                IsStale: false,
                IsNoOp: false),
            cancellationToken);

    /// <summary>
    /// Prepares detached non-exclusive same-system monitoring behind a closed boundary.
    /// </summary>
    public ValueTask<ResponseIsolationTransition> PrepareAsync(
        ResponseIsolationOutputId output,
        SoundResponseMonitoringPolicy policy,
        CancellationToken cancellationToken = default) =>
        PrepareAsync(output, policy, allowAutomaticResume: false, cancellationToken);

    /// <summary>
    /// Prepares detached monitoring with explicit automatic/manual resume policy.
    /// </summary>
    public ValueTask<ResponseIsolationTransition> PrepareAsync(
        ResponseIsolationOutputId output,
        SoundResponseMonitoringPolicy policy,
        bool allowAutomaticResume,
        CancellationToken cancellationToken = default) =>
        ApplyAsync(_controller.PrepareOutput(output, policy, allowAutomaticResume), cancellationToken);

    /// <summary>
    /// Records acceptance and issues a lead-protected opening willing to yield immediately.
    /// </summary>
    public ValueTask<ResponseIsolationTransition> AcceptAsync(
        ResponseIsolationOutputId output,
        MonotonicTimestamp acceptedAt,
        TimeSpan lead,
        CancellationToken cancellationToken = default) =>
        ApplyAsync(_controller.AcceptRender(output, acceptedAt, lead), cancellationToken);

    /// <summary>
    /// Starts a non-destructive feedback rest; the boundary actually closes after the deadline.
    /// </summary>
    public ValueTask<ResponseIsolationTransition> CloseAsync(
        ResponseIsolationOutputId output,
        MonotonicTimestamp stoppedAt,
        TimeSpan tail,
        CancellationToken cancellationToken = default) =>
        ApplyAsync(_controller.CloseRender(output, stoppedAt, tail), cancellationToken);

    /// <summary>
    /// Cancels a prepared window only while its boundary is already closed.
    /// </summary>
    public ValueTask<ResponseIsolationTransition> CancelPreparedAsync(
        ResponseIsolationOutputId output,
        CancellationToken cancellationToken = default) =>
        ApplyAsync(_controller.CancelPreparedOutput(output), cancellationToken);

    /// <summary>
    /// Advances deadline-driven transitions, such as closing a rest or completing hold.
    /// </summary>
    public ValueTask<ResponseIsolationTransition> AdvanceAsync(
        MonotonicTimestamp now,
        CancellationToken cancellationToken = default) =>
        ApplyAsync(_controller.Advance(now), cancellationToken);

    /// <summary>
    /// Resets the session to idle under a new process-local epoch and clears every window.
    /// </summary>
    public ValueTask<ResponseIsolationTransition> ResetForNewEpochAsync(
        MonotonicEpochId epoch,
        CancellationToken cancellationToken = default) =>
        ApplyAsync(_controller.ResetForNewEpoch(epoch), cancellationToken);

    /// <summary>
    /// Declares loss of boundary proof and applies shared-discard protection best-effort.
    /// </summary>
    public ValueTask<ResponseIsolationTransition> DeclareBoundaryUnknownAsync(
        CancellationToken cancellationToken = default) =>
        ApplyAsync(_controller.DeclareBoundaryUnknown(), cancellationToken);

    /// <summary>
    /// Every controller transition passes through here, so the port only ever sees transitions the
    /// controller has already adopted as its state.
    /// </summary>
    private async ValueTask<ResponseIsolationTransition> ApplyAsync(
        ResponseIsolationTransition transition,
        CancellationToken cancellationToken)
    {
        // Transitions with no port effect return without touching the platform guard, so a faulty
        // port cannot turn a purely internal step into an unknown boundary.
        if (!transition.RequiresPortApply)
        {
            return transition;
        }

        try
        {
            // Cancellation also lands in the catch below. A cancelled apply leaves the guard's
            // real state unproven, just like a device error.
            await _port.ApplyAsync(transition, cancellationToken)
                .ConfigureAwait(false);

            return transition;
        }
        catch
        {
            // The controller moves to unknown before any further port call. State therefore
            // reports unknown even if the protective apply below also fails.
            ResponseIsolationTransition unknown =
                _controller.DeclareBoundaryUnknown();

            // Only push the protective state when the controller asks for it. If the unknown
            // transition needs no port apply, the failure is still rethrown below.
            if (unknown.RequiresPortApply)
            {
                try
                {
                    // CancellationToken.None is deliberate. The caller's token may already be
                    // cancelled, and that must not stop the shared-discard protection from being
                    // attempted.
                    await _port
                        .ApplyAsync(unknown, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // The pure state is already unknown; diagnostics intentionally avoid
                    // device messages here. The original failure remains the control result.
                }
            }

            // Rethrows the first failure with its stack intact, so callers see why the boundary
            // was lost rather than any error from the protective apply.
            throw;
        }
    }
}
