/*
 * Lets callers arm and disarm sound response before a runtime session exists, and forwards to a
 * single attached session. An arm request records the desired state and a generation number, then
 * starts a background arm. That arm may first create the runtime, then arms the session. Disarm,
 * StopAll and the internal drain clear the desire, bump the generation and cancel any pending arm.
 * A superseded arm therefore cancels or undoes itself instead of reporting a result. Overlapping
 * arm calls share one pending task, and all fields are guarded by _gate.
 */
namespace ValdeNo.App.Wpf.SoundResponse;

using ValdeNo.Application.SoundResponse;

internal sealed class DeferredSoundResponseSessionControl : ISoundResponseSessionControl
{
    private readonly object _gate = new();
    private readonly Func<CancellationToken, ValueTask>? _ensureRuntime;
    private readonly CancellationToken _processLifetime;
    private ISoundResponseSessionControl? _inner;
    private CancellationTokenSource? _pendingArmCancellation;
    private Task? _pendingArmTask;
    /// <summary>
    /// The counter goes up on every new arm and every cancel. Only the arm whose generation still
    /// matches may report its outcome.
    /// </summary>
    private long _requestGeneration;
    private bool _isArmDesired;

    public DeferredSoundResponseSessionControl(Func<CancellationToken, ValueTask>? ensureRuntime = null,
        CancellationToken processLifetime = default)
    {
        _ensureRuntime = ensureRuntime;
        _processLifetime = processLifetime;
    }

    public bool IsArmed
    {
        get
        {
            // Desire is required as well as the session's armed state, so IsArmed turns false as
            // soon as Disarm starts, before the session finishes disarming.
            lock (_gate) return _isArmDesired && _inner?.IsArmed == true;
        }
    }

    public void Attach(ISoundResponseSessionControl session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A session that is already armed would bypass the desired-state tracking, so it is
        // refused.
        if (session.IsArmed)
        {
            throw new InvalidOperationException("A newly attached sound-response session must begin disarmed.");
        }

        lock (_gate)
        {
            if (_inner is not null)
            {
                throw new InvalidOperationException("A sound-response runtime session is already attached.");
            }

            _inner = session;
        }
    }

    public void Detach(ISoundResponseSessionControl session)
    {
        ArgumentNullException.ThrowIfNull(session);
        lock (_gate)
        {
            if (!ReferenceEquals(_inner, session))
            {
                throw new InvalidOperationException("The supplied sound-response session is not attached.");
            }

            if (session.IsArmed)
            {
                throw new InvalidOperationException(
                    "An armed sound-response session cannot be detached before StopAll completes.");
            }

            _inner = null;
        }
    }

    public ValueTask ArmAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Task operation;
        lock (_gate)
        {
            if (_isArmDesired && _inner?.IsArmed == true) return ValueTask.CompletedTask;
            // A repeated ArmAsync while an arm is still running joins that task. Its cancellation
            // stays linked to the token of the caller that started it.
            if (_isArmDesired && _pendingArmTask is { IsCompleted: false } pending)
            {
                operation = pending;
            }
            else
            {
                _isArmDesired = true;
                var generation = ++_requestGeneration;
                // Linking to the process lifetime cancels the pending arm at shutdown as well as
                // on the caller's token.
                var pendingCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, _processLifetime);
                _pendingArmCancellation = pendingCancellation;
                operation = ArmCoreAsync(generation, pendingCancellation);
                _pendingArmTask = operation;
            }
        }

        // WaitAsync lets a caller stop waiting on its own token without cancelling a shared
        // pending arm that it only joined.
        return cancellationToken.CanBeCanceled
            ? new ValueTask(operation.WaitAsync(cancellationToken))
            : new ValueTask(operation);
    }

    public async ValueTask DisarmAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // After this call, any in-flight arm sees a newer generation and discards or undoes its
        // result.
        var session = CancelPendingArm();
        if (session is not null)
        {
            await session.DisarmAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async ValueTask StopAllAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var session = CancelPendingArm();
        if (session is not null)
        {
            await session.StopAllAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Unlike Disarm and StopAll, this leaves the attached session alone and waits for the pending
    /// arm to finish. Any exception is swallowed.
    /// </summary>
    internal async ValueTask CancelAndDrainPendingArmAsync()
    {
        Task? pendingArmTask;
        CancellationTokenSource? pendingArmCancellation;
        lock (_gate)
        {
            _isArmDesired = false;
            _requestGeneration++;
            pendingArmCancellation = _pendingArmCancellation;
            pendingArmTask = _pendingArmTask;
        }

        // Cancel runs after the lock is released, so registered cancellation callbacks never run
        // while _gate is held.
        pendingArmCancellation?.Cancel();
        if (pendingArmTask is not null)
        {
            try
            {
                await pendingArmTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The in-flight initial arm was cancelled and disarmed before witnessing.
            }
            catch (Exception)
            {
                // The arm request owns and publishes its own outcome.
            }
        }
    }

    private async Task ArmCoreAsync(long generation, CancellationTokenSource armCancellation)
    {
        // Yielding returns control to ArmAsync first. Without it the body would start on the
        // thread that still holds _gate, and because Monitor is reentrant it could run the runtime
        // factory inside the lock.
        await Task.Yield();
        try
        {
            // The runtime factory runs only when no session is attached. It is expected to attach
            // one before GetDesiredSession below.
            if (GetSession() is null && _ensureRuntime is not null)
            {
                await _ensureRuntime(armCancellation.Token).ConfigureAwait(false);
            }

            // Null means the request was superseded. A request that is still current but has no
            // attached session throws.
            var session = GetDesiredSession(generation);
            if (session is null) return;
            await session.ArmAsync(armCancellation.Token).ConfigureAwait(false);
            // If a Disarm arrived while arming, the session armed anyway and is stopped here.
            // Example: generation 1 arms while Disarm bumps the counter to 2, so StopAll undoes
            // the arm.
            if (!IsCurrentDesiredRequest(generation))
            {
                await session.StopAllAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!IsCurrentDesiredRequest(generation))
        {
            // A newer image replaced this request. A cancellation from the current
            // request remains visible to the awaiting caller.
        }
        catch (Exception) when (!IsCurrentDesiredRequest(generation))
        {
            // Never publish an obsolete request as though it were the current image.
        }
        catch
        {
            lock (_gate)
            {
                // A current request that fails, including by cancellation, clears the desire only
                // if no newer request has started. The exception then reaches the caller.
                if (_requestGeneration == generation) _isArmDesired = false;
            }

            throw;
        }
        finally
        {
            lock (_gate)
            {
                // A newer request may already own these fields, so only the request that stored
                // them clears them.
                if (ReferenceEquals(_pendingArmCancellation, armCancellation))
                {
                    _pendingArmTask = null;
                    _pendingArmCancellation = null;
                }
            }

            // The token source is disposed only after the fields stop referencing it, so later
            // cancels in CancelPendingArm can no longer reach it.
            armCancellation.Dispose();
        }
    }

    private ISoundResponseSessionControl? CancelPendingArm()
    {
        CancellationTokenSource? pendingArmCancellation;
        ISoundResponseSessionControl? session;
        lock (_gate)
        {
            _isArmDesired = false;
            _requestGeneration++;
            pendingArmCancellation = _pendingArmCancellation;
            session = _inner;
        }

        pendingArmCancellation?.Cancel();
        return session;
    }

    private ISoundResponseSessionControl? GetDesiredSession(long generation)
    {
        lock (_gate)
        {
            return _isArmDesired && _requestGeneration == generation
                ? _inner ?? throw new InvalidOperationException(
                    "声音响应尚不可开启：当前麦克风录音输入尚未就绪。已保存规则仍保持关闭。")
                : null;
        }
    }

    private bool IsCurrentDesiredRequest(long generation)
    {
        lock (_gate)
        {
            return _isArmDesired && _requestGeneration == generation;
        }
    }

    private ISoundResponseSessionControl? GetSession()
    {
        lock (_gate)
        {
            return _inner;
        }
    }
}
