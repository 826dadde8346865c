/*
 * Builds a StorageRetentionPlan from a snapshot of evidence candidates in two passes, each walking
 * the candidates oldest first. The first pass gives each eligible candidate at most one age-based
 * action: resume a pending deletion, move to the recycle bin, or permanently delete from the
 * recycle bin. The second pass runs only while the projected footprint is still above the limit
 * and the policy allows it. It upgrades or adds permanent deletions until the footprint fits.
 * Actions are held in a dictionary keyed by event ID alongside a list of first-insertion order,
 * and that list fixes the order of the returned actions. The policy is the only shared state: it
 * is replaced with a volatile write and read once per plan.
 */
namespace ValdeNo.Application.Storage;

using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;

/// <summary>
/// Pure lifecycle/quota recommender. Locked evidence is preserved, and recycle-bin periods are
/// protected from automatic permanent deletion. Only the capacity policy may authorize
/// permanent deletion of an otherwise too-recent unlocked candidate.
/// </summary>
public sealed class StorageRetentionPlanner
{
    /// <summary>
    /// Accessed only through Volatile.Read and Volatile.Write, so a policy swapped on another
    /// thread becomes visible as a whole reference.
    /// </summary>
    private StorageRetentionPolicy _policy;

    public StorageRetentionPlanner(StorageRetentionPolicy? policy = null)
    {
        _policy = policy ?? StorageRetentionPolicy.Default;
    }

    public StorageRetentionPolicy Policy => Volatile.Read(ref _policy);

    public void UpdatePolicy(StorageRetentionPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        Volatile.Write(ref _policy, policy);
    }

    public StorageRetentionPlan Plan(StorageRetentionPlanningRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The policy is captured once, so both passes and the resulting plan use the same limits
        // even if UpdatePolicy runs in the middle.
        var policy = Policy;
        var currentEvidenceBytes = SumStoredEvidenceBytes(request.Candidates);
        var lockedEvidenceBytes = SumLockedEvidenceBytes(request.Candidates);
        var actionsByEventId = new Dictionary<NoiseEventId, PlannedAction>();
        // The dictionary alone does not preserve order. This list records when each event first
        // got an action, and a later upgrade keeps that position.
        var insertionOrder = new List<NoiseEventId>();
        foreach (var candidate in OrderOldestFirst(request.Candidates))
        {
            if (TryCreateAgeAction(
                    candidate,
                    request.ObservedAtUtc,
                    policy,
                    out var action))
            {
                // Dictionary.Add throws ArgumentException if two candidates share an event ID and
                // both qualify.
                actionsByEventId.Add(candidate.EventId, action);
                insertionOrder.Add(candidate.EventId);
            }
        }

        // Only PermanentlyDelete actions count toward the projected footprint here, so moves to
        // the recycle bin leave it unchanged.
        var projectedBytes = checked(currentEvidenceBytes -
                                     SumPlannedPermanentReclaim(actionsByEventId.Values));

        // Retention age still outranks quota. Capacity escalation may then permanently
        // delete an unlocked item even if its ordinary retention period has not elapsed.
        if (projectedBytes > policy.MaximumEvidenceBytes &&
            policy.AllowAutomaticPermanentDeletionForCapacity)
        {
            foreach (var candidate in OrderOldestFirst(request.Candidates))
            {
                // The check comes before each candidate, so the pass stops as soon as the
                // footprint fits. Example: with a maximum of 100, projected 140, and eligible
                // candidates of 30 and 25, projected goes to 110, then 85, and the loop ends.
                if (projectedBytes <= policy.MaximumEvidenceBytes)
                {
                    break;
                }

                // This check does not test the candidate's state, so active and recycle-bin items
                // alike qualify, provided they are unlocked, still stored and not future-dated.
                if (!CanBePermanentlyDeletedForCapacity(candidate, request.ObservedAtUtc))
                {
                    continue;
                }

                if (actionsByEventId.TryGetValue(candidate.EventId, out var existing))
                {
                    // A candidate already being deleted was counted in projectedBytes before this
                    // pass, so subtracting it again would double-count.
                    if (existing.Kind == StorageRetentionActionKind.PermanentlyDelete)
                    {
                        continue;
                    }

                    // The upgrade keeps the existing reasons and adds the capacity reason, so a
                    // move for age becomes a deletion flagged with both reasons.
                    actionsByEventId[candidate.EventId] = existing with
                    {
                        Kind = StorageRetentionActionKind.PermanentlyDelete,
                        Reasons = existing.Reasons | StorageRetentionActionReason.CapacityLimitExceeded
                    };
                }
                else
                {
                    actionsByEventId.Add(
                        candidate.EventId,
                        new PlannedAction(
                            candidate,
                            StorageRetentionActionKind.PermanentlyDelete,
                            StorageRetentionActionReason.CapacityLimitExceeded));
                    insertionOrder.Add(candidate.EventId);
                }

                // The candidate's full size is subtracted whether the action was newly added or
                // upgraded from a move.
                projectedBytes = checked(projectedBytes - candidate.EvidenceBytes);
            }
        }

        var actions = insertionOrder
            .Select(eventId => actionsByEventId[eventId])
            .Select(action => new StorageRetentionAction(
                action.Candidate,
                action.Kind,
                action.Reasons))
            .ToImmutableArray();

        return new StorageRetentionPlan(
            policy,
            request,
            currentEvidenceBytes,
            lockedEvidenceBytes,
            actions);
    }

    private static IEnumerable<StorageRetentionCandidate> OrderOldestFirst(
        ImmutableArray<StorageRetentionCandidate> candidates) =>
        candidates.OrderBy(candidate => candidate.EndedAtUtc)
            .ThenBy(candidate => candidate.EventId.Value);

    private static bool TryCreateAgeAction(
        StorageRetentionCandidate candidate,
        DateTimeOffset observedAtUtc,
        StorageRetentionPolicy policy,
        out PlannedAction action)
    {
        action = default;
        // A pending deletion that still has evidence references is resumed before the lock and
        // timing checks run, so it is deleted even when the candidate is locked.
        if (candidate.State == StorageEvidenceState.DeletionPending &&
            candidate.HasEvidenceReferences)
        {
            action = new PlannedAction(
                candidate,
                StorageRetentionActionKind.PermanentlyDelete,
                StorageRetentionActionReason.RecoveryResume);
            return true;
        }

        // Locked items, items no longer holding evidence, and items stamped after the observation
        // time get no age action.
        if (candidate.IsLocked ||
            !candidate.OccupiesEvidenceStorage ||
            !HasOccurred(candidate, observedAtUtc))
        {
            return false;
        }

        if (candidate.State == StorageEvidenceState.Active &&
            IsStrictlyOlderThan(
                candidate.EndedAtUtc,
                observedAtUtc,
                policy.RetentionPeriod))
        {
            action = new PlannedAction(
                candidate,
                StorageRetentionActionKind.MoveToRecycleBin,
                StorageRetentionActionReason.RetentionPeriodElapsed);
            return true;
        }

        if (candidate.State == StorageEvidenceState.InRecycleBin &&
            IsStrictlyOlderThan(
                candidate.RecycleBinEnteredAtUtc!.Value,
                observedAtUtc,
                policy.RecycleBinRetentionPeriod))
        {
            action = new PlannedAction(
                candidate,
                StorageRetentionActionKind.PermanentlyDelete,
                StorageRetentionActionReason.RecycleBinRetentionPeriodElapsed);
            return true;
        }

        return false;
    }

    private static bool CanBePermanentlyDeletedForCapacity(
        StorageRetentionCandidate candidate,
        DateTimeOffset observedAtUtc) =>
        !candidate.IsLocked &&
        candidate.OccupiesEvidenceStorage &&
        HasOccurred(candidate, observedAtUtc);

    /// <summary>
    /// A candidate counts as occurred only if its end time, and its recycle-bin entry time if it
    /// has one, are at or before the observation time.
    /// </summary>
    private static bool HasOccurred(
        StorageRetentionCandidate candidate,
        DateTimeOffset observedAtUtc) =>
        candidate.EndedAtUtc <= observedAtUtc &&
        (!candidate.RecycleBinEnteredAtUtc.HasValue ||
         candidate.RecycleBinEnteredAtUtc.Value <= observedAtUtc);

    /// <summary>
    /// The comparison is strict, so the boundary does not count. Example: ended 10:00, observed
    /// 10:30, period 30 minutes gives false; observed 10:30:01 gives true.
    /// </summary>
    private static bool IsStrictlyOlderThan(
        DateTimeOffset timestampUtc,
        DateTimeOffset observedAtUtc,
        TimeSpan period) =>
        timestampUtc < observedAtUtc &&
        observedAtUtc - timestampUtc > period;

    /// <summary>
    /// This sum sets the current footprint, and it counts only candidates that still occupy
    /// evidence storage.
    /// </summary>
    private static long SumStoredEvidenceBytes(
        ImmutableArray<StorageRetentionCandidate> candidates)
    {
        long total = 0;
        foreach (var candidate in candidates)
        {
            if (candidate.OccupiesEvidenceStorage)
            {
                total = checked(total + candidate.EvidenceBytes);
            }
        }

        return total;
    }

    /// <summary>
    /// Only candidates that are both locked and still stored are counted, which keeps this total
    /// within the stored total.
    /// </summary>
    private static long SumLockedEvidenceBytes(
        ImmutableArray<StorageRetentionCandidate> candidates)
    {
        long total = 0;
        foreach (var candidate in candidates)
        {
            if (candidate.IsLocked && candidate.OccupiesEvidenceStorage)
            {
                total = checked(total + candidate.EvidenceBytes);
            }
        }

        return total;
    }

    /// <summary>
    /// Moves to the recycle bin are excluded, since they keep the bytes inside the evidence
    /// footprint.
    /// </summary>
    private static long SumPlannedPermanentReclaim(IEnumerable<PlannedAction> actions)
    {
        long total = 0;
        foreach (var action in actions)
        {
            if (action.Kind == StorageRetentionActionKind.PermanentlyDelete)
            {
                total = checked(total + action.Candidate.EvidenceBytes);
            }
        }

        return total;
    }

    /// <summary>
    /// This internal mutable stage supports the with-expression used for upgrades. It is converted
    /// to StorageRetentionAction only when the plan is built.
    /// </summary>
    private readonly record struct PlannedAction(
        StorageRetentionCandidate Candidate,
        StorageRetentionActionKind Kind,
        StorageRetentionActionReason Reasons);
}
