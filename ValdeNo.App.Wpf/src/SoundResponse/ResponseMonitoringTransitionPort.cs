/*
 * Turns isolation transitions into ordered calls on six gates: runtime fence, sessions, event
 * classification, live classification, candidate admission and an incoming-input mark.
 * WpfResponseMonitoringIsolationPort serializes applying and disposal on one semaphore, validates
 * each state and skips a repeat of the last applied state. On any failure it runs a best-effort
 * fail-closed sequence that fences the runtime and shuts every gate. Outside disposal, a held
 * fence lease is released only after a new-session resume transition has reopened the gates. The
 * candidate gate keeps its own lock and refuses to reopen with its previous context.
 */
using System.Runtime.ExceptionServices;
using ValdeNo.Application.Classification;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Candidates;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Core.Time;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>Real per-session event-classification admission.</summary>
public sealed class EventClassificationWorkerMonitoringAdmission(EventClassificationWorker worker)
    : IResponseMonitoringEventClassificationAdmission
{
    private readonly EventClassificationWorker _worker = worker ?? throw new ArgumentNullException(nameof(worker));

    /// <summary>
    /// This reads the worker's policy admission directly, so it reflects the worker's actual state
    /// rather than the last request made through this adapter.
    /// </summary>
    public bool IsOpen => _worker.IsPolicyAdmissionOpen;

    public ValueTask SetEventClassificationAdmissionAsync(
        bool isOpen,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _worker.SetPolicyAdmission(isOpen);
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Explicit fail-closed fallback while the application does not expose authoritative event admission.
/// No fake success is reported as active admission, and opening requests remain unavailable.
/// </summary>
public sealed class UnavailableEventClassificationMonitoringAdmission
    : IResponseMonitoringEventClassificationAdmission
{
    /// <summary>
    /// Held as an int so Volatile can read and write it. A value of 1 means the most recent request
    /// asked to open.
    /// </summary>
    private int _requestedOpen;

    /// <summary>False means this instance cannot attach, recover, or observe real admission.</summary>
    public static bool IsAvailable => false;

    /// <summary>Records a request that can never be confused with observed open admission.</summary>
    public bool WasRequestedOpen => Volatile.Read(in _requestedOpen) != 0;

    public ValueTask SetEventClassificationAdmissionAsync(
        bool isOpen,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only the request is stored. IsAvailable stays false, so the stored flag never signals
        // that admission is open.
        Volatile.Write(ref _requestedOpen, isOpen ? 1 : 0);
        return ValueTask.CompletedTask;
    }
}

/// <summary>Immutable snapshot of the incoming-input mark and its change version.</summary>
public sealed record ResponseMonitoringIncomingInputMarkSnapshot(
    bool IsMarked,
    long Version);

/// <summary>
/// A lock-guarded flag whose version counts real changes only. For example, setting true and then
/// false leaves IsMarked false with version 2, so a reader comparing snapshots can tell the mark
/// flipped even though it ended where it began.
/// </summary>
public sealed class ResponseMonitoringIncomingInputMark
    : IResponseMonitoringIncomingInputMark
{
    private readonly object _gate = new();
    private bool _isMarked;
    private long _version;

    public ResponseMonitoringIncomingInputMarkSnapshot Snapshot
    {
        get
        {
            // Taking the lock ensures the flag and the version in a snapshot come from the same
            // moment.
            lock (_gate)
            {
                return new ResponseMonitoringIncomingInputMarkSnapshot(_isMarked, _version);
            }
        }
    }

    public ValueTask SetIncomingInputMarkedAsync(
        bool isMarked,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Repeating the current value leaves the version untouched. For example, calling with
            // false twice from the start keeps the version at 0.
            if (_isMarked != isMarked)
            {
                _isMarked = isMarked;
                // The checked context makes an increment past long.MaxValue throw rather than wrap
                // around to a negative version.
                _version = checked(_version + 1);
            }
        }

        return ValueTask.CompletedTask;
    }
}

/// <summary>Consumer-owned open/closed candidate gate around the real bounded ingress.</summary>
public sealed class SoundResponseCandidateIngressMonitoringAdmission
    : IResponseMonitoringCandidateAdmission,
      IDisposable
{
    private readonly SoundResponseCandidateIngress _ingress;
    private readonly IResponseMonitoringCandidateContextProvider _contexts;
    /// <summary>
    /// Serializes open and close, so context resolution, ingress calls and the _lastContext update
    /// happen as one step per call.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Holds the context of the last successful open. It survives closes, so a later reopen can be
    /// compared against it.
    /// </summary>
    private SoundResponseCandidateAdmissionContext? _lastContext;
    /// <summary>
    /// Set to 1 while open. The int allows Volatile access, so IsOpen can be read without taking
    /// _serial.
    /// </summary>
    private int _isOpen;
    private int _disposed;

    public SoundResponseCandidateIngressMonitoringAdmission(
        SoundResponseCandidateIngress ingress,
        IResponseMonitoringCandidateContextProvider contexts)
    {
        _ingress = ingress ?? throw new ArgumentNullException(nameof(ingress));
        _contexts = contexts ?? throw new ArgumentNullException(nameof(contexts));
    }

    public bool IsOpen => Volatile.Read(in _isOpen) != 0;

    public async ValueTask SetCandidateAdmissionAsync(
        bool isOpen,
        ResponseMonitoringIsolationState state,
        ResponseMonitoringSessionResume? sessionResume,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The token only applies to waiting for the lock and to context resolution. Once the lock
        // is held, the close path ignores it.
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
            if (!isOpen)
            {
                // Closing pauses the ingress and then clears it, dropping queued candidates. It
                // needs no context, so it succeeds whether or not admission was open.
                _ingress.PauseAdmission();
                _ingress.Clear();
                Volatile.Write(ref _isOpen, 0);
                return;
            }

            // The context is resolved fresh on every open call, from the state and the optional
            // resume. A null result means no complete capture identity exists, so the gate stays
            // as it was.
            SoundResponseCandidateAdmissionContext? context =
                await _contexts.ResolveAsync(state, sessionResume, cancellationToken).ConfigureAwait(false);
            if (context is null)
            {
                throw new InvalidOperationException(
                    "Candidate admission cannot reopen without a complete current capture identity.");
            }

            context.Validate();
            // The epoch must match exactly. A context carrying an earlier epoch is refused even if
            // it otherwise validates.
            if (context.Epoch != state.Epoch)
            {
                throw new ArgumentException(
                    "Candidate admission must use the exact current monotonic epoch.",
                    nameof(state));
            }

            // With a resume, both the capture attempt and the continuity generation must equal the
            // resume's. For example, a resume with capture attempt 4 and continuity 7 accepts only
            // a context with attempt 4 and continuity 7.
            if (sessionResume is not null)
            {
                sessionResume.ValidateFor(state);
                if (context.CaptureAttempt != sessionResume.Capture.CaptureAttemptGeneration
                    || context.ContinuityEpoch != sessionResume.Capture.ContinuityGeneration)
                {
                    throw new ArgumentException(
                        "Candidate admission must use the newly confirmed capture and continuity generations.",
                        nameof(sessionResume));
                }
            }

            // A closed-to-open change needs a context that differs from the previous one, and it
            // resumes the ingress past a continuity boundary. If the gate is already open, the
            // ingress just switches its active context.
            if (!IsOpen)
            {
                if (_lastContext is not null && _lastContext == context)
                {
                    throw new InvalidOperationException(
                        "Candidate admission cannot reopen without a new capture attempt or continuity identity.");
                }

                _ingress.ResumeAfterContinuityBoundary(context);
            }
            else
            {
                _ingress.SetActiveContext(context);
            }

            // Both fields are updated only after the ingress call succeeds. If any check or
            // ingress call above throws, IsOpen and _lastContext keep their earlier values.
            _lastContext = context;
            Volatile.Write(ref _isOpen, 1);
        }
        finally
        {
            _serial.Release();
        }
    }

    public void Dispose()
    {
        // The exchange makes disposal run once, even if Dispose is called repeatedly or
        // concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _serial.Dispose();
        }
    }
}

/// <summary>Executes isolation gates in manual-resume, admission-off, candidate, and session-pause order.</summary>
public sealed class WpfResponseMonitoringIsolationPort(
    IResponseMonitoringRuntimeFence runtimeFence,
    IResponseMonitoringSessionIsolationAdapter sessions,
    IResponseMonitoringEventClassificationAdmission eventClassification,
    IResponseMonitoringLiveClassificationAdmission liveClassification,
    IResponseMonitoringCandidateAdmission candidates,
    IResponseMonitoringIncomingInputMark incomingInputMark)
    : IResponseMonitoringIsolationPort,
      IAsyncDisposable
{
    private readonly IResponseMonitoringRuntimeFence _runtimeFence = runtimeFence
        ?? throw new ArgumentNullException(nameof(runtimeFence));
    private readonly IResponseMonitoringSessionIsolationAdapter _sessions = sessions
        ?? throw new ArgumentNullException(nameof(sessions));
    private readonly IResponseMonitoringEventClassificationAdmission _eventClassification = eventClassification
        ?? throw new ArgumentNullException(nameof(eventClassification));
    private readonly IResponseMonitoringLiveClassificationAdmission _liveClassification = liveClassification
        ?? throw new ArgumentNullException(nameof(liveClassification));
    private readonly IResponseMonitoringCandidateAdmission _candidates = candidates
        ?? throw new ArgumentNullException(nameof(candidates));
    private readonly IResponseMonitoringIncomingInputMark _incomingInputMark = incomingInputMark
        ?? throw new ArgumentNullException(nameof(incomingInputMark));
    /// <summary>
    /// Serializes ApplyAsync and DisposeAsync, so the gate sequences of two calls never interleave.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Holds the lease returned by FenceAndDrainAsync. A non-null value means the runtime is fenced
    /// and this port is responsible for releasing it.
    /// </summary>
    private IAsyncDisposable? _heldRuntimeFence;
    /// <summary>
    /// Set after a successful apply and cleared after any failure. A failure therefore forces the
    /// next apply to run in full, and continuity advances on the next close, because null counts as
    /// open candidates.
    /// </summary>
    private ResponseMonitoringIsolationState? _lastAppliedState;
    private bool _disposed;

    public async ValueTask ApplyAsync(
        ResponseIsolationTransition transition,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transition);
        // A transition that does not require the port returns before taking the lock, checking for
        // disposal or validating its state.
        if (!transition.RequiresPortApply)
        {
            return;
        }

        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ValidateState(transition.State);
            // An identical state reapplied after success does nothing. After a failure this skip
            // cannot happen, because the last state is null.
            if (_lastAppliedState == transition.State)
            {
                return;
            }

            await ApplyStateAsync(transition, cancellationToken).ConfigureAwait(false);
            _lastAppliedState = transition.State;
        }
        catch (Exception failure)
        {
            // Any failure, including cancellation or an invalid state, runs fail-closed. That
            // sequence uses no caller token, so closing cannot itself be cancelled.
            Exception? closeFailure = await TryFailClosedAsync().ConfigureAwait(false);
            _lastAppliedState = null;
            // If closing also failed, both exceptions surface together. Otherwise the original
            // exception is rethrown with its stack trace intact.
            if (closeFailure is not null)
            {
                throw new AggregateException(
                    "Applying monitoring-isolation state failed and the local fail-closed transition was incomplete.",
                    failure,
                    closeFailure);
            }

            ExceptionDispatchInfo.Capture(failure).Throw();
            throw new InvalidOperationException("Unreachable exception propagation path.");
        }
        finally
        {
            _serial.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The wait cannot be cancelled, so disposal always runs after any in-flight apply has
        // finished.
        await _serial.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            // The port is marked disposed before closing begins, so later applies are refused even
            // if the close steps fail.
            _disposed = true;
            // Fail-closed keeps or takes a fence lease while it shuts the gates, and the lease is
            // then released. If both succeed, disposal ends with every gate closed and no lease
            // held.
            Exception? failClosedFailure = await TryFailClosedAsync().ConfigureAwait(false);
            Exception? fenceFailure = await TryReleaseRuntimeFenceAsync().ConfigureAwait(false);
            if (failClosedFailure is not null && fenceFailure is not null)
            {
                throw new AggregateException(
                    "The monitoring-isolation port could not finish its closed shutdown state.",
                    failClosedFailure,
                    fenceFailure);
            }

            if (failClosedFailure is not null)
            {
                ExceptionDispatchInfo.Capture(failClosedFailure).Throw();
            }

            if (fenceFailure is not null)
            {
                ExceptionDispatchInfo.Capture(fenceFailure).Throw();
            }
        }
        finally
        {
            _serial.Release();
        }
    }

    private async ValueTask ApplyStateAsync(
        ResponseIsolationTransition transition,
        CancellationToken cancellationToken)
    {
        ResponseMonitoringIsolationState state = transition.State;
        // For a fenced state, the runtime is fenced and drained before any gate changes. The same
        // path runs again when the fence is already held, because EnsureRuntimeFenceAsync is then
        // a no-op.
        if (state.IsRuntimeFenced)
        {
            await EnsureRuntimeFenceAsync(cancellationToken).ConfigureAwait(false);
            await ApplyClosedMonitoringStateAsync(state, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Only the ResumeMonitoringInNewEpoch action counts as a session replacement. A
        // replacement without a held fence still obtains a resume that candidate admission then
        // checks.
        bool requestedSessionReplacement =
            transition.Actions.Contains(ResponseIsolationAction.ResumeMonitoringInNewEpoch);
        bool hadFence = _heldRuntimeFence is not null;
        ResponseMonitoringSessionResume? resume = null;

        if (hadFence || requestedSessionReplacement)
        {
            if (!requestedSessionReplacement)
            {
                // The throw lands in ApplyAsync's fail-closed path, which keeps the existing
                // lease. An unfenced state therefore cannot quietly drop a fence.
                throw new InvalidOperationException(
                    "A held policy-C fence may be released only by an explicit new monitoring-session resume transition.");
            }

            // Trusted, new-session entry is the single allowed policy-C re-enabling path.
            resume = await _sessions
                .ResumeInNewSessionAsync(state, cancellationToken)
                .ConfigureAwait(false);
            resume.ValidateFor(state);
        }

        await ApplyOpenOrMarkedStateAsync(state, resume, cancellationToken).ConfigureAwait(false);
        // The lease is released only after the gates have reopened. If reopening throws, the fence
        // is still held and fail-closed keeps it.
        if (hadFence)
        {
            await ReleaseRuntimeFenceAsync().ConfigureAwait(false);
        }
    }

    private async ValueTask ApplyClosedMonitoringStateAsync(
        ResponseMonitoringIsolationState state,
        CancellationToken cancellationToken)
    {
        // Gates close from the input side first: the incoming mark, then event classification,
        // then candidates, and only then live classification and the session gates.
        await _incomingInputMark
            .SetIncomingInputMarkedAsync(false, cancellationToken)
            .ConfigureAwait(false);
        await _eventClassification
            .SetEventClassificationAdmissionAsync(false, cancellationToken)
            .ConfigureAwait(false);
        await _candidates
            .SetCandidateAdmissionAsync(false, state, null, cancellationToken)
            .ConfigureAwait(false);
        // Continuity advances only when candidates were open before, or when no state is recorded
        // yet (null counts as open). Moving from one closed state to another therefore leaves
        // continuity alone.
        if (_lastAppliedState?.IsCandidateAdmissionOpen ?? true)
        {
            await _liveClassification
                .AdvanceResponseContinuityAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        await _liveClassification
            .SetLiveClassificationAdmissionAsync(false, cancellationToken)
            .ConfigureAwait(false);
        await _sessions.SetNewEventAdmissionAsync(false, cancellationToken).ConfigureAwait(false);
        await _sessions.PauseMonitoringAsync(cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask ApplyOpenOrMarkedStateAsync(
        ResponseMonitoringIsolationState state,
        ResponseMonitoringSessionResume? resume,
        CancellationToken cancellationToken)
    {
        await _incomingInputMark
            .SetIncomingInputMarkedAsync(state.IsIncomingInputMarked, cancellationToken)
            .ConfigureAwait(false);
        await _eventClassification
            .SetEventClassificationAdmissionAsync(state.IsNewEventAdmissionOpen, cancellationToken)
            .ConfigureAwait(false);

        // When closing candidates, they shut before live classification changes. When opening,
        // live classification opens first. Either way, candidates are never admitted while live
        // classification is closed.
        if (!state.IsCandidateAdmissionOpen)
        {
            await _candidates
                .SetCandidateAdmissionAsync(false, state, resume, cancellationToken)
                .ConfigureAwait(false);
            if (_lastAppliedState?.IsCandidateAdmissionOpen ?? true)
            {
                await _liveClassification
                    .AdvanceResponseContinuityAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            await _liveClassification
                .SetLiveClassificationAdmissionAsync(
                    state.IsLiveClassificationAdmissionOpen,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            await _liveClassification
                .SetLiveClassificationAdmissionAsync(true, cancellationToken)
                .ConfigureAwait(false);
            await _candidates
                .SetCandidateAdmissionAsync(true, state, resume, cancellationToken)
                .ConfigureAwait(false);
        }

        // The session's new-event admission is applied last, after every classification and
        // candidate gate is already in its target state.
        await _sessions
            .SetNewEventAdmissionAsync(state.IsNewEventAdmissionOpen, cancellationToken)
            .ConfigureAwait(false);
    }

    private async ValueTask EnsureRuntimeFenceAsync(CancellationToken cancellationToken)
    {
        // Repeated calls keep the existing lease instead of fencing again.
        if (_heldRuntimeFence is not null)
        {
            return;
        }

        IAsyncDisposable? fence = await _runtimeFence
            .FenceAndDrainAsync(cancellationToken)
            .ConfigureAwait(false);
        // A null lease is rejected, because storing it would look the same as holding no fence at
        // all.
        if (fence is null)
        {
            throw new InvalidOperationException("The runtime-fence adapter returned no retained fence lease.");
        }

        _heldRuntimeFence = fence;
    }

    private async ValueTask ReleaseRuntimeFenceAsync()
    {
        IAsyncDisposable? fence = _heldRuntimeFence;
        if (fence is null)
        {
            return;
        }

        // The field is cleared only after disposal succeeds. If DisposeAsync throws, the lease
        // stays recorded as held.
        await fence.DisposeAsync().ConfigureAwait(false);
        _heldRuntimeFence = null;
    }

    private async ValueTask<Exception?> TryReleaseRuntimeFenceAsync()
    {
        try
        {
            await ReleaseRuntimeFenceAsync().ConfigureAwait(false);
            return null;
        }
        catch (Exception failure)
        {
            return failure;
        }
    }

    /// <summary>
    /// Every step runs even when earlier steps fail, each with CancellationToken.None. Unlike
    /// ApplyClosedMonitoringStateAsync, this path advances continuity unconditionally and fences
    /// first.
    /// </summary>
    private async ValueTask<Exception?> TryFailClosedAsync()
    {
        List<Exception>? failures = null;

        AddFailure(await TryFailClosedStepAsync(() => EnsureRuntimeFenceAsync(CancellationToken.None))
            .ConfigureAwait(false), ref failures);
        AddFailure(await TryFailClosedStepAsync(
            () => _incomingInputMark.SetIncomingInputMarkedAsync(false, CancellationToken.None))
            .ConfigureAwait(false), ref failures);
        AddFailure(await TryFailClosedStepAsync(
            () => _eventClassification.SetEventClassificationAdmissionAsync(false, CancellationToken.None))
            .ConfigureAwait(false), ref failures);
        // A synthetic fallback state is used here because _lastAppliedState may be null, or may
        // describe an open state.
        AddFailure(await TryFailClosedStepAsync(
            () => _candidates.SetCandidateAdmissionAsync(
                false,
                CreateClosedFallbackState(),
                null,
                CancellationToken.None))
            .ConfigureAwait(false), ref failures);
        AddFailure(await TryFailClosedStepAsync(
            () => _liveClassification.AdvanceResponseContinuityAsync(CancellationToken.None))
            .ConfigureAwait(false), ref failures);
        AddFailure(await TryFailClosedStepAsync(
            () => _liveClassification.SetLiveClassificationAdmissionAsync(false, CancellationToken.None))
            .ConfigureAwait(false), ref failures);
        AddFailure(await TryFailClosedStepAsync(
            () => _sessions.SetNewEventAdmissionAsync(false, CancellationToken.None))
            .ConfigureAwait(false), ref failures);
        AddFailure(await TryFailClosedStepAsync(
            () => _sessions.PauseMonitoringAsync(CancellationToken.None))
            .ConfigureAwait(false), ref failures);

        // Zero failures return null, a single failure is returned as it is, and two or more are
        // wrapped in one AggregateException.
        return failures switch
        {
            null => null,
            { Count: 1 } => failures[0],
            _ => new AggregateException("One or more monitoring-isolation fail-closed steps failed.", failures)
        };
    }

    private static async ValueTask<Exception?> TryFailClosedStepAsync(Func<ValueTask> action)
    {
        try
        {
            await action().ConfigureAwait(false);
            return null;
        }
        catch (Exception failure)
        {
            return failure;
        }
    }

    private static void AddFailure(Exception? failure, ref List<Exception>? failures)
    {
        if (failure is not null)
        {
            (failures ??= []).Add(failure);
        }
    }

    private static void ValidateState(ResponseMonitoringIsolationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Epoch.IsUnknown || state.Generation < 0 || !Enum.IsDefined(state.EffectivePolicy))
        {
            throw new ArgumentException(
                "The isolation port requires a known epoch, generation, and policy.",
                nameof(state));
        }

        // A state needing manual resume must also be fenced, so ApplyStateAsync takes the fenced
        // path and keeps the lease.
        if (state.RequiresManualMonitoringResume && !state.IsRuntimeFenced)
        {
            throw new ArgumentException(
                "A manual monitoring-resume requirement must retain the runtime fence.",
                nameof(state));
        }

        // A fenced state must have every input-derived gate closed, matching the all-off sequence
        // of ApplyClosedMonitoringStateAsync.
        if (state.IsRuntimeFenced
            && (state.IsNewEventAdmissionOpen
                || state.IsLiveClassificationAdmissionOpen
                || state.IsCandidateAdmissionOpen
                || state.IsIncomingInputMarked))
        {
            throw new ArgumentException(
                "A fenced monitoring state cannot leave any input-derived admission open.",
                nameof(state));
        }

        if (state.HasUnknownBoundary && state.IsCandidateAdmissionOpen)
        {
            throw new ArgumentException(
                "An unknown boundary must keep response candidates closed.",
                nameof(state));
        }

        // For example, candidates open with live classification closed is rejected, which matches
        // the open ordering in ApplyOpenOrMarkedStateAsync.
        if (state.IsCandidateAdmissionOpen
            && (!state.IsNewEventAdmissionOpen || !state.IsLiveClassificationAdmissionOpen))
        {
            throw new ArgumentException(
                "Candidate admission requires both event and live-classification admission.",
                nameof(state));
        }
    }

    /// <summary>
    /// Keeps the last epoch and generation when a state is known; otherwise it uses a new epoch and
    /// generation 0. Everything else describes a fenced, fully closed state that needs manual
    /// resume.
    /// </summary>
    private ResponseMonitoringIsolationState CreateClosedFallbackState()
    {
        ResponseMonitoringIsolationState? last = _lastAppliedState;
        return new ResponseMonitoringIsolationState(
            last?.Epoch ?? MonotonicEpochId.New(),
            last?.Generation ?? 0,
            Core.SoundResponse.SoundResponseMonitoringPolicy.PauseMonitoring,
            IsRuntimeFenced: true,
            IsNewEventAdmissionOpen: false,
            IsLiveClassificationAdmissionOpen: false,
            IsCandidateAdmissionOpen: false,
            IsIncomingInputMarked: false,
            HasUnknownBoundary: true,
            RequiresManualMonitoringResume: true);
    }
}
