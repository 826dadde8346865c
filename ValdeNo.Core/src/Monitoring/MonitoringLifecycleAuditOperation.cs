/*
 * Builds deterministic audit operation keys for the four normal lifecycle actions, and models a
 * monitoring session as an immutable record that starts Active and makes exactly one terminal
 * transition. Each public constructor validates its epoch and estimation provenance, then passes
 * everything to one private constructor. That constructor checks the rules that span several
 * fields and works out LifecycleState from which end fields are set. Close and MarkInterrupted
 * each call EnsureActive, check epoch compatibility, and then Rebuild a new instance through the
 * same private constructor, so every invariant is checked again on each transition. Legacy
 * unknown-epoch sessions and known-epoch sessions must use different close and recovery paths.
 */
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Primitives;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Monitoring;

/// <summary>
/// Deterministic keys and subject categories for lifecycle audit operations.
/// </summary>
public static class MonitoringLifecycleAuditOperation
{
    /// <summary>
    /// Subject category strings exposed to callers; nothing in this class reads them.
    /// </summary>
    public const string SessionSubjectType = "monitoring-session";
    public const string SystemGapSubjectType = "system-gap";

    /// <summary>
    /// The key is a fixed namespace, an action prefix and the subject id in "N" format, which is 32
    /// hex digits with no hyphens. For example, SessionStopped for a given session always yields
    /// "monitoring-lifecycle:session-stopped:" followed by that id's 32 hex digits, so repeated
    /// attempts for the same transition produce the same key.
    /// </summary>
    public static string CreateOperationKey(AuditAction action, Guid subjectId)
    {
        // This is checked before the action is examined, so an empty identifier fails with
        // ArgumentException even when the action itself has no key.
        if (subjectId == Guid.Empty)
        {
            throw new ArgumentException(
                "A lifecycle audit operation requires a non-empty subject identifier.",
                nameof(subjectId));
        }

        // Any action outside these four throws ArgumentOutOfRangeException. These four cases must
        // stay in step with IsNormalLifecycleAction.
        var prefix = action switch
        {
            AuditAction.SessionStarted => "session-started",
            AuditAction.SessionStopped => "session-stopped",
            AuditAction.SystemGapOpened => "system-gap-opened",
            AuditAction.SystemGapClosed => "system-gap-closed",
            _ => throw new ArgumentOutOfRangeException(
                nameof(action),
                action,
                "Only normal monitoring lifecycle audit actions have deterministic lifecycle operation keys."),
        };

        return $"monitoring-lifecycle:{prefix}:{subjectId:N}";
    }

    /// <summary>
    /// Returns true for exactly the actions CreateOperationKey accepts, so callers can test an
    /// action first instead of catching the exception.
    /// </summary>
    public static bool IsNormalLifecycleAction(AuditAction action) =>
        action is AuditAction.SessionStarted
            or AuditAction.SessionStopped
            or AuditAction.SystemGapOpened
            or AuditAction.SystemGapClosed;
}

/// <summary>
/// Metadata captured when a monitoring session starts.
/// </summary>
public sealed record MonitoringSession
{
    /// <summary>
    /// Legacy-compatible constructor that records MonotonicEpochId.Unknown and the
    /// LegacyNotProvided sentinel. A session built this way can only close through the two-argument
    /// Close and can only be recovered with the LegacyEpochUnknown reason.
    /// </summary>
    public MonitoringSession(
        MonitoringSessionId id,
        DateTimeOffset startedAtUtc,
        MonotonicTimestamp startedAt,
        AudioDeviceSnapshot device,
        CalibrationState calibration,
        NoiseRuleSnapshot rules,
        string applicationVersion)
        : this(
            id,
            startedAtUtc,
            startedAt,
            MonotonicEpochId.Unknown,
            device,
            calibration,
            rules,
            EstimationProvenanceSnapshot.LegacyNotProvided,
            applicationVersion,
            endedAtUtc: null,
            endedAt: null,
            recoveryObservation: null)
    {
    }

    /// <summary>
    /// Creates metadata for a session whose estimation algorithm parameters were captured at start.
    /// </summary>
    /// <param name="estimation">Captured algorithm-parameter provenance. It cannot be the legacy sentinel.</param>
    public MonitoringSession(
        MonitoringSessionId id,
        DateTimeOffset startedAtUtc,
        MonotonicTimestamp startedAt,
        AudioDeviceSnapshot device,
        CalibrationState calibration,
        NoiseRuleSnapshot rules,
        EstimationProvenanceSnapshot estimation,
        string applicationVersion)
        : this(
            id,
            startedAtUtc,
            startedAt,
            MonotonicEpochId.Unknown,
            device,
            calibration,
            rules,
            RequireCapturedEstimation(estimation),
            applicationVersion,
            endedAtUtc: null,
            endedAt: null,
            recoveryObservation: null)
    {
    }

    /// <summary>
    /// Creates metadata for a session in a known process-local monotonic epoch.
    ///
    /// Higher-layer lifecycle code assigns the epoch. This model validates it
    /// and never invents a replacement.
    /// </summary>
    /// <param name="monotonicEpoch">Known epoch for <paramref name="startedAt"/> and a future compatible end timestamp.</param>
    /// <param name="estimation">Captured algorithm-parameter provenance. It cannot be the legacy sentinel.</param>
    /// <exception cref="ArgumentException">The epoch is unknown.</exception>
    public MonitoringSession(
        MonitoringSessionId id,
        DateTimeOffset startedAtUtc,
        MonotonicTimestamp startedAt,
        MonotonicEpochId monotonicEpoch,
        AudioDeviceSnapshot device,
        CalibrationState calibration,
        NoiseRuleSnapshot rules,
        EstimationProvenanceSnapshot estimation,
        string applicationVersion)
        : this(
            id,
            startedAtUtc,
            startedAt,
            RequireKnownEpoch(monotonicEpoch),
            device,
            calibration,
            rules,
            RequireCapturedEstimation(estimation),
            applicationVersion,
            endedAtUtc: null,
            endedAt: null,
            recoveryObservation: null)
    {
    }

    /// <summary>
    /// All public constructors and Rebuild pass through here, so the null checks and cross-field
    /// rules below apply both when a session is created and after every lifecycle transition.
    /// </summary>
    private MonitoringSession(
        MonitoringSessionId id,
        DateTimeOffset startedAtUtc,
        MonotonicTimestamp startedAt,
        MonotonicEpochId monotonicEpoch,
        AudioDeviceSnapshot device,
        CalibrationState calibration,
        NoiseRuleSnapshot rules,
        EstimationProvenanceSnapshot estimation,
        string applicationVersion,
        DateTimeOffset? endedAtUtc,
        MonotonicTimestamp? endedAt,
        RecoveryObservation? recoveryObservation)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(calibration);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(estimation);

        // Rebuild passes the same device and calibration again, so this check is repeated on
        // transitions but gives the same result.
        if (!calibration.IsValidFor(device))
        {
            throw new ArgumentException(
                "A session cannot start with a calibration from another device chain.",
                nameof(calibration));
        }

        // End timestamps must be both present or both absent. A wall-clock end with a null
        // monotonic end throws here.
        if (endedAtUtc.HasValue != endedAt.HasValue)
        {
            throw new ArgumentException(
                "Wall-clock and monotonic end timestamps must be provided together.");
        }

        // Only the monotonic clock is compared, and an end equal to the start is accepted as a
        // zero-length session. The wall-clock end is never compared with StartedAtUtc.
        if (endedAt is { } value && value < startedAt)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endedAt),
                endedAt,
                "A session cannot end before it starts on the monotonic clock.");
        }

        // A recovery observation together with end timestamps is rejected. The interrupted shape
        // is a recovery observation with no end timestamps.
        if (recoveryObservation is not null && endedAt.HasValue)
        {
            throw new ArgumentException(
                "An interrupted session cannot also contain a normal end timestamp.",
                nameof(recoveryObservation));
        }

        Id = id;
        // Wall-clock values pass through DomainGuard.Utc, while monotonic timestamps are stored
        // exactly as given.
        StartedAtUtc = DomainGuard.Utc(startedAtUtc, nameof(startedAtUtc));
        StartedAt = startedAt;
        MonotonicEpoch = monotonicEpoch;
        Device = device;
        Calibration = calibration;
        Rules = rules;
        Estimation = estimation;
        ApplicationVersion = DomainGuard.Required(applicationVersion, nameof(applicationVersion));
        EndedAtUtc = endedAtUtc is { } endedUtc
            ? DomainGuard.Utc(endedUtc, nameof(endedAtUtc))
            : null;
        EndedAt = endedAt;
        RecoveryObservation = recoveryObservation;
        // The check above forbids having both end fields and a recovery observation, so each
        // session has exactly one shape: neither set gives Active, end timestamps give
        // ClosedNormally, and a recovery observation gives InterruptedUncleanly.
        LifecycleState = recoveryObservation is not null
            ? MonitoringLifecycleState.InterruptedUncleanly
            : endedAt.HasValue ? MonitoringLifecycleState.ClosedNormally : MonitoringLifecycleState.Active;
    }

    public MonitoringSessionId Id { get; }
    public DateTimeOffset StartedAtUtc { get; }
    public MonotonicTimestamp StartedAt { get; }

    /// <summary>
    /// Epoch assigned by the lifecycle runtime. Unknown marks a migrated legacy unsafe case.
    /// </summary>
    public MonotonicEpochId MonotonicEpoch { get; }

    public AudioDeviceSnapshot Device { get; }
    public CalibrationState Calibration { get; }
    public NoiseRuleSnapshot Rules { get; }
    /// <summary>
    /// Algorithm parameters captured at session start. <see cref="EstimationProvenanceSnapshot.LegacyNotProvided"/>
    /// marks a session recorded before the provenance snapshot was defined.
    /// </summary>
    public EstimationProvenanceSnapshot Estimation { get; }
    public string ApplicationVersion { get; }
    public DateTimeOffset? EndedAtUtc { get; }
    public MonotonicTimestamp? EndedAt { get; }
    public MonitoringLifecycleState LifecycleState { get; }
    public RecoveryObservation? RecoveryObservation { get; }
    /// <summary>
    /// IsOpen, HasKnownEnd and IsInterrupted all compare LifecycleState, so exactly one of them is
    /// true.
    /// </summary>
    public bool IsOpen => LifecycleState == MonitoringLifecycleState.Active;

    /// <summary>Indicates that the session reached a normal terminal end timestamp.</summary>
    public bool HasKnownEnd => LifecycleState == MonitoringLifecycleState.ClosedNormally;

    /// <summary>Indicates that the session reached terminal state through unclean-interruption recovery.</summary>
    public bool IsInterrupted => LifecycleState == MonitoringLifecycleState.InterruptedUncleanly;

    /// <summary>
    /// Closes a legacy unknown-epoch session using wall-clock plus monotonic timestamps.
    ///
    /// A known-epoch session must be closed with its owning epoch; omitting the epoch
    /// preserves source compatibility only for legacy unknown-epoch records.
    /// </summary>
    public MonitoringSession Close(DateTimeOffset endedAtUtc, MonotonicTimestamp endedAt)
    {
        // This runs before the epoch check, so closing an already terminal session reports the
        // lifecycle error rather than the overload mismatch.
        EnsureActive();
        if (!MonotonicEpoch.IsUnknown)
        {
            throw new InvalidOperationException(
                "A known-epoch session must be closed with the epoch-aware overload.");
        }

        // Returns a new instance; this instance stays Active and unchanged.
        return Rebuild(endedAtUtc, endedAt, recoveryObservation: null);
    }

    /// <summary>
    /// Closes a known-epoch session with a timestamp from the same session epoch.
    /// </summary>
    /// <exception cref="ArgumentException">The ending epoch is unknown or belongs to another process epoch.</exception>
    public MonitoringSession Close(
        DateTimeOffset endedAtUtc,
        MonotonicTimestamp endedAt,
        MonotonicEpochId endingEpoch)
    {
        // A second close or a close after interruption throws here before any epoch comparison.
        EnsureActive();
        if (MonotonicEpoch.IsUnknown)
        {
            throw new InvalidOperationException(
                "A legacy unknown-epoch session must use the compatibility close overload.");
        }

        // The ending epoch must equal the session's own epoch. A session started in epoch A and
        // closed with epoch B throws, and so does an unknown ending epoch.
        if (endingEpoch.IsUnknown || endingEpoch != MonotonicEpoch)
        {
            throw new ArgumentException(
                "A session cannot close with a timestamp from another monotonic epoch.",
                nameof(endingEpoch));
        }

        return Rebuild(endedAtUtc, endedAt, recoveryObservation: null);
    }

    /// <summary>
    /// Marks a session that a later process found still open. It records no end timestamps, only
    /// the observation.
    /// </summary>
    public MonitoringSession MarkInterrupted(RecoveryObservation recoveryObservation)
    {
        ArgumentNullException.ThrowIfNull(recoveryObservation);
        EnsureActive();

        var hasUnknownEpoch = MonotonicEpoch.IsUnknown;
        // The two booleans must agree. For a known-epoch session with reason LegacyEpochUnknown,
        // false != true, so it throws. An unknown-epoch session with PreviousRuntimeDidNotClose
        // also throws.
        if (hasUnknownEpoch != (recoveryObservation.Reason == MonitoringInterruptionReason.LegacyEpochUnknown))
        {
            throw new ArgumentException(
                hasUnknownEpoch
                    ? "An unknown-epoch legacy session requires the LegacyEpochUnknown recovery reason."
                    : "A known-epoch session requires the PreviousRuntimeDidNotClose recovery reason.",
                nameof(recoveryObservation));
        }

        // A known-epoch session recovered by its own epoch would mean the running process declares
        // itself interrupted, so a different epoch is required. Unknown-epoch sessions skip this
        // comparison.
        if (!hasUnknownEpoch && recoveryObservation.RecoveredByEpoch == MonotonicEpoch)
        {
            throw new ArgumentException(
                "A known-epoch session can only be recovered by a distinct later process epoch.",
                nameof(recoveryObservation));
        }

        return Rebuild(endedAtUtc: null, endedAt: null, recoveryObservation);
    }

    /// <summary>
    /// Copies every start-time field unchanged, so only the end and recovery fields differ. A new
    /// property added to the record must also be passed here or it will be lost on close or
    /// interruption.
    /// </summary>
    private MonitoringSession Rebuild(
        DateTimeOffset? endedAtUtc,
        MonotonicTimestamp? endedAt,
        RecoveryObservation? recoveryObservation) =>
        new(
            Id,
            StartedAtUtc,
            StartedAt,
            MonotonicEpoch,
            Device,
            Calibration,
            Rules,
            Estimation,
            ApplicationVersion,
            endedAtUtc,
            endedAt,
            recoveryObservation);

    /// <summary>
    /// Guards the single terminal transition shared by both Close overloads and MarkInterrupted.
    /// </summary>
    private void EnsureActive()
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException(
                "A monitoring session can reach a terminal lifecycle state only once.");
        }
    }

    /// <summary>
    /// Used inside constructor initializers, which cannot contain statements. It throws before the
    /// private constructor runs, so modern constructors cannot record the legacy sentinel.
    /// </summary>
    private static EstimationProvenanceSnapshot RequireCapturedEstimation(EstimationProvenanceSnapshot estimation)
    {
        ArgumentNullException.ThrowIfNull(estimation);

        if (estimation.IsLegacyNotProvided)
        {
            throw new ArgumentException(
                "A modern monitoring session requires captured estimation provenance.",
                nameof(estimation));
        }

        return estimation;
    }

    /// <summary>
    /// Validates the epoch in the initializer and returns it unchanged. An unknown epoch is
    /// therefore reachable only through the legacy constructor.
    /// </summary>
    private static MonotonicEpochId RequireKnownEpoch(MonotonicEpochId monotonicEpoch)
    {
        if (monotonicEpoch.IsUnknown)
        {
            throw new ArgumentException(
                "A modern monitoring session requires a known monotonic epoch.",
                nameof(monotonicEpoch));
        }

        return monotonicEpoch;
    }
}
