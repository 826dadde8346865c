using System.Collections.Immutable;
using ValdeNo.Application.Events;
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Runtime.Monitoring;

/// <summary>Everything needed to create the single runtime session.</summary>
public sealed record MonitoringSessionStartRequest(
    AudioDeviceSnapshot Device,
    CalibrationState Calibration,
    NoiseRuleSnapshot Rules,
    EstimationProvenanceSnapshot Estimation,
    string ApplicationVersion,
    string Actor = "runtime");

/// <summary>One ordered runtime batch; the runtime derives its absolute time.</summary>
public sealed record MonitoringProcessRequest(
    AudioDeviceSnapshot Device,
    CalibrationState Calibration,
    EstimationProvenanceSnapshot Estimation,
    AudioAnalysisBatch Batch);

/// <summary>
/// Snapshot of one runtime operation. The constructor rejects undefined enum values and keeps the
/// event-recording flag and its confirmation instant consistent, so consumers never see a
/// half-described recording.
/// </summary>
public sealed record MonitoringRuntimeResult
{
    public MonitoringRuntimeResult(
        MonitoringRuntimeOperationStatus status,
        MonitoringRuntimeState state,
        MonitoringSession? session,
        SystemGap? openGap,
        ImmutableArray<EventPersistenceTicket> admittedEventPersistences,
        ImmutableArray<EventPersistenceResult> terminalEventPersistences,
        bool isEventRecording = false,
        MonotonicTimestamp? eventRecordingConfirmedAt = null)
    {
        // Enum.IsDefined catches integers cast to the enum; without it an out-of-range status
        // would compare unequal to Applied and pass silently.
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown runtime operation status.");
        }

        if (!Enum.IsDefined(state))
        {
            throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown monitoring runtime state.");
        }

        Status = status;
        State = state;
        Session = session;
        OpenGap = openGap;
        // Both arrays are normalized before the recording checks so a default array never escapes
        // as a property that throws on enumeration.
        AdmittedEventPersistences = Normalize(admittedEventPersistences, nameof(admittedEventPersistences));
        TerminalEventPersistences = Normalize(terminalEventPersistences, nameof(terminalEventPersistences));
        // A recording is only meaningful while monitoring and must carry the instant it was
        // confirmed; either missing value is rejected.
        if (isEventRecording)
        {
            if (state is not MonitoringRuntimeState.Monitoring || eventRecordingConfirmedAt is null)
            {
                throw new ArgumentException(
                    "An active event recording requires a monitoring state and its monotonic confirmation instant.",
                    nameof(isEventRecording));
            }
        }

        // The reverse rule: a confirmation instant without an active recording is also rejected,
        // so the two values are always both set or both absent.
        if (!isEventRecording && eventRecordingConfirmedAt is not null)
        {
            throw new ArgumentException(
                "An event confirmation instant is available only while an event is actively recording.",
                nameof(eventRecordingConfirmedAt));
        }

        IsEventRecording = isEventRecording;
        EventRecordingConfirmedAt = eventRecordingConfirmedAt;
    }

    public MonitoringRuntimeOperationStatus Status { get; }

    public MonitoringRuntimeState State { get; }

    public MonitoringSession? Session { get; }

    public SystemGap? OpenGap { get; }

    /// <summary>
    /// Background work admitted while owning the exclusive runtime turn. Callers
    /// awaiting <see cref="EventPersistenceTicket.Completion"/> must not hold a lock
    /// that a persistence callback may need.
    /// </summary>
    public ImmutableArray<EventPersistenceTicket> AdmittedEventPersistences { get; }

    public ImmutableArray<EventPersistenceResult> TerminalEventPersistences { get; }

    public bool IsEventRecording { get; }

    public MonotonicTimestamp? EventRecordingConfirmedAt { get; }

    public bool IsApplied => Status is MonitoringRuntimeOperationStatus.Applied;

    /// <summary>
    /// A default (uninitialized) array becomes empty, so callers can iterate without an IsDefault
    /// check; any null element throws, naming the offending parameter.
    /// </summary>
    private static ImmutableArray<T> Normalize<T>(ImmutableArray<T> values, string parameterName)
        where T : class
    {
        var normalized = values.IsDefault ? ImmutableArray<T>.Empty : values;
        foreach (var value in normalized)
        {
            ArgumentNullException.ThrowIfNull(value, parameterName);
        }

        return normalized;
    }
}

/// <summary>
/// Raised after the runtime's in-memory retention accounting agrees the event was
/// persisted. WAS write, disk, preserved-audio, and recorder failures remain owned
/// by the persistence service rather than masquerading as monitoring failures.
/// </summary>
public sealed class MonitoringEventPersistedEventArgs(
    MonitoringSessionId sessionId,
    MonotonicEpochId monotonicEpoch,
    EventPersistenceResult result)
    : EventArgs
{
    /// <summary>
    /// Convenience overload for callers without an epoch; it records MonotonicEpochId.Unknown
    /// rather than leaving the epoch unset.
    /// </summary>
    public MonitoringEventPersistedEventArgs(MonitoringSessionId sessionId, EventPersistenceResult result)
        : this(sessionId, MonotonicEpochId.Unknown, result)
    {
    }

    public MonitoringSessionId SessionId { get; } = sessionId;

    public MonotonicEpochId MonotonicEpoch { get; } = monotonicEpoch;

    /// <summary>
    /// Result is required; a null result throws at construction rather than when a handler reads
    /// it.
    /// </summary>
    public EventPersistenceResult Result { get; } = result ?? throw new ArgumentNullException(nameof(result));
}

/// <summary>Reports a turn-owned processing-boundary failure while preserving its diagnostics.</summary>
public sealed class MonitoringEventPersistenceFailedEventArgs(
    MonitoringSessionId sessionId,
    NoiseEventId eventId,
    Exception exception)
    : EventArgs
{
    public MonitoringSessionId SessionId { get; } = sessionId;

    public NoiseEventId EventId { get; } = eventId;

    /// <summary>
    /// A failure notification without its exception would lose the diagnostics it exists to carry,
    /// so null is rejected.
    /// </summary>
    public Exception Exception { get; } = exception ?? throw new ArgumentNullException(nameof(exception));
}

/// <summary>
/// Reports a failure while confirming the term-scoped recorder's independent
/// WAS audit segment. The preceding retention recovery remains independent of
/// this audit notification.
/// </summary>
public sealed class MonitoringEventRecordedAuditFailedEventArgs(
    MonitoringSessionId sessionId,
    EventPersistenceResult result,
    Exception exception)
    : EventArgs
{
    public MonitoringSessionId SessionId { get; } = sessionId;

    public EventPersistenceResult Result { get; } = result ?? throw new ArgumentNullException(nameof(result));

    public Exception Exception { get; } = exception ?? throw new ArgumentNullException(nameof(exception));
}
