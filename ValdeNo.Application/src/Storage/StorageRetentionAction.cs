namespace ValdeNo.Application.Storage;

/// <summary>
/// A concrete storage action whose legality has already been decided by retention policy.
/// </summary>
public sealed record StorageRetentionAction
{
    /// <summary>
    /// Initializes a concrete storage action for one retention candidate.
    /// </summary>
    /// <param name="candidate">Evidence affected by the action.</param>
    /// <param name="kind">Legal action to execute.</param>
    /// <param name="reasons">Policy reasons that legalized the action.</param>
#pragma warning disable IDE0040
    public StorageRetentionAction(
        StorageRetentionCandidate candidate,
        StorageRetentionActionKind kind,
        StorageRetentionActionReason reasons)
#pragma warning restore IDE0040
    {
        ArgumentNullException.ThrowIfNull(candidate);

        // Lock checks run before the storage checks so that protected evidence is always refused
        // with the lock message.
        if (candidate.IsLocked)
        {
            throw new ArgumentException(
                "Locked evidence must never receive an automatic retention action.",
                nameof(candidate));
        }

        // Deletion-pending evidence may already report zero bytes after a partial cleanup, yet its
        // references still own resources, so a retry must stay legal even though it no longer
        // occupies storage.
        var isResumableDeletionPendingCleanup =
            candidate.State == StorageEvidenceState.DeletionPending &&
            candidate.HasEvidenceReferences;

        if (!candidate.OccupiesEvidenceStorage && !isResumableDeletionPendingCleanup)
        {
            throw new ArgumentException(
                "Retention actions require evidence that still occupies physical storage.",
                nameof(candidate));
        }

        _ = Enum.IsDefined(kind)
            ? kind
            : throw new ArgumentOutOfRangeException(nameof(kind), kind, "The retention action kind is not defined.");

        // Reasons must be a non-empty combination drawn only from the low four flag bits; any
        // higher bit is rejected, so a new reason flag needs this mask widened.
        _ = reasons != StorageRetentionActionReason.None &&
            (reasons & ~(StorageRetentionActionReason)0b1111) == StorageRetentionActionReason.None
            ? reasons
            : throw new ArgumentOutOfRangeException(nameof(reasons), reasons, "The retention action reasons are not valid.");

        if (kind == StorageRetentionActionKind.MoveToRecycleBin &&
            candidate.State != StorageEvidenceState.Retained)
        {
            throw new ArgumentException(
                "Only normally retained evidence can be planned for movement into the recycle bin.",
                nameof(candidate));
        }

        // Retained evidence skips the recycle bin only under capacity pressure; otherwise it must
        // first be moved there.
        if (kind == StorageRetentionActionKind.PermanentlyDelete &&
            candidate.State == StorageEvidenceState.Retained &&
            (reasons & StorageRetentionActionReason.CapacityLimitExceeded) == 0)
        {
            throw new ArgumentException(
                "Normal retained evidence may be planned for permanent cleanup only under capacity pressure.",
                nameof(reasons));
        }

        // A deletion-pending candidate is reached only from an earlier claimed deletion, so
        // retrying it needs the recovery reason.
        if (kind == StorageRetentionActionKind.PermanentlyDelete &&
            candidate.State == StorageEvidenceState.DeletionPending &&
            (reasons & StorageRetentionActionReason.RecoveryResume) == 0)
        {
            throw new ArgumentException(
                "Deletion-pending evidence may only be retried through its durable deletion-retry reason.",
                nameof(reasons));
        }

        Candidate = candidate;
        Kind = kind;
        Reasons = reasons;
    }

    /// <summary>
    /// Evidence affected by the action.
    /// </summary>
    public StorageRetentionCandidate Candidate { get; }

    /// <summary>
    /// Legal action to execute.
    /// </summary>
    public StorageRetentionActionKind Kind { get; }

    /// <summary>
    /// Policy reasons that legalized the action.
    /// </summary>
    public StorageRetentionActionReason Reasons { get; }

    /// <summary>
    /// Physical bytes this action reclaims.
    /// </summary>
    public long ReclaimBytes =>
        Kind == StorageRetentionActionKind.PermanentlyDelete
            ? Candidate.EvidenceBytes
            : 0;
}
