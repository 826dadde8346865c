/*
 * Coordinates a primary monitoring runtime and a fleet of secondary per-endpoint runtimes around a
 * sound response: it applies event admission, pauses Active lanes, then resumes them in new
 * sessions. PauseMonitoringAsync records which lanes it actually moved to Paused.
 * ResumeInNewSessionAsync restarts capture inputs through the capture fleet, builds a validated
 * start request per restarted route, and resumes only those recorded lanes, requiring each new
 * session to stay in the response state's epoch. Failures from individual admission, pause and
 * resume calls are collected so later lanes are still attempted. The collected failures are then
 * rethrown as a single exception or as an AggregateException. The pause records are cleared only
 * after a resume with no failures, so pause is expected before resume.
 */
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.Models;

namespace ValdeNo.App.Wpf.SoundResponse;

internal sealed class MonitoringSessionRuntimeFleetIsolationAdapter
    : IResponseMonitoringSessionIsolationAdapter
{
    private readonly RealtimeAudioInputHostFleet _captureFleet;
    private readonly MonitoringSessionRuntime _primaryRuntime;
    private readonly MonitoringChannelRuntimeFleet _secondaryRuntimes;
    private readonly Func<MonitoringCaptureConfiguration, MonitoringSessionStartRequest> _createStartRequest;
    private readonly MonitoringSessionId _responseInputSessionId;
    /// <summary>
    /// Id of the primary session that was Active before this adapter paused it; null when the
    /// primary was not paused by this adapter.
    /// </summary>
    private MonitoringSessionId? _primarySessionPausedByResponse;
    /// <summary>
    /// Keys are endpoint identities, compared ordinally; resume looks them up both in the secondary
    /// fleet and in the start requests keyed by route identity, so the two identities must match
    /// for a lane to resume.
    /// </summary>
    private readonly Dictionary<string, MonitoringSessionId> _secondarySessionsPausedByResponse =
        new(StringComparer.Ordinal);

    public MonitoringSessionRuntimeFleetIsolationAdapter(
        RealtimeAudioInputHostFleet captureFleet,
        MonitoringSessionRuntime primaryRuntime,
        MonitoringChannelRuntimeFleet secondaryRuntimes,
        Func<MonitoringCaptureConfiguration, MonitoringSessionStartRequest> createStartRequest,
        MonitoringSessionId responseInputSessionId)
    {
        _captureFleet = captureFleet ?? throw new ArgumentNullException(nameof(captureFleet));
        _primaryRuntime = primaryRuntime ?? throw new ArgumentNullException(nameof(primaryRuntime));
        _secondaryRuntimes = secondaryRuntimes ?? throw new ArgumentNullException(nameof(secondaryRuntimes));
        _createStartRequest = createStartRequest ?? throw new ArgumentNullException(nameof(createStartRequest));
        // An empty identity is rejected here because this value is returned unchanged in every
        // successful resume result.
        if (responseInputSessionId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A process-local response-input identity is required.",
                nameof(responseInputSessionId));
        }

        _responseInputSessionId = responseInputSessionId;
    }

    public async ValueTask SetNewEventAdmissionAsync(
        bool isOpen,
        CancellationToken cancellationToken = default)
    {
        // Stays null unless something fails; AddFailure allocates it on first use.
        List<Exception>? failures = null;

        try
        {
            var primaryResult = await _primaryRuntime.SetNewEventAdmissionAsync(
                    isOpen,
                    cancellationToken)
                .ConfigureAwait(false);
            // A Rejected status becomes a failure, but the secondary lanes are still updated
            // afterwards.
            if (primaryResult.Status == MonitoringRuntimeOperationStatus.Rejected)
            {
                AddFailure(
                    new InvalidOperationException(
                        "The primary monitoring runtime rejected the requested event-admission state."),
                    ref failures);
            }
        }
        catch (Exception exception)
        {
            AddFailure(exception, ref failures);
        }

        // Per-lane problems come back as outcomes rather than exceptions and are converted into
        // failures by AddFleetFailures.
        var fleetResult = await _secondaryRuntimes.SetNewEventAdmissionAllAsync(
                isOpen,
                cancellationToken)
            .ConfigureAwait(false);
        AddFleetFailures(
            fleetResult,
            "A secondary monitoring runtime rejected the requested event-admission state.",
            ref failures);

        ThrowFailures("One or more capture lanes could not apply response event admission.", failures);
    }

    public async ValueTask PauseMonitoringAsync(CancellationToken cancellationToken = default)
    {
        List<Exception>? failures = null;

        // A primary that is already Paused or stopped is neither paused nor recorded, so resume
        // leaves it alone.
        if (_primaryRuntime.State == MonitoringRuntimeState.Active)
        {
            // This throw sits outside the try, so a missing session ends the whole pause before
            // any secondary lane is visited.
            var currentSession = _primaryRuntime.CurrentSession ??
                throw new InvalidOperationException(
                    "An active primary high-noise record has no current session identity.");

            try
            {
                var result = await _primaryRuntime.PauseAsync(cancellationToken).ConfigureAwait(false);
                // The observed state is checked as well as the status, so a non-rejected result
                // that leaves the runtime outside Paused still counts as a failure.
                if (result.Status == MonitoringRuntimeOperationStatus.Rejected ||
                    _primaryRuntime.State != MonitoringRuntimeState.Paused)
                {
                    throw new InvalidOperationException(
                        "The primary high-noise record did not enter its paused state.");
                }
            }
            catch (Exception exception)
            {
                AddFailure(exception, ref failures);
            }
            finally
            {
                // The record is set from the state actually reached. If PauseAsync throws after
                // the runtime became Paused, the session id is still recorded and the exception is
                // still reported.
                _primarySessionPausedByResponse =
                    _primaryRuntime.State == MonitoringRuntimeState.Paused
                        ? currentSession.Id
                        : null;
            }
        }

        // Snapshots are read once before any lane is paused; the loop decides which lanes to pause
        // from these pre-pause states.
        var secondarySnapshots = _secondaryRuntimes.Snapshots;
        foreach (var secondarySnapshot in secondarySnapshots)
        {
            if (secondarySnapshot.State != MonitoringRuntimeState.Active)
            {
                continue;
            }

            // As with the primary, a missing session throws outside the try and skips the
            // remaining lanes; lanes already recorded stay recorded.
            var currentSession = secondarySnapshot.CurrentSession ??
                throw new InvalidOperationException(
                    $"Active capture lane '{secondarySnapshot.EndpointIdentity}' has no current session identity.");

            try
            {
                var result = await _secondaryRuntimes.PauseAsync(
                        secondarySnapshot.EndpointIdentity,
                        cancellationToken)
                    .ConfigureAwait(false);
                // The snapshot is read again because secondarySnapshot reflects the lane before
                // the pause call.
                if (result.Status == MonitoringRuntimeOperationStatus.Rejected ||
                    !_secondaryRuntimes.TryGetSnapshot(
                        secondarySnapshot.EndpointIdentity,
                        out var pausedSnapshot) ||
                    pausedSnapshot?.State != MonitoringRuntimeState.Paused)
                {
                    throw new InvalidOperationException(
                        $"Capture lane '{secondarySnapshot.EndpointIdentity}' did not enter its paused state.");
                }
            }
            catch (Exception exception)
            {
                AddFailure(exception, ref failures);
            }
            finally
            {
                // Only lanes confirmed as Paused are recorded, keyed by endpoint identity, so
                // resume touches exactly the lanes this adapter paused and not ones that were
                // already paused or stopped. Recorded in finally so a lane that ended up Paused is
                // remembered even when PauseAsync threw or reported rejection.
                if (_secondaryRuntimes.TryGetSnapshot(
                        secondarySnapshot.EndpointIdentity,
                        out var laneSnapshot) &&
                    laneSnapshot?.State == MonitoringRuntimeState.Paused)
                {
                    _secondarySessionsPausedByResponse[secondarySnapshot.EndpointIdentity] = currentSession.Id;
                }
            }
        }

        ThrowFailures("One or more capture lanes could not be paused for sound response.", failures);
    }

    public async ValueTask<ResponseMonitoringSessionResume> ResumeInNewSessionAsync(
        ResponseMonitoringIsolationState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Restarts every input, the primary included, and yields one attempt per route.
        var fleetAttempt = await _captureFleet
            .RestartInputsForSoundResponseWhileFencedAsync(
                includePrimary: true,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // SingleOrDefault also throws if more than one attempt is marked primary.
        var primaryAttempt = fleetAttempt.SingleOrDefault(attempt => attempt.IsPrimary) ??
            throw new InvalidOperationException(
                "Policy-C recovery did not produce a successor capture attempt for the primary lane.");
        var continuity = new ResponseMonitoringCaptureContinuity(
            state.Epoch,
            state.Generation,
            primaryAttempt.Attempt.AttemptGeneration,
            primaryAttempt.Attempt.ContinuityGeneration,
            primaryAttempt.Attempt.ControlBoundary);
        // Continuity is checked before any lane resumes, so a mismatch leaves every runtime still
        // Paused.
        continuity.ValidateFor(state);

        // Requests are built and validated for every restarted route before any resume. Add throws
        // on a duplicate route identity.
        var startRequests = new Dictionary<string, MonitoringSessionStartRequest>(StringComparer.Ordinal);
        foreach (var attempt in fleetAttempt)
        {
            var request = _createStartRequest(attempt.Attempt.Configuration) ??
                throw new InvalidOperationException(
                    "The response-monitoring resume factory returned no session-start request.");
            ValidateStartRequest(attempt.Attempt.Configuration, request);
            startRequests.Add(attempt.RouteIdentity, request);
        }

        List<Exception>? failures = null;
        // The primary resumes only if this adapter paused it and it is still Paused; one resumed
        // elsewhere in the meantime is skipped.
        if (_primarySessionPausedByResponse is not null &&
            _primaryRuntime.State == MonitoringRuntimeState.Paused)
        {
            try
            {
                // If the primary route has no request, the indexer throws KeyNotFoundException,
                // which is collected like any other failure.
                var result = await _primaryRuntime.ResumeAsync(
                        startRequests[primaryAttempt.RouteIdentity],
                        cancellationToken)
                    .ConfigureAwait(false);
                ValidateResumedSession("primary", result, _primaryRuntime.State, state.Epoch);
            }
            catch (Exception exception)
            {
                AddFailure(exception, ref failures);
            }
        }

        // Iterates over a copy of the records, which are cleared only after the loop.
        foreach (var pausedSession in _secondarySessionsPausedByResponse.ToArray())
        {
            // Lanes that are gone or no longer Paused are skipped without a failure; they stay
            // recorded until a fully successful resume.
            if (!_secondaryRuntimes.TryGetSnapshot(pausedSession.Key, out var secondarySnapshot) ||
                secondarySnapshot?.State != MonitoringRuntimeState.Paused)
            {
                continue;
            }

            // A lane paused by this adapter whose input was not restarted is reported, and the
            // remaining lanes are still resumed.
            if (!startRequests.TryGetValue(pausedSession.Key, out var request))
            {
                AddFailure(
                    new InvalidOperationException(
                        $"Capture lane '{pausedSession.Key}' has no verified successor input."),
                    ref failures);
                continue;
            }

            try
            {
                var result = await _secondaryRuntimes.ResumeAsync(
                        pausedSession.Key,
                        request,
                        cancellationToken)
                    .ConfigureAwait(false);
                // The state comes from the fleet result here, while the primary check reads the
                // runtime's live State.
                ValidateResumedSession(
                    pausedSession.Key,
                    result,
                    result.State,
                    state.Epoch);
            }
            catch (Exception exception)
            {
                AddFailure(exception, ref failures);
            }
        }

        // Throwing before the clears keeps the records, so a later resume call retries the lanes
        // that are still Paused.
        ThrowFailures("One or more response-paused capture lanes could not resume safely.", failures);
        _primarySessionPausedByResponse = null;
        _secondarySessionsPausedByResponse.Clear();

        return new ResponseMonitoringSessionResume(_responseInputSessionId, continuity);
    }

    /// <summary>
    /// Any difference in device, calibration, rules or estimation between the factory's request and
    /// the restarted configuration throws.
    /// </summary>
    private static void ValidateStartRequest(
        MonitoringCaptureConfiguration configuration,
        MonitoringSessionStartRequest request)
    {
        if (request.Device != configuration.Device ||
            request.Calibration != configuration.Calibration ||
            request.Rules != configuration.Rules ||
            request.Estimation != configuration.Estimation)
        {
            throw new InvalidOperationException(
                "Each resumed monitoring lane must retain its exact newly confirmed capture configuration.");
        }
    }

    /// <summary>
    /// A resume counts only if it returned a session, Succeeded, left the lane Active and kept the
    /// session in expectedEpoch.
    /// </summary>
    private static void ValidateResumedSession(
        string routeIdentity,
        MonitoringRuntimeResult result,
        MonitoringRuntimeState runtimeState,
        ValdeNo.Core.Time.MonotonicEpochId expectedEpoch)
    {
        var session = result.Session ??
            throw new InvalidOperationException(
                $"Capture lane '{routeIdentity}' resumed without a new session identity.");
        if (result.Status != MonitoringRuntimeOperationStatus.Succeeded ||
            runtimeState != MonitoringRuntimeState.Active ||
            session.MonotonicEpoch != expectedEpoch)
        {
            throw new InvalidOperationException(
                $"Capture lane '{routeIdentity}' did not create the requested same-epoch successor session.");
        }
    }

    /// <summary>
    /// An outcome's Failure takes precedence over its result; an outcome with neither a failure nor
    /// a Rejected result adds nothing.
    /// </summary>
    private static void AddFleetFailures(
        MonitoringChannelFleetOperationResult result,
        string rejectedMessage,
        ref List<Exception>? failures)
    {
        foreach (var outcome in result.Outcomes)
        {
            if (outcome.Failure is { } failure)
            {
                AddFailure(failure, ref failures);
            }
            else if (outcome.Result?.Status == MonitoringRuntimeOperationStatus.Rejected)
            {
                AddFailure(
                    new InvalidOperationException(
                        $"{rejectedMessage} Lane: {outcome.EndpointIdentity}."),
                    ref failures);
            }
        }
    }

    private static void AddFailure(Exception failure, ref List<Exception>? failures)
    {
        (failures ??= []).Add(failure);
    }

    /// <summary>
    /// No failures means no throw. One failure is rethrown through ExceptionDispatchInfo, keeping
    /// its own type and stack trace. Two or more are wrapped in an AggregateException carrying
    /// message.
    /// </summary>
    private static void ThrowFailures(string message, List<Exception>? failures)
    {
        if (failures is null)
        {
            return;
        }

        if (failures.Count == 1)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }
        else
        {
            throw new AggregateException(message, failures);
        }
    }
}
