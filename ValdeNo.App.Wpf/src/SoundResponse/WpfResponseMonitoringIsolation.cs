using ValdeNo.Application.Classification;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.SoundResponse.Candidates;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.Models;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// The real WPF capture and monitoring objects the monitoring-isolation port is built over.
/// Without a candidate context provider, the audio input host's own context is used.
/// </summary>
internal sealed record WpfResponseMonitoringIsolationDependencies(
    RealtimeAudioInputHost AudioInputHost,
    MonitoringSessionRuntime MonitoringRuntime,
    EventClassificationWorker? EventClassificationWorker,
    Func<MonitoringCaptureConfiguration, MonitoringSessionStartRequest> CreateMonitoringSessionStartRequest,
    IResponseMonitoringCandidateContextProvider? CandidateContextProvider = null,
    RealtimeAudioInputHostFleet? AudioInputFleet = null,
    MonitoringChannelRuntimeFleet? SecondaryMonitoringRuntimes = null);

/// <summary>
/// Owns the WPF monitoring-isolation port and the gates it drives: capture fence and live
/// classification (the whole fleet when one is given), session pause/resume, event
/// classification, candidate admission and the incoming-input mark.
/// </summary>
internal sealed class WpfResponseMonitoringIsolationBundle : IAsyncDisposable
{
    /// <summary>
    /// 0 until the first DisposeAsync call and 1 after it; the atomic exchange runs disposal once,
    /// even when calls race.
    /// </summary>
    private int _disposed;

    private WpfResponseMonitoringIsolationBundle(
        WpfResponseMonitoringIsolationPort port,
        SoundResponseCandidateIngressMonitoringAdmission candidates)
    {
        Port = port;
        Candidates = candidates;
    }

    public WpfResponseMonitoringIsolationPort Port { get; }

    public SoundResponseCandidateIngressMonitoringAdmission Candidates { get; }

    public static WpfResponseMonitoringIsolationBundle Create(
        RealtimeAudioInputHost audioInputHost,
        MonitoringSessionRuntime monitoringRuntime,
        EventClassificationWorker? eventClassificationWorker,
        SoundResponseCandidateIngress candidateIngress,
        Func<MonitoringCaptureConfiguration, MonitoringSessionStartRequest> createMonitoringSessionStartRequest,
        MonitoringSessionId responseInputSessionId,
        IResponseMonitoringCandidateContextProvider inputContexts,
        RealtimeAudioInputHostFleet? audioInputFleet = null,
        MonitoringChannelRuntimeFleet? secondaryMonitoringRuntimes = null)
    {
        ArgumentNullException.ThrowIfNull(audioInputHost);
        ArgumentNullException.ThrowIfNull(monitoringRuntime);
        ArgumentNullException.ThrowIfNull(candidateIngress);
        ArgumentNullException.ThrowIfNull(createMonitoringSessionStartRequest);
        ArgumentNullException.ThrowIfNull(inputContexts);

        // The single-host adapter is always built because the non-fleet session adapter uses it
        // for resume preparation. That includes a fleet given without secondary runtimes.
        var hostCapture = new RealtimeAudioInputHostIsolationAdapter(audioInputHost);
        IResponseMonitoringRuntimeFence runtimeFence;
        IResponseMonitoringLiveClassificationAdmission liveClassification;
        // With a fleet, one fleet adapter serves as both the runtime fence and the
        // live-classification gate, so both cover every host in the fleet instead of the single
        // host.
        if (audioInputFleet is not null)
        {
            var fleetCapture = new RealtimeAudioInputHostFleetIsolationAdapter(audioInputFleet);
            runtimeFence = fleetCapture;
            liveClassification = fleetCapture;
        }
        else
        {
            runtimeFence = hostCapture;
            liveClassification = hostCapture;
        }

        // The fleet session adapter needs both the fleet and the secondary runtimes. A fleet
        // without secondary runtimes falls back to the single-runtime adapter, which resumes
        // through the single host.
        IResponseMonitoringSessionIsolationAdapter sessions =
            audioInputFleet is not null && secondaryMonitoringRuntimes is not null
                ? new MonitoringSessionRuntimeFleetIsolationAdapter(
                    audioInputFleet,
                    monitoringRuntime,
                    secondaryMonitoringRuntimes,
                    createMonitoringSessionStartRequest,
                    responseInputSessionId)
                : new MonitoringSessionRuntimeIsolationAdapter(
                    monitoringRuntime,
                    new RealtimeAudioInputHostSessionResumePreparationProvider(
                        hostCapture,
                        createMonitoringSessionStartRequest),
                    responseInputSessionId);
        // Without a worker the port still receives an event-classification gate, the unavailable
        // admission, so the port never gets a null gate.
        IResponseMonitoringEventClassificationAdmission eventClassification =
            eventClassificationWorker is not null
                ? new EventClassificationWorkerMonitoringAdmission(eventClassificationWorker)
                : new UnavailableEventClassificationMonitoringAdmission();
        // The port and the bundle hold the same candidate admission instance, so DisposeAsync can
        // release it after the port has closed.
        var candidates = new SoundResponseCandidateIngressMonitoringAdmission(candidateIngress, inputContexts);
        var port = new WpfResponseMonitoringIsolationPort(
            runtimeFence,
            sessions,
            eventClassification,
            liveClassification,
            candidates,
            new ResponseMonitoringIncomingInputMark());
        return new WpfResponseMonitoringIsolationBundle(port, candidates);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // The port closes every gate first; the candidate gate is released after it.
        try
        {
            await Port.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // This runs even when the port's disposal throws, so the candidate gate is released on
            // every path.
            Candidates.Dispose();
        }
    }
}

/// <summary>
/// Reads the sound-response context the audio input host froze for its current capture attempt,
/// both for candidate admission and for the manual arm.
/// </summary>
internal sealed class RealtimeAudioInputHostSoundResponseContextProvider :
    IResponseMonitoringCandidateContextProvider,
    ISoundResponseManualArmContextProvider
{
    private readonly RealtimeAudioInputHost _host;
    private readonly MonitoringSessionId _inputSessionId;

    public RealtimeAudioInputHostSoundResponseContextProvider(
        RealtimeAudioInputHost host,
        MonitoringSessionId inputSessionId)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // An empty GUID is rejected because this identity is written as its "N" string into every
        // manual arm context.
        if (inputSessionId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A process-local response-input identity is required.",
                nameof(inputSessionId));
        }

        _inputSessionId = inputSessionId;
    }

    /// <summary>
    /// For candidate admission, only the state's null check and cancellation are applied. Whatever
    /// context the host currently holds is returned without comparing epochs, unlike the manual-arm
    /// overload.
    /// </summary>
    public ValueTask<SoundResponseCandidateAdmissionContext?> ResolveAsync(
        ResponseMonitoringIsolationState state,
        ResponseMonitoringSessionResume? sessionResume,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(
            _host.TryGetSoundResponseCandidateContext(out SoundResponseCandidateAdmissionContext? context)
                ? context
                : null);
    }

    public ValueTask<SoundResponseManualArmContext?> ResolveAsync(
        ResponseMonitoringIsolationState isolationState,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(isolationState);
        cancellationToken.ThrowIfCancellationRequested();
        // A context of another epoch than the isolation state cannot arm anything.
        if (!_host.TryGetSoundResponseCandidateContext(out SoundResponseCandidateAdmissionContext? context) ||
            context.Epoch != isolationState.Epoch)
        {
            return ValueTask.FromResult<SoundResponseManualArmContext?>(null);
        }

        // The generation comes from the isolation state, not from the context. The session
        // identity is formatted as 32 hex digits without hyphens.
        return ValueTask.FromResult<SoundResponseManualArmContext?>(new SoundResponseManualArmContext(
            context.Epoch,
            context.CaptureAttempt,
            context.ContinuityEpoch,
            context.InputEndpointIdentity,
            context.InputFormatConfigurationHash,
            context.MonitoringMode,
            _inputSessionId.Value.ToString("N"),
            isolationState.Generation,
            context.HomeActivityFact));
    }
}
