using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>Describes whether a pending event was recovered or left pending for a later attempt.</summary>
public sealed record PendingEventRecoveryResult(
    NoiseEvent SourceEvent,
    PendingEventRecoveryDisposition Disposition,
    NoiseEvent? FailedRecoveryEvent)
{
    /// <summary>Gets a value indicating whether recovery successfully published a durable event.</summary>
    public bool WasRecovered => Disposition == PendingEventRecoveryDisposition.Recovered;
}
