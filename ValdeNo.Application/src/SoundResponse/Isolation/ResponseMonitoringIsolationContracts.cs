/*
 * Names the output phases, isolation steps and admission outcomes used when a sound response plays
 * while monitoring runs. The port applies one ResponseIsolationTransition per call.
 */
namespace ValdeNo.Application.SoundResponse.Isolation;

public enum ResponseIsolationOutputPhase
{
    Prepared,
    DeviceAccepted,
    Tail
}

public enum ResponseIsolationAction
{
    FenceAndDrainRuntime,
    CloseCurrentEventAtOutputBoundary,
    PauseNewEventAdmission,
    PauseLiveClassification,
    PauseResponseCandidates,
    MarkIncomingMonitoringAsSystemOutputContaminated,
    ResumeMonitoringInNewEpoch,
    RequireManualMonitoringResume
}

public enum ResponseIsolationAdmissionKind
{
    /// <summary>
    /// Allowed is 0, the default.
    /// </summary>
    Allowed,
    SuppressedByOutput,
    SuppressedUnknownBoundary,
    StaleEpochOrGeneration,
    PausedByPolicy
}

public interface IResponseMonitoringIsolationPort
{
    ValueTask ApplyAsync(
        ResponseIsolationTransition transition,
        CancellationToken cancellationToken = default);
}
