/*
 * Records a span of monotonic time in one epoch, with interval, operation, root decision and
 * session identities, a policy and a boundary confidence. Validate rejects empty identities, an
 * unknown epoch, undefined enums or a reversed span.
 */
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Monitoring;

public sealed record MonitoringContaminationInterval(
    Guid IntervalId,
    Guid OperationId,
    Guid RootDecisionId,
    MonitoringSessionId InputSessionId,
    MonotonicEpochId Epoch,
    MonotonicTimestamp StartsAt,
    MonotonicTimestamp EndsAt,
    MonitoringContaminationPolicy Policy,
    MonitoringContaminationBoundaryConfidence BoundaryConfidence)
{
    public void Validate()
    {
        if (IntervalId == Guid.Empty ||
            OperationId == Guid.Empty ||
            RootDecisionId == Guid.Empty ||
            InputSessionId.Value == Guid.Empty ||
            Epoch.IsUnknown ||
            !Enum.IsDefined(Policy) ||
            !Enum.IsDefined(BoundaryConfidence) ||
            EndsAt < StartsAt)
        {
            throw new ArgumentException(
                "A contamination interval requires stable identities, one epoch, and ordered renderer boundaries.");
        }
    }

    public bool Intersects(MonotonicEpochId epoch, MonotonicTimestamp startsAt, MonotonicTimestamp endsAt)
    {
        // Both ends are inclusive and spans in different epochs never overlap; an interval 10–20
        // intersects a query 20–30 because they share 20.
        return Epoch == epoch && startsAt <= EndsAt && endsAt >= StartsAt;
    }
}
