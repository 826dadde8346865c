/*
 * Records hold the per-endpoint runtime state, the outcome of one operation on one endpoint and a
 * fleet-wide roll-up of those outcomes; the event arguments tag a persisted monitoring event with
 * its endpoint identity.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Runtime.Monitoring;

public sealed record MonitoringChannelRuntimeSnapshot(
    string EndpointIdentity,
    MonitoringRuntimeState State,
    MonitoringSession? CurrentSession,
    SystemGap? OpenGap);

public sealed record MonitoringChannelOperationOutcome(
    string EndpointIdentity,
    MonitoringRuntimeResult? Result,
    Exception? Failure)
{
    /// <summary>
    /// An outcome succeeds only when no failure was captured and a result is present, so a result
    /// paired with an exception still counts as failed.
    /// </summary>
    public bool Succeeded => Failure is null && Result is not null;
}

public sealed record MonitoringChannelFleetOperationResult(
    ImmutableArray<MonitoringChannelOperationOutcome> Outcomes)
{
    public bool Succeeded => Outcomes.All(outcome => outcome.Succeeded);

    /// <summary>
    /// This needs at least one success and one failure, so it is false for an empty list, while
    /// Succeeded is true when there are no outcomes.
    /// </summary>
    public bool PartiallySucceeded =>
        Outcomes.Any(outcome => outcome.Succeeded) &&
        Outcomes.Any(outcome => !outcome.Succeeded);
}

public sealed class MonitoringChannelEventPersistedEventArgs : EventArgs
{
    public MonitoringChannelEventPersistedEventArgs(
        string endpointIdentity,
        MonitoringEventPersistedEventArgs eventArgs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        EndpointIdentity = endpointIdentity;
        EventArgs = eventArgs ?? throw new ArgumentNullException(nameof(eventArgs));
    }

    public string EndpointIdentity { get; }
    public MonitoringEventPersistedEventArgs EventArgs { get; }
}
