/*
 * Public operations each take the single-slot `_turn` semaphore through `EnterTurnAsync` and
 * release it in `finally`. `StartAsync` and `ResumeAsync` reach `OpenSessionAsync`, while
 * `PauseAsync`, `StopAsync` and `DisposeAsync` reach `CloseSessionAsync`. `ProcessAsync` first
 * updates the system gap for each batch, then feeds the batch to the per-session coordinator. It
 * submits each completed draft to the persistence worker and starts an untracked-by-caller
 * observer task that raises the persisted or failed event. `State`, `CurrentSession` and `OpenGap`
 * are written with volatile stores so other threads can read them without the turn, and disposal
 * waits for the observer tasks after releasing the turn.
 */
using System.Collections.Immutable;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Membership;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Runtime.Monitoring;

/// <summary>
/// Owns one monitoring session at a time: it opens and closes the session, records system gaps
/// while input is unavailable, runs event detection over the ordered analysis batches and hands
/// completed events to the shared persistence (and classification) workers. Every operation runs
/// under one exclusive turn, so batches and lifecycle changes never interleave.
/// </summary>
public sealed class MonitoringSessionRuntime : IMonitoringChannelRuntime
{
    /// <summary>
    /// Audit actor for every gap change, and the fallback for session changes when the start
    /// request's actor is missing, blank or whitespace.
    /// </summary>
    private const string LifecycleActor = "runtime";

    private readonly IClock _clock;
    private readonly IMonitoringRepository _repository;
    private readonly EventPersistenceWorker _persistenceWorker;
    private readonly EventClassificationWorker? _classificationWorker;
    private readonly IProductFeatureGate _featureGate;
    /// <summary>
    /// An async-capable mutex: one permit, so only one operation at a time runs between
    /// `EnterTurnAsync` and the `finally` that releases it.
    /// </summary>
    private readonly SemaphoreSlim _turn = new(1, 1);
    /// <summary>
    /// Guards `_followUps` with a plain lock, because `DisposeAsync` reads that list after it has
    /// released `_turn`.
    /// </summary>
    private readonly object _followUpGate = new();
    private readonly List<Task> _followUps = [];
    /// <summary>
    /// Kept as an int so it can be read and written with `Volatile`; the runtime starts out
    /// stopped.
    /// </summary>
    private int _state = (int)MonitoringRuntimeState.Stopped;
    private MonitoringSession? _session;
    private SystemGap? _openGap;
    private MonitoringSessionStartRequest? _startRequest;
    private AnchoredEventRecordingContext? _context;
    private EventRecordingCoordinator? _coordinator;
    /// <summary>
    /// End of the latest batch consumed in this session, starting at the session's start. Gap
    /// starts and the session end are floored by it.
    /// </summary>
    private MonotonicTimestamp? _lastConsumedBoundary;
    /// <summary>
    /// No session open or close resets this, so a held admission carries over into later sessions.
    /// </summary>
    private bool _newEventAdmissionOpen = true;
    private bool _disposed;

    public MonitoringSessionRuntime(
        IClock clock,
        IMonitoringRepository repository,
        EventPersistenceWorker persistenceWorker,
        EventClassificationWorker? classificationWorker,
        IProductFeatureGate featureGate)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _persistenceWorker = persistenceWorker ?? throw new ArgumentNullException(nameof(persistenceWorker));
        _classificationWorker = classificationWorker;
        _featureGate = featureGate ?? throw new ArgumentNullException(nameof(featureGate));
    }

    public event EventHandler<MonitoringEventPersistedEventArgs>? EventPersisted;

    public event EventHandler<MonitoringEventPersistenceFailedEventArgs>? EventPersistenceFailed;

    public event EventHandler<MonitoringEventRecordedAuditFailedEventArgs>? EventRecordedAuditFailed;

    public MonitoringRuntimeState State => (MonitoringRuntimeState)Volatile.Read(ref _state);

    /// <summary>
    /// The null-forgiving reads return null whenever no session is open.
    /// </summary>
    public MonitoringSession CurrentSession => Volatile.Read(ref _session)!;

    /// <summary>
    /// Returns null whenever no gap is open.
    /// </summary>
    public SystemGap OpenGap => Volatile.Read(ref _openGap)!;

    public async ValueTask<MonitoringRuntimeResult> StartAsync(
        MonitoringSessionStartRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        await EnterTurnAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // From stopped or paused, this opens a new session; only a running session is left
            // untouched.
            if (State == MonitoringRuntimeState.Monitoring)
            {
                return CreateResult(MonitoringRuntimeOperationStatus.Ignored, []);
            }

            // Starting from a paused runtime begins a fresh session; the paused one is already
            // closed.
            return await OpenSessionAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _turn.Release();
        }
    }

    public async ValueTask<MonitoringRuntimeResult> ResumeAsync(
        MonitoringSessionStartRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        await EnterTurnAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only a paused runtime resumes, and always in a new session.
            if (State != MonitoringRuntimeState.Paused)
            {
                return CreateResult(MonitoringRuntimeOperationStatus.Rejected, []);
            }

            return await OpenSessionAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _turn.Release();
        }
    }

    public async ValueTask<MonitoringRuntimeResult> SetNewEventAdmissionAsync(
        bool isOpen,
        CancellationToken cancellationToken = default)
    {
        await EnterTurnAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Accepted in any state; it takes effect for drafts admitted from the next
            // `ProcessAsync` or close onward.
            _newEventAdmissionOpen = isOpen;
            return CreateResult(MonitoringRuntimeOperationStatus.Applied, []);
        }
        finally
        {
            _turn.Release();
        }
    }

    public async ValueTask<MonitoringRuntimeResult> ProcessAsync(
        MonitoringProcessRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        await EnterTurnAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A batch is dropped unless a session is running with its start request and
            // coordinator in place, for example after a pause.
            if (State != MonitoringRuntimeState.Monitoring ||
                _session is null ||
                _startRequest is null ||
                _coordinator is null)
            {
                return CreateResult(MonitoringRuntimeOperationStatus.Ignored, []);
            }

            // A batch analysed under another device, calibration or estimation than the one the
            // session froze at start must not be detected against this session. The device is
            // compared by its fingerprint, so a reopen of the same device chain keeps detecting.
            if (request.Device.Fingerprint != _startRequest.Device.Fingerprint ||
                request.Calibration != _startRequest.Calibration ||
                request.Estimation != _startRequest.Estimation)
            {
                return CreateResult(MonitoringRuntimeOperationStatus.ConfigurationMismatch, []);
            }

            // A PCM batch spans its block's start and end. A batch with only an unavailable
            // reading has start and end both at the reading's observed time.
            AudioAnalysisBatchBoundary(request.Batch, out MonotonicTimestamp boundaryStart, out MonotonicTimestamp boundaryEnd);
            // An unavailable reading opens a gap; this does nothing if a gap is already open. The
            // next PCM batch then closes the gap at its own start.
            if (request.Batch.UnavailableReading is { } unavailable)
            {
                await OpenGapAsync(unavailable, cancellationToken).ConfigureAwait(false);
            }
            else if (_openGap is not null)
            {
                await CloseGapAsync(boundaryStart, cancellationToken).ConfigureAwait(false);
            }

            // The coordinator sees every batch, including those that carry only an unavailable
            // reading.
            EventRecordingResult recording = _coordinator.Process(request.Batch);
            // The boundary only moves forward. If the last consumed end is 8 s and this batch ends
            // at 5 s, it stays 8 s.
            _lastConsumedBoundary = Max(_lastConsumedBoundary, boundaryEnd);
            ImmutableArray<EventPersistenceTicket> admitted = await AdmitCompletedAsync(
                    recording.CompletedDrafts,
                    cancellationToken)
                .ConfigureAwait(false);
            // The fresh coordinator reuses the session's context, so its anchors and timestamps
            // stay continuous with the events already produced.
            if (recording.RequiresNewCoordinator)
            {
                _coordinator = CreateCoordinator(_startRequest, _context!);
            }

            return CreateResult(MonitoringRuntimeOperationStatus.Applied, admitted);
        }
        finally
        {
            _turn.Release();
        }
    }

    public async ValueTask<MonitoringRuntimeResult> PauseAsync(CancellationToken cancellationToken = default)
    {
        await EnterTurnAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (State != MonitoringRuntimeState.Monitoring)
            {
                return CreateResult(MonitoringRuntimeOperationStatus.Ignored, []);
            }

            (MonitoringSession closed, ImmutableArray<EventPersistenceTicket> admitted) =
                await CloseSessionAsync(cancellationToken).ConfigureAwait(false);
            // The result is built by hand because `_session` is already null after closing, and
            // the closed session must still be returned.
            SetState(MonitoringRuntimeState.Paused);
            return new MonitoringRuntimeResult(
                MonitoringRuntimeOperationStatus.Applied,
                MonitoringRuntimeState.Paused,
                closed,
                null,
                admitted,
                []);
        }
        finally
        {
            _turn.Release();
        }
    }

    public async ValueTask<MonitoringRuntimeResult> StopAsync(CancellationToken cancellationToken = default)
    {
        await EnterTurnAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await StopCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _turn.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits directly rather than through `EnterTurnAsync`, which throws once disposed. A
        // second call returns here without draining anything.
        await _turn.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            // A running session is closed normally, so its end and any open gap are persisted
            // before the shared workers drain.
            try
            {
                // Running, paused and stopped states all go through the normal stop path. An
                // exception from it propagates, and the follow-up tasks are then not awaited.
                await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                // Set even when stopping fails, so every later operation throws
                // `ObjectDisposedException`.
                _disposed = true;
            }
        }
        finally
        {
            _turn.Release();
        }

        Task[] followUps;
        lock (_followUpGate)
        {
            // Snapshot and clear under the lock, then await outside it. This way `TrackFollowUp`
            // calls are never blocked by the wait.
            followUps = [.. _followUps];
            _followUps.Clear();
        }

        // Waits for every persisted or failed notification still pending. An exception thrown by
        // one of those event handlers surfaces here.
        await Task.WhenAll(followUps).ConfigureAwait(false);
    }

    private async ValueTask<MonitoringRuntimeResult> StopCoreAsync(CancellationToken cancellationToken)
    {
        if (State == MonitoringRuntimeState.Stopped)
        {
            return CreateResult(MonitoringRuntimeOperationStatus.Ignored, []);
        }

        MonitoringSession? closed = null;
        ImmutableArray<EventPersistenceTicket> admitted = [];
        // Stopping from paused only changes the state, because the paused session was already
        // closed; the result then carries no closed session.
        if (State == MonitoringRuntimeState.Monitoring)
        {
            (closed, admitted) = await CloseSessionAsync(cancellationToken).ConfigureAwait(false);
        }

        SetState(MonitoringRuntimeState.Stopped);
        return new MonitoringRuntimeResult(
            MonitoringRuntimeOperationStatus.Applied,
            MonitoringRuntimeState.Stopped,
            closed,
            null,
            admitted,
            []);
    }

    private async ValueTask<MonitoringRuntimeResult> OpenSessionAsync(
        MonitoringSessionStartRequest request,
        CancellationToken cancellationToken)
    {
        // The context fixes the UTC and monotonic anchors once per session, and later monotonic
        // times are projected to UTC through it.
        var context = new AnchoredEventRecordingContext(_clock);
        MonotonicTimestamp startedAt = context.MonotonicAnchor;
        var session = new MonitoringSession(
            MonitoringSessionId.New(),
            context.UtcAnchor,
            startedAt,
            _clock.MonotonicEpoch,
            request.Device,
            request.Calibration,
            request.Rules,
            request.Estimation,
            request.ApplicationVersion);
        EventRecordingCoordinator coordinator = CreateCoordinator(request, context);
        // Runs before any field changes. If persisting throws, the runtime keeps its previous
        // state and session.
        await PersistSessionAsync(session, request.Actor, cancellationToken).ConfigureAwait(false);

        // Nothing is published until the session row exists, so every event persisted later
        // refers to a stored session.
        _startRequest = request;
        _context = context;
        _coordinator = coordinator;
        _lastConsumedBoundary = startedAt;
        // Any gap belonged to the previous session, whose close has already ended it.
        Volatile.Write(ref _openGap, null);
        Volatile.Write(ref _session, session);
        SetState(MonitoringRuntimeState.Monitoring);
        return CreateResult(MonitoringRuntimeOperationStatus.Applied, []);
    }

    private async ValueTask<(MonitoringSession Closed, ImmutableArray<EventPersistenceTicket> Admitted)> CloseSessionAsync(
        CancellationToken cancellationToken)
    {
        MonitoringSession session = _session!;
        // The stop instant never predates PCM the detector has already consumed.
        MonotonicTimestamp endedAt = Max(_lastConsumedBoundary, _clock.MonotonicNow);
        ImmutableArray<EventPersistenceTicket> admitted = [];
        if (_coordinator is { } coordinator)
        {
            // Stopping flushes any event still in progress. Its drafts are admitted while
            // `_session` is still set, because `AdmitCompletedAsync` reads it.
            EventRecordingResult final = coordinator.Stop(endedAt);
            admitted = await AdmitCompletedAsync(final.CompletedDrafts, cancellationToken).ConfigureAwait(false);
        }

        if (_openGap is not null)
        {
            // An open gap ends at the same instant as the session.
            await CloseGapAsync(endedAt, cancellationToken).ConfigureAwait(false);
        }

        DateTimeOffset endedAtUtc = _context!.ProjectUtc(endedAt);
        MonitoringSession closed = session.Close(endedAtUtc, endedAt, session.MonotonicEpoch);
        // The closed copy is persisted with the session's start actor, or the runtime actor if
        // there is none.
        await PersistSessionAsync(closed, _startRequest?.Actor ?? LifecycleActor, cancellationToken).ConfigureAwait(false);

        // Cleared only after the close is stored. If persisting throws, the session stays current
        // and the state stays monitoring.
        _coordinator = null;
        _context = null;
        _startRequest = null;
        _lastConsumedBoundary = null;
        Volatile.Write(ref _session, null);
        return (closed, admitted);
    }

    private async ValueTask<ImmutableArray<EventPersistenceTicket>> AdmitCompletedAsync(
        ImmutableArray<EventRecordingDraft> drafts,
        CancellationToken cancellationToken)
    {
        // A default, uninitialised array counts as empty here as well.
        if (drafts.IsDefaultOrEmpty)
        {
            return [];
        }

        MonitoringSession session = _session!;
        var admitted = ImmutableArray.CreateBuilder<EventPersistenceTicket>(drafts.Length);
        foreach (EventRecordingDraft draft in drafts)
        {
            // Automatic recording is a paid feature and new events can be held back by sound
            // response isolation; a held or unlicensed event is not recorded.
            if (!_newEventAdmissionOpen || !_featureGate.Allows(ProductFeatures.AutomaticRecording))
            {
                continue;
            }

            // Submissions are awaited one at a time, so tickets keep the drafts' order.
            // Classification is only offered and is not awaited.
            EventPersistenceTicket ticket = await _persistenceWorker
                .SubmitAsync(session.Id, draft, cancellationToken)
                .ConfigureAwait(false);
            _classificationWorker?.TrySubmit(ticket, draft, session.MonotonicEpoch);
            // The observer is not awaited here; it is tracked so that `DisposeAsync` can wait for
            // it.
            TrackFollowUp(ObservePersistenceAsync(session.Id, session.MonotonicEpoch, ticket));
            admitted.Add(ticket);
        }

        return admitted.ToImmutable();
    }

    private async Task ObservePersistenceAsync(
        MonitoringSessionId sessionId,
        MonotonicEpochId epoch,
        EventPersistenceTicket ticket)
    {
        EventPersistenceResult result;
        try
        {
            // Any fault in the ticket's completion is reported through `EventPersistenceFailed`
            // instead of escaping. Handlers run on whichever thread completes the ticket.
            result = await ticket.Completion.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            EventPersistenceFailed?.Invoke(
                this,
                new MonitoringEventPersistenceFailedEventArgs(sessionId, ticket.EventId, exception));
            return;
        }

        EventPersisted?.Invoke(this, new MonitoringEventPersistedEventArgs(sessionId, epoch, result));
    }

    private async ValueTask OpenGapAsync(LevelReading unavailable, CancellationToken cancellationToken)
    {
        // Only one gap is open at a time, and a reading without an unavailable reason opens none.
        if (_openGap is not null || unavailable.UnavailableReason is not { } reason)
        {
            return;
        }

        MonitoringSession session = _session!;
        // A reading observed at 4 s after PCM was consumed up to 6 s opens the gap at 6 s.
        MonotonicTimestamp startedAt = Max(_lastConsumedBoundary, unavailable.ObservedAt);
        DateTimeOffset startedAtUtc = _context!.ProjectUtc(startedAt);
        var gap = new SystemGap(SystemGapId.New(), session.Id, MapGapKind(reason), startedAtUtc, startedAt, session.MonotonicEpoch);
        await PersistGapAsync(gap, cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref _openGap, gap);
    }

    private async ValueTask CloseGapAsync(MonotonicTimestamp endedAt, CancellationToken cancellationToken)
    {
        SystemGap gap = _openGap!;
        // The end is clamped to the start. A gap opened at 10 s and closed by a block starting at
        // 9.5 s ends at 10 s, with zero length.
        if (endedAt < gap.StartedAt)
        {
            endedAt = gap.StartedAt;
        }

        DateTimeOffset endedAtUtc = _context!.ProjectUtc(endedAt);
        SystemGap closed = gap.Close(endedAtUtc, endedAt, gap.MonotonicEpoch);
        await PersistGapAsync(closed, cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref _openGap, null);
    }

    private async ValueTask PersistSessionAsync(
        MonitoringSession session,
        string actor,
        CancellationToken cancellationToken)
    {
        // When the repository also implements the audit interface, the session and its audit entry
        // are committed through one call; otherwise the session is saved with no audit entry.
        if (_repository is IMonitoringLifecycleAuditRepository lifecycle)
        {
            // An open session is audited as started at its start time; a closed one as stopped at
            // its end time.
            AuditAction action = session.IsOpen ? AuditAction.SessionStarted : AuditAction.SessionStopped;
            await lifecycle.CommitSessionLifecycleWithAuditAsync(
                    session,
                    CreateLifecycleAudit(
                        action,
                        MonitoringLifecycleAuditOperation.SessionSubjectType,
                        session.Id.Value,
                        session.IsOpen ? session.StartedAtUtc : session.EndedAtUtc!.Value,
                        session.IsOpen ? session.StartedAt : session.EndedAt!.Value,
                        session.MonotonicEpoch,
                        actor),
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        await _repository.SaveSessionAsync(session, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask PersistGapAsync(SystemGap gap, CancellationToken cancellationToken)
    {
        if (_repository is IMonitoringLifecycleAuditRepository lifecycle)
        {
            AuditAction action = gap.IsOpen ? AuditAction.SystemGapOpened : AuditAction.SystemGapClosed;
            await lifecycle.CommitSystemGapLifecycleWithAuditAsync(
                    gap,
                    CreateLifecycleAudit(
                        action,
                        MonitoringLifecycleAuditOperation.SystemGapSubjectType,
                        gap.Id.Value,
                        gap.IsOpen ? gap.StartedAtUtc : gap.EndedAtUtc!.Value,
                        gap.IsOpen ? gap.StartedAt : gap.EndedAt!.Value,
                        gap.MonotonicEpoch,
                        LifecycleActor),
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        await _repository.SaveSystemGapAsync(gap, cancellationToken).ConfigureAwait(false);
    }

    private static AuditEntry CreateLifecycleAudit(
        AuditAction action,
        string subjectType,
        Guid subjectId,
        DateTimeOffset occurredAtUtc,
        MonotonicTimestamp occurredAt,
        MonotonicEpochId epoch,
        string actor)
    {
        // The subject id is written as 32 hex digits without hyphens. The summary reads "type=id",
        // and the operation key is derived from the action and the subject id.
        return new AuditEntry(
            AuditEntryId.New(),
            occurredAtUtc,
            occurredAt,
            epoch,
            action,
            subjectType,
            subjectId.ToString("N"),
            $"{subjectType}={subjectId:N}",
            string.IsNullOrWhiteSpace(actor) ? LifecycleActor : actor,
            MonitoringLifecycleAuditOperation.CreateOperationKey(action, subjectId));
    }

    private static EventRecordingCoordinator CreateCoordinator(
        MonitoringSessionStartRequest request,
        AnchoredEventRecordingContext context) =>
        new(request.Device, request.Calibration, request.Rules, request.Estimation, context);

    /// <summary>
    /// Every reason not listed here, including unknown values, is recorded as a device disconnect.
    /// </summary>
    private static SystemGapKind MapGapKind(InputUnavailableReason reason) => reason switch
    {
        InputUnavailableReason.CapturePermissionDenied => SystemGapKind.CapturePermissionDenied,
        InputUnavailableReason.InputMuted => SystemGapKind.InputMuted,
        InputUnavailableReason.StreamFault => SystemGapKind.InputStreamFault,
        InputUnavailableReason.SystemSleeping => SystemGapKind.SystemSleeping,
        InputUnavailableReason.DroppedFrames => SystemGapKind.DroppedFrames,
        _ => SystemGapKind.DeviceDisconnected
    };

    private static void AudioAnalysisBatchBoundary(
        ValdeNo.Application.Monitoring.AudioAnalysisBatch batch,
        out MonotonicTimestamp start,
        out MonotonicTimestamp end)
    {
        if (batch.SourceBlock is { } block)
        {
            start = block.StartedAt;
            end = block.EndedAt;
            return;
        }

        // A batch with neither a source block nor an unavailable reading is rejected with
        // `ArgumentException`.
        start = end = batch.UnavailableReading?.ObservedAt
            ?? throw new ArgumentException("A batch must carry PCM or an unavailable reading.", nameof(batch));
    }

    /// <summary>
    /// A null left side yields the right side; ties also return the right side.
    /// </summary>
    private static MonotonicTimestamp Max(MonotonicTimestamp? left, MonotonicTimestamp right) =>
        left is { } value && value > right ? value : right;

    private MonitoringRuntimeResult CreateResult(
        MonitoringRuntimeOperationStatus status,
        ImmutableArray<EventPersistenceTicket> admitted)
    {
        MonitoringRuntimeState state = State;
        // The recording flag and the confirmation time are reported only while monitoring and
        // while the coordinator has an event in progress.
        bool recording = state == MonitoringRuntimeState.Monitoring && _coordinator is { IsEventRecording: true };
        return new MonitoringRuntimeResult(
            status,
            state,
            _session,
            _openGap,
            admitted,
            [],
            recording,
            recording ? _coordinator!.ActiveEventConfirmedAt : null);
    }

    private void SetState(MonitoringRuntimeState state) => Volatile.Write(ref _state, (int)state);

    private void TrackFollowUp(Task followUp)
    {
        lock (_followUpGate)
        {
            // Completed observers are pruned on every add, so the list holds only pending ones
            // plus the new task.
            _followUps.RemoveAll(static task => task.IsCompleted);
            _followUps.Add(followUp);
        }
    }

    private async ValueTask EnterTurnAsync(CancellationToken cancellationToken)
    {
        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Checked after acquiring the permit, which is released before throwing so that other
        // waiters are not blocked.
        if (_disposed)
        {
            _turn.Release();
            throw new ObjectDisposedException(nameof(MonitoringSessionRuntime));
        }
    }
}
