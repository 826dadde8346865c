/*
 * Pauses a high-noise monitoring session while a sound response runs, then resumes it as a new
 * session in the same epoch. The resume-preparation provider restarts audio capture and builds a
 * session-start request from the newly confirmed capture configuration. The isolation adapter
 * gates event admission and pauses the runtime only when it is active, remembering which session
 * it paused. On resume, it asks the provider for a preparation, validates it against the isolation
 * state, and resumes the runtime only if this adapter paused it and the runtime is still paused.
 * The result pairs the fixed response-input identity with the capture continuity.
 */
using ValdeNo.Application.Runtime;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.Models;

namespace ValdeNo.App.Wpf.SoundResponse;

internal sealed class RealtimeAudioInputHostSessionResumePreparationProvider
    : IResponseMonitoringSessionResumePreparationProvider
{
    private readonly RealtimeAudioInputHostIsolationAdapter _capture;
    private readonly Func<MonitoringCaptureConfiguration, MonitoringSessionStartRequest> _createStartRequest;

    public RealtimeAudioInputHostSessionResumePreparationProvider(
        RealtimeAudioInputHostIsolationAdapter capture,
        Func<MonitoringCaptureConfiguration, MonitoringSessionStartRequest> createStartRequest
    )
    {
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _createStartRequest = createStartRequest ?? throw new ArgumentNullException(nameof(createStartRequest));
    }

    public async ValueTask<ResponseMonitoringSessionResumePreparation> PrepareAsync(
        ResponseMonitoringIsolationState state,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(state);
        // Capture is restarted before the start request is built, so the request is derived from
        // the configuration this restart confirmed rather than from any earlier one.
        ResponseMonitoringCaptureAttempt attempt = await _capture
            .RestartForNewMonitoringSessionAsync(cancellationToken)
            .ConfigureAwait(false);
        MonitoringSessionStartRequest startRequest = _createStartRequest(attempt.Configuration)
            ?? throw new InvalidOperationException("The response-monitoring resume factory returned no session-start request.");
        // A factory that returns a request whose device, calibration, rules or estimation differ
        // from the confirmed configuration is rejected. Monitoring therefore never resumes with
        // settings other than those capture just confirmed.
        if (
            startRequest.Device != attempt.Configuration.Device
            || startRequest.Calibration != attempt.Configuration.Calibration
            || startRequest.Rules != attempt.Configuration.Rules
            || startRequest.Estimation != attempt.Configuration.Estimation
        )
        {
            throw new InvalidOperationException(
                "The resumed monitoring session must retain the exact newly confirmed capture configuration."
            );
        }

        // Continuity joins the isolation state's epoch and generation with the attempt's own
        // generations and control boundary. Later validation can then tie this capture back to the
        // state it was prepared for.
        return new ResponseMonitoringSessionResumePreparation(
            startRequest,
            new ResponseMonitoringCaptureContinuity(
                state.Epoch,
                state.Generation,
                attempt.AttemptGeneration,
                attempt.ContinuityGeneration,
                attempt.ControlBoundary
            )
        );
    }
}

public sealed record ResponseMonitoringSessionResumePreparation(
    MonitoringSessionStartRequest StartRequest,
    ResponseMonitoringCaptureContinuity Capture
)
{
    public void ValidateFor(ResponseMonitoringIsolationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(StartRequest);
        ArgumentNullException.ThrowIfNull(Capture);
        // The null checks run first so that the continuity check, delegated to Capture, always has
        // all three values.
        Capture.ValidateFor(state);
    }
}

public sealed class MonitoringSessionRuntimeIsolationAdapter
    : IResponseMonitoringSessionIsolationAdapter
{
    private readonly MonitoringSessionRuntime _runtime;
    private readonly IResponseMonitoringSessionResumePreparationProvider _resumePreparation;
    private readonly MonitoringSessionId _responseInputSessionId;
    /// <summary>
    /// Null means this adapter has no paused session to resume. PauseMonitoringAsync sets this
    /// field, and ResumeInNewSessionAsync reads it and clears it.
    /// </summary>
    private MonitoringSessionId? _sessionPausedByResponse;

    public MonitoringSessionRuntimeIsolationAdapter(
        MonitoringSessionRuntime runtime,
        IResponseMonitoringSessionResumePreparationProvider resumePreparation,
        MonitoringSessionId responseInputSessionId
    )
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _resumePreparation = resumePreparation
            ?? throw new ArgumentNullException(nameof(resumePreparation));
        // An empty Guid is refused, so every resume result carries a non-empty response-input
        // identity.
        if (responseInputSessionId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A process-local response-input identity is required.",
                nameof(responseInputSessionId)
            );
        }

        _responseInputSessionId = responseInputSessionId;
    }

    public async ValueTask SetNewEventAdmissionAsync(
        bool isOpen,
        CancellationToken cancellationToken = default
    )
    {
        MonitoringRuntimeResult result = await _runtime
            .SetNewEventAdmissionAsync(isOpen, cancellationToken)
            .ConfigureAwait(false);
        // Only Failed counts as an error here; every other status is accepted as done.
        if (result.Status == MonitoringRuntimeOperationStatus.Failed)
        {
            throw new InvalidOperationException(
                "The monitoring runtime did not accept the requested event-admission state."
            );
        }
    }

    public async ValueTask PauseMonitoringAsync(
        CancellationToken cancellationToken = default
    )
    {
        // When the runtime is not active, there is nothing to pause. Clearing the marker stops a
        // later resume from restarting a session that was paused or stopped by something else.
        if (_runtime.State != MonitoringRuntimeState.Active)
        {
            _sessionPausedByResponse = null;
            return;
        }

        MonitoringSession session = _runtime.CurrentSession
            ?? throw new InvalidOperationException(
                "An active high-noise record has no current session identity."
            );
        try
        {
            MonitoringRuntimeResult result = await _runtime
                .PauseAsync(cancellationToken)
                .ConfigureAwait(false);
            if (
                result.Status == MonitoringRuntimeOperationStatus.Failed
                || _runtime.State != MonitoringRuntimeState.Paused
            )
            {
                throw new InvalidOperationException(
                    "The high-noise record did not enter its paused state."
                );
            }
        }
        finally
        {
            // This runs in finally, so the session id is recorded whenever the runtime ends up
            // paused, even if a Failed status or cancellation threw. Resume can then still restart
            // it.
            _sessionPausedByResponse =
                _runtime.State == MonitoringRuntimeState.Paused
                    ? session.Id
                    : null;
        }
    }

    public async ValueTask<ResponseMonitoringSessionResume> ResumeInNewSessionAsync(
        ResponseMonitoringIsolationState state,
        CancellationToken cancellationToken = default
    )
    {
        ResponseMonitoringSessionResumePreparation preparation = await _resumePreparation
            .PrepareAsync(state, cancellationToken)
            .ConfigureAwait(false);
        preparation.ValidateFor(state);

        // The marker is taken and cleared before any await. A failing or repeated resume call
        // therefore cannot resume the same paused session twice.
        MonitoringSessionId? pausedByResponse = _sessionPausedByResponse;
        _sessionPausedByResponse = null;
        if (
            pausedByResponse is not null
            && _runtime.State == MonitoringRuntimeState.Paused
        )
        {
            MonitoringRuntimeResult result = await _runtime
                .ResumeAsync(preparation.StartRequest, cancellationToken)
                .ConfigureAwait(false);
            MonitoringSession newSession = result.Session
                ?? throw new InvalidOperationException(
                    "The high-noise record resumed without returning its new session identity."
                );
            // The successor must be completed and active, and its monotonic epoch must equal
            // state.Epoch. If the epoch were 5 in the state but 6 in the new session, for example,
            // this throws.
            if (
                result.Status != MonitoringRuntimeOperationStatus.Completed
                || _runtime.State != MonitoringRuntimeState.Active
                || newSession.MonotonicEpoch != state.Epoch
            )
            {
                throw new InvalidOperationException(
                    "The high-noise record did not create the requested same-epoch successor session."
                );
            }
        }

        // A resume result is returned even when no runtime resume was needed, carrying the
        // continuity from the preparation.
        return new ResponseMonitoringSessionResume(
            _responseInputSessionId,
            preparation.Capture
        );
    }
}
