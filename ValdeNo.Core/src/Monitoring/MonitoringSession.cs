using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Primitives;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Monitoring;

/// <summary>
/// Describes why a previously active monitoring session could not end normally.
/// </summary>
public enum MonitoringInterruptionReason
{
    /// <summary>
    /// A later runtime observed a database containing an older unknown-epoch open session.
    /// </summary>
    LegacyEpochUnknown = 1,

    /// <summary>
    /// A later runtime found an open session from an earlier process epoch.
    /// </summary>
    PreviousRuntimeDidNotClose = 2,
}

/// <summary>
/// Describes the projected lifecycle state of a monitoring session.
/// </summary>
public enum MonitoringLifecycleState
{
    /// <summary>
    /// The session has no end time and no unclean-interruption observation.
    /// </summary>
    Active = 0,

    /// <summary>
    /// The session has a known normal end time.
    /// </summary>
    ClosedNormally = 1,

    /// <summary>
    /// The session ended because the previous runtime was no longer running normally.
    /// </summary>
    InterruptedUncleanly = 2,
}

/// <summary>
/// Observation supplied by a later process after it safely infers that an earlier session ended uncleanly.
/// </summary>
public sealed record RecoveryObservation
{
    /// <summary>
    /// Creates a new recovery observation.
    /// </summary>
    /// <param name="observedAtUtc">UTC wall-clock timestamp of the recovery observation.</param>
    /// <param name="recoveredByEpoch">Known monotonic epoch of the process performing the recovery.</param>
    /// <param name="reason">Reason why the interrupted session did not close normally.</param>
    /// <exception cref="ArgumentException">The timestamp is not UTC or the recovery epoch is unknown.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The reason is not defined.</exception>
    public RecoveryObservation(
        DateTimeOffset observedAtUtc,
        MonotonicEpochId recoveredByEpoch,
        MonitoringInterruptionReason reason)
    {
        // The epoch is checked before the reason and the timestamp, so a call with several bad
        // arguments reports the unknown epoch first.
        if (recoveredByEpoch.IsUnknown)
        {
            throw new ArgumentException(
                "A recovery observation requires the known epoch of the recovering process.",
                nameof(recoveredByEpoch));
        }

        // The check rejects casts such as (MonitoringInterruptionReason)0, which the enum does not
        // define because its members start at 1.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                reason,
                "The interruption reason is not defined.");
        }

        // Only the timestamp goes through DomainGuard; the epoch and reason were already checked
        // above.
        ObservedAtUtc = DomainGuard.Utc(observedAtUtc, nameof(observedAtUtc));
        RecoveredByEpoch = recoveredByEpoch;
        Reason = reason;
    }

    /// <summary>UTC wall-clock timestamp of this recovery observation.</summary>
    public DateTimeOffset ObservedAtUtc { get; }

    /// <summary>Known monotonic epoch used by the process that recovered the session.</summary>
    public MonotonicEpochId RecoveredByEpoch { get; }

    /// <summary>Reason the previous session did not close normally.</summary>
    public MonitoringInterruptionReason Reason { get; }
}
