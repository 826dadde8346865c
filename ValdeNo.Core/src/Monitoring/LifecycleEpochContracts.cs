/*
 * Lifecycle states of a monitoring run, and reasons a run counts as interrupted.
 */
namespace ValdeNo.Core.Monitoring;

public enum MonitoringLifecycleState
{
    Active = 0,
    ClosedNormally = 1,
    InterruptedUncleanly = 2
}

public enum MonitoringInterruptionReason
{
    PreviousRuntimeDidNotClose = 0,
    LegacyEpochUnknown = 1
}
