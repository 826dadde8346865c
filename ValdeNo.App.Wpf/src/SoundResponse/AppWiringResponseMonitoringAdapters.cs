/*
 * Two adapters let the isolation port drive audio capture through the shared runtime-fence and
 * live-classification admission interfaces. One adapter wraps a single realtime input host and the
 * other wraps a fleet of hosts. Fencing hands back the host's or fleet's own drain lease
 * unchanged. Continuity advance and admission changes are synchronous calls, so they return
 * completed ValueTasks after a cancellation check. Only the single-host adapter also exposes a
 * restart for a new monitoring session.
 */
using ValdeNo.Adapters.Evidence;
using ValdeNo.Adapters.Wasapi;
using ValdeNo.Application.SoundResponse.Candidates;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.App.Wpf.SoundResponse;

internal sealed class RealtimeAudioInputHostIsolationAdapter :
    IResponseMonitoringRuntimeFence,
    IResponseMonitoringLiveClassificationAdmission
{
    private readonly RealtimeAudioInputHost _host;

    public RealtimeAudioInputHostIsolationAdapter(RealtimeAudioInputHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public ValueTask<IAsyncDisposable> FenceAndDrainAsync(
        CancellationToken cancellationToken = default) =>
        _host.FenceRuntimeBatchAdmissionAndDrainAsync(cancellationToken);

    public ValueTask AdvanceResponseContinuityAsync(
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, up front. The host call takes no token, so once past this
        // check it always runs to completion.
        cancellationToken.ThrowIfCancellationRequested();
        _host.AdvanceSoundResponseContinuity();
        return ValueTask.CompletedTask;
    }

    public ValueTask SetLiveClassificationAdmissionAsync(
        bool isOpen,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _host.SetLiveClassificationAdmission(isOpen);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// This method belongs to neither implemented interface, so only code holding the concrete
    /// single-host type can reach it. It passes the token through to the host's restart and returns
    /// the resulting capture attempt unchanged.
    /// </summary>
    internal ValueTask<ResponseMonitoringCaptureAttempt> RestartForNewMonitoringSessionAsync(
        CancellationToken cancellationToken = default) =>
        _host.RestartForResponseMonitoringAsync(cancellationToken);
}

internal sealed class RealtimeAudioInputHostFleetIsolationAdapter :
    IResponseMonitoringRuntimeFence,
    IResponseMonitoringLiveClassificationAdmission
{
    private readonly RealtimeAudioInputHostFleet _fleet;

    public RealtimeAudioInputHostFleetIsolationAdapter(RealtimeAudioInputHostFleet fleet)
    {
        _fleet = fleet ?? throw new ArgumentNullException(nameof(fleet));
    }

    /// <summary>
    /// This forwards to the fleet exactly as the single-host adapter forwards to its host, so the
    /// port treats one host and many hosts the same way.
    /// </summary>
    public ValueTask<IAsyncDisposable> FenceAndDrainAsync(
        CancellationToken cancellationToken = default) =>
        _fleet.FenceRuntimeBatchAdmissionAndDrainAsync(cancellationToken);

    public ValueTask AdvanceResponseContinuityAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _fleet.AdvanceSoundResponseContinuity();
        return ValueTask.CompletedTask;
    }

    public ValueTask SetLiveClassificationAdmissionAsync(
        bool isOpen,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _fleet.SetLiveClassificationAdmission(isOpen);
        return ValueTask.CompletedTask;
    }
}
