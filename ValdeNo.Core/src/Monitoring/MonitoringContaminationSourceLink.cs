/*
 * Carries the interval, operation and root decision identities of a contamination link; Validate
 * throws if any of the three is empty.
 */
namespace ValdeNo.Core.Monitoring;

public sealed record MonitoringContaminationSourceLink(
    Guid IntervalId,
    Guid OperationId,
    Guid RootDecisionId)
{
    public void Validate()
    {
        if (IntervalId == Guid.Empty || OperationId == Guid.Empty || RootDecisionId == Guid.Empty)
        {
            throw new ArgumentException("Contamination links require interval, operation, and root identities.");
        }
    }
}
