/*
 * Runs one armed sound response end to end under each monitoring policy. It persists a rule,
 * builds the candidate ingress and isolation port around a fake microphone (Capture) and playback
 * side (Output), and grants the automation feature for an hour. It then reproduces the bundle's
 * bootstrap and arms using the context the ingress reports. It submits a fast candidate and
 * processes it so one render starts, completes that render and polls until the runtime is idle.
 * Advancing isolation should then leave candidate admission open again with no unknown boundary.
 * Capture's attempt and continuity counters tie the contexts together, so arm, candidate window
 * and capture must describe the same attempt.
 */
using ValdeNo.Adapters.Sqlite;
using ValdeNo.App.Wpf.SoundResponse;
using ValdeNo.Application.Membership;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Candidates;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Rendering;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Time;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Tests.Application;

/// <summary>
/// One automatic response through the monitoring isolation as SoundResponseProductRuntimeBundle
/// joins it: the isolation controller and orchestrator over the WPF isolation port (its source is
/// linked into this project), the runtime service over the SQLite store, candidate admission
/// bootstrapped as the bundle does before the user arms.
/// </summary>
public sealed class SoundResponseIsolationTests : IDisposable
{
    /// <summary>
    /// The speaker id appears in the rule, the endpoint resolution and every render result, and
    /// they must match.
    /// </summary>
    private const string Speaker = "speaker-1";
    private const string Microphone = "microphone-1";
    /// <summary>
    /// xUnit creates a new instance for each test case, so each policy gets its own temporary
    /// database.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("valdeno-response-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make the
        // recursive delete fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    [Theory]
    [InlineData(SoundResponseMonitoringPolicy.ContinueAndMark)]
    [InlineData(SoundResponseMonitoringPolicy.PauseNewEvents)]
    [InlineData(SoundResponseMonitoringPolicy.PauseMonitoring)]
    public async Task Armed_response_plays_and_monitoring_reopens(SoundResponseMonitoringPolicy policy)
    {
        // All parts share this one clock adapter, so epochs and timestamps in contexts, windows
        // and results agree.
        var clock = new SoundResponseClockAdapter(new SystemClock());
        await using var repository = new SqliteMonitoringRepository(Path.Combine(_directory, "monitoring.sqlite3"));
        await repository.InitializeAsync();
        // The rule is saved through the configuration service first; the runtime loads it later
        // through the persisted catalog over the same repository.
        var created = await new SoundResponseConfigurationService(repository, () => clock.UtcNow).CreateAsync(Rule(policy));
        Assert.True(created.Succeeded, created.StatusText);

        // Capture is given the clock's epoch, so the admission contexts it resolves use the same
        // epoch as candidate windows stamped from the clock.
        var capture = new Capture(clock.Epoch);
        using var ingress = new SoundResponseCandidateIngress();
        using var candidates = new SoundResponseCandidateIngressMonitoringAdmission(ingress, capture);
        // Capture fills three of the port's microphone-side roles, and event classification
        // admission is the unavailable variant.
        await using var port = new WpfResponseMonitoringIsolationPort(
            capture, capture, new UnavailableEventClassificationMonitoringAdmission(), capture, candidates,
            new ResponseMonitoringIncomingInputMark());
        // The same session id goes to the isolation controller and, as text, into the manual arm
        // context.
        var inputSessionId = MonitoringSessionId.New();
        var orchestrator = new ResponseMonitoringIsolationOrchestrator(
            new ResponseMonitoringIsolationController(inputSessionId, clock.Epoch), port);
        // Without the automation feature granted for the coming hour the coordinator's gate would
        // not allow the feature.
        var gate = new MutableProductFeatureGate();
        gate.Replace([ProductFeatures.SoundResponseAutomation], DateTimeOffset.UtcNow.AddHours(1));
        var output = new Output(clock);
        // Output stands in for the asset, endpoint, render-source and render-broker providers, and
        // the orchestrator is the runtime's way into isolation.
        await using var runtime = await SoundResponseRuntimeService.CreateAsync(
            daily => new SoundResponseRuleEngine(new ResponseIsolationController(), clock, new GuidSoundResponseIdGenerator(), daily),
            new SoundResponseCoordinator(0, gate), clock, repository,
            new PersistedSoundResponseConfigurationCatalog(repository, 999, 999),
            output, output, output, output, orchestrator, repository);
        await runtime.StartupRecoverAsync();

        // Candidate admission bootstrap: only candidates close, the microphone restarts, and the
        // orchestrator's synchronization must reopen them on the new capture.
        var initial = orchestrator.State;
        // The transition goes to the port directly rather than through the orchestrator, so only
        // the port side sees candidate admission closed.
        await port.ApplyAsync(new ResponseIsolationTransition(
            initial with { IsCandidateAdmissionOpen = false }, [ResponseIsolationAction.PauseResponseCandidates]));
        // Bumps the capture attempt from 1 to 2, so a context resolved from here on differs from
        // the one before the restart.
        capture.Restart();
        await orchestrator.SynchronizePortAsync();
        Assert.True(candidates.IsOpen);
        // This context reflects the restarted capture, and its fields feed both the arm context
        // and the candidate window so that they match.
        var context = Assert.IsType<SoundResponseCandidateAdmissionContext>(ingress.ActiveContext);

        // Arming ties the response to the current capture attempt, continuity, session id and
        // isolation generation.
        await runtime.ManualArmAsync(new SoundResponseManualArmContext(
            context.Epoch, context.CaptureAttempt, context.ContinuityEpoch, context.InputEndpointIdentity,
            context.InputFormatConfigurationHash, context.MonitoringMode, inputSessionId.Value.ToString(),
            orchestrator.State.Generation));
        // The window starts and ends at the same instant.
        var at = clock.Now;
        // The fast DSP candidate kind matches the rule's only trigger path.
        Assert.True(runtime.TrySubmit(new FastDspSoundResponseCandidate(
            "fast:1", 1, "v1", "Onset", 80, 1, new Dictionary<string, string>(),
            new SoundResponseCandidateWindow(
                context.Epoch, at, at, context.CaptureAttempt, context.ContinuityEpoch,
                context.InputEndpointIdentity, context.InputFormatConfigurationHash, context.MonitoringMode),
            SoundResponseFastEventKind.LoudnessEventStarted, "level")).WasAccepted);
        // Submission only queues the candidate; this call processes it, and afterwards exactly one
        // render has been started.
        Assert.True(await runtime.ProcessNextAsync());

        Assert.Equal(1, output.Starts);
        // While the render is in progress the isolation boundary must still be known.
        Assert.False(orchestrator.State.HasUnknownBoundary);
        // Resolving the completion lets the runtime finish the operation; continuations run
        // asynchronously, so the runtime reacts off this thread.
        output.Complete();
        var status = await runtime.GetStatusSnapshotAsync();
        // The runtime settles the operation asynchronously, so the status is polled up to 500
        // times at 10 ms, about 5 s, until no operation is current.
        for (var wait = 0; status.CurrentOperations.Count != 0 && wait < 500; wait++)
        {
            await Task.Delay(10);
            status = await runtime.GetStatusSnapshotAsync();
        }

        Assert.Equal(SoundResponseOperationState.Completed, status.LastOperation.State);

        // Once playback has completed, advancing isolation must leave the orchestrator's state and
        // the ingress admission both open.
        await runtime.AdvanceIsolationAsync();
        Assert.False(orchestrator.State.HasUnknownBoundary);
        Assert.True(orchestrator.State.IsCandidateAdmissionOpen);
        Assert.True(candidates.IsOpen);
    }

    /// <summary>
    /// The rule triggers on fast DSP at 70 dBA and plays the asset once on the speaker under the
    /// given policy; its confirmed endpoint matches what Output resolves, and pause-monitoring
    /// resumes automatically.
    /// </summary>
    private static SoundResponseRuleDraft Rule(SoundResponseMonitoringPolicy policy) =>
        new("loud", true, 1, "v2",
            new SoundResponseTriggerDefinition(
                new HashSet<SoundResponseTriggerPath> { SoundResponseTriggerPath.FastDsp },
                MinimumLoudnessDba: 70),
            new SoundResponseActionDefinition(
                "asset-1", Speaker, 0.5, SoundResponsePlaybackMode.Once, null, null,
                TimeSpan.Zero, TimeSpan.FromSeconds(30), policy, SoundResponseConcurrencyPolicy.SingleByPriority)
            {
                LastConfirmedOutputEndpoint = new SoundResponseConfirmedEndpoint(Speaker, "format-1"),
                PauseMonitoringResumePolicy = SoundResponsePauseMonitoringResumePolicy.ResumeAutomatically
            });

    /// <summary>The microphone side the port drives: fence, session, live classification and capture identity.</summary>
    private sealed class Capture(MonotonicEpochId epoch) :
        IResponseMonitoringRuntimeFence, IResponseMonitoringSessionIsolationAdapter,
        IResponseMonitoringLiveClassificationAdmission, IResponseMonitoringCandidateContextProvider, IAsyncDisposable
    {
        /// <summary>
        /// Both counters start at 1; Restart and ResumeInNewSessionAsync raise the attempt,
        /// AdvanceResponseContinuityAsync raises continuity, and ResolveAsync reports their current
        /// values.
        /// </summary>
        private long _attempt = 1;
        private long _continuity = 1;

        public void Restart() => _attempt++;

        /// <summary>
        /// The fence hands back the Capture itself, whose DisposeAsync does nothing, so fencing and
        /// releasing have no effect here.
        /// </summary>
        public ValueTask<IAsyncDisposable> FenceAndDrainAsync(CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<IAsyncDisposable>(this);

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public ValueTask SetNewEventAdmissionAsync(bool isOpen, CancellationToken cancellationToken = default) =>
            ValueTask.CompletedTask;

        public ValueTask PauseMonitoringAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        /// <summary>
        /// Resuming restarts capture and reports a new session with the state's epoch and
        /// generation and the raised attempt.
        /// </summary>
        public ValueTask<ResponseMonitoringSessionResume> ResumeInNewSessionAsync(
            ResponseMonitoringIsolationState state, CancellationToken cancellationToken = default)
        {
            Restart();
            return ValueTask.FromResult(new ResponseMonitoringSessionResume(
                MonitoringSessionId.New(),
                new ResponseMonitoringCaptureContinuity(state.Epoch, state.Generation, _attempt, _continuity, MonotonicTimestamp.Zero)));
        }

        public ValueTask AdvanceResponseContinuityAsync(CancellationToken cancellationToken = default)
        {
            _continuity++;
            return ValueTask.CompletedTask;
        }

        public ValueTask SetLiveClassificationAdmissionAsync(bool isOpen, CancellationToken cancellationToken = default) =>
            ValueTask.CompletedTask;

        /// <summary>
        /// Ignores the state and resume arguments; only attempt and continuity vary between calls,
        /// while microphone, format hash and mode stay fixed.
        /// </summary>
        public ValueTask<SoundResponseCandidateAdmissionContext?> ResolveAsync(
            ResponseMonitoringIsolationState state, ResponseMonitoringSessionResume? sessionResume,
            CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<SoundResponseCandidateAdmissionContext?>(
                new(epoch, _attempt, _continuity, Microphone, "pcm16-48k", "daily"));
    }

    /// <summary>The playback side the runtime drives: one asset, one speaker, and a render that the test completes.</summary>
    private sealed class Output(ISoundResponseClock clock) :
        ISoundResponseRuntimeAssetSnapshotProvider, ISoundResponseRuntimeEndpointProvider,
        ISoundResponseRenderSourceFactory, ISoundResponseRenderBroker, ISoundResponseFrozenAsset, ISoundResponseRenderSource,
        ISoundResponseRenderHandle
    {
        /// <summary>
        /// Continuations run asynchronously, so Complete never runs the runtime's completion
        /// handling inline.
        /// </summary>
        private readonly TaskCompletionSource<SoundResponseRenderResult> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set by StartAsync; OperationId and Result dereference it, so neither may be used before
        /// a render starts.
        /// </summary>
        private SoundResponseRenderRequest? _request;

        /// <summary>
        /// Counts StartAsync calls, one for each render the runtime begins.
        /// </summary>
        public int Starts { get; private set; }

        public Guid? AssetId => null;
        public int? Revision => null;
        public string GeneratorVersion => "white-noise-v1";
        public string AssetIdentity => "asset-1";
        public string ContentFingerprint { get; } = "generated:" + new string('a', 64);
        public Guid OperationId => _request!.OperationId;
        /// <summary>
        /// Each read builds an already finished RenderAccepted result, so first data counts as
        /// submitted right away; only Completion waits for the test.
        /// </summary>
        public Task<SoundResponseRenderResult> FirstDataSubmitted => Task.FromResult(Result(SoundResponseRenderResultKind.RenderAccepted));
        public Task<SoundResponseRenderResult> Completion => _completion.Task;

        /// <summary>
        /// SetResult throws if called a second time, so each Output supports a single completion.
        /// </summary>
        public void Complete() => _completion.SetResult(Result(SoundResponseRenderResultKind.Completed));

        /// <summary>
        /// Output is its own frozen asset, render source and handle, so each freeze and create call
        /// returns this instance.
        /// </summary>
        public ValueTask<ISoundResponseFrozenAsset> FreezeAsync(string assetIdentity, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<ISoundResponseFrozenAsset>(this);

        public ValueTask<SoundResponseRandomAssetFreezeResult> FreezeRandomFromLibraryAsync(CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(SoundResponseRandomAssetFreezeResult.FromFrozen(this));

        /// <summary>
        /// Always resolves the speaker with format-1, which matches the rule's last confirmed
        /// endpoint.
        /// </summary>
        public ValueTask<SoundResponseRuntimeEndpointSnapshot> ResolveAsync(
            SoundResponseActionDefinition action, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(new SoundResponseRuntimeEndpointSnapshot(
                new SoundResponseEndpointResolution(SoundResponseOutputEndpointSelectionMode.SpecificEndpoint, Speaker, Speaker, "format-1"),
                0, Speaker));

        /// <summary>
        /// The endpoint is always reported as current, so it is never seen as stale.
        /// </summary>
        public ValueTask<bool> IsCurrentAsync(SoundResponseRuntimeEndpointSnapshot snapshot, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(true);

        public ValueTask<ISoundResponseRenderSource> CreateAsync(ISoundResponseFrozenAsset asset, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<ISoundResponseRenderSource>(this);

        /// <summary>
        /// Keeps the request so later results carry its operation and render leg ids.
        /// </summary>
        public ValueTask<SoundResponseRenderStartResult> StartAsync(SoundResponseRenderRequest request, CancellationToken cancellationToken = default)
        {
            _request = request;
            Starts++;
            return ValueTask.FromResult(new SoundResponseRenderStartResult(Result(SoundResponseRenderResultKind.RenderAccepted), this));
        }

        public ValueTask StopAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        public ValueTask StopAllAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public void Dispose()
        {
        }

        /// <summary>
        /// Stamps a result with the clock's epoch, monotonic and UTC times, the request's ids and
        /// the kind's name as text.
        /// </summary>
        private SoundResponseRenderResult Result(SoundResponseRenderResultKind kind) =>
            new(kind, _request!.OperationId, Speaker, clock.Epoch, clock.Now, clock.UtcNow, kind.ToString())
            {
                RenderLegId = _request.RenderLegId
            };
    }
}
