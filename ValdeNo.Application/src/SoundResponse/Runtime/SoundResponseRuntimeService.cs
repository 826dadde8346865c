/*
 * Runs sound-response automation from detected candidates to rendered output and durable audit
 * rows. TrySubmit stamps each candidate with the current arm generation and puts it on a bounded
 * channel, and ProcessNextAsync takes items one at a time. Each item goes to the rule engine for
 * evaluation, the coordinator admits the resulting operations, and PrepareUnderGateAsync freezes
 * assets, resolves endpoints, writes the durable prepare row and sets up ledger and isolation
 * state before legs open through the render broker. Arming, preparing, opening, render callbacks,
 * stopping and recovery wait on the single-permit semaphore _serial, and each holder checks
 * _generation, the arm and _entries so that work from an older generation is dropped or stopped.
 * When output can't be closed cleanly, the operation is retained for recovery and _recoveryUnknown
 * blocks arming and manual tests until RecoverForNewEpochAsync clears it.
 */
using System.Threading.Channels;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;
using PersistRecord = ValdeNo.Application.SoundResponse.Persistence;

namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>
/// Owns the real-time automation queue, durable prepare/stop orchestration, and the selected output legs.
/// One internal async gate preserves prepare-before-open and close-before-continue ordering.
/// </summary>
public sealed partial class SoundResponseRuntimeService : IAsyncDisposable {
    private readonly SoundResponseRuleEngine _engine;
    private readonly SoundResponseCoordinator _coordinator;
    private readonly ISoundResponseClock _clock;
    private readonly PersistRecord.ISoundResponsePersistenceRepository _repository;
    private readonly ISoundResponseRuntimeRuleSnapshotProvider _rules;
    private readonly ISoundResponseRuntimeAssetSnapshotProvider _assets;
    private readonly ISoundResponseRuntimeEndpointProvider _endpoints;
    private readonly Rendering.ISoundResponseRenderSourceFactory _sources;
    private readonly Rendering.ISoundResponseRenderBroker _broker;
    /// <summary>
    /// DisposeAsync disposes the broker only when this is true; otherwise the broker's lifetime
    /// stays with whoever passed it in.
    /// </summary>
    private readonly bool _ownsRenderBroker;
    private readonly Isolation.ResponseMonitoringIsolationOrchestrator _monitoring;
    /// <summary>
    /// Optional. When it is null, any operation that carries a DailyLimitKey is suppressed with
    /// DailyLimitUnavailable before anything durable is written.
    /// </summary>
    private readonly ISoundResponseDailyLimitLedger? _ledger;
    private readonly SoundResponseRuntimeOptions _options;
    /// <summary>
    /// Bounded candidate queue: TrySubmit writes from any thread, ProcessNextAsync reads, and
    /// DrainQueue empties it under the gate whenever the arm changes.
    /// </summary>
    private readonly Channel<QueuedCandidate> _queue;
    private readonly BoundedCoalescingDispatcher<SoundResponseRuntimeStatusSnapshot> _statusEvents;
    /// <summary>
    /// The gate. Its one permit is not reentrant, so every *UnderGate method assumes the caller
    /// already holds it and must never wait on it again; public methods that need a full stop call
    /// StopAllAsync before taking the gate.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Operations that passed the durable prepare and still own in-process output, assets or
    /// isolation state, keyed by OperationId. Removing an entry gives up that ownership;
    /// _liveEntryCount mirrors its count for readers outside the gate.
    /// </summary>
    private readonly Dictionary<Guid, Entry> _entries = [];
    /// <summary>
    /// Suppression facts cached per OperationId, so repeated suppression audits for one operation
    /// reuse the first reason, times and audit id. The queue below keeps FIFO order and caps the
    /// cache at 256 entries.
    /// </summary>
    private readonly Dictionary<Guid, SuppressionFact> _suppressionFacts = [];
    private readonly Queue<Guid> _suppressionFactOrder = [];
    /// <summary>
    /// Candidate-level suppression records keyed by a deterministic Guid, so the same contaminated
    /// candidate resubmitted yields an identical record; capped at 256 through the order queue that
    /// follows.
    /// </summary>
    private readonly Dictionary<Guid, PersistRecord.SoundResponseCandidateSuppressionRecord>
        _candidateSuppressionFacts = [];
    private readonly Queue<Guid> _candidateSuppressionFactOrder = [];
    /// <summary>
    /// Draft preview results keyed by request id for replay, capped at 256 in insertion order.
    /// </summary>
    private readonly Dictionary<Guid, DraftPreviewReplay> _draftPreviewReplays = [];
    private readonly Queue<Guid> _draftPreviewReplayOrder = [];
    /// <summary>
    /// Current arm, or null when disarmed. It is written only under the gate and read with
    /// Volatile.Read by TrySubmit and the IsArmed checks.
    /// </summary>
    private Arm? _arm;
    /// <summary>
    /// Status of the most recently finished, cancelled, retained or suppressed operation. Snapshots
    /// carry it, and ResolveOperationEndpoint uses it after the entry is gone.
    /// </summary>
    private SoundResponseRuntimeOperationStatus? _lastOperationStatus;
    private bool _sleeping, _disposed;
    /// <summary>
    /// Set when durable recovery found incomplete rows, when isolation demands a manual monitoring
    /// resume, or when an operation is retained for recovery. While it is set, ManualArmAsync
    /// throws and manual tests return StateMismatch; only RecoverForNewEpochAsync clears it.
    /// </summary>
    private bool _recoveryUnknown;
    /// <summary>
    /// 0 or 1, swapped with Interlocked.Exchange so that only the first DisposeAsync call does any
    /// work.
    /// </summary>
    private int _disposeStarted;
    /// <summary>
    /// Count of _entries kept with Interlocked so HasWorkToFence can read it without the gate.
    /// </summary>
    private int _liveEntryCount;
    /// <summary>
    /// Increases on each arm, each standalone manual execution and each invalidation. Queue items
    /// and entries carry the value they were created under, and a mismatch marks them stale.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Admission counters reported by Statistics: accepted writes, queue-full drops, and rejections
    /// for invalid, disposed or disarmed state.
    /// </summary>
    private long _accepted, _dropped, _rejected;
    /// <summary>
    /// Sequence numbers for synthesized manual-test and draft-preview candidates, incremented
    /// atomically.
    /// </summary>
    private long _manualTestSequence;

    /// <summary>Creates the service with explicit rule, asset, endpoint, and output factories.</summary>
    public SoundResponseRuntimeService(
        SoundResponseRuleEngine engine, SoundResponseCoordinator coordinator, ISoundResponseClock clock,
        PersistRecord.ISoundResponsePersistenceRepository repository,
        ISoundResponseRuntimeRuleSnapshotProvider rules, ISoundResponseRuntimeAssetSnapshotProvider assets,
        ISoundResponseRuntimeEndpointProvider endpoints,
        Rendering.ISoundResponseRenderSourceFactory sources, Rendering.ISoundResponseRenderBroker broker,
        Isolation.ResponseMonitoringIsolationOrchestrator monitoring,
        ISoundResponseDailyLimitLedger? ledger = null,
        SoundResponseRuntimeOptions? options = null, int queueCapacity = 64, int statusEventCapacity = 32,
        bool ownsRenderBroker = true) {
        // A capacity of zero or less throws; each bound needs room for at least one item.
        ArgumentOutOfRangeException.ThrowIfLessThan(queueCapacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(statusEventCapacity, 1);
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        _assets = assets ?? throw new ArgumentNullException(nameof(assets));
        _endpoints = endpoints ?? throw new ArgumentNullException(nameof(endpoints));
        _sources = sources ?? throw new ArgumentNullException(nameof(sources));
        _broker = broker ?? throw new ArgumentNullException(nameof(broker));
        _ownsRenderBroker = ownsRenderBroker;
        _monitoring = monitoring ?? throw new ArgumentNullException(nameof(monitoring));
        _ledger = ledger;
        // Without options, lead and tail are zero; supplied or default options are validated the
        // same way.
        _options = options ?? new SoundResponseRuntimeOptions(TimeSpan.Zero, TimeSpan.Zero, 1);
        _options.Validate();
        // With TryWrite, FullMode Wait never blocks: a full queue makes TryWrite return false,
        // which TrySubmit counts as a drop, so the listener is never held back.
        _queue = Channel.CreateBounded<QueuedCandidate>(new BoundedChannelOptions(queueCapacity) {
            FullMode = BoundedChannelFullMode.Wait, SingleReader = true, SingleWriter = false });
        // The dispatcher delivers snapshots to DispatchStatusChange. The predicate flags a
        // snapshot that contains any Rendering operation, and statusEventCapacity bounds how many
        // snapshots it buffers.
        _statusEvents = new(
            DispatchStatusChange,
            static snapshot => snapshot.CurrentOperations.Any(static operation =>
                operation.State is SoundResponseOperationState.Rendering), statusEventCapacity);
    }

    /// <summary>
    /// Snapshots the currently enabled daily limits before constructing rule evaluation, then hydrates the ledger.
    /// </summary>
    public static async ValueTask<SoundResponseRuntimeService> CreateAsync(
        Func<SoundResponseDailyLimitSnapshot, SoundResponseRuleEngine> engineFactory,
        SoundResponseCoordinator coordinator, ISoundResponseClock clock,
        PersistRecord.ISoundResponsePersistenceRepository repository,
        ISoundResponseRuntimeRuleSnapshotProvider rules, ISoundResponseRuntimeAssetSnapshotProvider assets,
        ISoundResponseRuntimeEndpointProvider endpoints,
        Rendering.ISoundResponseRenderSourceFactory sources, Rendering.ISoundResponseRenderBroker broker,
        Isolation.ResponseMonitoringIsolationOrchestrator monitoring,
        ISoundResponseDailyLimitLedger ledger,
        SoundResponseRuntimeOptions? options = null, int queueCapacity = 64,
        bool ownsRenderBroker = true,
        CancellationToken cancellationToken = default) {
        // Both the engine factory and the ledger are required here, while the constructor accepts
        // a null ledger.
        ArgumentNullException.ThrowIfNull(engineFactory);
        ArgumentNullException.ThrowIfNull(ledger);
        // Rule revisions are read once, before any engine exists, so the engine starts from the
        // daily counts of the rules as they are now.
        var revisions =
            await rules.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        // One key per limited rule for the local day at the current UTC instant in that rule's
        // time zone. Distinct merges duplicates, and Take(10_001) stops after one item past the
        // bound, so exceeding 10,000 is detected without enumerating the rest.
        SoundResponseDailyLimitKey[] keys = [
            .. revisions.Where(static rule => rule.Action.DailyActivationLimit is not null)
                .Select(rule => CreateDailyLimitKey(rule, clock.UtcNow)).Distinct().Take(10_001)];
        // For example, 10,000 distinct keys pass, while a 10,001st key throws before the ledger is
        // touched.
        if (keys.Length > 10_000) {
            throw new InvalidOperationException(
                "Daily ledger key discovery exceeded its bounded contract.");
        }
        // With no limited rules the ledger is not queried and the engine gets an empty snapshot.
        SoundResponseDailyLimitSnapshot snapshot = keys.Length == 0
            ? new SoundResponseDailyLimitSnapshot()
            : await ledger.LoadSnapshotAsync(keys, 10_000, cancellationToken).ConfigureAwait(false);
        // The ledger was asked for at most 10,000 entries; this check enforces that bound on what
        // it actually returned.
        if (snapshot.Entries.Count > 10_000) {
            throw new InvalidOperationException("Daily ledger snapshot exceeded its bounded contract.");
        }
        // The engine is built from the loaded snapshot so its in-memory counts match the ledger,
        // and the same ledger receives later commits. statusEventCapacity keeps its default of 32.
        return new SoundResponseRuntimeService(
            engineFactory(snapshot), coordinator, clock, repository, rules, assets, endpoints, sources, broker,
            monitoring, ledger, options, queueCapacity, ownsRenderBroker: ownsRenderBroker);
    }

    /// <summary>
    /// Disarmed, sleeping and disposed all read as not armed. Only _arm is read with a volatile
    /// read; the two flags are plain reads.
    /// </summary>
    public bool IsArmed => Volatile.Read(ref _arm) is not null && !_sleeping && !_disposed;

    /// <summary>
    /// True only when not sleeping or disposed and the current arm's context equals the given one
    /// under the context type's == operator; a null arm gives false.
    /// </summary>
    public bool IsArmedFor(SoundResponseManualArmContext context) {
        ArgumentNullException.ThrowIfNull(context); context.Validate();
        var arm = Volatile.Read(ref _arm);
        return !_sleeping && !_disposed && arm?.Context == context;
    }

    /// <summary>
    /// The queue depth is reported as 0 when the channel reader cannot count its items.
    /// </summary>
    public SoundResponseRuntimeStatistics Statistics => new(
        Interlocked.Read(ref _accepted), Interlocked.Read(ref _dropped), Interlocked.Read(ref _rejected),
        _queue.Reader.CanCount ? _queue.Reader.Count : 0, IsArmed, _recoveryUnknown);

    /// <summary>
    /// Number of status snapshots the dispatcher has buffered but not yet delivered.
    /// </summary>
    internal int PendingStatusDeliveryCount => _statusEvents.BufferedCount;

    public event EventHandler<SoundResponseRuntimeStatusChangedEventArgs>? StatusChanged;

    /// <summary>Enables new admission. Existing output continues; call <see cref="DisarmAsync"/> or
    /// <see cref="OnSleepAsync"/> to stop playback.</summary>
    public void ManualArm(SoundResponseManualArmContext context)
        => ManualArmAsync(context).AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Establishes a strict arm generation. Queued items from any previous arm or input context are discarded
    /// before the new arm can process, even if automatic candidate work ran while disarmed.
    /// </summary>
    public async ValueTask ManualArmAsync(SoundResponseManualArmContext context,
        CancellationToken cancellationToken = default) {
        // Fails fast before waiting on the gate; the check is repeated after the wait because
        // DisposeAsync can set the flag while this call waits.
        ThrowIfDisposed();
        context.Validate();
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            ThrowIfDisposed();
            // Each precondition below throws rather than returning, and nothing has changed yet
            // when one of them throws.
            if (!_coordinator.AllowsNewOperations) {
                throw new InvalidOperationException(
                    "Sound-response automation is not currently entitled.");
            }
            if (_recoveryUnknown) {
                throw new InvalidOperationException(
                    "Recovery uncertainty requires an explicit new-epoch fence before arming.");
            }
            // Entries from an earlier generation must be stopped first, because a new generation
            // would make their callbacks fail IsCurrentGeneration and they could no longer finish
            // normally.
            if (_entries.Count != 0) {
                throw new InvalidOperationException(
                    "Existing output must be stopped before re-arming a new generation.");
            }
            // The arm context must name the monitoring isolation's current epoch and generation,
            // and monitoring must have neither an unknown boundary nor a pending manual resume.
            var monitoringState = _monitoring.State;
            if (context.Epoch != monitoringState.Epoch ||
                context.IsolationGeneration != monitoringState.Generation ||
                monitoringState.HasUnknownBoundary ||
                monitoringState.RequiresManualMonitoringResume) {
                throw new InvalidOperationException(
                    "Manual arming requires the current, explicitly resumed monitoring isolation generation.");
            }
            // Items accepted under an older arm are discarded, so none of them can run under the
            // new one even if the generation check were bypassed.
            DrainQueue();
            // Continuity is reset before the engine is armed for the context epoch, so evaluation
            // under the new arm starts without earlier continuity.
            _engine.ResetContinuity();
            _engine.Arm(context.Epoch);
            _sleeping = false;
            // The pre-increment gives a value no earlier arm, standalone run or invalidation used.
            // Example: if _generation is 4, the arm gets 5, and ProcessNextAsync skips items
            // stamped with 4.
            _arm = new(context, ++_generation);
            // Publishing while still holding the gate keeps the snapshot consistent with the arm
            // that was just installed.
            PublishStatusUnderGate();
        } finally { _serial.Release(); }
    }

    /// <summary>Non-blocking bounded queue admission. Drops are counted and never backpressure the listener.</summary>
    public SoundResponseRuntimeSubmitResult TrySubmit(SoundResponseCandidate candidate) {
        // A null candidate counts as rejected, not dropped.
        if (candidate is null) return Reject(SoundResponseRuntimeSubmitStatus.RejectedInvalid);
        // Only ArgumentException from Validate maps to RejectedInvalid; any other exception from
        // Validate propagates to the caller.
        try { candidate.Validate(); }
        catch (ArgumentException) { return Reject(SoundResponseRuntimeSubmitStatus.RejectedInvalid); }
        // The arm is read once so the context check and the generation stamp come from the same
        // arm object.
        var arm = Volatile.Read(ref _arm);
        if (_disposed) return Reject(SoundResponseRuntimeSubmitStatus.RejectedDisposed);
        // Losing coordinator entitlement reports as disarmed, even when an arm is still installed.
        if (!_coordinator.AllowsNewOperations) {
            return Reject(SoundResponseRuntimeSubmitStatus.RejectedDisarmed);
        }
        // The candidate window must match every field of the arm context, such as epoch, capture
        // attempt, input endpoint and home activity fact.
        if (_sleeping || arm is null || !Matches(arm.Context, candidate.Window)) {
            return Reject(SoundResponseRuntimeSubmitStatus.RejectedDisarmed);
        }
        // A full queue increments only _dropped, never _rejected, and returns at once.
        if (!_queue.Writer.TryWrite(new QueuedCandidate(candidate, arm.Generation))) {
            Interlocked.Increment(ref _dropped);
            return new(SoundResponseRuntimeSubmitStatus.DroppedQueueFull);
        }
        Interlocked.Increment(ref _accepted);
        return new(SoundResponseRuntimeSubmitStatus.Accepted);
    }

    /// <summary>Snapshots bounded in-memory master/operation state for UI propagation without database queries.</summary>
    public async ValueTask<SoundResponseRuntimeStatusSnapshot> GetStatusSnapshotAsync(
        CancellationToken cancellationToken = default) {
        ThrowIfDisposed();
        // StopAllAsync takes the gate itself, so it must run before this method waits on the gate.
        // It runs only after entitlement is lost while something is armed, live or queued, and it
        // uses the UserStop reason.
        if (!_coordinator.AllowsNewOperations && HasWorkToFence())
            await StopAllAsync().ConfigureAwait(false);
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            ThrowIfDisposed();
            // Built from memory only: the arm flag, the recovery flag, up to 64 live entries and
            // the last status.
            return CreateStatusSnapshotUnderGate();
        } finally { _serial.Release(); }
    }

    /// <summary>Processes one already accepted item in queue order. Useful for tests and deterministic host loops.</summary>
    public async ValueTask<bool> ProcessNextAsync(CancellationToken cancellationToken = default) {
        // Waits for an item without holding the gate. Returns false when the channel is completed
        // and empty, as after DisposeAsync, or when TryRead finds nothing.
        if (!await _queue.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false) ||
            !_queue.Reader.TryRead(out var queued)) return false;
        // The item is dequeued before the gate is taken, so an arm change made meanwhile is caught
        // by the generation check below.
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // Items are skipped when disposed, when the arm no longer matches the window, or when
            // the arm generation differs from the stamp. A skipped item still returns true because
            // it was consumed.
            if (!_disposed && IsCurrentArm(queued.Candidate, _arm) && _arm!.Generation == queued.ArmGeneration)
                await ProcessUnderGateAsync(queued.Candidate, cancellationToken).ConfigureAwait(false);
            return true;
        } catch {
            // Per-candidate recovery has already closed or retained the relevant output; one item must not
            // stop the bounded queue reader.
            return true;
        } finally { _serial.Release(); }
    }

    /// <summary>
    /// Executes one explicit user request for the candidate shape of one concrete rule revision. Unlike real
    /// triggers, the test skips daily limits, but still uses the normal prepare/start/isolate/stop/recovery pipeline.
    /// </summary>
    public async ValueTask<SoundResponseManualTestExecutionResult> RequestManualTestAsync(
        Guid ruleId, int revision, CancellationToken cancellationToken = default)
        => await RequestManualTestCoreAsync(ruleId, revision, standaloneContext: null, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Executes an explicit manual test while automation is not armed. This is deliberately not an arm: the
    /// caller supplies a bounded input context, it creates no queue, and the engine is disarmed again before the
    /// service admits another serialized operation.
    /// </summary>
    public async ValueTask<SoundResponseManualTestExecutionResult> RequestManualTestAsync(
        Guid ruleId, int revision, SoundResponseManualArmContext standaloneContext,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(standaloneContext);
        standaloneContext.Validate();
        return await RequestManualTestCoreAsync(ruleId, revision, standaloneContext, cancellationToken)
            .ConfigureAwait(false);
    }

    private async ValueTask<SoundResponseManualTestExecutionResult> RequestManualTestCoreAsync(
        Guid ruleId, int revision, SoundResponseManualArmContext? standaloneContext,
        CancellationToken cancellationToken) {
        // Guid.Empty or a revision below 1 throws before any state check.
        if (ruleId == Guid.Empty || revision < 1)
            throw new ArgumentException("A manual response test requires one exact rule revision.");
        ThrowIfDisposed(); await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Set only when this call arms the engine itself, so the finally block disarms only an
        // engine this call armed.
        var disarmStandaloneEngine = false;
        try {
            ThrowIfDisposed();
            // The arm is read under the gate, so it stays the same until this call releases the
            // gate.
            var arm = _arm;
            StandaloneManualExecution? standalone = null;
            // These states return a StateMismatch result instead of throwing, so callers can
            // report the refusal without handling exceptions.
            if (_sleeping || _recoveryUnknown || !_monitoring.State.IsCandidateAdmissionOpen) {
                return new SoundResponseManualTestExecutionResult(
                    false, null, null, SoundResponseSuppressionReason.StateMismatch, null);
            }
            // Without an arm, a standalone context is required, and it must still match the clock
            // epoch and the monitoring epoch and generation.
            if (arm is null) {
                if (standaloneContext is null ||
                    !IsStandaloneManualContextCurrent(standaloneContext)) {
                    return new SoundResponseManualTestExecutionResult(
                        false, null, null, SoundResponseSuppressionReason.StateMismatch, null);
                }
                // The standalone run gets its own generation; its entries compare against that
                // value, not against _arm.
                standalone = new(standaloneContext, ++_generation);
                // The engine is armed only for this one serialized call and is disarmed in finally
                // before the gate is released.
                _engine.Arm(standaloneContext.Epoch);
                disarmStandaloneEngine = true;
            }
            // The synthesized window starts and ends at the same instant and is declared Clean, so
            // contamination suppression does not apply to it.
            var times = _clock.Now; var context = arm?.Context ?? standalone!.Context;
            var window = new SoundResponseCandidateWindow(context.Epoch, times, times, context.CaptureAttempt,
                context.ContinuityEpoch, context.InputEndpointIdentity, context.InputFormatConfigurationHash,
                context.MonitoringMode, SoundResponseContaminationAdmission.Clean,
                context.HomeActivityFact);
            // Atomic increment, so concurrent manual tests and draft previews each get a distinct
            // sequence number.
            var sequence = Interlocked.Increment(ref _manualTestSequence);
            // The trailing NewGuid makes each request's candidate id unique, even for the same
            // rule revision.
            var candidate = new ManualTestSoundResponseCandidate(
                $"manual-test:{ruleId:N}:{revision}:{Guid.NewGuid():N}", sequence, ruleId, revision, window);
            // Goes through the same evaluation, admission, preparation and open path as queued
            // candidates.
            var evaluation = await ProcessUnderGateAsync(candidate, cancellationToken, standalone: standalone).ConfigureAwait(false);
            // At most one operation is expected for one rule revision; SingleOrDefault throws when
            // there are more.
            var operation = evaluation.Operations.SingleOrDefault();
            // With no operation, the first suppression reason, if any, explains why.
            if (operation is null) {
                return new(false, null, null,
                    evaluation.Suppressions.Count == 0 ? null : evaluation.Suppressions[0], null);
            }
            // Success means the operation was not suppressed. The endpoint comes from the live
            // entry, or from the last status if the operation has already finished.
            return new(operation.State is not SoundResponseOperationState.Suppressed, operation.OperationId,
                operation.State, operation.State is SoundResponseOperationState.Suppressed
                    ? operation.SuppressionReason : null,
                ResolveOperationEndpoint(operation.OperationId));
        } finally {
            // Runs before the gate is released, so the next gate holder never sees an engine left
            // armed by a standalone run.
            if (disarmStandaloneEngine) _engine.Disarm();
            _serial.Release();
        }
    }

    /// <summary>
    /// Draft preview that uses the current arm; without an arm it returns StateMismatch, because no
    /// standalone context is passed.
    /// </summary>
    public async ValueTask<SoundResponseManualTestExecutionResult> RequestDraftPreviewAsync(
        SoundResponseDraftPreviewRequest request, CancellationToken cancellationToken = default)
        => await RequestDraftPreviewCoreAsync(request, standaloneContext: null, cancellationToken)
            .ConfigureAwait(false);

    public async ValueTask<SoundResponseManualTestExecutionResult> RequestDraftPreviewAsync(
        SoundResponseDraftPreviewRequest request, SoundResponseManualArmContext standaloneContext,
        CancellationToken cancellationToken = default) {
        // The standalone context is validated before the gate is taken, so an invalid context
        // throws without waiting.
        ArgumentNullException.ThrowIfNull(standaloneContext);
        standaloneContext.Validate();
        return await RequestDraftPreviewCoreAsync(request, standaloneContext, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Executes one bounded, audited preview that supplies an unsaved rule draft in memory. A durable preview
    /// operation ID may exist for triage; a repeated request ID replays the first result for the same draft.
    /// </summary>
    private async ValueTask<SoundResponseManualTestExecutionResult> RequestDraftPreviewCoreAsync(
        SoundResponseDraftPreviewRequest request, SoundResponseManualArmContext? standaloneContext,
        CancellationToken cancellationToken) {
        // Request validation happens before waiting on the gate.
        ArgumentNullException.ThrowIfNull(request); request.Validate(); ThrowIfDisposed();
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        var disarmStandaloneEngine = false;
        try {
            ThrowIfDisposed();
            // The fingerprint covers only the serialized draft, not the request id: the hex
            // SHA-256 of its UTF-8 JSON.
            var requestFingerprint = FingerprintDraftPreviewRequest(request);
            // Replay is checked before the state checks, so a repeated request returns its stored
            // result even after the service was disarmed or went to sleep.
            if (_draftPreviewReplays.TryGetValue(request.RequestId, out var previousReplay)) {
                // The same request id with a different draft throws rather than replaying or
                // running a second preview.
                if (!string.Equals(previousReplay.Fingerprint, requestFingerprint, StringComparison.Ordinal)) {
                    throw new InvalidOperationException(
                        "A draft preview request ID is already bound to a different immutable draft.");
                }
                return previousReplay.Result;
            }
            var arm = _arm;
            StandaloneManualExecution? standalone = null;
            // As for manual tests, these refusals return StateMismatch and are not remembered, so
            // a retry after the state changes runs again.
            if (_sleeping || _recoveryUnknown || !_monitoring.State.IsCandidateAdmissionOpen) {
                return new SoundResponseManualTestExecutionResult(
                    false, null, null, SoundResponseSuppressionReason.StateMismatch, null);
            }
            if (arm is null) {
                if (standaloneContext is null ||
                    !IsStandaloneManualContextCurrent(standaloneContext)) {
                    return new SoundResponseManualTestExecutionResult(
                        false, null, null, SoundResponseSuppressionReason.StateMismatch, null);
                }
                // The standalone run gets a fresh generation and a temporary engine arm, undone in
                // finally.
                standalone = new(standaloneContext, ++_generation);
                _engine.Arm(standaloneContext.Epoch);
                disarmStandaloneEngine = true;
            }
            var times = _clock.Now;
            var context = arm?.Context ?? standalone!.Context;
            var window = new SoundResponseCandidateWindow(context.Epoch, times, times, context.CaptureAttempt,
                context.ContinuityEpoch, context.InputEndpointIdentity, context.InputFormatConfigurationHash,
                context.MonitoringMode, SoundResponseContaminationAdmission.Clean,
                context.HomeActivityFact);
            var sequence = Interlocked.Increment(ref _manualTestSequence);
            // The draft becomes revision 1 of a rule whose RuleId is the request id, with a
            // trimmed name, so the same request always produces the same rule identity.
            var rule = PersistRecord.SoundResponseConfigurationCodec.CreateRuleRevision(
                request.RequestId, 1, request.Draft.Name.Trim(), request.Draft.Enabled, request.Draft.Priority,
                request.Draft.TriggerPolicyVersion, request.Draft.Trigger, request.Draft.Action,
                _clock.UtcNow, isDeleted: false);
            // An invalid draft throws here; the finally block still disarms a standalone engine.
            rule.Validate();
            // The candidate id depends only on the request id; the true flag and the draft mark
            // this as a draft preview for preparation and persistence.
            var candidate = new ManualTestSoundResponseCandidate(
                $"draft-preview:{request.RequestId:N}", sequence, rule.RuleId, rule.Revision, window, true,
                request.Draft);
            // The one-rule snapshot replaces the current rule set, so only the draft is evaluated
            // and IsFreshAsync skips the rule-currency lookup for it.
            var evaluation = await ProcessUnderGateAsync(candidate, cancellationToken,
                manualSnapshot: [rule], standalone).ConfigureAwait(false);
            var operation = evaluation.Operations.SingleOrDefault();
            SoundResponseManualTestExecutionResult result;
            if (operation is null) {
                result = new(false, null, null,
                    evaluation.Suppressions.Count == 0 ? null : evaluation.Suppressions[0], null);
            } else {
                result = new SoundResponseManualTestExecutionResult(
                    operation.State is not SoundResponseOperationState.Suppressed, operation.OperationId,
                    operation.State, operation.State is SoundResponseOperationState.Suppressed
                        ? operation.SuppressionReason : null,
                    ResolveOperationEndpoint(operation.OperationId));
            }
            // Only results that reach this point are remembered; exceptions and early refusals
            // leave no replay entry.
            RememberDraftPreviewReplay(request.RequestId, requestFingerprint, result);
            return result;
        } finally {
            if (disarmStandaloneEngine) _engine.Disarm();
            _serial.Release();
        }
    }

    /// <summary>Recovers durable nonterminal rows from a crash/process reset and disarms this process.</summary>
    public async ValueTask StartupRecoverAsync(string reason = "application-startup",
        CancellationToken cancellationToken = default) {
        ThrowIfDisposed();
        // The recovery request carries wall-clock time, the process monotonic epoch and the
        // caller's reason, and Validate checks it before the repository is called.
        var request = new PersistRecord.SoundResponseRecoveryRequest(
            _clock.UtcNow, _clock.Epoch.Value, reason);
        request.Validate();
        // Durable recovery runs before the gate is taken, so queued work can still be admitted
        // until the invalidation below.
        var recovered = await _repository.RecoverIncompleteOperationsAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // Startup recovery disarms unconditionally and discards anything queued.
            InvalidateUnderGate();
            DrainQueue();
            // Recovered rows mean earlier output may still be unaccounted for, so the engine and
            // monitoring both mark the boundary unknown. Zero rows leaves an existing recovery
            // flag as it is.
            if (recovered.Count > 0) {
                _recoveryUnknown = true;
                _engine.SetRecoveryBoundaryUnknown(_clock.Epoch);
                await _monitoring.DeclareBoundaryUnknownAsync().ConfigureAwait(false);
            }
            PublishStatusUnderGate();
        } finally { _serial.Release(); }
    }

    /// <summary>
    /// Installs a new boundary generation after a prior incomplete operation was durably recovered. Existing
    /// in-process handles must complete first; recovery does not guess that an untracked previous playback stopped.
    /// </summary>
    public async ValueTask RecoverForNewEpochAsync(MonotonicEpochId epoch,
        CancellationToken cancellationToken = default) {
        // The epoch must be known and equal to the clock's epoch; a different epoch needs a new
        // capture continuity session instead.
        if (epoch.IsUnknown) throw new ArgumentException("A known replacement epoch is required.", nameof(epoch));
        if (epoch != _clock.Epoch) {
            throw new ArgumentException(
                "Recovery must retain the process monotonic-clock epoch; establish a new capture continuity session instead.",
                nameof(epoch));
        }
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // Throws while any entry remains, because a new boundary generation must not be
            // installed under output this process still owns.
            if (_entries.Count != 0) {
                throw new InvalidOperationException(
                    "A recovery continuity fence requires every in-process output handle to finish or be recovered first.");
            }
            // Monitoring is reset first; if it throws, the recovery flag stays set and the engine
            // boundary is not reset.
            await _monitoring.ResetForNewEpochAsync(epoch, cancellationToken).ConfigureAwait(false);
            _engine.ResetRecoveryBoundaryForNewEpoch(epoch);
            // After clearing the flag the service is left disarmed, so automation needs an
            // explicit ManualArmAsync with the new isolation generation.
            _recoveryUnknown = false; InvalidateUnderGate();
            PublishStatusUnderGate();
        } finally { _serial.Release(); }
    }

    /// <summary>
    /// Disarming is a full stop of all output with the UserStop reason.
    /// </summary>
    public ValueTask DisarmAsync() => StopAllAsync();
    /// <summary>
    /// The Sleep reason also sets _sleeping, which only a later ManualArmAsync clears.
    /// </summary>
    public ValueTask OnSleepAsync() => StopAllAsync(SoundResponseStopReason.Sleep);

    public async ValueTask StopAllAsync(
        SoundResponseStopReason reason = SoundResponseStopReason.UserStop) {
        // The broker is stopped before the gate is taken, so playback stops even while another
        // gate holder is busy. Its exception is held and rethrown with its original stack only
        // after local cleanup has finished.
        Exception? brokerError = null;
        try { await _broker.StopAllAsync().ConfigureAwait(false); }
        catch (Exception error) { brokerError = error; }
        // No cancellation token: a stop waits for the gate however long it takes.
        await _serial.WaitAsync().ConfigureAwait(false);
        try {
            InvalidateUnderGate();
            if (reason == SoundResponseStopReason.Sleep) _sleeping = true;
            // The coordinator stops everything first, so admissions made by any later gate holder
            // see the stop.
            _coordinator.StopAll(_clock.Now);
            DrainQueue();
            // The loop copies the values because stopping removes entries. Suppressed entries are
            // cancelled; all others are stopped through their handles.
            foreach (var entry in _entries.Values.ToArray())
                await StopOrCancelUnderGateAsync(entry, reason).ConfigureAwait(false);
            PublishStatusUnderGate();
        } finally { _serial.Release(); }
        if (brokerError is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(brokerError);
    }

    /// <summary>Stops output that depends on the disconnected device, then invalidates already-prepared admissions.</summary>
    public async ValueTask OnInputDisconnectedAsync(CancellationToken cancellationToken = default) {
        // Invalidation first clears the arm and bumps the generation, so all queued and pending
        // work from the disconnected input becomes stale.
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            InvalidateUnderGate();
            DrainQueue();
            // The coordinator names the operations that must stop when the input disconnects;
            // these are stopped through their handles and finished with InputDisconnected.
            var mandatory = _coordinator.HandleInputDisconnected(_clock.Now)
                .Select(operation => operation.OperationId).ToHashSet();
            foreach (var entry in _entries.Values.ToArray()) {
                if (mandatory.Contains(entry.Operation.OperationId)) {
                    await StopAndFinishUnderGateAsync(
                        entry, SoundResponseStopReason.InputDisconnected, stopped: false).ConfigureAwait(false);
                    continue;
                }
                // Operations whose rule asks to continue with suspended monitoring, and that are
                // already opening or rendering, keep their output.
                var continuesWithoutInput = entry.Operation.Rule.Action.InputDropoutPlaybackPolicy ==
                    SoundResponseInputDropoutPlaybackPolicy.ContinueWithSuspendedMonitoring &&
                    entry.Operation.State is SoundResponseOperationState.OpeningDevice
                        or SoundResponseOperationState.Rendering;
                // The flag lets IsCurrentGeneration and IsFreshAsync accept callbacks for this
                // entry even though the arm was just cleared.
                if (continuesWithoutInput) {
                    // The output callback remains authoritative until its normal completion / failure callback
                    // reports an outcome.
                    entry.ContinueAfterInputDisconnect = true;
                    continue;
                }
                // Anything else, such as prepared or enqueued operations, is cancelled with
                // OutputFailure.
                await CancelPreparedUnderGateAsync(entry).ConfigureAwait(false);
            }
            PublishStatusUnderGate();
        } finally { _serial.Release(); }
    }

    /// <summary>Fails any pending rule whose post-render observation window expired before verification arrived.</summary>
    public async ValueTask ExpireSemanticConfirmationsAsync(CancellationToken cancellationToken = default) {
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // The engine reports operations whose observation window expired. Those still owned
            // here are stopped and, in FinishUnderGateAsync, marked SemanticUnconfirmed instead of
            // Completed; others are ignored.
            foreach (var operation in _engine.ExpireSemanticConfirmations()) {
                if (_entries.TryGetValue(operation.OperationId, out var entry)) {
                    await StopAndFinishUnderGateAsync(
                        entry, SoundResponseStopReason.SemanticConfirmationFailed, stopped: false)
                        .ConfigureAwait(false);
                }
            }
        } finally { _serial.Release(); }
    }

    public async ValueTask<Isolation.ResponseIsolationTransition> AdvanceIsolationAsync(
        CancellationToken cancellationToken = default) {
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // The isolation orchestrator advances on the current monotonic time, and its action
            // list decides what this service invalidates.
            var transition = await _monitoring.AdvanceAsync(_clock.Now, cancellationToken).ConfigureAwait(false);
            // A required manual monitoring resume is treated like recovery uncertainty: the flag
            // is set, the engine boundary becomes unknown and the arm is dropped.
            if (transition.Actions.Contains(
                    Isolation.ResponseIsolationAction.RequireManualMonitoringResume)) {
                _recoveryUnknown = true;
                _engine.SetRecoveryBoundaryUnknown(_clock.Epoch);
                InvalidateUnderGate();
            } else if (transition.Actions.Contains(
                    Isolation.ResponseIsolationAction.ResumeMonitoringInNewEpoch)) {
                // A resume in a new epoch only drops the arm, because ManualArmAsync then requires
                // the new isolation generation.
                InvalidateUnderGate();
            }
            PublishStatusUnderGate();
            return transition;
        } finally { _serial.Release(); }
    }

    private async ValueTask<SoundResponseEvaluation> ProcessUnderGateAsync(
        SoundResponseCandidate candidate, CancellationToken ct,
        IReadOnlyList<SoundResponseRuleRevision>? manualSnapshot = null,
        StandaloneManualExecution? standalone = null) {
        // A manual snapshot, used for draft previews, replaces the provider's current rules.
        var rules = manualSnapshot ?? await _rules.GetCurrentAsync(ct).ConfigureAwait(false);
        var evaluation = _engine.Evaluate(candidate, rules);
        // Only automatic candidates that yield no operation and whose first suppression is a
        // contamination reason get a candidate-level record. That path returns without starting
        // queued work, and a repository error there propagates to the caller.
        if (candidate is not ManualTestSoundResponseCandidate &&
            evaluation.Operations.Count == 0 &&
            evaluation.Suppressions.Count > 0 &&
            evaluation.Suppressions[0] is
                SoundResponseSuppressionReason.CandidateContaminationUnknown or
                SoundResponseSuppressionReason.CandidateContaminated) {
            await AppendCandidateSuppressionAsync(candidate, evaluation).ConfigureAwait(false);
            return evaluation;
        }
        // Operations are handled in evaluation order, each admitted, prepared and possibly opened
        // before the next.
        foreach (var operation in evaluation.Operations) {
            // The coordinator snapshot is taken before admission. Afterwards, its active items
            // whose state reads StopRequested are the ones the admission preempted, and each owned
            // entry among them is stopped with Preempted.
            var leaseBefore = _coordinator.Snapshot;
            if (!_coordinator.TryAdmit(operation, _clock.Now, out var reason)) {
                // A refused admission is recorded with the coordinator's reason name and nothing
                // is prepared.
                await AppendSuppressedAsync(operation, candidate, reason.ToString()).ConfigureAwait(false);
            } else {
            foreach (var stopped in leaseBefore.Active.Where(item => item.State == SoundResponseOperationState.StopRequested)) {
                if (_entries.TryGetValue(stopped.OperationId, out var stoppedEntry)) {
                    await StopAndFinishUnderGateAsync(stoppedEntry, SoundResponseStopReason.Preempted, stopped: false).ConfigureAwait(false);
                }
            }
            // Preparation runs only for admitted operations, after preempted output has been
            // stopped.
            await PrepareUnderGateAsync(operation, candidate, standalone, ct).ConfigureAwait(false);
            }
        }
        // Runs once per evaluation, so an admission that queued behind other output can still open
        // here if a slot is free.
        await StartQueuedUnderGateAsync(ct).ConfigureAwait(false);
        return evaluation;
    }

    private async ValueTask PrepareUnderGateAsync(SoundResponseOperation op, SoundResponseCandidate candidate,
        StandaloneManualExecution? standalone, CancellationToken ct) {
        // Draft previews count as manual too; both skip daily limits.
        bool isManual = candidate is ManualTestSoundResponseCandidate;
        bool isDraftPreview = candidate is ManualTestSoundResponseCandidate manualCandidate &&
            manualCandidate.IsDraftPreview;
        // Automatic operations reserve a daily-limit slot in the engine before any asset is
        // frozen; a refusal is recorded with the engine's reason.
        if (!isManual && !_engine.TryPrepareDailyLimit(op, out var dailyReason)) {
            op.Suppress(dailyReason, _clock.Now);
            await AppendSuppressedAsync(op, candidate, dailyReason.ToString()).ConfigureAwait(false);
            return;
        }
        // A limited operation needs the ledger to commit, so without one it is suppressed before
        // any durable write.
        if (op.DailyLimitKey is not null && _ledger is null) {
            await SuppressBeforeDurableAsync(
                op, candidate, SoundResponseSuppressionReason.DailyLimitUnavailable).ConfigureAwait(false);
            return;
        }
        // Frozen assets this method owns. They are disposed on suppression or failure, or handed
        // to the entry's legs once the durable prepare succeeds.
        List<Rendering.ISoundResponseFrozenAsset> acquiredAssets = [];
        // The stage is written into the failure detail. Example: an exception from
        // ResolveManyAsync yields "PreparationFailed|Stage=EndpointResolution|Exception=" followed
        // by the exception type's full name.
        string preparationStage = "AssetSelection";
        // These two tell the catch block whether a durable row exists: after it, failures cancel
        // or stop the entry; before it, they only suppress.
        Entry? durableEntry = null;
        var durablePrepared = false;
        try {
            var requestedPlaybackLibrary = op.Rule.Action.PlaybackLibraryAssetIdentities;
            Rendering.ISoundResponseFrozenAsset? selectedAsset;
            // Three selection modes: an explicit per-rule library list, a random pick from the
            // whole library, or one fixed asset identity.
            if (requestedPlaybackLibrary is not null) {
                // An empty explicit list is suppressed without asking the asset provider.
                if (requestedPlaybackLibrary.Count == 0) {
                    await SuppressBeforeDurableAsync(
                        op, candidate, SoundResponseSuppressionReason.PlaybackLibraryEmpty)
                        .ConfigureAwait(false);
                    return;
                }
                // Empty and SelectedUnavailable map to their own suppression reasons; any other
                // status must carry a frozen asset.
                var freeze = await _assets.FreezeRandomFromCandidatesAsync(requestedPlaybackLibrary, ct)
                    .ConfigureAwait(false);
                if (freeze.Status == SoundResponseRandomAssetFreezeStatus.Empty) {
                    await SuppressBeforeDurableAsync(
                        op, candidate, SoundResponseSuppressionReason.PlaybackLibraryEmpty)
                        .ConfigureAwait(false);
                    return;
                }
                if (freeze.Status == SoundResponseRandomAssetFreezeStatus.SelectedUnavailable) {
                    await SuppressBeforeDurableAsync(
                        op, candidate, SoundResponseSuppressionReason.SelectedAssetUnavailable)
                        .ConfigureAwait(false);
                    return;
                }
                selectedAsset = freeze.FrozenAsset ??
                    throw new InvalidOperationException(
                        "A successful per-rule playback-library freeze returned no frozen asset.");
            } else if (SoundResponsePlaybackLibrary.IsRandomSelection(op.Rule.Action.AssetIdentity)) {
                // Random selection from the whole library uses the same status mapping as the
                // per-rule list.
                var freeze = await _assets.FreezeRandomFromLibraryAsync(ct).ConfigureAwait(false);
                if (freeze.Status == SoundResponseRandomAssetFreezeStatus.Empty) {
                    await SuppressBeforeDurableAsync(
                        op, candidate, SoundResponseSuppressionReason.PlaybackLibraryEmpty)
                        .ConfigureAwait(false);
                    return;
                }
                if (freeze.Status == SoundResponseRandomAssetFreezeStatus.SelectedUnavailable) {
                    await SuppressBeforeDurableAsync(
                        op, candidate, SoundResponseSuppressionReason.SelectedAssetUnavailable)
                        .ConfigureAwait(false);
                    return;
                }
                selectedAsset = freeze.FrozenAsset ??
                    throw new InvalidOperationException(
                        "A successful playback-library freeze returned no frozen asset.");
            } else {
                // A fixed identity that cannot be frozen returns null and is suppressed as
                // unavailable.
                selectedAsset = await _assets.FreezeAsync(op.Rule.Action.AssetIdentity, ct)
                    .ConfigureAwait(false);
                if (selectedAsset is null) {
                    await SuppressBeforeDurableAsync(
                        op, candidate, SoundResponseSuppressionReason.SelectedAssetUnavailable)
                        .ConfigureAwait(false);
                    return;
                }
            }
            // Added before validation, so a validation exception still leads to disposal in the
            // catch block.
            acquiredAssets.Add(selectedAsset);
            preparationStage = "AssetValidation";
            ValidateAsset(selectedAsset);
            preparationStage = "EndpointResolution";
            // Endpoints are resolved and validated against the action; a validation throw lands in
            // the catch with stage EndpointResolution.
            var endpoints = await _endpoints.ResolveManyAsync(op.Rule.Action, ct).ConfigureAwait(false);
            endpoints.Validate(op.Rule.Action);
            // Draft previews skip the pending-confirmation requirement, but every operation needs
            // at least one resolved endpoint.
            if (!endpoints.HasResolvedEndpoints ||
                (!isDraftPreview && endpoints.RequiresPendingConfirmation(op.Rule.Action))) {
                await DisposeAssetsAsync(acquiredAssets).ConfigureAwait(false);
                acquiredAssets.Clear();
                await SuppressBeforeDurableAsync(
                    op, candidate, SoundResponseSuppressionReason.OutputEndpointMissing)
                    .ConfigureAwait(false);
                return;
            }

            // The execution context and generation come from the standalone run when there is one,
            // otherwise from the current arm.
            var arm = _arm;
            var isStandaloneManual = standalone is not null;
            SoundResponseManualArmContext executionContext;
            long executionGeneration;
            // A standalone run is honored only for manual candidates whose window matches its
            // context and whose context is still current against the clock and monitoring.
            if (standalone is not null) {
                if (!isManual || !Matches(standalone.Context, candidate.Window) ||
                    !IsStandaloneManualContextCurrent(standalone.Context)) {
                    await DisposeAssetsAsync(acquiredAssets).ConfigureAwait(false);
                    acquiredAssets.Clear();
                    await SuppressBeforeDurableAsync(
                        op, candidate, SoundResponseSuppressionReason.ManualSafetyRejected).ConfigureAwait(false);
                    return;
                }
                executionContext = standalone.Context; executionGeneration = standalone.Generation;
            } else {
                // Automatic and armed manual candidates must still match the current arm and the
                // service must not be sleeping or disposed.
                if (!IsCurrentArm(candidate, arm)) {
                    await DisposeAssetsAsync(acquiredAssets).ConfigureAwait(false);
                    acquiredAssets.Clear();
                    await SuppressBeforeDurableAsync(
                        op, candidate, SoundResponseSuppressionReason.ManualSafetyRejected).ConfigureAwait(false);
                    return;
                }
                executionContext = arm!.Context; executionGeneration = arm.Generation;
            }
            // If the operation's queue deadline is already earlier than the prepared time, it is
            // suppressed as expired before anything durable is written.
            var times = CaptureTimes(candidate);
            if (op.QueueExpiresAt < times.PreparedMonotonic) {
                await DisposeAssetsAsync(acquiredAssets).ConfigureAwait(false);
                acquiredAssets.Clear();
                await SuppressBeforeDurableAsync(
                    op, candidate, SoundResponseSuppressionReason.QueueExpired).ConfigureAwait(false);
                return;
            }

            preparationStage = "RouteAssetFreeze";
            var legs = new List<Leg>();
            var assignedSelectedAsset = false;
            // One leg per endpoint, in endpoint order. With a single endpoint the leg id is the
            // operation id; otherwise it is a deterministic Guid over operation id, index,
            // requested identity and frozen snapshot, so the same inputs give the same leg id.
            for (var index = 0; index < endpoints.Count; index++) {
                var endpoint = endpoints.Endpoints[index];
                var renderLegId = endpoints.Count == 1
                    ? op.OperationId
                    : CreateDeterministicGuid(
                        "sound-response-output-leg",
                        $"{op.OperationId:N}\n{index}\n{endpoint.Resolution.RequestedEndpointIdentity}\n{endpoint.FrozenEndpointSnapshot}");
                Rendering.ISoundResponseFrozenAsset? routeAsset = null;
                string? preparationFailure = null;
                // An unresolved endpoint becomes a leg that is terminal and Failed from
                // construction, with no asset.
                if (!endpoint.Resolution.IsResolved) {
                    preparationFailure = "EndpointUnavailable";
                } else if (!assignedSelectedAsset) {
                    routeAsset = selectedAsset;
                    assignedSelectedAsset = true;
                } else {
                    // Each further resolved leg needs its own frozen instance of the same
                    // identity, because assets are disposed or handed to a render source per leg.
                    var duplicate = await _assets.FreezeAsync(selectedAsset.AssetIdentity, ct)
                        .ConfigureAwait(false);
                    // A missing copy or the very same instance fails only this leg, not the
                    // operation.
                    if (duplicate is null) {
                        preparationFailure = "AssetUnavailable";
                    } else if (ReferenceEquals(duplicate, selectedAsset)) {
                        preparationFailure = "AssetOwnershipNotIndependent";
                    } else {
                        // The copy must be owned before validation so that the catch below can
                        // dispose it and take it back out of the owned list.
                        acquiredAssets.Add(duplicate);
                        try {
                            ValidateAsset(duplicate);
                            // The copy must match the selected asset's id, revision, generator
                            // version, identity and fingerprint exactly.
                            ValidateSameFrozenAsset(selectedAsset, duplicate);
                            routeAsset = duplicate;
                        } catch {
                            try { await duplicate.DisposeAsync().ConfigureAwait(false); }
                            catch { }
                            acquiredAssets.Remove(duplicate);
                            // A mismatched copy fails only its leg with AssetSnapshotChanged.
                            preparationFailure = "AssetSnapshotChanged";
                        }
                    }
                }
                legs.Add(new(
                    renderLegId, index, endpoint, routeAsset, preparationFailure));
                routeAsset = null; preparationFailure = null;
            }
            // No resolved endpoint took the selected asset. The throw lands in the catch with
            // stage RouteAssetFreeze, which disposes the still-owned selected asset and
            // suppresses.
            if (!assignedSelectedAsset)
                throw new InvalidOperationException("A resolved output set did not acquire any playable route.");

            // A new interval id ties together the contamination frontier, the isolation output id
            // and the later closure records.
            var intervalId = Guid.NewGuid();
            preparationStage = "PreparedBuild";
            var prepared = BuildPrepared(op, candidate, selectedAsset, endpoints, legs, intervalId, times, executionContext);
            // The output id scopes isolation to this operation, interval, epoch and the execution
            // context's isolation generation.
            var output = new Isolation.ResponseIsolationOutputId(
                op.OperationId, op.RootDecisionId, intervalId, op.Epoch, executionContext.IsolationGeneration);
            // The entry is built before the durable write so the catch block can cancel or stop it
            // once the row exists.
            durableEntry = new Entry(
                op, candidate, endpoints, legs, output, times, executionGeneration, isManual, isDraftPreview,
                isStandaloneManual);
            preparationStage = "DurablePrepare";
            // Draft previews persist the in-memory rule along with the operation; others go
            // through the normal prepare.
            var prepareResult = candidate is ManualTestSoundResponseCandidate manual && manual.IsDraftPreview
                ? await _repository.PrepareDraftPreviewOperationAsync(op.Rule, prepared, ct).ConfigureAwait(false)
                : await _repository.PrepareOperationAsync(prepared, ct).ConfigureAwait(false);
            // A replayed or non-Enqueued result means this call did not create the row, so this
            // process takes no ownership and suppresses as a persistence failure.
            if (prepareResult.IsIdempotentReplay ||
                prepareResult.State is not PersistRecord.SoundResponsePersistedOperationState.Enqueued) {
                await DisposeAssetsAsync(acquiredAssets).ConfigureAwait(false);
                acquiredAssets.Clear();
                await SuppressBeforeDurableAsync(
                    op, candidate, SoundResponseSuppressionReason.PersistenceFailed).ConfigureAwait(false);
                return;
            }
            // From here on, failures go through cancel, stop or recovery paths, because a durable
            // nonterminal row exists.
            durablePrepared = true;
            preparationStage = "PostDurableRegistration";
            op.Enqueue(times.PreparedMonotonic);
            var entry = durableEntry;
            // Dictionary.Add throws on a duplicate OperationId; with durablePrepared set, the
            // catch then cancels the entry.
            _entries.Add(op.OperationId, entry);
            Interlocked.Increment(ref _liveEntryCount);
            // The legs now own the assets; clearing the list keeps the catch block from disposing
            // them.
            acquiredAssets.Clear();
            preparationStage = "PostDurableSetup";
            PublishStatusUnderGate();
            // Legs that failed during preparation get their route-terminal rows now; if any write
            // fails, the entry is marked audit-failed and cancelled.
            if (!await AppendPreparedRouteFailuresAsync(entry).ConfigureAwait(false)) {
                entry.AuditFailed = true;
                await CancelPreparedUnderGateAsync(entry).ConfigureAwait(false);
                return;
            }
            // The ledger commit for automatic limited operations comes after the durable prepare;
            // its failure cancels the prepared operation.
            if (!isManual && op.DailyLimitKey is { } key) {
                try {
                    await _ledger!.CommitPreparedAsync(
                        new SoundResponseDailyLimitLedgerEntry(key, op.OperationId), ct).ConfigureAwait(false);
                } catch {
                    await CancelPreparedUnderGateAsync(entry).ConfigureAwait(false); return;
                }
            }
            try {
                // The engine's in-memory daily count is committed only after the ledger commit
                // succeeded.
                if (!isManual) _engine.CommitPreparedDailyLimit(op);
            } catch {
                await CancelPreparedUnderGateAsync(entry).ConfigureAwait(false); return;
            }
            try {
                // The engine records the prepared output interval with the configured lead and
                // tail. The flag, set for manual runs too, makes cancel and close call
                // ClosePreparedAutomaticOutput.
                _engine.EstablishPreparedAutomaticOutput(op, intervalId, times.PreparedMonotonic,
                    _options.ConservativeLead, _options.ConservativeTail);
                entry.AutomaticIsolationPrepared = true;
            } catch {
                await CancelPreparedUnderGateAsync(entry).ConfigureAwait(false); return;
            }
            try {
                // Monitoring isolation is prepared for the output. A stale result leaves the flag
                // false, so cancel skips CancelPreparedAsync, and any stale or uncertain state
                // cancels the operation.
                var prepareMonitoring = await _monitoring.PrepareAsync(
                    output, op.Rule.Action.MonitoringPolicy,
                    op.Rule.Action.ShouldResumeMonitoringAutomatically, ct).ConfigureAwait(false);
                entry.MonitoringIsolationPrepared = !prepareMonitoring.IsStale;
                if (prepareMonitoring.IsStale || prepareMonitoring.State.HasUnknownBoundary ||
                    prepareMonitoring.State.RequiresManualMonitoringResume) {
                    await CancelPreparedUnderGateAsync(entry).ConfigureAwait(false); return;
                }
            } catch { await CancelPreparedUnderGateAsync(entry).ConfigureAwait(false); return; }
            // If the coordinator still holds the operation in its queue, opening waits for
            // StartQueuedUnderGateAsync; otherwise it opens now under the same gate hold.
            if (!_coordinator.QueuedOperations.Any(item => item.OperationId == op.OperationId)) {
                preparationStage = "PostDurableOpen";
                await OpenUnderGateAsync(entry, ct).ConfigureAwait(false);
            }
        } catch (Exception error) {
            // The detail names only the stage and the exception type, not the message.
            var failureDetail = DescribePreparationFailure(preparationStage, error);
            if (durablePrepared && durableEntry is not null) {
                // A failure after rendering began must stop the live handles; earlier states are
                // cancelled with the failure detail attached to the StopRequested row.
                if (durableEntry.Operation.State is SoundResponseOperationState.Rendering) {
                    await StopAndFinishUnderGateAsync(
                        durableEntry, SoundResponseStopReason.OutputFailure, stopped: false).ConfigureAwait(false);
                } else {
                    await CancelPreparedUnderGateAsync(durableEntry, failureDetail).ConfigureAwait(false);
                }
                return;
            }
            // Before the durable row, a failure only disposes what this call acquired and records
            // a PreparationFailed suppression.
            await DisposeAssetsAsync(acquiredAssets).ConfigureAwait(false);
            await SuppressBeforeDurableAsync(
                op, candidate, SoundResponseSuppressionReason.PreparationFailed, failureDetail).ConfigureAwait(false);
        }
    }

    private async ValueTask StartQueuedUnderGateAsync(CancellationToken ct) {
        // The loop ends when the coordinator has nothing to dequeue, or when the dequeued
        // operation has no entry here.
        while (_coordinator.TryDequeueNext(_clock.Now) is { } operation &&
               _entries.TryGetValue(operation.OperationId, out var entry)) {
            // An operation that waited too long is cancelled and the loop tries the next one.
            if (_engine.ExpireIfQueuedTooLong(operation)) {
                await CancelPreparedUnderGateAsync(entry).ConfigureAwait(false); continue;
            }
            // At most one operation is opened per call; the next starts when a finishing operation
            // calls this method again.
            await OpenUnderGateAsync(entry, ct).ConfigureAwait(false); break;
        }
    }

    private async ValueTask OpenUnderGateAsync(Entry entry, CancellationToken ct) {
        // Queue expiry, arm or standalone currency, and freshness are checked again right before
        // the device opens. Whichever check fails, the operation is suppressed as QueueExpired and
        // then cancelled.
        if (entry.Operation.QueueExpiresAt < _clock.Now || !IsEntryExecutionCurrent(entry) ||
            !await IsFreshAsync(entry, ct).ConfigureAwait(false)) {
            entry.Operation.Suppress(SoundResponseSuppressionReason.QueueExpired, _clock.Now);
            await CancelPreparedUnderGateAsync(entry).ConfigureAwait(false); return;
        }
        // State changes and the status is published before the durable OpeningDevice row, which
        // must succeed before any device work starts.
        entry.Operation.BeginOpening(_clock.Now);
        PublishStatusUnderGate();
        if (!await AppendTransitionAsync(
                entry, PersistRecord.SoundResponsePersistedOperationState.OpeningDevice, "opening-device")
            .ConfigureAwait(false)) {
            await CancelPreparedUnderGateAsync(entry).ConfigureAwait(false); return;
        }
        // Legs open in order, skipping those that failed during preparation. A changed endpoint
        // fails its leg with handleAlreadyStopped set, because no handle exists yet.
        foreach (var leg in entry.Legs.Where(leg => !leg.Terminal)) {
            if (!await _endpoints.IsCurrentAsync(leg.Endpoint, ct).ConfigureAwait(false)) {
                await FailLegUnderGateAsync(entry, leg, "EndpointChanged", true).ConfigureAwait(false);
                // A leg failure or open can retain or finish the whole entry, and then no further
                // legs are touched.
                if (!_entries.ContainsKey(entry.Operation.OperationId)) return;
                continue;
            }
            await OpenLegUnderGateAsync(entry, leg, ct).ConfigureAwait(false);
            if (!_entries.ContainsKey(entry.Operation.OperationId)) return;
        }
        // If every leg ended up terminal, for instance all failed, the operation finishes here.
        await FinishIfAllLegsTerminalUnderGateAsync(entry).ConfigureAwait(false);
    }

    private async ValueTask OpenLegUnderGateAsync(Entry entry, Leg leg, CancellationToken ct) {
        Rendering.ISoundResponseRenderSource? source = null;
        try {
            // A leg without an asset throws into the catch and fails as OpenFailed.
            source = await _sources.CreateAsync(leg.Asset ??
                throw new InvalidOperationException("A playable output leg has no frozen asset."), ct)
                .ConfigureAwait(false);
            // Once the source exists, the asset belongs to it, and DisposeAssetOnceAsync skips it.
            leg.AssetTransferred = true;
            // Entitlement can be lost while the source is created; the unused source is disposed
            // and the whole operation stops.
            if (!_coordinator.AllowsNewOperations) {
                source.Dispose(); source = null;
                await StopAndFinishUnderGateAsync(
                    entry, SoundResponseStopReason.UserStop, stopped: false).ConfigureAwait(false);
                return;
            }
            var request = BuildRenderRequest(entry, leg, source);
            // The request carries the source, so clearing the local copy keeps the catch block
            // from disposing what the broker now owns.
            source = null; // The broker owns the source from here on.
            var started = await _broker.StartAsync(request, ct).ConfigureAwait(false);
            // With no handle there is nothing to stop, and the leg fails with the result kind as
            // its detail.
            if (started.Handle is null) {
                await FailLegUnderGateAsync(
                    entry, leg, started.Result.Kind.ToString(), true).ConfigureAwait(false);
                return;
            }
            leg.Handle = started.Handle;
            // Entitlement is checked again after start, because StartAsync awaited; the new handle
            // is stopped along with the rest.
            if (!_coordinator.AllowsNewOperations) {
                await StopAndFinishUnderGateAsync(entry, SoundResponseStopReason.UserStop, stopped: false)
                    .ConfigureAwait(false);
                return;
            }
            // An immediate RenderAccepted result is accepted at once, and completion is observed
            // only if the entry survived acceptance.
            if (started.Result.Kind == Rendering.SoundResponseRenderResultKind.RenderAccepted) {
                leg.FirstDataResolved = true;
                await AcceptUnderGateAsync(entry, leg, started.Result, ct).ConfigureAwait(false);
                if (_entries.ContainsKey(entry.Operation.OperationId))
                    _ = ObserveCompletionAsync(entry, leg, started.Handle);
                return;
            }
            // Any kind other than Started or RenderAccepted fails the leg and stops its handle.
            if (started.Result.Kind != Rendering.SoundResponseRenderResultKind.Started) {
                await FailLegUnderGateAsync(entry, leg, started.Result.Kind.ToString(), false).ConfigureAwait(false);
                return;
            }
            // Both watchers run without being awaited and take the gate themselves, so they wait
            // until this gate holder releases it.
            _ = AwaitFirstDataAsync(entry, leg, started.Handle, entry.ArmGeneration);
            _ = ObserveCompletionAsync(entry, leg, started.Handle);
        } catch {
            // The source is disposed only if the broker never received it; the leg fails and its
            // handle, if any, is stopped.
            source?.Dispose();
            await FailLegUnderGateAsync(entry, leg, "OpenFailed", false).ConfigureAwait(false);
        }
    }

    private async Task AwaitFirstDataAsync(
        Entry entry, Leg leg, Rendering.ISoundResponseRenderHandle handle, long generation) {
        Rendering.SoundResponseRenderResult result;
        // Waits for the first-data result outside the gate; a fault fails the leg through
        // FailAfterCallbackAsync.
        try { result = await handle.FirstDataSubmitted.ConfigureAwait(false); }
        catch {
            await FailAfterCallbackAsync(entry, leg, generation).ConfigureAwait(false);
            return;
        }
        await _serial.WaitAsync().ConfigureAwait(false);
        try {
            // A late result for a removed entry, a terminal leg or an older generation only stops
            // the handle, ignoring errors.
            if (!_entries.ContainsKey(entry.Operation.OperationId) || leg.Terminal || !IsCurrentGeneration(entry, generation)) {
                await StopIgnoringErrorsAsync(handle).ConfigureAwait(false); return;
            }
            // Marked resolved before acceptance, so ObserveCompletionAsync will not await or apply
            // the same first-data result again.
            leg.FirstDataResolved = true;
            await AcceptUnderGateAsync(entry, leg, result, CancellationToken.None).ConfigureAwait(false);
            if (_entries.ContainsKey(entry.Operation.OperationId))
                await FinishIfAllLegsTerminalUnderGateAsync(entry).ConfigureAwait(false);
        } finally { _serial.Release(); }
    }

    private async ValueTask AcceptUnderGateAsync(
        Entry entry, Leg leg, Rendering.SoundResponseRenderResult result, CancellationToken ct) {
        // Only a RenderAccepted result whose operation, leg, epoch and resolved endpoint match,
        // for a leg that has a handle, can be accepted; any other result fails the leg.
        if (result.Kind != Rendering.SoundResponseRenderResultKind.RenderAccepted ||
            !IsCallbackIdentityCurrent(entry, leg, result) || leg.Handle is null) {
            await FailLegUnderGateAsync(
                entry, leg, result.Kind.ToString(), false).ConfigureAwait(false); return;
        }
        // A stale operation stops every leg, not just this one.
        if (!await IsFreshAsync(entry, ct).ConfigureAwait(false)) {
            await StopAndFinishUnderGateAsync(
                entry, SoundResponseStopReason.OutputFailure, stopped: false).ConfigureAwait(false); return;
        }
        // A changed endpoint fails only this leg; the entry finishes if that was the last open
        // leg.
        if (!await _endpoints.IsCurrentAsync(leg.Endpoint, ct).ConfigureAwait(false)) {
            await FailLegUnderGateAsync(entry, leg, "EndpointChanged", false).ConfigureAwait(false);
            if (_entries.ContainsKey(entry.Operation.OperationId))
                await FinishIfAllLegsTerminalUnderGateAsync(entry).ConfigureAwait(false);
            return;
        }
        // A repeated acceptance of the same leg, or of a leg that is already terminal, changes
        // nothing.
        if (leg.Accepted || leg.Terminal) return;
        leg.Accepted = true;
        // The first accepted leg moves the operation to Rendering, records the accept time, writes
        // the ordinal-consuming render-accepted row and tells monitoring. Later legs skip this
        // block.
        if (!entry.Accepted) {
            entry.Operation.BeginRendering(result.OccurredAtMonotonic);
            entry.Accepted = true; entry.RenderAcceptedAt = result.OccurredAtMonotonic;
            if (!await AppendRenderAcceptedAsync(entry, leg, result).ConfigureAwait(false)) {
                entry.AuditFailed = true;
                await StopAndFinishUnderGateAsync(
                    entry, SoundResponseStopReason.OutputFailure, stopped: false).ConfigureAwait(false);
                return;
            }
            PublishStatusUnderGate();
            try {
                // Monitoring acceptance uses the device's timestamp and the conservative lead; a
                // failure stops the operation as an output failure.
                await _monitoring.AcceptAsync(entry.Output, result.OccurredAtMonotonic, _options.ConservativeLead, ct)
                    .ConfigureAwait(false);
            } catch {
                await StopAndFinishUnderGateAsync(
                    entry, SoundResponseStopReason.OutputFailure, stopped: false).ConfigureAwait(false); return;
            }
        }
        // Every accepted leg, the first included, gets its own route-accepted row; a failed write
        // stops the operation.
        if (!await AppendRouteAcceptedAsync(entry, leg, result).ConfigureAwait(false)) {
            entry.AuditFailed = true;
            await StopAndFinishUnderGateAsync(
                entry, SoundResponseStopReason.OutputFailure, stopped: false).ConfigureAwait(false);
        }
    }

    private async Task ObserveCompletionAsync(
        Entry entry, Leg leg, Rendering.ISoundResponseRenderHandle handle) {
        Rendering.SoundResponseRenderResult result;
        // Waits for completion outside the gate. A faulted completion fails the leg under the
        // gate, provided the entry is still owned.
        try { result = await handle.Completion.ConfigureAwait(false); }
        catch {
            await _serial.WaitAsync().ConfigureAwait(false);
            try {
                if (_entries.ContainsKey(entry.Operation.OperationId)) {
                    await FailLegUnderGateAsync(entry, leg, "CompletionCallbackFailed", false).ConfigureAwait(false);
                    if (_entries.ContainsKey(entry.Operation.OperationId))
                        await FinishIfAllLegsTerminalUnderGateAsync(entry).ConfigureAwait(false);
                }
            } finally { _serial.Release(); }
            return;
        }
        Rendering.SoundResponseRenderResult? first = null;
        Exception? firstError = null;
        // If first data was not applied yet, its result is awaited here, outside the gate, so a
        // late RenderAccepted still counts before the completion is judged.
        if (!leg.FirstDataResolved) {
            try { first = await handle.FirstDataSubmitted.ConfigureAwait(false); }
            catch (Exception error) { firstError = error; }
        }
        await _serial.WaitAsync().ConfigureAwait(false);
        try {
            // An entry that is already gone, whether finished, cancelled or retained, leaves
            // nothing to do.
            if (!_entries.ContainsKey(entry.Operation.OperationId)) {
                return;
            }
            // A completion that cannot be attributed to this operation and leg leaves the output
            // state unknown, so every leg handle is stopped directly and the entry is retained for
            // recovery.
            if (!IsCallbackIdentityCurrent(entry, leg, result)) {
                await RetainForRecoveryUnderGateAsync(entry, attemptDirectStop: true).ConfigureAwait(false);
                return;
            }
            if (!leg.FirstDataResolved && firstError is not null) {
                await FailLegUnderGateAsync(entry, leg, "FirstDataCallbackFailed", false).ConfigureAwait(false);
                if (_entries.ContainsKey(entry.Operation.OperationId))
                    await FinishIfAllLegsTerminalUnderGateAsync(entry).ConfigureAwait(false);
                return;
            }
            // A first-data result that arrived only now is accepted before the completion is
            // applied.
            if (!leg.FirstDataResolved && first is not null) {
                leg.FirstDataResolved = true;
                await AcceptUnderGateAsync(entry, leg, first, CancellationToken.None).ConfigureAwait(false);
                if (!_entries.ContainsKey(entry.Operation.OperationId)) return;
            }
            // A leg whose first data never resolved fails instead of being reported as completed.
            if (!leg.FirstDataResolved) {
                await FailLegUnderGateAsync(entry, leg, "MissingFirstDataResult", false).ConfigureAwait(false);
                if (_entries.ContainsKey(entry.Operation.OperationId))
                    await FinishIfAllLegsTerminalUnderGateAsync(entry).ConfigureAwait(false);
                return;
            }
            // Completed or Stopped count only for accepted legs. Example: a Completed result on a
            // leg that was never accepted is recorded as Failed.
            var terminalKind = leg.Accepted && result.Kind == Rendering.SoundResponseRenderResultKind.Completed
                ? PersistRecord.SoundResponseOutputRouteTerminalKind.Completed
                : leg.Accepted && result.Kind == Rendering.SoundResponseRenderResultKind.Stopped
                    ? PersistRecord.SoundResponseOutputRouteTerminalKind.Stopped
                    : PersistRecord.SoundResponseOutputRouteTerminalKind.Failed;
            // Failed routes carry OutputFailure, others PlaybackEnded; the render result detail
            // becomes the row detail.
            await CompleteLegUnderGateAsync(
                entry, leg, terminalKind,
                terminalKind == PersistRecord.SoundResponseOutputRouteTerminalKind.Failed
                    ? SoundResponseStopReason.OutputFailure : SoundResponseStopReason.PlaybackEnded,
                result.Detail).ConfigureAwait(false);
            if (_entries.ContainsKey(entry.Operation.OperationId))
                await FinishIfAllLegsTerminalUnderGateAsync(entry).ConfigureAwait(false);
        } finally { _serial.Release(); }
    }

    private async Task FailAfterCallbackAsync(Entry entry, Leg leg, long generation) {
        await _serial.WaitAsync().ConfigureAwait(false);
        try {
            // Acts only while the entry is owned and its generation still current; otherwise
            // ObserveCompletionAsync is left to settle the leg.
            if (_entries.ContainsKey(entry.Operation.OperationId) && IsCurrentGeneration(entry, generation)) {
                await FailLegUnderGateAsync(entry, leg, "FirstDataCallbackFailed", false).ConfigureAwait(false);
                if (_entries.ContainsKey(entry.Operation.OperationId))
                    await FinishIfAllLegsTerminalUnderGateAsync(entry).ConfigureAwait(false);
            }
        } finally { _serial.Release(); }
    }

    private async ValueTask FailLegUnderGateAsync(
        Entry entry, Leg leg, string detail, bool handleAlreadyStopped) {
        // Failing a terminal leg again has no effect, so duplicate callbacks are harmless.
        if (leg.Terminal) return;
        // A handle that cannot be stopped leaves the output state unknown, so the whole entry is
        // retained for recovery and the leg is not marked terminal.
        if (!handleAlreadyStopped && leg.Handle is not null &&
            !await TryStopAsync(leg.Handle).ConfigureAwait(false)) {
            await RetainForRecoveryUnderGateAsync(entry, attemptDirectStop: false).ConfigureAwait(false); return;
        }
        await CompleteLegUnderGateAsync(
            entry, leg, PersistRecord.SoundResponseOutputRouteTerminalKind.Failed,
            SoundResponseStopReason.OutputFailure, detail).ConfigureAwait(false);
    }

    private async ValueTask CompleteLegUnderGateAsync(
        Entry entry, Leg leg, PersistRecord.SoundResponseOutputRouteTerminalKind kind,
        SoundResponseStopReason reason, string detail) {
        // A leg that is terminal with its row written is left unchanged, so the first terminal
        // kind stays.
        if (leg.Terminal && leg.RouteTerminalPersisted) return;
        // Terminal is set in memory before the write, so a failed write still keeps the leg from
        // being processed again.
        leg.Terminal = true; leg.TerminalKind = kind;
        if (leg.RouteTerminalPersisted) return;
        // The route-terminal row uses the leg id and the stop reason as an integer; a blank detail
        // falls back to the kind's name.
        try {
            var now = _clock.Now;
            await _repository.AppendOutputRouteTerminalAsync(new PersistRecord.SoundResponseOutputRouteTerminalRecord(
                entry.Operation.OperationId, leg.RenderLegId, kind, (int)reason,
                string.IsNullOrWhiteSpace(detail) ? kind.ToString() : detail,
                _clock.UtcNow, now.Elapsed.Ticks, entry.Operation.Epoch.Value, Guid.NewGuid(), entry.Actor), CancellationToken.None).ConfigureAwait(false);
            leg.RouteTerminalPersisted = true;
        } catch {
            entry.AuditFailed = true;
            await RetainForRecoveryUnderGateAsync(entry, attemptDirectStop: true).ConfigureAwait(false);
        }
    }

    private async ValueTask FinishIfAllLegsTerminalUnderGateAsync(Entry entry) {
        // Waits until every leg, including legs failed during preparation, is terminal.
        if (!_entries.ContainsKey(entry.Operation.OperationId) || entry.Legs.Any(leg => !leg.Terminal)) return;
        // One Completed or Stopped leg is enough for PlaybackEnded. Example: with two legs, one
        // Completed and one Failed with EndpointChanged, the reason is PlaybackEnded; with all
        // legs Failed it is OutputFailure.
        var reason = entry.Legs.Any(leg => leg.TerminalKind is
            PersistRecord.SoundResponseOutputRouteTerminalKind.Completed or
            PersistRecord.SoundResponseOutputRouteTerminalKind.Stopped)
            ? SoundResponseStopReason.PlaybackEnded : SoundResponseStopReason.OutputFailure;
        // Handles are already settled, so finishing skips stopping them.
        await FinishUnderGateAsync(entry, reason, stopped: true).ConfigureAwait(false);
        // Once the entry is gone, whether finished or retained, the next queued operation may
        // open.
        if (!_entries.ContainsKey(entry.Operation.OperationId))
            await StartQueuedUnderGateAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private async ValueTask StopAndFinishUnderGateAsync(
        Entry entry, SoundResponseStopReason reason, bool stopped) {
        var stopSucceeded = true;
        // Each non-terminal leg with a handle is stopped; &= keeps trying the remaining legs after
        // one stop fails.
        if (!stopped) foreach (var leg in entry.Legs.Where(leg => !leg.Terminal && leg.Handle is not null))
            stopSucceeded &= await TryStopAsync(leg.Handle!).ConfigureAwait(false);
        // Any failed stop leaves output possibly playing, so the entry is retained for recovery
        // instead of being finished.
        if (!stopSucceeded) {
            await RetainForRecoveryUnderGateAsync(entry, attemptDirectStop: false).ConfigureAwait(false);
            return;
        }
        // QueueExpired and OutputFailure close routes as Failed; every other reason closes them as
        // Stopped.
        var kind = reason is SoundResponseStopReason.QueueExpired or SoundResponseStopReason.OutputFailure
            ? PersistRecord.SoundResponseOutputRouteTerminalKind.Failed
            : PersistRecord.SoundResponseOutputRouteTerminalKind.Stopped;
        // The remaining legs get terminal rows with the reason's name as detail; a failed write
        // retains the entry, and the loop then stops.
        foreach (var leg in entry.Legs.Where(leg => !leg.Terminal)) {
            await CompleteLegUnderGateAsync(entry, leg, kind, reason, reason.ToString()).ConfigureAwait(false);
            if (!_entries.ContainsKey(entry.Operation.OperationId)) return;
        }
        // stopSucceeded is true at this point, so FinishUnderGateAsync goes on to close boundaries
        // and write the terminal row.
        await FinishUnderGateAsync(entry, reason, stopped: stopped || stopSucceeded).ConfigureAwait(false);
    }

    /// <summary>
    /// A suppressed entry has no output to stop, so it takes the cancel path.
    /// </summary>
    private ValueTask StopOrCancelUnderGateAsync(Entry entry, SoundResponseStopReason reason)
        => entry.Operation.State is SoundResponseOperationState.Suppressed
            ? CancelPreparedUnderGateAsync(entry) : StopAndFinishUnderGateAsync(entry, reason, stopped: false);

    private async ValueTask FinishUnderGateAsync(
        Entry entry, SoundResponseStopReason reason, bool stopped) {
        if (!stopped) return; // No in-process output was stopped; keep ownership for restart recovery.
        var op = entry.Operation;
        // Active operations fail for QueueExpired or OutputFailure. Other reasons go through
        // StopRequested, with its row written once, and then SemanticUnconfirmed for a failed
        // semantic confirmation or Completed otherwise.
        if (op.State is SoundResponseOperationState.Enqueued or SoundResponseOperationState.OpeningDevice
            or SoundResponseOperationState.Rendering) {
            if (reason is SoundResponseStopReason.QueueExpired or SoundResponseStopReason.OutputFailure) op.Fail(_clock.Now);
            else {
                op.RequestStop(reason, _clock.Now);
                await AppendStopRequestedOnceAsync(entry, reason).ConfigureAwait(false);
                if (reason == SoundResponseStopReason.SemanticConfirmationFailed) op.MarkSemanticUnconfirmed(_clock.Now);
                else op.Complete(_clock.Now);
            }
        } else if (op.State == SoundResponseOperationState.StopRequested) {
            await AppendStopRequestedOnceAsync(entry, reason).ConfigureAwait(false);
            if (reason == SoundResponseStopReason.SemanticConfirmationFailed) op.MarkSemanticUnconfirmed(_clock.Now);
            else op.Complete(_clock.Now);
        }
        // Boundaries close before the entry is released; a failed close retains the entry for
        // recovery instead.
        if (!await CloseBoundariesUnderGateAsync(entry).ConfigureAwait(false)) {
            await RetainForRecoveryUnderGateAsync(entry, attemptDirectStop: false).ConfigureAwait(false);
            return;
        }
        // The count is decremented only if this call removed the entry, so a second finish cannot
        // skew it.
        if (_entries.Remove(op.OperationId)) Interlocked.Decrement(ref _liveEntryCount);
        // Only automatic operations count toward engine history such as continuity and limits.
        if (!entry.IsManual) _engine.RecordOperationEnded(op, _clock.Now);
        // The status is captured before the terminal write, so it is set even if that write fails.
        _lastOperationStatus = CreateStatus(entry);
        // A failed terminal row retains the operation, which sets the recovery flag even though
        // the entry was already removed.
        if (!await AppendTerminalAsync(entry, reason).ConfigureAwait(false)) {
            await RetainForRecoveryUnderGateAsync(entry, attemptDirectStop: false).ConfigureAwait(false);
            return;
        }
        PublishStatusUnderGate();
        // Disposes only assets still held by legs, not those handed to render sources.
        await DisposeAssetOnceAsync(entry).ConfigureAwait(false);
    }

    private async ValueTask CancelPreparedUnderGateAsync(
        Entry entry, string? failureDetail = null) {
        // Operations that never rendered get a persisted StopRequested row, with the failure
        // detail when given, and end as Failed.
        if (entry.Operation.State is SoundResponseOperationState.Prepared or SoundResponseOperationState.OpeningDevice or SoundResponseOperationState.Enqueued) {
            entry.Operation.RequestStop(SoundResponseStopReason.OutputFailure, _clock.Now);
            await AppendStopRequestedOnceAsync(
                entry, SoundResponseStopReason.OutputFailure, failureDetail).ConfigureAwait(false);
            entry.Operation.Fail(_clock.Now);
        } else if (entry.Operation.State == SoundResponseOperationState.Suppressed) {
            await AppendTransitionAsync(
                entry, PersistRecord.SoundResponsePersistedOperationState.Suppressed,
                entry.Operation.SuppressionReason.ToString()).ConfigureAwait(false);
        }
        // If monitoring cannot cancel the prepared isolation, the boundary is declared unknown
        // instead, and errors from that are ignored.
        if (entry.MonitoringIsolationPrepared) {
            try { await _monitoring.CancelPreparedAsync(entry.Output).ConfigureAwait(false); }
            catch {
                try { await _monitoring.DeclareBoundaryUnknownAsync().ConfigureAwait(false); } catch { }
            }
        }
        try {
            // The engine's prepared interval closes at the prepared time, since nothing was
            // rendered.
            if (entry.AutomaticIsolationPrepared)
                _engine.ClosePreparedAutomaticOutput(
                    entry.Operation, entry.Times.PreparedMonotonic, _options.ConservativeTail);
            // The closure is recorded with Requested confidence, because the device never accepted
            // output.
            await _repository.CloseContaminationAsync(new PersistRecord.SoundResponseContaminationClosureRecord(
                entry.Output.IntervalId, _clock.UtcNow, _clock.Now.Elapsed.Ticks, entry.Output.Epoch.Value,
                PersistRecord.SoundResponsePersistedBoundaryConfidence.Requested,
                PersistRecord.SoundResponsePersistedCollisionState.Unknown, entry.Actor), CancellationToken.None).ConfigureAwait(false);
        } catch {
            // A failed engine close or closure write retains the entry for recovery.
            entry.AuditFailed = true;
            await RetainForRecoveryUnderGateAsync(entry, attemptDirectStop: false).ConfigureAwait(false);
            return;
        }
        if (_entries.Remove(entry.Operation.OperationId)) Interlocked.Decrement(ref _liveEntryCount);
        _lastOperationStatus = CreateStatus(entry);
        // Only Failed operations get engine history and a terminal row; suppressed ones end with
        // the Suppressed transition written above.
        if (entry.Operation.State == SoundResponseOperationState.Failed) {
            if (!entry.IsManual) _engine.RecordOperationEnded(entry.Operation, _clock.Now);
            if (!await AppendTerminalAsync(
                    entry, SoundResponseStopReason.OutputFailure, failureDetail).ConfigureAwait(false)) {
                await RetainForRecoveryUnderGateAsync(entry, attemptDirectStop: false).ConfigureAwait(false);
                return;
            }
        }
        PublishStatusUnderGate();
        await DisposeAssetOnceAsync(entry).ConfigureAwait(false);
    }

    private async ValueTask<bool> CloseBoundariesUnderGateAsync(Entry entry) {
        var now = _clock.Now;
        try {
            // Accepted output closes monitoring with the conservative tail and records
            // DeviceAccepted confidence; output that was never accepted cancels the prepared
            // isolation and records Requested.
            if (entry.Accepted) {
                if (entry.MonitoringIsolationPrepared) {
                    await _monitoring.CloseAsync(entry.Output, now, _options.ConservativeTail,
                        CancellationToken.None).ConfigureAwait(false);
                }
                await _repository.CloseContaminationAsync(new PersistRecord.SoundResponseContaminationClosureRecord(
                    entry.Output.IntervalId, _clock.UtcNow, now.Elapsed.Ticks, entry.Output.Epoch.Value,
                    PersistRecord.SoundResponsePersistedBoundaryConfidence.DeviceAccepted,
                    PersistRecord.SoundResponsePersistedCollisionState.Unknown, entry.Actor), CancellationToken.None).ConfigureAwait(false);
            } else {
                if (entry.MonitoringIsolationPrepared) await _monitoring.CancelPreparedAsync(entry.Output)
                    .ConfigureAwait(false);
                await _repository.CloseContaminationAsync(new PersistRecord.SoundResponseContaminationClosureRecord(
                    entry.Output.IntervalId, _clock.UtcNow, now.Elapsed.Ticks, entry.Output.Epoch.Value,
                    PersistRecord.SoundResponsePersistedBoundaryConfidence.Requested,
                    PersistRecord.SoundResponsePersistedCollisionState.Unknown, entry.Actor), CancellationToken.None).ConfigureAwait(false);
            }
            // The engine's interval closes at the same instant used for the closure record.
            if (entry.AutomaticIsolationPrepared) _engine.ClosePreparedAutomaticOutput(
                entry.Operation, now, _options.ConservativeTail);
            return true;
        } catch {
            entry.AuditFailed = true;
            return false;
        }
    }

    private async ValueTask RetainForRecoveryUnderGateAsync(Entry entry, bool attemptDirectStop) {
        // With direct stop, every leg handle, including those of terminal legs, is stopped once
        // and errors are ignored.
        if (attemptDirectStop)
            foreach (var leg in entry.Legs.Where(leg => leg.Handle is not null))
                await StopIgnoringErrorsAsync(leg.Handle!).ConfigureAwait(false);
        // Ownership is dropped without a terminal row, so the durable operation stays nonterminal
        // for later recovery.
        if (_entries.Remove(entry.Operation.OperationId)) Interlocked.Decrement(ref _liveEntryCount);
        _lastOperationStatus = CreateStatus(entry);
        // The coordinator drops the operation as uncertain, and the recovery flag, the engine
        // boundary and the monitoring boundary all become unknown, blocking new arms until
        // RecoverForNewEpochAsync.
        _coordinator.AbandonUncertainOperation(entry.Operation.OperationId);
        _recoveryUnknown = true;
        _engine.SetRecoveryBoundaryUnknown(_clock.Epoch);
        try { await _monitoring.DeclareBoundaryUnknownAsync().ConfigureAwait(false); } catch { }
        PublishStatusUnderGate();
        // Assets not handed to a render source are still released, even though the operation stays
        // open durably.
        await DisposeAssetOnceAsync(entry).ConfigureAwait(false);
    }

    /// <summary>
    /// The checks short-circuit in order, so the rule and endpoint providers are asked only when
    /// generation and queue deadline pass. Drafts skip the rule check, since their rule exists only
    /// in memory. The coordinator's rendering check applies only while opening and is skipped for
    /// entries continuing after an input disconnect.
    /// </summary>
    private async ValueTask<bool> IsFreshAsync(Entry entry, CancellationToken ct)
        => IsCurrentGeneration(entry, entry.ArmGeneration) &&
            entry.Operation.QueueExpiresAt >= _clock.Now &&
            (entry.IsDraftPreview || await _rules.IsCurrentAsync(
                entry.Operation.Rule.RuleId, entry.Operation.Rule.Revision, ct).ConfigureAwait(false)) &&
            await _endpoints.IsSelectionCurrentAsync(entry.Endpoints, ct).ConfigureAwait(false) &&
            (entry.Operation.State != SoundResponseOperationState.OpeningDevice ||
             entry.ContinueAfterInputDisconnect ||
             _coordinator.CanEnterRendering(
                entry.Operation, new(
                    _coordinator.GlobalStopGeneration, entry.Operation.Rule.Revision,
                    entry.Operation.EndpointSelectionGeneration, IsArmed, _sleeping, true)));

    /// <summary>
    /// The request carries the coordinator's global stop generation at build time, along with the
    /// leg's frozen endpoint data and the rule's playback parameters; live application volume is on
    /// for every request.
    /// </summary>
    private Rendering.SoundResponseRenderRequest BuildRenderRequest(Entry entry, Leg leg, Rendering.ISoundResponseRenderSource source)
        => new(
            entry.Operation.OperationId, entry.Operation.RootDecisionId, entry.Operation.Rule.Revision,
            leg.Asset!.AssetIdentity, leg.Asset.ContentFingerprint, leg.Endpoint.Resolution.RequestedEndpointIdentity,
            leg.Endpoint.Resolution.ResolvedEndpointIdentity,
            entry.Operation.Rule.Action.OutputEndpointSelectionMode == SoundResponseOutputEndpointSelectionMode.OrderedFallback,
            leg.Endpoint.EndpointSelectionGeneration, _coordinator.GlobalStopGeneration,
            entry.Operation.Rule.Action.RequestedApplicationVolume,
            entry.Operation.Rule.Action.PlaybackMode,
            entry.Operation.Rule.Action.FixedDuration, entry.Operation.Rule.Action.FixedLoopCount,
            entry.Operation.Rule.Action.FadeIn, entry.Operation.Rule.Action.FadeOut,
            entry.Operation.Epoch, entry.Operation.QueueExpiresAt, source) {
            UsesLiveApplicationVolume = true,
            RenderLegId = leg.RenderLegId, EndpointSelectionMode = leg.Endpoint.Resolution.SelectionMode,
            EndpointFallbackPolicy = leg.Endpoint.Resolution.FallbackPolicy,
            ResolvedEndpointConfigurationFingerprint = leg.Endpoint.Resolution.ResolvedConfigurationFingerprint,
            FrozenEndpointSnapshot = leg.Endpoint.FrozenEndpointSnapshot,
            EndpointObservationGeneration = leg.Endpoint.EndpointObservationGeneration };

    private PersistRecord.SoundResponsePreparedOperation BuildPrepared(
        SoundResponseOperation op, SoundResponseCandidate candidate, Rendering.ISoundResponseFrozenAsset asset,
        SoundResponseRuntimeEndpointSetSnapshot endpoints, IReadOnlyList<Leg> legs, Guid intervalId,
        PreparedTimes times, SoundResponseManualArmContext arm) {
        // The first endpoint is the primary route whose fields fill the operation-level columns.
        var primary = endpoints.Endpoints[0];
        // With one endpoint the action's requested output is stored; with several, the primary
        // route's requested identity is required.
        var requestedOutput = endpoints.Count == 1
            ? op.Rule.Action.RequestedOutputEndpoint
            : primary.Resolution.RequestedEndpointIdentity ??
                throw new InvalidOperationException("A frozen output route has no requested endpoint identity.");
        // Serializing with the runtime type includes subtype properties; the hash is uppercase hex
        // SHA-256 of the UTF-8 JSON.
        var candidateJson = System.Text.Json.JsonSerializer.Serialize(candidate, candidate.GetType());
        var candidateHash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(candidateJson)));
        // The contamination frontier records the interval, the input session, prepared times and
        // lead and tail ticks, with Requested confidence until the device accepts.
        var frontier = new PersistRecord.SoundResponseContaminationFrontier(
            intervalId, arm.InputSessionId, times.PreparedUtc, times.PreparedMonotonic.Elapsed.Ticks,
            _options.ConservativeLead.Ticks, _options.ConservativeTail.Ticks,
            _options.BoundaryPolicyVersion,
            PersistRecord.SoundResponsePersistedBoundaryConfidence.Requested,
            PersistRecord.SoundResponsePersistedCollisionState.Unknown);
        // A content fingerprint is stored only for assets without a generator version, and the
        // actor label distinguishes draft-preview, manual-test and runtime.
        var prepared = new PersistRecord.SoundResponsePreparedOperation(
            op.OperationId, op.RootDecisionId, op.ParentOperationId,
            System.Text.Json.JsonSerializer.Serialize(op.AncestorOperationIds), op.Rule.RuleId,
            op.Rule.Revision, (int)op.TriggerPath, op.CandidateId, null, candidateJson, candidateHash,
            PersistRecord.SoundResponsePersistedDecision.Accepted, null,
            requestedOutput, primary.FrozenEndpointSnapshot,
            primary.Resolution.ResolvedEndpointIdentity, primary.EndpointSelectionGeneration,
            primary.FallbackReason,
            asset.AssetId, asset.Revision, asset.GeneratorVersion is null ? asset.ContentFingerprint : null,
            asset.GeneratorVersion,
            op.Rule.Action.RequestedApplicationVolume.ToString(System.Globalization.CultureInfo.InvariantCulture),
            times.DetectedUtc, times.DetectedMonotonic.Elapsed.Ticks, times.DecidedUtc,
            times.DecidedMonotonic.Elapsed.Ticks, times.PreparedUtc, times.PreparedMonotonic.Elapsed.Ticks,
            op.Epoch.Value, op.QueueExpiresAt.Elapsed.Ticks,
            (PersistRecord.SoundResponsePersistedMonitoringPolicy)op.Rule.Action.MonitoringPolicy, frontier, Guid.NewGuid(),
            candidate is ManualTestSoundResponseCandidate manual && manual.IsDraftPreview
                ? "draft-preview" : candidate is ManualTestSoundResponseCandidate ? "manual-test" : "runtime",
            string.Empty, op.DailyLimitKey) with {
            OutputRoutes = legs.Select(leg => new PersistRecord.SoundResponsePreparedOutputRoute(
                leg.RenderLegId, leg.Ordinal, leg.Endpoint.Resolution.RequestedEndpointIdentity ??
                    throw new InvalidOperationException(
                        "A frozen output route has no requested endpoint identity."),
                leg.Endpoint.FrozenEndpointSnapshot, leg.Endpoint.Resolution.ResolvedEndpointIdentity,
                leg.Endpoint.EndpointSelectionGeneration, leg.Endpoint.FallbackReason,
                leg.Endpoint.Resolution.ResolvedConfigurationFingerprint)).ToArray() };
        // The idempotency fingerprint is computed last, over the complete record including output
        // routes.
        return prepared with { IdempotencyFingerprint = prepared.ComputeFingerprint() };
    }

    private async ValueTask<bool> AppendPreparedRouteFailuresAsync(Entry entry) {
        // At this point only legs that failed during preparation are terminal; each gets a Failed
        // route row with its preparation reason.
        foreach (var leg in entry.Legs.Where(leg => leg.Terminal && !leg.RouteTerminalPersisted)) {
            try {
                var now = _clock.Now;
                await _repository.AppendOutputRouteTerminalAsync(new PersistRecord.SoundResponseOutputRouteTerminalRecord(
                    entry.Operation.OperationId, leg.RenderLegId,
                    PersistRecord.SoundResponseOutputRouteTerminalKind.Failed,
                    (int)SoundResponseStopReason.OutputFailure, leg.PreparationFailure ?? "PreparationFailed",
                    _clock.UtcNow, now.Elapsed.Ticks, entry.Operation.Epoch.Value, Guid.NewGuid(),
                    entry.Actor), CancellationToken.None).ConfigureAwait(false);
                leg.RouteTerminalPersisted = true;
            } catch { return false; }
        }
        return true;
    }

    /// <summary>
    /// A frozen asset needs an identity and a content fingerprint; a catalog id and revision come
    /// as a pair.
    /// </summary>
    private static void ValidateAsset(Rendering.ISoundResponseFrozenAsset asset) {
        // Id and revision come as a pair. Example: AssetId set with Revision null fails, both null
        // passes, and Revision 0 or Guid.Empty fails.
        if (string.IsNullOrWhiteSpace(asset.AssetIdentity) || string.IsNullOrWhiteSpace(asset.ContentFingerprint) ||
            asset.AssetId.HasValue != asset.Revision.HasValue || asset.AssetId == Guid.Empty || asset.Revision is < 1) {
            throw new InvalidOperationException("The frozen response asset is incomplete.");
        }
    }

    private static void ValidateSameFrozenAsset(
        Rendering.ISoundResponseFrozenAsset expected, Rendering.ISoundResponseFrozenAsset actual) {
        // Every field is compared ordinally or by value, so a copy frozen after the asset changed
        // is detected.
        if (expected.AssetId != actual.AssetId || expected.Revision != actual.Revision ||
            !string.Equals(expected.GeneratorVersion, actual.GeneratorVersion, StringComparison.Ordinal) ||
            !string.Equals(expected.AssetIdentity, actual.AssetIdentity, StringComparison.Ordinal) ||
            !string.Equals(expected.ContentFingerprint, actual.ContentFingerprint, StringComparison.Ordinal)) {
            throw new InvalidOperationException("All output legs must use the same frozen asset revision.");
        }
    }

    private static async ValueTask DisposeAssetsAsync(IEnumerable<Rendering.ISoundResponseFrozenAsset> assets) {
        // Each disposal error is ignored, so one failing asset does not keep the rest from being
        // disposed.
        foreach (var asset in assets) {
            try { await asset.DisposeAsync().ConfigureAwait(false); } catch { }
        }
    }

    private static string DescribePreparationFailure(string stage, Exception exception) {
        ArgumentException.ThrowIfNullOrWhiteSpace(stage);
        ArgumentNullException.ThrowIfNull(exception);
        // Only the exception type's full name is kept, falling back to its short name; the message
        // is not persisted.
        var exceptionName = exception.GetType().FullName ?? exception.GetType().Name;
        return $"PreparationFailed|Stage={stage}|Exception={exceptionName}";
    }

    private PreparedTimes CaptureTimes(SoundResponseCandidate candidate) {
        // Detection time is the window end, clamped to now when the window ends in the future.
        var decided = _clock.Now; var detected = candidate.Window.EndsAt <= decided ? candidate.Window.EndsAt : decided;
        var utc = _clock.UtcNow;
        // Detected UTC is derived by subtracting the monotonic gap from UtcNow. Example: a window
        // that ended 2 s of monotonic time ago gives a detected UTC 2 s before UtcNow; decided and
        // prepared both use now.
        return new(detected, utc - (decided.Elapsed - detected.Elapsed), decided, utc, decided, utc);
    }

    private async ValueTask<bool> AppendTransitionAsync(
        Entry entry, PersistRecord.SoundResponsePersistedOperationState state, string detail) {
        // The ordinal is read before the write and advanced only after success, so a failed write
        // leaves it free for the next row.
        var ordinal = entry.NextOrdinal;
        try {
            var now = _clock.Now;
            await _repository.AppendTransitionAsync(new PersistRecord.SoundResponseTransitionRecord(
                entry.Operation.OperationId, ordinal, state, _clock.UtcNow, now.Elapsed.Ticks,
                entry.Operation.Epoch.Value, detail, Guid.NewGuid(), entry.Actor),
                CancellationToken.None).ConfigureAwait(false);
            entry.NextOrdinal++;
            return true;
        } catch {
            // A failed transition marks the audit failed; AppendTerminalAsync later adds an
            // AuditPending row for it.
            entry.AuditFailed = true;
            return false;
        }
    }

    private async ValueTask AppendStopRequestedOnceAsync(
        Entry entry, SoundResponseStopReason reason, string? detail = null) {
        // Written at most once per entry; a failed write leaves the flag clear so a later call
        // tries again.
        if (entry.StopRequestedPersisted) return;
        if (await AppendTransitionAsync(
                entry, PersistRecord.SoundResponsePersistedOperationState.StopRequested,
                string.IsNullOrWhiteSpace(detail) ? reason.ToString() : detail).ConfigureAwait(false)) {
            entry.StopRequestedPersisted = true;
        }
    }

    private async ValueTask<bool> AppendRenderAcceptedAsync(
        Entry entry, Leg leg, Rendering.SoundResponseRenderResult result) {
        // The render-accepted row takes an ordinal in the operation's sequence, like transitions
        // do.
        var ordinal = entry.NextOrdinal;
        try {
            await _repository.AppendRenderAcceptedAsync(new PersistRecord.SoundResponseRenderAcceptedRecord(
                entry.Operation.OperationId, ordinal, leg.Endpoint.Resolution.ResolvedEndpointIdentity,
                leg.Endpoint.EndpointSelectionGeneration, leg.Endpoint.FallbackReason,
                result.OccurredAtUtc, result.OccurredAtMonotonic.Elapsed.Ticks, result.OccurredAtEpoch.Value,
                Guid.NewGuid(), entry.Actor), CancellationToken.None).ConfigureAwait(false);
            entry.NextOrdinal++; return true;
        } catch { return false; }
    }

    private async ValueTask<bool> AppendRouteAcceptedAsync(
        Entry entry, Leg leg, Rendering.SoundResponseRenderResult result) {
        // Route-accepted rows are keyed by leg id and take no operation ordinal.
        try {
            await _repository.AppendOutputRouteAcceptedAsync(new PersistRecord.SoundResponseOutputRouteAcceptedRecord(
                entry.Operation.OperationId, leg.RenderLegId, leg.Endpoint.Resolution.ResolvedEndpointIdentity,
                result.OccurredAtUtc, result.OccurredAtMonotonic.Elapsed.Ticks, result.OccurredAtEpoch.Value,
                Guid.NewGuid(), entry.Actor), CancellationToken.None).ConfigureAwait(false);
            return true;
        } catch { return false; }
    }

    private async ValueTask<bool> AppendTerminalAsync(
        Entry entry, SoundResponseStopReason reason, string? detail = null) {
        // Failed and SemanticUnconfirmed map directly; every other state is recorded as Completed.
        var state = entry.Operation.State switch {
            SoundResponseOperationState.Failed => PersistRecord.SoundResponsePersistedOperationState.Failed,
            SoundResponseOperationState.SemanticUnconfirmed => PersistRecord.SoundResponsePersistedOperationState.SemanticUnconfirmed,
            _ => PersistRecord.SoundResponsePersistedOperationState.Completed };
        var ordinal = entry.NextOrdinal;
        try {
            var now = _clock.Now;
            var terminal = new PersistRecord.SoundResponseTerminalRecord(
                entry.Operation.OperationId, ordinal, _clock.UtcNow, now.Elapsed.Ticks,
                entry.Operation.Epoch.Value, (int)reason,
                string.IsNullOrWhiteSpace(detail) ? state.ToString() : detail,
                Guid.NewGuid(), entry.Actor);
            // Each terminal state has its own repository call, all sharing one record shape.
            if (state == PersistRecord.SoundResponsePersistedOperationState.Failed)
                await _repository.AppendFailedAsync(terminal, CancellationToken.None).ConfigureAwait(false);
            else if (state == PersistRecord.SoundResponsePersistedOperationState.SemanticUnconfirmed)
                await _repository.AppendSemanticUnconfirmedAsync(terminal, CancellationToken.None).ConfigureAwait(false);
            else await _repository.AppendStoppedAsync(terminal, CancellationToken.None).ConfigureAwait(false);
            entry.NextOrdinal++;
        } catch {
            entry.AuditFailed = true; return false;
        }
        // Any earlier audit failure on this entry adds an AuditPending row after the terminal row.
        if (entry.AuditFailed)
            await AppendAuditPendingAfterTerminalAsync(entry).ConfigureAwait(false);
        return true;
    }

    private async ValueTask AppendAuditPendingAfterTerminalAsync(Entry entry) {
        // Only terminal operations are moved to AuditPending in memory; the row is attempted
        // either way.
        if (entry.Operation.State is SoundResponseOperationState.Failed
            or SoundResponseOperationState.Completed or SoundResponseOperationState.SemanticUnconfirmed)
            entry.Operation.MarkAuditPending(_clock.Now);
        try {
            var ordinal = entry.NextOrdinal;
            var now = _clock.Now;
            await _repository.AppendAuditPendingAsync(new PersistRecord.SoundResponseTransitionRecord(
                entry.Operation.OperationId, ordinal, PersistRecord.SoundResponsePersistedOperationState.AuditPending, _clock.UtcNow,
                now.Elapsed.Ticks, entry.Operation.Epoch.Value, "audit-write-failed", Guid.NewGuid(), entry.Actor),
                CancellationToken.None).ConfigureAwait(false);
            entry.NextOrdinal++;
        } catch { /* The next startup scan retains the still-unclosed operation. */ }
    }

    private void InvalidateUnderGate() {
        // Clearing the arm and bumping the generation makes queued items and callbacks of the old
        // arm fail their checks; standalone entries compare against their own generation and are
        // unaffected.
        _arm = null; _generation++;
        _engine.Disarm(); _engine.ResetContinuity();
    }

    private async ValueTask SuppressBeforeDurableAsync(
        SoundResponseOperation operation, SoundResponseCandidate candidate,
        SoundResponseSuppressionReason reason, string? persistedReason = null) {
        // The engine's daily-limit reservation is released first, so a suppressed operation never
        // uses a slot.
        _engine.CancelDailyLimitPreparation(operation);
        // Only operations still Prepared take this reason; an operation suppressed earlier keeps
        // its own.
        if (operation.State == SoundResponseOperationState.Prepared) operation.Suppress(reason, _clock.Now);
        await AppendSuppressedAsync(operation, candidate, persistedReason ?? reason.ToString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Best effort: the status is published first, and any failure while building or writing the
    /// record is swallowed.
    /// </summary>
    private async ValueTask AppendSuppressedAsync(SoundResponseOperation operation, SoundResponseCandidate candidate, string reason) {
        try {
        var fact = GetOrCreateSuppressionFact(operation, candidate, reason);
        _lastOperationStatus = CreateSuppressedStatus(operation, fact);
        PublishStatusUnderGate();
        var suppression = new PersistRecord.SoundResponseSuppressedDecisionRecord(
            operation.OperationId, operation.RootDecisionId, operation.ParentOperationId,
            System.Text.Json.JsonSerializer.Serialize(operation.AncestorOperationIds),
            operation.Rule.RuleId, operation.Rule.Revision, (int)operation.TriggerPath, operation.CandidateId,
            null, fact.Json, fact.Sha256, fact.Reason,
            fact.Times.DetectedUtc, fact.Times.DetectedMonotonic.Elapsed.Ticks,
            fact.Times.DecidedUtc, fact.Times.DecidedMonotonic.Elapsed.Ticks,
            operation.Epoch.Value, fact.AuditId,
            fact.IsDraftPreview ? "draft-preview" : fact.IsManual ? "manual-test" : "runtime", string.Empty);
        await _repository.AppendSuppressedDecisionAsync(
            suppression with { IdempotencyFingerprint = suppression.ComputeFingerprint() },
            CancellationToken.None).ConfigureAwait(false);
        } catch { }
    }

    private async ValueTask AppendCandidateSuppressionAsync(
        SoundResponseCandidate candidate, SoundResponseEvaluation evaluation) {
        // The first suppression reason is the one recorded.
        var reason = evaluation.Suppressions[0];
        var json = System.Text.Json.JsonSerializer.Serialize(candidate, candidate.GetType());
        var sha256 = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
        var sourceJson = PersistRecord.SoundResponseCandidateSuppressionRecord.SerializeSources(
            evaluation.ContaminationSources);
        // Record identity is independent of process monotonic ticks, which are allowed to restart.
        var recordIdentity = PersistRecord.CanonicalHash.Compute([
            candidate.CandidateId, candidate.SequenceNumber, candidate.TriggerPath, sha256,
            reason, evaluation.ContaminationAdmission, sourceJson,
            candidate.Window.Epoch.Value, candidate.Window.StartsAt.Elapsed.Ticks,
            candidate.Window.EndsAt.Elapsed.Ticks, candidate.Window.CaptureAttempt,
            candidate.Window.ContinuityEpoch, candidate.Window.InputEndpointIdentity,
            candidate.Window.InputFormatConfigurationHash, candidate.Window.MonitoringMode]);
        // Key and audit id both derive from the record identity, so resubmitting the same
        // candidate with the same evaluation reproduces the same record, with the times captured
        // on its first occurrence.
        var key = CreateDeterministicGuid("candidate-suppression", recordIdentity);
        if (!_candidateSuppressionFacts.TryGetValue(key,
                out var suppression)) {
            var times = CaptureTimes(candidate);
            suppression = new PersistRecord.SoundResponseCandidateSuppressionRecord(
                key, candidate.CandidateId, candidate.SequenceNumber, (int)candidate.TriggerPath, json, sha256,
                reason.ToString(), evaluation.ContaminationAdmission, sourceJson,
                times.DetectedUtc, candidate.Window.StartsAt.Elapsed.Ticks, candidate.Window.EndsAt.Elapsed.Ticks,
                times.DecidedUtc, times.DecidedMonotonic.Elapsed.Ticks,
                candidate.Window.Epoch.Value, candidate.Window.CaptureAttempt,
                candidate.Window.ContinuityEpoch, candidate.Window.InputEndpointIdentity,
                candidate.Window.InputFormatConfigurationHash, candidate.Window.MonitoringMode,
                CreateDeterministicGuid("candidate-suppression-audit", recordIdentity), "runtime", string.Empty) with {
                Actor = "runtime" };
            suppression = suppression with { IdempotencyFingerprint = suppression.ComputeFingerprint() };
            suppression.Validate();
            _candidateSuppressionFacts.Add(key, suppression);
            _candidateSuppressionFactOrder.Enqueue(key);
            // Beyond 256 records the oldest keys are evicted; an evicted candidate gets a new
            // record with fresh times if it recurs.
            while (_candidateSuppressionFactOrder.Count > 256) {
                _candidateSuppressionFacts.Remove(_candidateSuppressionFactOrder.Dequeue());
            }
        }
        // The cached or new record is written on every call; a repository error propagates to the
        // caller.
        await _repository.AppendCandidateSuppressionAsync(suppression, CancellationToken.None).ConfigureAwait(false);
    }

    private SuppressionFact GetOrCreateSuppressionFact(
        SoundResponseOperation operation, SoundResponseCandidate candidate, string reason) {
        // The first reason, times and audit id for an operation are reused; a later call with a
        // different reason gets the cached fact.
        if (_suppressionFacts.TryGetValue(operation.OperationId, out var existing)) return existing;
        var json = System.Text.Json.JsonSerializer.Serialize(candidate, candidate.GetType());
        var safeReason = reason;
        var safeJson = json;
        var sha256 = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
        var times = CaptureTimes(candidate);
        var auditId = Guid.NewGuid(); var manual = candidate is ManualTestSoundResponseCandidate;
        var fact = new SuppressionFact(
            safeReason, safeJson, sha256, times, auditId, manual,
            candidate is ManualTestSoundResponseCandidate manualCandidate && manualCandidate.IsDraftPreview);
        _suppressionFacts.Add(operation.OperationId, fact);
        _suppressionFactOrder.Enqueue(operation.OperationId);
        while (_suppressionFactOrder.Count > 256) _suppressionFacts.Remove(_suppressionFactOrder.Dequeue());
        return fact;
    }

    private SoundResponseRuntimeOperationStatus CreateStatus(Entry entry) {
        // A rendering operation measures from render acceptance, falling back to prepared and then
        // decided time; every other state measures from decided time.
        var statusTime = entry.Operation.State == SoundResponseOperationState.Rendering
            ? entry.RenderAcceptedAt ?? entry.Operation.PreparedAt ?? entry.Times.DecidedMonotonic
            : entry.Times.DecidedMonotonic;
        // Elapsed is clamped to zero if the status time is later than now.
        var elapsed = _clock.Now >= statusTime ? _clock.Now.Elapsed - statusTime.Elapsed : TimeSpan.Zero;
        // Asset and resolved endpoint come from the primary leg, the first leg that holds an
        // asset.
        return new(
            entry.Operation.OperationId, entry.Operation.Rule.RuleId, entry.Operation.Rule.Revision,
            entry.Operation.Rule.Name, entry.Asset.AssetIdentity,
            entry.Operation.Rule.Action.RequestedOutputEndpoint, entry.Endpoint.Resolution.ResolvedEndpointIdentity,
            entry.Operation.State, entry.Times.DecidedUtc, elapsed,
            entry.Operation.State == SoundResponseOperationState.Suppressed ? entry.Operation.SuppressionReason : null,
            entry.AutomaticIsolationPrepared, entry.IsDraftPreview);
    }

    /// <summary>
    /// A suppression reason on the operation wins; otherwise the stored reason text is parsed
    /// case-sensitively, and text such as "PreparationFailed|Stage=..." fails to parse and yields
    /// null.
    /// </summary>
    private static SoundResponseRuntimeOperationStatus CreateSuppressedStatus(
        SoundResponseOperation operation, SuppressionFact fact)
        => new(
            operation.OperationId, operation.Rule.RuleId, operation.Rule.Revision, operation.Rule.Name,
            operation.Rule.Action.AssetIdentity, operation.Rule.Action.RequestedOutputEndpoint, null,
            operation.State, fact.Times.DecidedUtc, TimeSpan.Zero,
            operation.SuppressionReason != SoundResponseSuppressionReason.None
                ? operation.SuppressionReason
                : Enum.TryParse<SoundResponseSuppressionReason>(fact.Reason, ignoreCase: false, out var reason)
                    ? reason
                    : null,
            false, fact.IsDraftPreview);

    private string? ResolveOperationEndpoint(Guid operationId) {
        // A live entry answers from its primary leg; otherwise only the last status can answer,
        // and only for the same operation.
        if (_entries.TryGetValue(operationId, out var entry))
            return entry.Endpoint.Resolution.ResolvedEndpointIdentity;
        return _lastOperationStatus?.OperationId == operationId
            ? _lastOperationStatus.ResolvedEndpointIdentity : null;
    }

    /// <summary>
    /// The first 16 bytes of SHA-256 over the purpose, a newline and the identity; the purpose
    /// keeps different kinds of id apart for equal identities.
    /// </summary>
    private static Guid CreateDeterministicGuid(string purpose, string identity)
        => new(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(purpose + "\n" + identity)).AsSpan(0, 16));

    /// <summary>
    /// Rendering entries come first, then oldest prepared; at most 64 are included.
    /// </summary>
    private SoundResponseRuntimeStatusSnapshot CreateStatusSnapshotUnderGate()
        => new(IsArmed, _recoveryUnknown,
            _entries.Values
                .OrderByDescending(entry => entry.Operation.State == SoundResponseOperationState.Rendering)
                .ThenBy(entry => entry.Times.PreparedMonotonic)
                .Take(64).Select(CreateStatus).ToArray(),
            _lastOperationStatus);

    private void PublishStatusUnderGate()
        => _statusEvents.Publish(CreateStatusSnapshotUnderGate());

    private void DispatchStatusChange(SoundResponseRuntimeStatusSnapshot snapshot) {
        // The delegate is copied once so that subscribers added or removed during dispatch do not
        // affect this delivery.
        var changed = StatusChanged;
        if (changed is null) return;
        var eventArgs = new SoundResponseRuntimeStatusChangedEventArgs(snapshot);
        // Each handler runs separately and its exceptions are swallowed, so one failing subscriber
        // does not keep the others from their snapshot.
        foreach (var handler in changed.GetInvocationList().Cast<EventHandler<SoundResponseRuntimeStatusChangedEventArgs>>()) {
            try { handler(this, eventArgs); } catch { }
        }
    }

    /// <summary>
    /// String fields compare ordinally, and HomeActivityFact uses object.Equals, so null on both
    /// sides matches.
    /// </summary>
    private static bool Matches(SoundResponseManualArmContext context, SoundResponseCandidateWindow window)
        => window.Epoch == context.Epoch && window.CaptureAttempt == context.CaptureAttempt &&
            window.ContinuityEpoch == context.ContinuityEpoch &&
            string.Equals(window.InputEndpointIdentity, context.InputEndpointIdentity, StringComparison.Ordinal) &&
            string.Equals(window.InputFormatConfigurationHash, context.InputFormatConfigurationHash, StringComparison.Ordinal) &&
            string.Equals(window.MonitoringMode, context.MonitoringMode, StringComparison.Ordinal) &&
            Equals(window.HomeActivityFact, context.HomeActivityFact);

    private bool IsCurrentArm(SoundResponseCandidate candidate, Arm? arm)
        => arm is not null && !_sleeping && !_disposed && Matches(arm.Context, candidate.Window);

    /// <summary>
    /// Standalone entries ignore the arm and need only to be awake and not disposed; armed entries
    /// must still match the current arm.
    /// </summary>
    private bool IsEntryExecutionCurrent(Entry entry)
        => entry.IsStandaloneManual ? (!_sleeping && !_disposed) : IsCurrentArm(entry.Candidate, _arm);

    /// <summary>
    /// The context epoch must equal both the clock epoch and the monitoring epoch, and monitoring
    /// must be open, certain and not awaiting a manual resume.
    /// </summary>
    private bool IsStandaloneManualContextCurrent(SoundResponseManualArmContext context) {
        var monitoring = _monitoring.State;
        return !_sleeping && !_disposed && !_recoveryUnknown &&
            context.Epoch == _clock.Epoch && context.Epoch == monitoring.Epoch &&
            context.IsolationGeneration == monitoring.Generation &&
            !monitoring.HasUnknownBoundary && !monitoring.RequiresManualMonitoringResume &&
            monitoring.IsCandidateAdmissionOpen;
    }

    /// <summary>
    /// Example: an entry created under arm generation 5 stays current while the arm keeps
    /// generation 5 and the service is awake. After an invalidation bumps the generation, only
    /// standalone entries or entries continuing after an input disconnect still pass.
    /// </summary>
    private bool IsCurrentGeneration(Entry entry, long generation)
        => !_disposed && entry.ArmGeneration == generation &&
            ((entry.IsStandaloneManual && !_sleeping) ||
             (_arm is { } arm && arm.Generation == generation && !_sleeping) ||
             entry.ContinueAfterInputDisconnect);

    /// <summary>
    /// A callback must name this operation, this leg, the operation's epoch and the leg's resolved
    /// endpoint to count.
    /// </summary>
    private static bool IsCallbackIdentityCurrent(
        Entry entry, Leg leg, Rendering.SoundResponseRenderResult result)
        => result.OperationId == entry.Operation.OperationId &&
            result.RenderLegId == leg.RenderLegId &&
            result.OccurredAtEpoch == entry.Operation.Epoch &&
            string.Equals(result.ResolvedEndpointId,
                leg.Endpoint.Resolution.ResolvedEndpointIdentity, StringComparison.Ordinal);

    private static string FingerprintDraftPreviewRequest(SoundResponseDraftPreviewRequest request) {
        // Only the draft is serialized, so the same draft always gives the same fingerprint.
        var json = System.Text.Json.JsonSerializer.Serialize(request.Draft);
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
    }

    private void RememberDraftPreviewReplay(Guid requestId, string fingerprint,
        SoundResponseManualTestExecutionResult result) {
        // The lookup and this Add happen in one gate hold, so the request id is not present yet
        // when it is added.
        _draftPreviewReplays.Add(requestId, new(fingerprint, result));
        _draftPreviewReplayOrder.Enqueue(requestId);
        while (_draftPreviewReplayOrder.Count > 256) {
            _draftPreviewReplays.Remove(_draftPreviewReplayOrder.Dequeue());
        }
    }

    private static SoundResponseDailyLimitKey CreateDailyLimitKey(SoundResponseRuleRevision rule, DateTimeOffset utc) {
        // A limited rule without a time-zone id throws; an id the system does not know throws from
        // FindSystemTimeZoneById.
        var zoneId = rule.Action.DailyLimitWindowsTimeZoneId ?? throw new InvalidOperationException(
            "Daily limit requires a frozen time zone.");
        var local = TimeZoneInfo.ConvertTime(utc, TimeZoneInfo.FindSystemTimeZoneById(zoneId));
        // The key's day is the local calendar date in the rule's zone, so it changes at local
        // midnight, not at UTC midnight.
        return new SoundResponseDailyLimitKey(
            rule.RuleId, rule.Revision, DateOnly.FromDateTime(local.DateTime), zoneId);
    }

    private SoundResponseRuntimeSubmitResult Reject(SoundResponseRuntimeSubmitStatus status) {
        Interlocked.Increment(ref _rejected);
        return new(status);
    }
    /// <summary>
    /// Discards every item currently readable; items written afterwards stay queued.
    /// </summary>
    private void DrainQueue() { while (_queue.Reader.TryRead(out _)) { } }

    /// <summary>
    /// Reads only lock-free state, so it can run before taking the gate.
    /// </summary>
    private bool HasWorkToFence()
        => IsArmed || Volatile.Read(ref _liveEntryCount) > 0 ||
            (_queue.Reader.CanCount && _queue.Reader.Count > 0);

    /// <summary>
    /// Used where the outcome doesn't change what happens next.
    /// </summary>
    private static async ValueTask StopIgnoringErrorsAsync(Rendering.ISoundResponseRenderHandle handle) {
        try { await handle.StopAsync().ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// The result lets callers retain an entry for recovery when its output could not be confirmed
    /// stopped.
    /// </summary>
    private static async ValueTask<bool> TryStopAsync(Rendering.ISoundResponseRenderHandle handle) {
        try { await handle.StopAsync().ConfigureAwait(false); return true; } catch { return false; }
    }

    private static async ValueTask DisposeAssetOnceAsync(Entry entry) {
        // Assets handed to a render source or already disposed are skipped; the flag is set before
        // awaiting, so a throwing disposal is not retried and its exception propagates.
        foreach (var leg in entry.Legs)
            if (leg.Asset is not null && !leg.AssetTransferred && !leg.AssetDisposed) {
                leg.AssetDisposed = true; await leg.Asset.DisposeAsync().ConfigureAwait(false);
            }
    }
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public async ValueTask DisposeAsync() {
        // Only the first call proceeds; later and concurrent calls return immediately without
        // waiting for it.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0) return;
        // Set before anything is awaited, so TrySubmit rejects and callbacks treat their
        // generation as stale from this point on.
        _disposed = true;
        // The broker is stopped outside the gate and its errors are ignored, so disposal continues
        // even if the broker fails.
        try { await _broker.StopAllAsync().ConfigureAwait(false); } catch { }
        await _serial.WaitAsync().ConfigureAwait(false);
        try {
            // Same sequence as StopAllAsync, but with the ServiceShutdown reason and without
            // setting the sleep flag.
            InvalidateUnderGate(); _coordinator.StopAll(_clock.Now); DrainQueue();
            foreach (var entry in _entries.Values.ToArray())
                await StopOrCancelUnderGateAsync(entry, SoundResponseStopReason.ServiceShutdown).ConfigureAwait(false);
            // Completing the writer makes ProcessNextAsync return false once the queue is empty.
            _queue.Writer.TryComplete();
            PublishStatusUnderGate();
        } finally { _serial.Release(); }
        // The broker is disposed only when this service owns it, after all entries were stopped or
        // cancelled.
        if (_ownsRenderBroker) await _broker.DisposeAsync().ConfigureAwait(false);
        _statusEvents.CompleteWithoutWaiting();
    }

    /// <summary>
    /// In-memory ownership record for one durably prepared operation: its legs, isolation flags,
    /// audit progress and the generation it must stay current with.
    /// </summary>
    private sealed class Entry(
        SoundResponseOperation operation, SoundResponseCandidate candidate,
        SoundResponseRuntimeEndpointSetSnapshot endpoints, IReadOnlyList<Leg> legs, Isolation.ResponseIsolationOutputId output, PreparedTimes times,
        long armGeneration, bool isManual, bool isDraftPreview, bool isStandaloneManual = false) {
        public SoundResponseOperation Operation { get; } = operation;
        public SoundResponseCandidate Candidate { get; } = candidate;
        public SoundResponseRuntimeEndpointSetSnapshot Endpoints { get; } = endpoints;
        public IReadOnlyList<Leg> Legs { get; } = legs;
        /// <summary>
        /// PrimaryLeg, and every property built on it, throws if no leg holds an asset; preparation
        /// guarantees at least one.
        /// </summary>
        public Leg PrimaryLeg => Legs.First(leg => leg.Asset is not null);
        public Rendering.ISoundResponseFrozenAsset Asset => PrimaryLeg.Asset!;
        public SoundResponseRuntimeEndpointSnapshot Endpoint => PrimaryLeg.Endpoint;
        public Isolation.ResponseIsolationOutputId Output { get; } = output;
        public PreparedTimes Times { get; } = times;
        public long ArmGeneration { get; } = armGeneration;
        public bool IsManual { get; } = isManual;
        public bool IsDraftPreview { get; } = isDraftPreview;
        public bool IsStandaloneManual { get; } = isStandaloneManual;
        /// <summary>
        /// The same actor label appears on every durable row written for this entry.
        /// </summary>
        public string Actor => IsDraftPreview ? "draft-preview" : IsManual ? "manual-test" : "runtime"; public Rendering.ISoundResponseRenderHandle? Handle {
            get => PrimaryLeg.Handle; set => PrimaryLeg.Handle = value; }
        public bool Accepted { get; set; }
        public MonotonicTimestamp? RenderAcceptedAt { get; set; }
        /// <summary>
        /// Set when any audit write fails; AppendTerminalAsync then adds an AuditPending row.
        /// </summary>
        public bool AuditFailed { get; set; }
        public bool StopRequestedPersisted { get; set; }
        public bool FirstDataResolved { get => PrimaryLeg.FirstDataResolved; set => PrimaryLeg.FirstDataResolved = value; }
        public bool ContinueAfterInputDisconnect { get; set; }
        public bool AutomaticIsolationPrepared { get; set; }
        public bool MonitoringIsolationPrepared { get; set; }
        public bool AssetTransferred { get => PrimaryLeg.AssetTransferred;
            set => PrimaryLeg.AssetTransferred = value; }
        public bool AssetDisposed { get => PrimaryLeg.AssetDisposed;
            set => PrimaryLeg.AssetDisposed = value; }
        /// <summary>
        /// Transition ordinals for this entry start at 2 and advance only after a write succeeds.
        /// </summary>
        public int NextOrdinal { get; set; } = 2;
    }

    /// <summary>
    /// One output route of an operation, with its own render handle, asset ownership and terminal
    /// state.
    /// </summary>
    private sealed class Leg(
        Guid renderLegId, int ordinal, SoundResponseRuntimeEndpointSnapshot endpoint,
        Rendering.ISoundResponseFrozenAsset? asset, string? preparationFailure) {
        public Guid RenderLegId { get; } = renderLegId; public int Ordinal { get; } = ordinal;
        public SoundResponseRuntimeEndpointSnapshot Endpoint { get; } = endpoint;
        public Rendering.ISoundResponseFrozenAsset? Asset { get; } = asset;
        public string? PreparationFailure { get; } = preparationFailure;
        public Rendering.ISoundResponseRenderHandle? Handle { get; set; }
        public bool Accepted { get; set; }
        public bool FirstDataResolved { get; set; }
        /// <summary>
        /// A leg created with a preparation failure starts terminal and Failed, so it is never
        /// opened.
        /// </summary>
        public bool Terminal { get; set; } = preparationFailure is not null;
        public PersistRecord.SoundResponseOutputRouteTerminalKind? TerminalKind { get; set; } =
            preparationFailure is null ? null : PersistRecord.SoundResponseOutputRouteTerminalKind.Failed;
        public bool RouteTerminalPersisted { get; set; }
        /// <summary>
        /// Set once the asset is handed to a render source; DisposeAssetOnceAsync then leaves it
        /// alone.
        /// </summary>
        public bool AssetTransferred { get; set; }
        public bool AssetDisposed { get; set; }
    }
    /// <summary>
    /// The context that admitted candidates must match, with the generation stamped on queued
    /// items.
    /// </summary>
    private sealed record Arm(SoundResponseManualArmContext Context, long Generation);
    /// <summary>
    /// A queued candidate is processed only if its generation still equals the arm's.
    /// </summary>
    private sealed record QueuedCandidate(SoundResponseCandidate Candidate, long ArmGeneration);
    private sealed record SuppressionFact(string Reason, string Json, string Sha256, PreparedTimes Times, Guid AuditId, bool IsManual, bool IsDraftPreview);
    private sealed record DraftPreviewReplay(string Fingerprint, SoundResponseManualTestExecutionResult Result);
    private sealed record StandaloneManualExecution(SoundResponseManualArmContext Context, long Generation);
    /// <summary>
    /// Monotonic and UTC pairs for detection, decision and preparation, as computed by
    /// CaptureTimes.
    /// </summary>
    private readonly record struct PreparedTimes(
        MonotonicTimestamp DetectedMonotonic, DateTimeOffset DetectedUtc,
        MonotonicTimestamp DecidedMonotonic, DateTimeOffset DecidedUtc,
        MonotonicTimestamp PreparedMonotonic, DateTimeOffset PreparedUtc);
}
