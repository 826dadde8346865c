using System.Collections.Immutable;
using ValdeNo.Application.Classification;
using ValdeNo.Presentation.Models;
using ValdeNo.Adapters.Wasapi.SoundResponse;
using ValdeNo.Application.Detection;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Candidates;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Adapters.Wasapi;
using ValdeNo.App.Wpf.Services;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// WPF/Windows-only composition bundle for the sound-response stack.
///
/// One-composition rule: Core/Application/Persistence callers
/// construct only the abstract ports at startup; this class is constructed in
/// ValdeNo.App.Wpf alone and supplies the concrete audio/cue/ledger
/// bindings. Callers in this bundle own the real Wasapi/MMDevice, SQLite
/// ledger, and filesystem resources; disposal is deterministic and frees
/// every FILE_SHARE_READ handle and render registration.
///
/// Runtime handoff: the WPF shell wires the event/YAMNet
/// pipeline to the SAME monotonic epoch used by the runtime clock, feed
/// fast-candidate contexts through the admitter, and keep the
/// manually-armed toggle as the only way automatic response begins.
/// Already-committed expired operations leave this composition roll back and
/// execute the configured stop policy, while POST-STOP observations can never
/// create a new automatic response (monotonic epoch).
/// </summary>
public sealed class SoundResponseProductRuntimeBundle :
    IAsyncDisposable,
    IRealtimeSoundResponseCaptureSink,
    IRealtimeAudioAnalysisDemandSource,
    ISoundResponseCaptureProfileControl
{
    private const string DefaultMonitoringMode = "daily";

    private readonly ISoundResponseClock _clock;
    private readonly WasapiSoundResponseRuntimeAdapterBundle _wasapi;
    private WpfResponseMonitoringIsolationBundle? _wpfIsolation;
    private readonly MonitoringContaminationQualificationSubscriptions? _contaminationSubscriptions;
    private readonly MonitoringContaminationQualificationWorker? _contaminationWorker;
    private readonly MonitoringContaminationQualificationExportGate? _contaminationExportGate;
    private DeferredFastCandidateContextProvider? _deferredFastContexts;
    private RealtimeAudioInputHost? _wpfAudioInputHost;
    private MonitoringSessionRuntime? _monitoringRuntime;
    private MonitoringChannelRuntimeFleet? _secondaryMonitoringRuntimes;
    private TriggerRuleSet _fastDspRules = null!;
    private ISoundResponseManualArmContextProvider? _manualArmContexts;
    private SoundResponseCaptureProfile _captureProfile = SoundResponseCaptureProfile.Initial;
    private SoundResponseCaptureProfile? _pendingCaptureProfile;
    private long _captureProfileRevision;
    private int _userEnabled;
    private long _userSwitchGeneration;
    private int _disposeStarted;
    private readonly Dictionary<string, FastProducerLane> _fastProducerLanes =
        new(StringComparer.Ordinal);
    private readonly object _fastProducerGate = new();
    private readonly SemaphoreSlim _captureProfileSerial = new(1, 1);
    private IResponseMonitoringIsolationPort? _externalMonitoringPort;

    private SoundResponseProductRuntimeBundle(
        PersistedSoundResponseConfigurationCatalog catalog,
        SoundResponseConfigurationService configuration,
        ISoundResponseClock clock,
        WasapiSoundResponseRuntimeAdapterBundle wasapi,
        ResponseIsolationController causalIsolation,
        ResponseMonitoringIsolationController monitoringIsolation,
        ResponseMonitoringIsolationOrchestrator monitoringOrchestrator,
        SoundResponseCandidateIngress candidateIngress,
        FastDspSoundResponseCandidateProducer fastProducer,
        SoundResponseCandidatePump candidatePump,
        SoundResponseRuntimeService runtime,
        MonitoringSessionId responseInputSessionId,
        WpfResponseMonitoringIsolationBundle? wpfIsolation,
        MonitoringContaminationQualificationWorker? contaminationWorker,
        MonitoringContaminationQualificationSubscriptions? contaminationSubscriptions,
        MonitoringContaminationQualificationExportGate? contaminationExportGate,
        DeferredFastCandidateContextProvider? deferredFastContexts,
        TriggerRuleSet fastDspRules,
        RealtimeAudioInputHost? wpfAudioInputHost,
        MonitoringSessionRuntime? monitoringRuntime,
        MonitoringChannelRuntimeFleet? secondaryMonitoringRuntimes)
    {
        Catalog = catalog;
        Configuration = configuration;
        _clock = clock;
        _wasapi = wasapi;
        CausalIsolation = causalIsolation;
        MonitoringIsolation = monitoringIsolation;
        MonitoringOrchestrator = monitoringOrchestrator;
        CandidateIngress = candidateIngress;
        FastProducer = fastProducer;
        CandidatePump = candidatePump;
        Runtime = runtime;
        ResponseInputSessionId = responseInputSessionId;
        _wpfIsolation = wpfIsolation;
        _contaminationWorker = contaminationWorker;
        _contaminationSubscriptions = contaminationSubscriptions;
        _contaminationExportGate = contaminationExportGate;
        _deferredFastContexts = deferredFastContexts;
        _fastDspRules = fastDspRules;
        _wpfAudioInputHost = wpfAudioInputHost;
        _monitoringRuntime = monitoringRuntime;
        _secondaryMonitoringRuntimes = secondaryMonitoringRuntimes;
    }

    // Catalog
    public PersistedSoundResponseConfigurationCatalog Catalog { get; }

    // Config
    public ISoundResponseConfigurationService Configuration { get; }

    // Isolation (Core/Application)
    public ResponseIsolationController CausalIsolation { get; }

    public ResponseMonitoringIsolationController MonitoringIsolation { get; }

    public ResponseMonitoringIsolationOrchestrator MonitoringOrchestrator { get; }

    public SoundResponseCandidateIngress CandidateIngress { get; }

    // Capture replacement swaps the exact producer instance. Exposing a stable
    // wrapper here is not a bypass; stale-boundary admission work must always
    // read the current producer under the orchestrator operation gate.
    public FastDspSoundResponseCandidateProducer FastProducer { get; private set; }

    // Candidate pump + ownership
    public SoundResponseCandidatePump CandidatePump { get; }

    public SoundResponseRuntimeService Runtime { get; }

    internal WasapiSoundResponseRenderBroker? SharedRenderBroker => _wasapi.SharedRenderBroker;

    internal void RelinquishSharedRenderBrokerOwnership()
    {
        // Dispose ordering only: the selected model-owned broker is still delegated
        // to its owning runtime client in sequence and then asynchronously disposed
        // by that client, so the recorder bundle must not report it for process
        // teardown. Adapter-created brokers keep their own lifetime ownership.
        _wasapi.RelinquishRenderBrokerOwnership();
    }

    public MonitoringSessionId ResponseInputSessionId { get; }

    public IResponseMonitoringIsolationPort? MonitoringIsolationPort =>
        _wpfIsolation?.Port ?? _externalMonitoringPort;

    // The recorder
    // session host invokes the only supervisor-facing advance bridge in
    // product lifetime. This bundle still never ticks its own runtime.
    public MonitoringContaminationQualificationWorker? ContaminationWorker =>
        _contaminationWorker;

    public MonitoringContaminationQualificationExportGate? ContaminationExportGate =>
        _contaminationExportGate;

    public bool IsManuallyArmed => Runtime.IsArmed;

    public bool IsUserEnabled => Volatile.Read(ref _userEnabled) != 0;

    /// <summary>
    /// HighNoiseRecording demand is reported while the primary runtime is Listening or any
    /// secondary channel is monitoring. It is independent of the sound-response switch.
    /// </summary>
    RealtimeAudioAnalysisDemand IRealtimeAudioAnalysisDemandSource.AnalysisDemand =>
        (IsUserEnabled ? RealtimeAudioAnalysisDemand.SoundResponse
                       : RealtimeAudioAnalysisDemand.None)
        | ((Volatile.Read(ref _monitoringRuntime)?.State == MonitoringRuntimeState.Listening ||
            Volatile.Read(ref _secondaryMonitoringRuntimes)?.IsAnyChannelMonitoring == true)
            ? RealtimeAudioAnalysisDemand.HighNoiseRecording
            : RealtimeAudioAnalysisDemand.None);

    public bool HasRecoveryUncertainty => Runtime.Statistics.RecoveryUnknown;

    public SoundResponseCaptureProfile CaptureProfile => Volatile.Read(ref _captureProfile);

    SoundResponseCaptureProfile ISoundResponseCaptureProfileControl.CurrentProfile =>
        CaptureProfile;

    public static async ValueTask<SoundResponseProductRuntimeBundle> CreateAsync(
        SoundResponseProductRuntimeBundleOptions options,
        CancellationToken cancellationToken = default)
    {
        return await CreateCoreAsync(options, null, cancellationToken).ConfigureAwait(false);
    }

    internal static async ValueTask<SoundResponseProductRuntimeBundle>
        CreateWithWpfIsolationAsync(
            SoundResponseProductRuntimeBundleOptions options,
            WpfResponseMonitoringIsolationDependencies wpfDependencies,
            CancellationToken cancellationToken = default)
    {
        return await CreateCoreAsync(options, wpfDependencies, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async ValueTask<SoundResponseProductRuntimeBundle> CreateCoreAsync(
        SoundResponseProductRuntimeBundleOptions options,
        WpfResponseMonitoringIsolationDependencies? wpfDependencies,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate(wpfDependencies is not null);

        var clock = new SoundResponseClockAdapter(options.Clock);
        // The catalog this bundle builds holds at most 999 current rules and 999 asset revisions.
        var catalog = new PersistedSoundResponseConfigurationCatalog(
            options.Persistence, maximumCurrentRules: 999, maximumAssetRevisions: 999);
        var configuration = new SoundResponseConfigurationService(
            options.Persistence, () => clock.UtcNow);

        WasapiSoundResponseRuntimeAdapterBundle wasapi =
            options.RenderBroker is null
                ? WasapiSoundResponseRuntimeAdapterBundle.CreateForDataRoot(
                    catalog, options.DataRoot)
                : WasapiSoundResponseRuntimeAdapterBundle.CreateForDataRoot(
                    catalog, options.DataRoot, options.RenderBroker, options.OwnRenderBroker);

        // From here on, any failure disposes the WASAPI bundle created above. Nothing else built
        // inside the try is disposed on this path.
        try
        {
            var causal = new ResponseIsolationController();
            var monitoring = new ResponseMonitoringIsolationController(
                options.InputSessionId,
                clock.Epoch);
            var producer = new FastDspSoundResponseCandidateProducer(
                options.FastDspRules, options.CandidateIngress);
            WpfResponseMonitoringIsolationBundle? wpfIsolation = null;
            DeferredFastCandidateContextProvider? deferredFastContexts = null;
            IResponseMonitoringIsolationPort monitoringPort;
            // With WPF dependencies, the monitoring port comes from the WPF isolation bundle.
            // Candidate contexts go through the deferred provider, so the fast path can republish
            // them under the producer gate.
            if (wpfDependencies is not null)
            {
                IResponseMonitoringCandidateContextProvider inputContexts =
                    wpfDependencies.CandidateContextProvider ??
                    new RealtimeAudioInputHostSoundResponseContextProvider(
                        wpfDependencies.AudioInputHost,
                        options.InputSessionId);
                deferredFastContexts = new DeferredFastCandidateContextProvider(inputContexts);
                wpfIsolation = WpfResponseMonitoringIsolationBundle.Create(
                    wpfDependencies.AudioInputHost,
                    wpfDependencies.MonitoringRuntime,
                    wpfDependencies.EventClassificationWorker,
                    options.CandidateIngress,
                    wpfDependencies.CreateMonitoringSessionStartRequest,
                    options.InputSessionId,
                    inputContexts: deferredFastContexts,
                    audioInputFleet: wpfDependencies.AudioInputFleet,
                    secondaryMonitoringRuntimes: wpfDependencies.SecondaryMonitoringRuntimes);
                monitoringPort = wpfIsolation.Port;
            }
            else
            {
                // Validate was called with false here, so this port is relied on to be present
                // when no WPF dependencies are given.
                monitoringPort = options.MonitoringIsolationPort!;
            }

            var monitoringOrchestrator =
                new ResponseMonitoringIsolationOrchestrator(monitoring, monitoringPort);

            var runtime = await SoundResponseRuntimeService.CreateAsync(
                daily => new SoundResponseRuleEngine(
                    causal,
                    clock,
                    new GuidSoundResponseIdGenerator(),
                    daily),
                new SoundResponseCoordinator(wasapi.GlobalStopGeneration, options.FeatureGate),
                clock,
                options.Persistence,
                catalog,
                wasapi.Assets,
                wasapi.EndpointAuthority,
                wasapi.RenderSources,
                wasapi.RenderBroker,
                monitoringOrchestrator,
                options.DailyLimitLedger,
                options.RuntimeOptions,
                options.RuntimeCandidateQueueCapacity,
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            var candidatePump = new SoundResponseCandidatePump(
                options.CandidateIngress,
                runtime.TrySubmit,
                runtime.ProcessNextAsync);

            MonitoringSessionRuntime? monitoringRuntime =
                options.MonitoringRuntime ?? wpfDependencies?.MonitoringRuntime;
            EventClassificationWorker? eventClassificationWorker =
                options.EventClassificationWorker ?? wpfDependencies?.EventClassificationWorker;
            MonitoringContaminationQualificationWorker? contaminationWorker = null;
            MonitoringContaminationQualificationSubscriptions? contaminationSubscriptions = null;
            MonitoringContaminationQualificationExportGate? contaminationExportGate = null;
            if (options.ContaminationPersistence is not null)
            {
                contaminationWorker = new MonitoringContaminationQualificationWorker(
                    monitoring,
                    options.ContaminationPersistence,
                    options.Clock);
                contaminationExportGate = new MonitoringContaminationQualificationExportGate();
                contaminationSubscriptions =
                    new MonitoringContaminationQualificationSubscriptions(
                        monitoringRuntime,
                        eventClassificationWorker,
                        contaminationWorker,
                        contaminationExportGate);
            }

            var bundle = new SoundResponseProductRuntimeBundle(
                catalog,
                configuration,
                clock,
                wasapi,
                causal,
                monitoring,
                monitoringOrchestrator,
                options.CandidateIngress,
                producer,
                candidatePump,
                runtime,
                options.InputSessionId,
                wpfIsolation,
                contaminationWorker,
                contaminationSubscriptions,
                contaminationExportGate,
                deferredFastContexts,
                options.FastDspRules,
                wpfDependencies?.AudioInputHost,
                monitoringRuntime,
                wpfDependencies?.SecondaryMonitoringRuntimes)
            {
                _externalMonitoringPort =
                    options.MonitoringIsolationPort ?? monitoringPort
            };
            // Recovery runs after the bundle is fully constructed. Startup must never end armed,
            // and an armed runtime after recovery aborts creation and releases the WASAPI
            // resources.
            await runtime.StartupRecoverAsync("application-startup", cancellationToken)
                .ConfigureAwait(false);
            if (runtime.IsArmed)
            {
                throw new InvalidOperationException(
                    "Sound-response startup recovery must leave automatic response disarmed.");
            }
            return bundle;
        }
#pragma warning disable CA1031
        catch (Exception)
        {
            await wasapi.DisposeAsync().ConfigureAwait(false);
            throw;
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Publishes one authoritative candidate-time context. The producer is
    /// created under the process-wide gate only after WPF has locked the
    /// canonical device/session. Existing endpoint-keyed producers remain
    /// installed atomically for other endpoints.
    /// </summary>
    public void UpdateCaptureContext(SoundResponseCandidateAdmissionContext context)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        // Keep mode normalization explicit at the WPF adapter boundary even
        // though the producer also normalizes it: the public shell must not leave
        // an unsupported request dependent on lower-layer fallback behaviour.
        context = context with
        {
            MonitoringMode = SoundResponseProductionTriggerCapabilities.NormalizeMonitoringMode(
                context.MonitoringMode)
        };
        // The producer is chosen and seeded under the gate. ProcessFast, ClearEndpoint and the
        // profile switch then never observe a half-replaced producer.
        lock (_fastProducerGate)
        {
            FastDspSoundResponseCandidateProducer producer =
                GetOrCreateFastProducerLocked(context.InputEndpointIdentity, _fastDspRules);
            producer.SetActiveContext(context);
            if (string.Equals(
                    CandidateIngress.PrimaryEndpointIdentity,
                    context.InputEndpointIdentity,
                    StringComparison.Ordinal))
                FastProducer = producer;
        }
    }

    internal async ValueTask<bool> RecoverAfterVerifiedWpfContinuityAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Returns false when no recovery is pending. When recovery is pending and no WPF isolation
        // is attached, it throws.
        if (!Runtime.Statistics.RecoveryUnknown)
            return false;
        // The isolation controller has already committed the verified WPF
        // recording-continuity transition. Runtime admission still remains fenced
        // and automatic response remains disarmed until recovery succeeds; only the
        // remaining public bool fault is cleared for the audible WAIT transition.
        if (_wpfIsolation is null)
        {
            throw new InvalidOperationException(
                "恢复边界只能在 WPF 隔离端口已验证新的录音连续性后清除。");
        }
        // Recovery is tied to the current clock epoch. Contexts from an earlier epoch cannot
        // satisfy it.
        await Runtime.RecoverForNewEpochAsync(_clock.Epoch, cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    public void ProcessFast(
        AudioAnalysisBatch batch,
        SoundResponseHomeActivityFact? homeActivityFact = null)
    {
        ThrowIfDisposed();
        // Candidate injection is intentionally asynchronous enough that a seal can
        // interleave with the caller's epoch read; publish any newest stored context
        // again immediately before Process() while holding the same producer gate.
        lock (_fastProducerGate)
        {
            ApplyDeferredFastContextIfAny();
            FastProducer.Process(batch, homeActivityFact);
        }
    }

    LiveYamNetSoundResponseContext IRealtimeSoundResponseCaptureSink.FreezeContext(
        MonitoringCaptureConfiguration configuration)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(configuration);

        // A pending profile takes priority. A capture restarted during a profile switch freezes
        // the requested profile, not the previous one.
        SoundResponseCaptureProfile profile =
            Volatile.Read(ref _pendingCaptureProfile) ?? CaptureProfile;
        profile.Validate();
        return new LiveYamNetSoundResponseContext(
            _clock.Epoch,
            profile.MonitoringMode,
            configuration.Device.EndpointId,
            configuration.Device.Fingerprint.ToString(),
            profile.HomeActivityFact);
    }

    void IRealtimeSoundResponseCaptureSink.SetActiveContext(
        SoundResponseCandidateAdmissionContext context) => UpdateCaptureContext(context);

    SoundResponseCandidateAdmissionContext? IRealtimeSoundResponseCaptureSink.ProcessFast(
        MonitoringCaptureConfiguration configuration,
        AudioAnalysisBatch batch)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(batch);
        // Use the exact capture generation supplied by RealtimeAudioInputHost.
        // The legacy New16kMonoInt16 device-wide publisher cannot distinguish a
        // new capture session or producer generation with identical epoch/device
        // /format and may replay a stale context. Product monitoring starts/stops
        // the same coordinator for every active event channel and publishes
        // primary plus auxiliary contexts under one candidate-ingress edge.

        lock (_fastProducerGate)
        {
            // The rules come from the snapshot of each capture configuration. When they differ
            // from the lane's rules, GetOrCreateFastProducerLocked cuts over to a new producer for
            // this endpoint.
            TriggerRuleSet rules = TriggerRuleSet.FromSnapshot(configuration.Rules);
            var endpointIdentity = configuration.Device.EndpointId;
            var producer = GetOrCreateFastProducerLocked(
                endpointIdentity, rules);
            if (string.Equals(
                    CandidateIngress.PrimaryEndpointIdentity,
                    endpointIdentity,
                    StringComparison.Ordinal))
            {
                // The shared rule set follows the primary endpoint only. Auxiliary endpoints keep
                // their own rules in their lanes.
                _fastDspRules = rules;
                FastProducer = producer;
            }
            ApplyDeferredFastContextIfAny();
            // PROBE_A candidate context materialization and immediate admission
            // retest must remain one atomic boundary against producer epoch
            // replacement. The context was published synchronously before this
            // call; do not synthesize another context or continue on a cut epoch.

            // Hydrate once from the ingress cache when the producer has no context yet.
            if (producer.ActiveContext is null &&
                CandidateIngress.TryGetActiveContext(endpointIdentity, out SoundResponseCandidateAdmissionContext? cached) &&
                cached is not null)
            {
                producer.SetActiveContext(cached);
            }

            // With no context available, the batch is dropped rather than processed against a
            // synthesized or stale context.
            if (producer.ActiveContext is null)
            {
                return null;
            }

            producer.Process(batch, producer.ActiveContext.HomeActivityFact);
            return producer.ActiveContext;
        }
    }

    void IRealtimeSoundResponseCaptureSink.ClearEndpoint(string endpointIdentity)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        lock (_fastProducerGate)
        {
            // With no lane, the endpoint's cached ingress context is still removed, so a later
            // producer cannot reseed from it.
            if (_fastProducerLanes.Remove(endpointIdentity, out FastProducerLane lane))
                lane.Producer.ClearEndpointContext();
            else
                CandidateIngress.RemoveActiveContext(endpointIdentity);
        }
    }

    void IRealtimeSoundResponseCaptureSink.Clear()
    {
        ThrowIfDisposed();
        // REQUIRED_CAPTURE_LIFECYCLE_CLOSURE owner decision: a bare local clear
        // must not publish immediate capture-time admission contexts. It would
        // bypass the isolation orchestrator, still-running handlers could observe
        // None-to-context, and the supplied-context fallback could revive the exact
        // generation. Clear every endpoint's fresh producer context and close public
        // ingress while the monitor host remains the only context publisher.
        lock (_fastProducerGate)
            PauseAndClearAllFastProducersLocked();
    }

    // Owner adapter: capture profile changes require a fenced WPF input
    // restart before producer replacement and are committed as disarmed. This
    // is a lifecycle boundary command, never a per-batch or per-timer path.
    /// <summary>Fenced backend profile transition.</summary>
    public async ValueTask SetCaptureProfileAsync(
        string monitoringMode,
        SoundResponseCaptureHomePresence homePresence,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Profile switching is only possible when a real audio input host is attached. That host
        // is either passed at creation or set by AttachWpfMonitoringIsolationAsync.
        RealtimeAudioInputHost audioInputHost = _wpfAudioInputHost ?? throw new InvalidOperationException(
            "Capture profile switching requires the real WPF audio-input host.");
        var mode = SoundResponseProductionTriggerCapabilities.NormalizeMonitoringMode(monitoringMode);
        if (!SoundResponseProductionTriggerCapabilities.SupportsMonitoringMode(mode) ||
            !Enum.IsDefined(homePresence))
        {
            throw new ArgumentException(
                "The requested monitoring mode or capture-time home confirmation is unsupported.");
        }

        // Mode switches are operator-initiated and strictly serial. The permit
        // intentionally spans stop, producer pause, fenced restart and rearm so
        // no stale context or second capture restart can race the switch.
        await _captureProfileSerial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The user switch is disabled before fencing. AdvanceAsync cannot rearm during the
            // switch, and the switch leaves the runtime disarmed.
            SetUserEnabled(false);
            // The fence scope is disposed on every path below, including after a captured failure.
            // Admission must never stay fenced once the switch ends.
            IAsyncDisposable scope =
                await audioInputHost.FenceRuntimeBatchAdmissionAndDrainAsync(cancellationToken)
                    .ConfigureAwait(false);
            Exception? failure = null;
            try
            {
                // All responses stop before producers are cleared, so no response continues from a
                // candidate of the old profile.
                await Runtime.StopAllAsync().ConfigureAwait(false);
                SoundResponseCaptureProfile profile;
                lock (_fastProducerGate)
                {
                    PauseAndClearAllFastProducersLocked();
                    profile =
                        SoundResponseCaptureProfile.Create(
                            mode,
                            homePresence,
                            Interlocked.Increment(ref _captureProfileRevision));
                    // Publish from FreezeContext while the device is already fenced;
                    // this prevents the old queue from creating one more stale
                    // candidate after an effective profile change.
                    Volatile.Write(ref _pendingCaptureProfile, profile);
                }

                ResponseMonitoringCaptureAttempt attempt =
                    await audioInputHost.RestartForResponseMonitoringAsync(cancellationToken)
                        .ConfigureAwait(false);
                // The restarted capture must report the same attempt, endpoint, format hash, mode
                // and home fact as the requested profile. Otherwise the switch fails and producers
                // stay paused and cleared.
                if (!audioInputHost.TryGetSoundResponseCandidateContext(
                        out SoundResponseCandidateAdmissionContext? candidate) ||
                    candidate.CaptureAttempt != attempt.AttemptGeneration ||
                    !string.Equals(
                        candidate.InputEndpointIdentity,
                        attempt.Configuration.Device.EndpointId,
                        StringComparison.Ordinal) ||
                    !string.Equals(
                        candidate.InputFormatConfigurationHash,
                        attempt.Configuration.Device.Fingerprint.ToString(),
                        StringComparison.Ordinal) ||
                    !string.Equals(
                        candidate.MonitoringMode,
                        profile.MonitoringMode,
                        StringComparison.Ordinal) ||
                    !object.Equals(
                        candidate.HomeActivityFact,
                        profile.HomeActivityFact))
                {
                    throw new InvalidOperationException(
                        "The restarted capture did not freeze the requested profile into its exact successor context.");
                }

                // Resume only after the capture context, clock epoch, and persisted
                // profile projections have been read from the same restarted edge.
                lock (_fastProducerGate)
                {
                    // The profile becomes current only after the producer resumes on the verified
                    // successor context. ManualArmAsync then compares against the same profile the
                    // capture froze.
                    FastProducer.ResumeAfterContinuityBoundary(candidate);
                    Volatile.Write(ref _captureProfile, profile);
                }

                // Post-stop
                // candidate admission is closed by Runtime; this terminal assertion
                // records failure if the stop boundary itself could not be proven.
                if (Runtime.IsArmed)
                {
                    throw new InvalidOperationException(
                        "Capture profile changes must remain disarmed until the user manually arms again.");
                }
            }
            catch (Exception captured)
            {
                failure = captured;
            }
            if (scope is not null)
                await scope.DisposeAsync();
            if (failure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
#pragma warning disable CA1031
        catch (Exception firstFailure)
        {
            try
            {
                await Runtime.StopAllAsync().ConfigureAwait(false);
            }
            catch
            {
                // The original failure remains authoritative by contract.
            }
            lock (_fastProducerGate)
                PauseAndClearAllFastProducersLocked();
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstFailure).Throw();
        }
        finally
        {
            // The pending profile is always cleared. FreezeContext then falls back to the
            // committed profile after both success and failure.
            Volatile.Write(ref _pendingCaptureProfile, null);
            _captureProfileSerial.Release();
        }
#pragma warning restore CA1031
    }

    ValueTask ISoundResponseCaptureProfileControl.SetAsync(
        string monitoringMode,
        SoundResponseCaptureHomePresence homePresence,
        CancellationToken cancellationToken) =>
        SetCaptureProfileAsync(monitoringMode, homePresence, cancellationToken);

    /// <summary>
    /// Manual arm. Must be called from a UI gesture — this is the only path that
    /// flips Runtime.IsArmed to true. Manual arming is gated on the monitoring
    /// candidate admission being open, the current isolation generation, the
    /// current open ingress context and the confirmed capture profile; the
    /// runtime owns the remaining committed/recovery preconditions.
    /// </summary>
    public ValueTask ManualArmAsync(
        SoundResponseManualArmContext context,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();

        ArgumentNullException.ThrowIfNull(context);
        context.Validate();

        ResponseMonitoringIsolationState monitor = MonitoringOrchestrator.State;
        // Each check below throws instead of returning false. A rejected arm never reaches
        // Runtime.ManualArmAsync.
        if (!monitor.IsCandidateAdmissionOpen)
        {
            throw new InvalidOperationException(
                "Automatic response cannot arm while monitoring candidate admission is closed.");
        }

        // Both public shells
        // enter manual arming after their fast-candidate handoff.  The controller's
        // newer generation is institutional admission truth, and its exact context
        // is authoritative for profile freezing.  The sound-response profile below
        // is still required to match before the Runtime observes the candidate.
        if (context.Epoch != monitor.Epoch ||
            context.IsolationGeneration != monitor.Generation)
        {
            throw new InvalidOperationException(
                "Manual arming must use the current monitoring-isolation generation.");
        }

        // Both monitoring isolation shells enter arming only after their
        // candidate-handoff fence. The controller-level generation above is the
        // ingress truth; the bundle profile must match that exact context
        // instead of reapplying the older capture-time mode contract.
        SoundResponseCaptureProfile profile = CaptureProfile;
        // The manual arm context must exactly match the live ingress context and the committed
        // capture profile. An arm request prepared before a profile switch or a capture restart is
        // rejected.
        if (CandidateIngress.IsAdmissionPaused ||
            CandidateIngress.ActiveContext is not { } active ||
            !Matches(active, context) ||
            !string.Equals(
                context.MonitoringMode,
                profile.MonitoringMode,
                StringComparison.Ordinal) ||
            !Equals(context.HomeActivityFact, profile.HomeActivityFact))
        {
            throw new InvalidOperationException(
                "Manual arming requires the current open ingress context and confirmed capture profile.");
        }

        // The runtime owns the remaining committed/recovery preconditions. In
        // particular, an unrepaired stopping or rollback operation must reply
        // manual-stop-unsettled-reconciling instead of re-entering arming.
        return Runtime.ManualArmAsync(context, cancellationToken);
    }

    /// <summary>
    /// Replaces the caller-supplied capture context on the explicit manual edge
    /// with the recorder's current capture+persisted-guardian frame. HEAD-owned
    /// hosts use this narrow bridge instead of copying candidate/config provenance
    /// into sound-response execution models. WPF, runtime, and fast-candidate
    /// isolation remain mandatory before the immutable runtime arm.
    /// </summary>
    public async ValueTask<bool> ManualArmFromCurrentCaptureAsync(
        ISoundResponseManualArmContextProvider contexts,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(contexts);

        // Resolve the
        // context only after isolation states are edge-activated and after manual
        // arming becomes a real candidate boundary. Do not reserve an endpoint
        // release before resolution; that ordering blocked bounded resolvers.
        SoundResponseManualArmContext? current = await contexts
            .ResolveAsync(MonitoringOrchestrator.State, cancellationToken)
            .ConfigureAwait(false);
        // A null resolution means no arm was attempted. A resolved context that fails the checks
        // throws from ManualArmAsync instead of returning false.
        if (current is null)
            return false;
        await ManualArmAsync(current, cancellationToken).ConfigureAwait(false);
        // The overload receives an immutable context and fences before executing;
        // it never mutates the caller's record or substitutes a nonmatching one.
        return true;
    }

    /// <summary>
    /// Task-8 explicit Run-boundary adapter. The host callback is supplied by
    /// DataRoot/Run/Backend state owners and is never sampled in a frame timer or
    /// manual-arm hot path.
    /// </summary>
    public SoundResponseProductRuntimeSessionBridge CreateSessionBridge(
        ISoundResponseManualArmContextProvider contexts)
    {
        ArgumentNullException.ThrowIfNull(contexts);
        // The provider is session-critical, not merely a startup input: retaining
        // its only reference prevents exact canonical endpoint/format validation
        // from regressing to region/board/room-only fallback.
        Volatile.Write(ref _manualArmContexts, contexts);
        return new SoundResponseProductRuntimeSessionBridge(this, contexts);
    }

    /// <summary>
    /// A manual test is a separate runtime object and audible output path. When
    /// automatic response is armed the runtime handles it directly; otherwise the
    /// current standalone preview context is resolved first and, without one, the
    /// test is suppressed.
    /// </summary>
    public async ValueTask<SoundResponseManualTestExecutionResult> RequestManualTestAsync(
        Guid ruleId,
        int revision,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (Runtime.IsArmed)
        {
            return await Runtime.RequestManualTestAsync(ruleId, revision, cancellationToken)
                .ConfigureAwait(false);
        }

        // Standalone WPF preview owns its own fenced closed-UI isolation and cue
        // provider. When sound response is not armed, do not require this bundle's
        // candidate-ingress context (which may be absent/paused) and do not let the
        // nested manual-test fence replace that caller-owned isolation. Pass a
        // NEUTRAL current guardian context snapshot: unknown capture/config context
        // must no longer suppress preview.
        SoundResponseManualArmContext? context = await ResolveStandalonePreviewContextAsync(cancellationToken).ConfigureAwait(false);
        // Without a resolvable preview context, the test is reported as suppressed with
        // ManualSafetyRejected, and no output is attempted.
        return context is null
            ? new SoundResponseManualTestExecutionResult(false, null, null, SoundResponseSuppressionReason.ManualSafetyRejected)
            : await Runtime.RequestManualTestAsync(ruleId, revision, context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Draft preview does not require an immutable saved configuration catalog. It
    /// still never bypasses automatic-response execution: the runtime receives the
    /// same open/current carrier etiology and selects only explicit draft carriers.
    /// </summary>
    public async ValueTask<SoundResponseManualTestExecutionResult> RequestDraftPreviewAsync(
        SoundResponseDraftPreviewRequest request,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (Runtime.IsArmed)
        {
            return await Runtime.RequestDraftPreviewAsync(request, cancellationToken)
                .ConfigureAwait(false);
        }

        // Do not require this bundle's candidate-ingress context: standalone UI
        // preview owns its own fenced isolation. Preserve the supplied selected/
        // neutral candidate snapshot and reject only non-current endpoint/session/
        // epoch/isolation evidence; guardian/confirmed facts are not etiology.
        SoundResponseManualArmContext? context = await ResolveStandalonePreviewContextAsync(cancellationToken).ConfigureAwait(false);
        return context is null
            ? new SoundResponseManualTestExecutionResult(false, null, null, SoundResponseSuppressionReason.ManualSafetyRejected)
            : await Runtime.RequestDraftPreviewAsync(request, context, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask<SoundResponseManualArmContext?> ResolveStandalonePreviewContextAsync(
        CancellationToken cancellationToken)
    {
        // Closed-UI preview while automatic response is disarmed is user-authorized:
        // plan/supply creation can promote both effective objects and stale/regressed
        // policy status must not make the separate manual UI inert. The caller's
        // plan and explicit supply remain the authoritative preview selectors.
        // Admission/etiology evidence, unlike guardian policy status, still defaults
        // closed. No neutral participation is synthesized.
        if (HasRecoveryUncertainty)
            return null;
        ResponseMonitoringIsolationState monitor = MonitoringOrchestrator.State;
        ISoundResponseManualArmContextProvider? contexts =
            Volatile.Read(ref _manualArmContexts);
        if (contexts is null || !monitor.IsCandidateAdmissionOpen ||
            monitor.HasUnknownBoundary || monitor.RequiresManualMonitoringResume)
        {
            // No explicit context provider means the host did not prove institutional
            // admission. A null result mutates nothing.
            return null;
        }

        SoundResponseManualArmContext? context = await contexts.ResolveAsync(monitor, cancellationToken)
            .ConfigureAwait(false);
        // A context resolved for an older epoch or isolation generation is treated as absent, not
        // as a failure.
        if (context is null || context.Epoch != monitor.Epoch ||
            context.IsolationGeneration != monitor.Generation)
        {
            return null;
        }
        // Modal preview has no fast-candidate handoff: preserve the controller's
        // immutable manual-test/arm=none sessionState and neutral structural
        // participation. Controller generation plus current capture-profile
        // identity remain the preview boundary.
        SoundResponseCaptureProfile profile = CaptureProfile;
        if (CandidateIngress.IsAdmissionPaused ||
            CandidateIngress.ActiveContext is not { } active ||
            !Matches(active, context) ||
            !string.Equals(context.MonitoringMode, profile.MonitoringMode, StringComparison.Ordinal) ||
            !Equals(context.HomeActivityFact, profile.HomeActivityFact))
        {
            return null;
        }
        return context;
    }

    internal async ValueTask AttachWpfMonitoringIsolationAsync(
        WpfResponseMonitoringIsolationDependencies dependencies,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(dependencies);
        // Attaching is allowed once. Creation with WPF dependencies also counts as attached.
        if (_wpfIsolation is not null)
        {
            throw new InvalidOperationException(
                "A WPF monitoring-isolation bundle is already attached.");
        }
        // Attaching needs the relay as the monitoring port, so the new WPF port can be swapped in
        // behind callers already holding the relay.
        if (MonitoringIsolationPort is not SoundResponseMonitoringIsolationPortRelay relay)
        {
            throw new InvalidOperationException(
                "AttachWpfMonitoringIsolation requires construction with SoundResponseMonitoringIsolationPortRelay.");
        }

        IResponseMonitoringCandidateContextProvider inputContexts =
            dependencies.CandidateContextProvider ??
            new RealtimeAudioInputHostSoundResponseContextProvider(
                dependencies.AudioInputHost,
                ResponseInputSessionId);
        var deferredContexts = new DeferredFastCandidateContextProvider(inputContexts);
        WpfResponseMonitoringIsolationBundle attached =
            WpfResponseMonitoringIsolationBundle.Create(
                dependencies.AudioInputHost,
                dependencies.MonitoringRuntime,
                dependencies.EventClassificationWorker,
                CandidateIngress,
                dependencies.CreateMonitoringSessionStartRequest,
                ResponseInputSessionId,
                deferredContexts,
                dependencies.AudioInputFleet,
                dependencies.SecondaryMonitoringRuntimes);
        try
        {
            // The fields are assigned only after the relay accepts the port. On failure, the newly
            // created bundle is disposed and the previous state stays unchanged.
            await relay.AttachAsync(attached.Port, cancellationToken).ConfigureAwait(false);
            _deferredFastContexts = deferredContexts;
            _wpfIsolation = attached;
            _wpfAudioInputHost = dependencies.AudioInputHost;
            Volatile.Write(ref _monitoringRuntime, dependencies.MonitoringRuntime);
            Volatile.Write(ref _secondaryMonitoringRuntimes,
                dependencies.SecondaryMonitoringRuntimes);
        }
        catch
        {
            await attached.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal bool RequiresCandidateAdmissionRebuild()
    {
        if (Volatile.Read(ref _disposeStarted) != 0 ||
            _wpfIsolation is null ||
            _wpfAudioInputHost is not { } host)
        {
            return false;
        }
        // A rebuild is needed when ingress is paused, has no context, or the host has no candidate
        // context. A disposed bundle or one without WPF isolation never asks for a rebuild.
        return CandidateIngress.IsAdmissionPaused ||
            CandidateIngress.ActiveContext is null ||
            !host.TryGetSoundResponseCandidateContext(out _);
    }

    // REQUIRED_CAPTURE_LIFECYCLE_CLOSURE: this WPF-only init is the sole
    // publisher allowed to move public candidate ingress from the init/fence
    // closed state to open. It uses the exact persisted profile and must be
    // followed by the controller's one edge synchronization. HEAD Runtime bridge reuses it after opening the recorder audio gate.
    internal async ValueTask BootstrapVerifiedWpfCandidateAdmissionAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        WpfResponseMonitoringIsolationBundle attached = _wpfIsolation ??
            throw new InvalidOperationException(
                "Candidate admission bootstrap requires the concrete WPF monitoring-isolation port.");
        RealtimeAudioInputHost audioInputHost = _wpfAudioInputHost ??
            throw new InvalidOperationException(
                "Candidate admission bootstrap requires the real WPF audio-input host.");

        ResponseMonitoringIsolationState initial = MonitoringOrchestrator.State;
        // Bootstrap requires every admission flag open and no fence or unknown boundary. It then
        // closes only candidate admission before restarting the microphone.
        if (initial.HasUnknownBoundary ||
            initial.IsRuntimeFenced ||
            initial.RequiresManualMonitoringResume ||
            !initial.IsCandidateAdmissionOpen
            ||
            !initial.IsNewEventAdmissionOpen ||
            !initial.IsLiveClassificationAdmissionOpen)
        {
            throw new InvalidOperationException(
                "A clean open monitoring-isolation state is required before candidate admission can be initialized.");
        }

        // Close only candidate admission at the boundary; every other state
        // flag of the clean open state is retained.
        ResponseMonitoringIsolationState closedBoundary =
            initial with { IsCandidateAdmissionOpen = false };
        await attached.Port.ApplyAsync(
            new ResponseIsolationTransition(closedBoundary, [
                ResponseIsolationAction.PauseResponseCandidates
            ]),
            cancellationToken).ConfigureAwait(false);
        ResponseMonitoringCaptureAttempt attempt =
            await audioInputHost.RestartForResponseMonitoringAsync(cancellationToken)
                .ConfigureAwait(false);
        // The successor context must share the initial epoch and carry exactly this restart's
        // attempt, continuity generation, endpoint and format hash.
        if (!audioInputHost.TryGetSoundResponseCandidateContext(
                out SoundResponseCandidateAdmissionContext? supplied) ||
            supplied.Epoch != initial.Epoch ||
            supplied.CaptureAttempt != attempt.AttemptGeneration ||
            supplied.ContinuityEpoch != attempt.ContinuityGeneration ||
            !string.Equals(
                supplied.InputEndpointIdentity,
                attempt.Configuration.Device.EndpointId,
                StringComparison.Ordinal) ||
            !string.Equals(
                supplied.InputFormatConfigurationHash,
                attempt.Configuration.Device.Fingerprint.ToString(),
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The restarted microphone did not publish the exact candidate-admission successor context.");
        }

        // Ingress reopens only through the orchestrator's synchronization. The check afterwards
        // requires that exact supplied context instance to be the active one.
        await MonitoringOrchestrator.SynchronizePortAsync(cancellationToken)
            .ConfigureAwait(false);
        ResponseMonitoringIsolationState synchronized = MonitoringOrchestrator.State;
        if (!synchronized.IsCandidateAdmissionOpen ||
            synchronized.HasUnknownBoundary ||
            !attached.Candidates.IsOpen ||
            CandidateIngress.IsAdmissionPaused ||
            CandidateIngress.ActiveContext != supplied)
        {
            throw new InvalidOperationException(
                "The verified microphone successor did not reopen the complete candidate-admission path.");
        }
    }

    // The recorder bootstrap retains host lifetime, but configuration task
    // times out only observe Runtime.AdvanceAsync. User switches use that same
    // side-effect-free generation token and remove their shell wrapper before
    // any ordinary rearm or stop assertion may run.
    public async ValueTask AdvanceAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // Expiry and isolation advance run on every call, even when the user switch is off.
        await Runtime.ExpireSemanticConfirmationsAsync(cancellationToken).ConfigureAwait(false);
        await Runtime.AdvanceIsolationAsync(cancellationToken).ConfigureAwait(false);
        // The generation is read before any await. A toggle of the switch during the resolve or
        // status calls then cancels this rearm.
        long desiredGeneration = Interlocked.Read(ref _userSwitchGeneration);
        if (!IsUserEnabled)
            return;

        // UI_SWITCH_RECEIPT_RUN_FENCE_OWNER_B: this side-effect-free advance
        // receiver only consumes the exact apply-owned qualifier. It must never
        // sample a Project session current or manufacture a context from the
        // running session. The apply-time real WPF authority remains the same
        // object, queue, program epoch, lease, and session fence snapshot.
        if (HasRecoveryUncertainty)
            await RecoverAfterVerifiedWpfContinuityAsync(cancellationToken).ConfigureAwait(false);
        ResponseMonitoringIsolationState monitor = MonitoringOrchestrator.State;
        ISoundResponseManualArmContextProvider? contexts =
            Volatile.Read(ref _manualArmContexts);
        if (contexts is null ||
            monitor.HasUnknownBoundary ||
            !monitor.IsCandidateAdmissionOpen)
        {
            return;
        }

        SoundResponseManualArmContext? context = await contexts.ResolveAsync(monitor, cancellationToken)
            .ConfigureAwait(false);
        if (context is null)
            return;
        // An already armed runtime for this context needs no rearm, and running operations block
        // rearming.
        if (Runtime.IsArmedFor(context))
            return;
        var status =
            await Runtime.GetStatusSnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (status.CurrentOperations.Count != 0)
            return;
        if (!IsUserEnabled || desiredGeneration != Interlocked.Read(ref _userSwitchGeneration))
            return;
        await ManualArmAsync(context, cancellationToken).ConfigureAwait(false);
        // If the switch changed while arming was in flight, the arm just made is stopped again.
        // The latest user intent wins.
        if (!IsUserEnabled || desiredGeneration != Interlocked.Read(ref _userSwitchGeneration))
            await Runtime.StopAllAsync(SoundResponseStopReason.UserStop).ConfigureAwait(false);
    }

    public ValueTask StopAllAsync(
        SoundResponseStopReason reason = SoundResponseStopReason.UserStop,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        // After the
        // ordinary runtime stop returns Stopped/NothingToStop, the composition
        // owner converges that settled result into the user + monitor mutual fence.
        // Admission fault/bootstrap failures remain exploding aggregates.
        SetUserEnabled(false);
        return Runtime.StopAllAsync(reason);
    }

    public SoundResponseRuntimeStatusSnapshot ProjectPresentationStatus(
        SoundResponseRuntimeStatusSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The presentation shows the user switch as the armed state, not the runtime's own armed
        // flag.
        return snapshot with { IsArmed = IsUserEnabled };
    }

    internal void SetUserEnabled(bool isEnabled)
    {
        // USER_SWITCH_HARD_CROSS_FENCE_COMPLETION_TOKEN: one generation tears down
        // any overlapping wrapper consumer even during the controller's legal
        // Apply SubmissionNotDurable fire-and-forget window.
        Interlocked.Increment(ref _userSwitchGeneration);
        Volatile.Write(ref _userEnabled, isEnabled ? 1 : 0);
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange makes disposal run once. A second or concurrent call returns at once without
        // waiting for the first to finish.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
            return;
        // The user switch is turned off first. An AdvanceAsync already in flight then sees a
        // changed generation and does not rearm while teardown proceeds.
        SetUserEnabled(false);
        Exception? firstFailure = null;
        // The serial semaphore is disposed before the runtime. A profile switch still waiting on
        // it fails with ObjectDisposedException rather than starting a restart during teardown.
        _captureProfileSerial.Dispose();
        // The runtime is disposed before the contamination pieces, the WPF isolation and the
        // WASAPI adapters it uses. It must stop rendering before its render sources and broker go
        // away.
        firstFailure = await CaptureFailureAsync(
            firstFailure, async () => await Runtime.DisposeAsync().ConfigureAwait(false)).ConfigureAwait(false);
        firstFailure = await CaptureFailureAsync(
            firstFailure,
            async () =>
            {
                if (_contaminationSubscriptions is not null)
                    await _contaminationSubscriptions.DisposeAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
        firstFailure = await CaptureFailureAsync(
            firstFailure,
            async () =>
            {
                if (_contaminationWorker is not null)
                    await _contaminationWorker.DisposeAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
        if (_wpfIsolation is not null)
        {
            firstFailure = await CaptureFailureAsync(
                firstFailure, async () => await _wpfIsolation.DisposeAsync().ConfigureAwait(false)).ConfigureAwait(false);
        }
        // WASAPI resources go last because the runtime and the isolation bundle were built over
        // them.
        firstFailure = await CaptureFailureAsync(
            firstFailure, async () => await _wasapi.DisposeAsync().ConfigureAwait(false)).ConfigureAwait(false);
        // Rethrow through ExceptionDispatchInfo to keep the first failure's original stack trace.
        // Every step has already been attempted by this point.
        if (firstFailure is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstFailure).Throw();
    }

    /// <summary>
    /// Wraps the isolation port's context provider and remembers the last validated context it
    /// resolved. The fast path can then publish that context under the producer gate, not on the
    /// resolver's thread. A null resolution leaves the previously remembered context in place.
    /// </summary>
    private sealed class DeferredFastCandidateContextProvider :
        IResponseMonitoringCandidateContextProvider
    {
        private readonly IResponseMonitoringCandidateContextProvider _inner;
        private SoundResponseCandidateAdmissionContext? _latest;

        public DeferredFastCandidateContextProvider(
            IResponseMonitoringCandidateContextProvider inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public async ValueTask<SoundResponseCandidateAdmissionContext?> ResolveAsync(
            ResponseMonitoringIsolationState state,
            ResponseMonitoringSessionResume sessionResume,
            CancellationToken cancellationToken = default)
        {
            SoundResponseCandidateAdmissionContext? resolved =
                await _inner.ResolveAsync(state, sessionResume, cancellationToken)
                    .ConfigureAwait(false);
            if (resolved is not null)
            {
                // Validate runs before the value is stored, so only contexts that passed
                // validation can reach TakeLatest.
                resolved.Validate();
                Volatile.Write(ref _latest, resolved);
            }
            return resolved;
        }

        public SoundResponseCandidateAdmissionContext? TakeLatest() =>
            Interlocked.Exchange(ref _latest, null);
    }

    /// <summary>
    /// Must be called with _fastProducerGate held. It consumes the latest context recorded by the
    /// deferred provider at most once, because TakeLatest swaps the value to null. A context older
    /// than the producer's current one is discarded and not reapplied.
    /// </summary>
    private void ApplyDeferredFastContextIfAny()
    {
        if (_deferredFastContexts?.TakeLatest() is not { } context)
            return;
        FastDspSoundResponseCandidateProducer producer =
            GetOrCreateFastProducerLocked(context.InputEndpointIdentity, _fastDspRules);
        if (IsOlderThan(context, producer.ActiveContext))
            return;
        producer.SetActiveContext(context);
        // Only the primary endpoint's producer becomes FastProducer. Producers for auxiliary
        // endpoints stay reachable only through their lanes.
        if (string.Equals(
                CandidateIngress.PrimaryEndpointIdentity,
                context.InputEndpointIdentity,
                StringComparison.Ordinal))
            FastProducer = producer;
    }

    private FastDspSoundResponseCandidateProducer GetOrCreateFastProducerLocked(
        string endpointIdentity,
        TriggerRuleSet rules)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        ArgumentNullException.ThrowIfNull(rules);
        // The cached producer is reused only when the rule set is the same instance. Equality on a
        // record or object compares whatever Equals the TriggerRuleSet type defines. A different
        // rule set replaces the lane's producer rather than mutating it.
        if (_fastProducerLanes.TryGetValue(endpointIdentity, out FastProducerLane lane) &&
            lane.Rules == rules)
        {
            return lane.Producer;
        }
        // Preserve the newest advisory context across a conservative producer cut.
        // Any committed context generation remains authoritative if it has already
        // advanced; only this unpublished seed continuity crosses the new owner.
        SoundResponseCandidateAdmissionContext? seedContext = lane?.Producer.ActiveContext;
        lane?.Producer.ClearLocalState();
        var producer = new FastDspSoundResponseCandidateProducer(rules, CandidateIngress);
        // If the old lane had no context, fall back to the ingress cache for this endpoint. A
        // brand-new producer then still starts with the last published context when one exists.
        if (seedContext is null)
            CandidateIngress.TryGetActiveContext(endpointIdentity, out seedContext);
        if (seedContext is not null)
            producer.SetActiveContext(seedContext);
        // Overwriting the lane makes the new producer the only owner for this endpoint. The old
        // instance is only cleared here. Callers decide whether FastProducer is repointed.
        _fastProducerLanes[endpointIdentity] = new FastProducerLane(rules, producer);
        return producer;
    }

    private void PauseAndClearAllFastProducersLocked()
    {
        // Admission is paused before producers are cleared. This stops a concurrent Process call
        // from admitting a candidate built on the context being torn down.
        CandidateIngress.PauseAdmission();
        var producers = new HashSet<FastDspSoundResponseCandidateProducer>(
            ReferenceEqualityComparer.Instance)
        {
            // Explicit startup cleanup may arrive only through ProcessFast, while
            // ingress ownership is published by the singular multi-endpoint WPF
            // factory. Never infer clearability from either signal alone.
            FastProducer
        };
        // Reference equality is used so FastProducer is cleared exactly once, even when it is also
        // stored in a lane. It is still cleared when it belongs to no lane, as with the producer
        // built at startup.
        producers.UnionWith(_fastProducerLanes.Values.Select(static lane => lane.Producer));
        foreach (FastDspSoundResponseCandidateProducer producer in producers)
            producer.ClearLocalState();
        // The ingress contexts are cleared last, after every producer's local state. Without this,
        // GetOrCreateFastProducerLocked could reseed a new producer from a stale cached context.
        CandidateIngress.Clear();
    }

    /// <summary>
    /// Returns true only when both contexts share the same epoch and endpoint and the candidate's
    /// capture coordinates are strictly lower. Compare capture attempt first, then continuity
    /// epoch. For example, with the same epoch and endpoint, attempt 3 with continuity 0 is not
    /// older than attempt 2 with continuity 5, but attempt 3 with continuity 1 is older than
    /// attempt 3 with continuity 2. A null current context, a different epoch or a different
    /// endpoint never counts as older, so those replacements are always applied.
    /// </summary>
    internal static bool IsOlderThan(
        SoundResponseCandidateAdmissionContext candidate,
        SoundResponseCandidateAdmissionContext? current)
    {
        // Capture attempt, not producer object/session, is the authority: every
        // context replacement, including fenced continuance, advances it without
        // manufacturing sampling progress. The race must compare every identity
        // field. A newer input session is never older merely because its input or
        // continuity counter begins at zero; reject only explicitly older capture
        // coordinates within the same current epoch/current input.
        return current is not null &&
            candidate.Epoch == current.Epoch &&
            string.Equals(
                candidate.InputEndpointIdentity,
                current.InputEndpointIdentity,
                StringComparison.Ordinal) &&
            (candidate.CaptureAttempt < current.CaptureAttempt ||
             (candidate.CaptureAttempt == current.CaptureAttempt &&
              candidate.ContinuityEpoch < current.ContinuityEpoch));
    }

    /// <summary>
    /// Every identity field must match exactly: epoch, capture attempt, continuity epoch, endpoint,
    /// format hash, mode and home fact. Arming against any earlier context of the same device is
    /// therefore rejected.
    /// </summary>
    private static bool Matches(
        SoundResponseCandidateAdmissionContext active,
        SoundResponseManualArmContext context) =>
        active.Epoch == context.Epoch &&
        active.CaptureAttempt == context.CaptureAttempt &&
        active.ContinuityEpoch == context.ContinuityEpoch &&
        string.Equals(
            active.InputEndpointIdentity,
            context.InputEndpointIdentity,
            StringComparison.Ordinal) &&
        string.Equals(
            active.InputFormatConfigurationHash,
            context.InputFormatConfigurationHash,
            StringComparison.Ordinal) &&
        string.Equals(
            active.MonitoringMode,
            context.MonitoringMode,
            StringComparison.Ordinal) &&
        Equals(active.HomeActivityFact, context.HomeActivityFact);

    /// <summary>
    /// Runs one disposal step and keeps only the first exception seen. Later failures are
    /// swallowed, so one failing resource never prevents the remaining ones from being disposed.
    /// </summary>
    private static async ValueTask<Exception?> CaptureFailureAsync(
        Exception? firstFailure,
        Func<ValueTask> operation)
    {
        try
        {
            await operation().ConfigureAwait(false);
            return firstFailure;
        }
#pragma warning disable CA1031 // preserve the first failure while still disposing subsequent resources.
        catch (Exception failure)
        {
            return firstFailure ?? failure;
        }
#pragma warning restore CA1031
    }

    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeStarted) != 0, this);

    private sealed record FastProducerLane(
        TriggerRuleSet Rules,
        FastDspSoundResponseCandidateProducer Producer);
}
