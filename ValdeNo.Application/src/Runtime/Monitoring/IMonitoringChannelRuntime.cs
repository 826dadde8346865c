/*
 * A monitoring runtime that callers drive through start, resume, process, pause and stop calls,
 * each returning a MonitoringRuntimeResult. It exposes its state, current session and open gap,
 * and raises events when an event is persisted or persistence or auditing fails. Admission of new
 * events is opened or closed by a separate call. It is async-disposable, so its owner must dispose
 * it.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Runtime.Monitoring;

public interface IMonitoringChannelRuntime : IAsyncDisposable
{
    MonitoringRuntimeState State { get; }

    MonitoringSession CurrentSession { get; }

    SystemGap OpenGap { get; }

    event EventHandler<MonitoringEventPersistedEventArgs>? EventPersisted;

    event EventHandler<MonitoringEventPersistenceFailedEventArgs>? EventPersistenceFailed;

    event EventHandler<MonitoringEventRecordedAuditFailedEventArgs>? EventRecordedAuditFailed;

    ValueTask<MonitoringRuntimeResult> StartAsync(
        MonitoringSessionStartRequest request,
        CancellationToken cancellationToken = default);

    ValueTask<MonitoringRuntimeResult> ResumeAsync(
        MonitoringSessionStartRequest request,
        CancellationToken cancellationToken = default);

    ValueTask<MonitoringRuntimeResult> SetNewEventAdmissionAsync(
        bool isOpen,
        CancellationToken cancellationToken = default);

    ValueTask<MonitoringRuntimeResult> ProcessAsync(
        MonitoringProcessRequest request,
        CancellationToken cancellationToken = default);

    ValueTask<MonitoringRuntimeResult> PauseAsync(CancellationToken cancellationToken = default);

    ValueTask<MonitoringRuntimeResult> StopAsync(CancellationToken cancellationToken = default);
}

public enum MonitoringRuntimeState
{
    /// <summary>
    /// Stopped is 0, so default(MonitoringRuntimeState) and Idle both mean stopped.
    /// </summary>
    Stopped,
    Monitoring,
    Paused,
    // Names the WPF program and the sound-response adapters use for the same states.
    Idle = Stopped,
    Running = Monitoring,
    Active = Monitoring,
    Listening = Monitoring
}

public enum MonitoringRuntimeOperationStatus
{
    Applied,
    Ignored,
    Rejected,
    /// <summary>The batch's device or calibration no longer fits the session's frozen configuration.</summary>
    ConfigurationMismatch,
    /// <summary>
    /// Succeeded and Completed share Applied's value and Failed shares Rejected's, so results
    /// cannot tell these names apart.
    /// </summary>
    Succeeded = Applied,
    Completed = Applied,
    Failed = Rejected
}
