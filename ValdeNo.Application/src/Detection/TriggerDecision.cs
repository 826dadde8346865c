/*
 * Immutable record of one trigger update; HasAction is true when any bit of the given action flag
 * is set.
 */
namespace ValdeNo.Application.Detection;

public readonly record struct TriggerDecision(
    TriggerPhase PreviousPhase,
    TriggerPhase CurrentPhase,
    TriggerAction Actions,
    TriggerReason Reasons,
    bool IsNearThreshold,
    int RecentImpactCount)
{
    public bool HasAction(TriggerAction action) => (Actions & action) != 0;
}
