/*
 * Coalesces status and drop-diagnostic snapshots, published from any thread, into a single pending
 * drain that delivers only the newest buffered values. Publishers write their slot under _gate and
 * ask the scheduler for a drain only when none is pending. The drain repeatedly takes and clears
 * all slots, applying them outside the lock, until it finds them empty or sees Stop. A status
 * containing a rendering operation is kept in its own slot so a later status cannot overwrite it
 * before it is shown. Exceptions from the scheduler and the apply delegates are swallowed.
 */
using ValdeNo.Application.SoundResponse.Runtime;

namespace ValdeNo.App.Wpf.SoundResponse;

internal sealed class SoundResponseUiUpdateCoalescer
{
    /// <summary>
    /// Receives Drain; returning false or throwing counts as not scheduled.
    /// </summary>
    private readonly Func<Action, bool> _trySchedule;
    private readonly Func<object, SoundResponseRuntimeStatusSnapshot, ValueTask> _applyStatus;
    private readonly Func<object, ResponseDecisionDroppedSnapshot, ValueTask> _applyDropDiagnostic;
    private readonly object _gate = new();
    /// <summary>
    /// _rendering holds the newest status with a Rendering operation, and _latest holds the newest
    /// status of any kind.
    /// </summary>
    private StatusUpdate? _rendering;
    private StatusUpdate? _latest;
    private DropUpdate? _dropDiagnostic;
    /// <summary>
    /// Set by the publish that claims scheduling and cleared when a drain ends or scheduling fails,
    /// so at most one drain is pending or running.
    /// </summary>
    private bool _scheduled;
    private bool _stopped;

    public SoundResponseUiUpdateCoalescer(
        Func<Action, bool> trySchedule,
        Func<object, SoundResponseRuntimeStatusSnapshot, ValueTask> applyStatus,
        Func<object, ResponseDecisionDroppedSnapshot, ValueTask> applyDropDiagnostic)
    {
        _trySchedule = trySchedule ?? throw new ArgumentNullException(nameof(trySchedule));
        _applyStatus = applyStatus ?? throw new ArgumentNullException(nameof(applyStatus));
        _applyDropDiagnostic = applyDropDiagnostic
            ?? throw new ArgumentNullException(nameof(applyDropDiagnostic));
    }

    public void PublishStatus(object source, SoundResponseRuntimeStatusSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(snapshot);
        bool shouldSchedule;
        lock (_gate)
        {
            if (_stopped)
                return;
            var update = new StatusUpdate(source, snapshot);
            // Example: publishing A (rendering) and then B (idle) before a drain leaves
            // _rendering=A and _latest=B. Both are then applied, A first.
            if (snapshot.CurrentOperations.Any(operation =>
                operation.State == ValdeNo.Core.SoundResponse.SoundResponseOperationState.Rendering))
            {
                _rendering = update;
            }
            _latest = update;
            // The scheduler is called after leaving the lock, so it never runs while _gate is
            // held.
            shouldSchedule = !_scheduled;
            if (shouldSchedule)
                _scheduled = true;
        }
        if (shouldSchedule)
            TryScheduleDrain();
    }

    public void PublishDropDiagnostic(object source, ResponseDecisionDroppedSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(snapshot);
        bool shouldSchedule;
        lock (_gate)
        {
            if (_stopped)
                return;
            _dropDiagnostic = new(source, snapshot);
            shouldSchedule = !_scheduled;
            if (shouldSchedule)
                _scheduled = true;
        }
        if (shouldSchedule)
            TryScheduleDrain();
    }

    /// <summary>
    /// Clears buffers and turns later publishes into no-ops. A running drain still applies what it
    /// already took, then exits at its next check.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            _rendering = null;
            _latest = null;
            _dropDiagnostic = null;
        }
    }

    /// <summary>
    /// Ranges from 0 to 3, one for each occupied slot.
    /// </summary>
    internal int BufferedCount { get { lock (_gate) return (_rendering is null ? 0 : 1) + (_latest is null ? 0 : 1) + (_dropDiagnostic is null ? 0 : 1); } }
    internal bool HasScheduledWork { get { lock (_gate) return _scheduled; } }

    private void TryScheduleDrain()
    {
        bool scheduled;
        try { scheduled = _trySchedule(Drain); }
        catch { scheduled = false; }
        if (scheduled)
            return;
        // Resetting lets a later publish try scheduling again; buffered values stay until then.
        lock (_gate) _scheduled = false;
    }

    private async void Drain()
    {
        try { await DrainCoreAsync(); }
        catch (Exception)
        {
            // UI update delivery must not let failures escape an async void method.
            lock (_gate) _scheduled = false;
        }
    }

    private async Task DrainCoreAsync()
    {
        while (true)
        {
            StatusUpdate? rendering;
            StatusUpdate? latest;
            DropUpdate? diagnostic;
            lock (_gate)
            {
                if (_stopped)
                {
                    _scheduled = false;
                    break;
                }
                rendering = _rendering;
                latest = _latest;
                diagnostic = _dropDiagnostic;
                _rendering = null;
                _latest = null;
                _dropDiagnostic = null;
                // Clearing _scheduled under the same lock that saw empty slots means a later
                // publish schedules a fresh drain. A publish made during the applies is picked up
                // by the next loop pass instead.
                if (rendering is null && latest is null && diagnostic is null)
                {
                    _scheduled = false;
                    break;
                }
            }

            if (rendering is not null)
                await TryApplyStatusAsync(rendering);
            // When the last publish was a rendering status, both slots hold the same object, so it
            // is applied only once.
            if (latest is not null && !ReferenceEquals(latest, rendering))
                await TryApplyStatusAsync(latest);
            if (diagnostic is not null)
                await TryApplyDropAsync(diagnostic);
        }
    }

    private async ValueTask TryApplyStatusAsync(StatusUpdate update)
    {
        try
        {
            await _applyStatus(update.Source, update.Snapshot);
        }
        catch
        {
            // A view deactivated while an internal background operation completed cannot
            // repair itself. The presenter still owns the authoritative in-memory state.
        }
    }

    private async ValueTask TryApplyDropAsync(DropUpdate update)
    {
        // A drop-diagnostic failure is ignored, like a status failure.
        try { await _applyDropDiagnostic(update.Source, update.Snapshot); }
        catch { }
    }

    /// <summary>
    /// ReferenceEquals above depends on object identity; record equality would compare values
    /// instead.
    /// </summary>
    private sealed record StatusUpdate(object Source, SoundResponseRuntimeStatusSnapshot Snapshot);
    private sealed record DropUpdate(object Source, ResponseDecisionDroppedSnapshot Snapshot);
}
