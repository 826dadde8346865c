/*
 * Records a span in a monitoring session, starting on both the wall clock and the monotonic clock,
 * until it either closes normally or is marked interrupted. Instances are immutable. Close and
 * MarkInterrupted return a new gap built by Rebuild through the private constructor, which
 * re-checks every field rule and derives LifecycleState from whichever end data is present. A gap
 * can leave the Active state only once. Gaps created without an epoch carry
 * MonotonicEpochId.Unknown and take a separate legacy path through both Close and MarkInterrupted.
 */
namespace ValdeNo.Core.Monitoring;

using System;
using ValdeNo.Core.Primitives;
using ValdeNo.Core.Time;

public sealed record SystemGap
{
    /// <summary>
    /// Creates a legacy gap whose epoch is Unknown. Such a gap can only be closed by the
    /// two-argument Close, and can only be interrupted with the LegacyEpochUnknown reason.
    /// </summary>
    public SystemGap(
        SystemGapId id,
        MonitoringSessionId sessionId,
        SystemGapKind kind,
        DateTimeOffset startedAtUtc,
        MonotonicTimestamp startedAt,
        string? detail = null)
        : this(
            id,
            sessionId,
            kind,
            startedAtUtc,
            startedAt,
            MonotonicEpochId.Unknown,
            detail,
            endedAtUtc: null,
            endedAt: null,
            recoveryObservation: null)
    {
    }

    /// <summary>
    /// RequireKnownEpoch rejects Unknown before the private constructor runs. A gap made here must
    /// later use the epoch-aware Close, and it can only be recovered by a different epoch.
    /// </summary>
    public SystemGap(
        SystemGapId id,
        MonitoringSessionId sessionId,
        SystemGapKind kind,
        DateTimeOffset startedAtUtc,
        MonotonicTimestamp startedAt,
        MonotonicEpochId monotonicEpoch,
        string? detail = null)
        : this(
            id,
            sessionId,
            kind,
            startedAtUtc,
            startedAt,
            RequireKnownEpoch(monotonicEpoch),
            detail,
            endedAtUtc: null,
            endedAt: null,
            recoveryObservation: null)
    {
    }

    /// <summary>
    /// Used both at creation and by Rebuild, so every transition passes the same checks. It accepts
    /// three shapes: no end data (Active), both end timestamps (ClosedNormally), or a recovery
    /// observation with no end (InterruptedUncleanly).
    /// </summary>
    private SystemGap(
        SystemGapId id,
        MonitoringSessionId sessionId,
        SystemGapKind kind,
        DateTimeOffset startedAtUtc,
        MonotonicTimestamp startedAt,
        MonotonicEpochId monotonicEpoch,
        string? detail,
        DateTimeOffset? endedAtUtc,
        MonotonicTimestamp? endedAt,
        RecoveryObservation? recoveryObservation)
    {
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown system gap kind.");
        }

        // The wall-clock and monotonic ends are set or left null as a pair, and one without the
        // other is rejected.
        if (endedAtUtc.HasValue != endedAt.HasValue)
        {
            throw new ArgumentException("Wall-clock and monotonic end timestamps must be provided together.");
        }

        // Only the monotonic end is ordered against the start. A wall-clock end earlier than
        // StartedAtUtc is not checked here.
        if (endedAt is { } normalEnd && normalEnd < startedAt)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endedAt),
                endedAt,
                "A system gap cannot end before it starts on the monotonic clock.");
        }

        if (recoveryObservation is not null && endedAt.HasValue)
        {
            throw new ArgumentException(
                "An interrupted system gap cannot also contain a normal end timestamp.",
                nameof(recoveryObservation));
        }

        Id = id;
        SessionId = sessionId;
        Kind = kind;
        StartedAtUtc = DomainGuard.Utc(startedAtUtc, nameof(startedAtUtc));
        StartedAt = startedAt;
        MonotonicEpoch = monotonicEpoch;
        Detail = DomainGuard.Optional(detail);
        EndedAtUtc = endedAtUtc is { } end
            ? DomainGuard.Utc(end, nameof(endedAtUtc))
            : null;
        EndedAt = endedAt;
        RecoveryObservation = recoveryObservation;
        // Recovery is tested first in this derivation, although the checks above already make
        // recovery and an end exclusive.
        LifecycleState = recoveryObservation is not null
            ? MonitoringLifecycleState.InterruptedUncleanly
            : endedAt.HasValue
                ? MonitoringLifecycleState.ClosedNormally
                : MonitoringLifecycleState.Active;
    }

    public SystemGapId Id { get; }

    public MonitoringSessionId SessionId { get; }

    public SystemGapKind Kind { get; }

    public DateTimeOffset StartedAtUtc { get; }

    public MonotonicTimestamp StartedAt { get; }

    public MonotonicEpochId MonotonicEpoch { get; }

    public string? Detail { get; }

    public DateTimeOffset? EndedAtUtc { get; }

    public MonotonicTimestamp? EndedAt { get; }

    public MonitoringLifecycleState LifecycleState { get; }

    public RecoveryObservation? RecoveryObservation { get; }

    public bool IsOpen => LifecycleState == MonitoringLifecycleState.Active;

    public bool HasKnownEnd => LifecycleState == MonitoringLifecycleState.ClosedNormally;

    public bool IsInterrupted => LifecycleState == MonitoringLifecycleState.InterruptedUncleanly;

    /// <summary>
    /// Close for Unknown-epoch gaps. The end is checked only against StartedAt, since there is no
    /// epoch to compare.
    /// </summary>
    public SystemGap Close(DateTimeOffset endedAtUtc, MonotonicTimestamp endedAt)
    {
        EnsureActive();
        if (!MonotonicEpoch.IsUnknown)
        {
            throw new InvalidOperationException(
                "A known-epoch system gap must be closed with the epoch-aware overload.");
        }

        return Rebuild(endedAtUtc, endedAt, recoveryObservation: null);
    }

    public SystemGap Close(
        DateTimeOffset endedAtUtc,
        MonotonicTimestamp endedAt,
        MonotonicEpochId endingEpoch)
    {
        EnsureActive();
        if (MonotonicEpoch.IsUnknown)
        {
            throw new InvalidOperationException(
                "A legacy unknown-epoch system gap must use the compatibility close overload.");
        }

        // Example: a gap started in epoch E1 closes with endingEpoch E1. Passing E2 or Unknown
        // throws before any end timestamp is stored.
        if (endingEpoch.IsUnknown || endingEpoch != MonotonicEpoch)
        {
            throw new ArgumentException(
                "A system gap cannot close with a timestamp from another monotonic epoch.",
                nameof(endingEpoch));
        }

        return Rebuild(endedAtUtc, endedAt, recoveryObservation: null);
    }

    public SystemGap MarkInterrupted(RecoveryObservation recoveryObservation)
    {
        ArgumentNullException.ThrowIfNull(recoveryObservation);
        EnsureActive();

        // The legacy flag and the reason must agree. An Unknown-epoch gap needs
        // LegacyEpochUnknown, and a known-epoch gap accepts any other reason value.
        var isLegacy = MonotonicEpoch.IsUnknown;
        if (isLegacy != (recoveryObservation.Reason == MonitoringInterruptionReason.LegacyEpochUnknown))
        {
            throw new ArgumentException(
                isLegacy
                    ? "An unknown-epoch legacy gap requires the LegacyEpochUnknown recovery reason."
                    : "A known-epoch gap requires the PreviousRuntimeDidNotClose recovery reason.",
                nameof(recoveryObservation));
        }

        // Example: for a gap from epoch E1, an observation with RecoveredByEpoch E1 throws, while
        // E2 succeeds. Legacy gaps skip this comparison.
        if (!isLegacy && recoveryObservation.RecoveredByEpoch == MonotonicEpoch)
        {
            throw new ArgumentException(
                "A known-epoch system gap can only be recovered by a distinct later process epoch.",
                nameof(recoveryObservation));
        }

        return Rebuild(
            endedAtUtc: null,
            endedAt: null,
            recoveryObservation: recoveryObservation);
    }

    /// <summary>
    /// Copies the start fields unchanged and replaces only the end data. The original instance
    /// stays Active, and the returned one carries the new state.
    /// </summary>
    private SystemGap Rebuild(
        DateTimeOffset? endedAtUtc,
        MonotonicTimestamp? endedAt,
        RecoveryObservation? recoveryObservation) => new(
        Id,
        SessionId,
        Kind,
        StartedAtUtc,
        StartedAt,
        MonotonicEpoch,
        Detail,
        endedAtUtc,
        endedAt,
        recoveryObservation);

    /// <summary>
    /// Both Close overloads and MarkInterrupted call this first. A closed or interrupted gap
    /// therefore throws here, before any epoch rule is checked.
    /// </summary>
    private void EnsureActive()
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException(
                "A system gap can reach a terminal lifecycle state only once.");
        }
    }

    private static MonotonicEpochId RequireKnownEpoch(MonotonicEpochId monotonicEpoch)
    {
        if (monotonicEpoch.IsUnknown)
        {
            throw new ArgumentException(
                "A modern system gap requires a known monotonic epoch.",
                nameof(monotonicEpoch));
        }

        return monotonicEpoch;
    }
}
