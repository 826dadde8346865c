/*
 * Turns one evidence snapshot and a set of recommended actions into a read-only verdict on storage
 * pressure. The constructor first validates its inputs: sizes must be non-negative, locked bytes
 * must fit within current bytes, each event may have at most one action, and the total reclaim
 * must fit within the current footprint. It then sums each action's ReclaimBytes into a projected
 * footprint. Every flag is derived from those sums, the policy limits and the request's free-disk
 * reading, and the flags end in one WriteDecision. Construction is internal, so instances are
 * built inside this assembly, as StorageRetentionPlanner.Plan does.
 */
namespace ValdeNo.Application.Storage;

using System.Collections.Immutable;

/// <summary>
/// Immutable deterministic retention recommendation for one evidence snapshot.
/// Construction is internal; audio writers use the resulting write decision.
/// </summary>
public sealed record StorageRetentionPlan
{
    internal StorageRetentionPlan(
        StorageRetentionPolicy policy,
        StorageRetentionPlanningRequest request,
        long currentEvidenceBytes,
        long lockedEvidenceBytes,
        ImmutableArray<StorageRetentionAction> actions)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentOutOfRangeException.ThrowIfNegative(currentEvidenceBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(lockedEvidenceBytes);
        // Locked bytes are treated as a subset of the current footprint, so a larger locked figure
        // is rejected rather than clamped.
        if (lockedEvidenceBytes > currentEvidenceBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lockedEvidenceBytes),
                lockedEvidenceBytes,
                "Locked evidence bytes cannot exceed current evidence bytes.");
        }

        // A default ImmutableArray would throw when enumerated, so it is treated as "no actions";
        // Actions therefore never exposes a default array.
        var normalizedActions = actions.IsDefault ? ImmutableArray<StorageRetentionAction>.Empty : actions;
        var actionEvents = new HashSet<ValdeNo.Core.Monitoring.NoiseEventId>();
        long planned = 0;
        foreach (var action in normalizedActions)
        {
            ArgumentNullException.ThrowIfNull(action, nameof(actions));
            // HashSet.Add returns false on a repeated event ID, so a second action for the same
            // event fails the whole plan.
            if (!actionEvents.Add(action.Candidate.EventId))
            {
                throw new ArgumentException(
                    "A retention plan cannot recommend more than one action for the same event.",
                    nameof(actions));
            }

            // The checked addition turns an overflowing total into an OverflowException instead of
            // a wrapped negative sum.
            planned = checked(planned + action.ReclaimBytes);
        }

        // This rule keeps ProjectedEvidenceBytes at zero or above.
        if (planned > currentEvidenceBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(actions),
                "Planned permanent reclaim cannot exceed the current evidence footprint.");
        }

        Policy = policy;
        ObservedAtUtc = request.ObservedAtUtc;
        AvailableDiskBytes = request.AvailableDiskBytes;
        CurrentEvidenceBytes = currentEvidenceBytes;
        LockedEvidenceBytes = lockedEvidenceBytes;
        Actions = normalizedActions;
        ReclaimBytes = planned;
        ProjectedEvidenceBytes = checked(currentEvidenceBytes - planned);

        IsCurrentCapacityExceeded = currentEvidenceBytes > policy.MaximumEvidenceBytes;
        IsCapacityStillExceeded = ProjectedEvidenceBytes > policy.MaximumEvidenceBytes;
        // Example: with a maximum of 100, current 150 and planned 30, the projected footprint is
        // 120, so the shortfall is 20; when the limit is met, the shortfall is 0.
        CapacityShortfallBytes = IsCapacityStillExceeded
            ? checked(ProjectedEvidenceBytes - policy.MaximumEvidenceBytes)
            : 0;
        // Continuing the example, locked bytes of 25 cover the 20-byte shortfall, so this is true:
        // even removing everything unlocked that remains might not be needed, but the locked share
        // alone keeps the footprint over the limit.
        IsCapacityBlockedByLockedEvidence = IsCapacityStillExceeded &&
                                            lockedEvidenceBytes >= CapacityShortfallBytes;
        // True only when evidence is over the limit now, the plan does not bring it under, and the
        // policy withholds automatic capacity deletion, so closing the gap needs an explicit
        // decision.
        IsCapacityCleanupAwaitingAuthorization = IsCurrentCapacityExceeded &&
                                                 IsCapacityStillExceeded &&
                                                 !policy.AllowAutomaticPermanentDeletionForCapacity;
        // Any one of three triggers raises the warning: already over capacity, at or above the
        // evidence warning size, or free disk at or below the warning floor.
        RequiresEarlyWarning = IsCurrentCapacityExceeded ||
                               currentEvidenceBytes >= policy.EarlyWarningEvidenceBytes ||
                               request.AvailableDiskBytes <= policy.EarlyWarningFreeDiskBytes;
        IsDiskSafetyFloorReached = request.AvailableDiskBytes <= policy.MinimumFreeDiskBytes;
        // This stays false when only the disk floor is hit, because a reclaim total alone is not
        // taken as proof of freed disk.
        RequiresRetentionExecutionBeforeNewAudioWrites =
            IsCurrentCapacityExceeded && planned > 0;
        // Either condition stops audio, even when the plan would reclaim enough bytes.
        ShouldStopNewAudioWrites = IsDiskSafetyFloorReached || IsCurrentCapacityExceeded;
        // Precedence is stop, then warn, then continue, so a plan that both warns and stops
        // reports the stop.
        WriteDecision = ShouldStopNewAudioWrites
            ? StorageWriteDecision.StopNewAudioWritesKeepMetadata
            : RequiresEarlyWarning
                ? StorageWriteDecision.WarnAndContinueAudioAndMetadata
                : StorageWriteDecision.ContinueAudioAndMetadata;
    }

    public StorageRetentionPolicy Policy { get; }

    public DateTimeOffset ObservedAtUtc { get; }

    public long AvailableDiskBytes { get; }

    public long CurrentEvidenceBytes { get; }

    public long LockedEvidenceBytes { get; }

    public ImmutableArray<StorageRetentionAction> Actions { get; }

    /// <summary>
    /// Permanent evidence bytes that the requested cleanup is expected to reclaim.
    /// This is never interpreted as proof of free disk; filesystem telemetry owns
    /// that observation.
    /// </summary>
    public long ReclaimBytes { get; }

    public long ProjectedEvidenceBytes { get; }

    public bool IsCurrentCapacityExceeded { get; }

    public bool IsCapacityStillExceeded { get; }

    public long CapacityShortfallBytes { get; }

    public bool IsCapacityBlockedByLockedEvidence { get; }

    public bool IsCapacityCleanupAwaitingAuthorization { get; }

    public bool RequiresEarlyWarning { get; }

    public bool IsDiskSafetyFloorReached { get; }

    public bool RequiresRetentionExecutionBeforeNewAudioWrites { get; }

    public bool ShouldStopNewAudioWrites { get; }

    public StorageWriteDecision WriteDecision { get; }

    /// <summary>
    /// Metadata and recovery-journal writes are never shut off by audio retention or
    /// disk-safety planning.
    /// </summary>
    public bool MetadataWritesRemainAllowed => WriteDecision is
        StorageWriteDecision.ContinueAudioAndMetadata or
        StorageWriteDecision.WarnAndContinueAudioAndMetadata or
        StorageWriteDecision.StopNewAudioWritesKeepMetadata;
}
