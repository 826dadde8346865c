/*
 * Carries the outcome of one write-admission check: the decision, a flag set of reasons, the plans
 * before and after any automatic retention, and the execution result when retention ran. The
 * derived properties turn the decision into what may still be written, so callers need not match
 * on decision values themselves.
 */
namespace ValdeNo.Application.Storage;

public sealed record StorageWriteAdmissionResult
{
    /// <summary>
    /// Mask of every reason flag this type accepts; the constructor uses it to reject any bit
    /// outside this set.
    /// </summary>
    private const StorageWriteAdmissionReason KnownReasons =
        StorageWriteAdmissionReason.EvidenceUsageWarningThresholdReached
        | StorageWriteAdmissionReason.FreeDiskWarningThresholdReached
        | StorageWriteAdmissionReason.DiskSafetyFloorReached
        | StorageWriteAdmissionReason.EvidenceCapacityExceeded
        | StorageWriteAdmissionReason.EvidenceCapacityBlockedByLockedEvidence
        | StorageWriteAdmissionReason.EvidenceCapacityRequiresDeletionAuthorization
        | StorageWriteAdmissionReason.AutomaticRetentionExecutionFailed;

    internal StorageWriteAdmissionResult(
        StorageWriteAdmissionDecision decision,
        StorageWriteAdmissionReason reasons,
        StorageRetentionPlan initialPlan,
        StorageRetentionPlan finalPlan,
        StorageRetentionExecutionResult? executionResult)
    {
        if (!Enum.IsDefined(decision))
        {
            throw new ArgumentOutOfRangeException(
                nameof(decision),
                decision,
                "The storage write-admission decision is not defined.");
        }

        // Clearing the known bits leaves only unknown ones, and any bit that remains, such as an
        // undeclared value cast into the enum, makes construction throw.
        if ((reasons & ~KnownReasons) != StorageWriteAdmissionReason.None)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reasons),
                reasons,
                "The storage write-admission reasons are not valid.");
        }

        ArgumentNullException.ThrowIfNull(initialPlan);
        ArgumentNullException.ThrowIfNull(finalPlan);

        Decision = decision;
        Reasons = reasons;
        InitialPlan = initialPlan;
        FinalPlan = finalPlan;
        ExecutionResult = executionResult;
    }

    public StorageWriteAdmissionDecision Decision { get; }

    public StorageWriteAdmissionReason Reasons { get; }

    public StorageRetentionPlan InitialPlan { get; }

    /// <summary>
    /// The plan produced after bounded retention had a chance to free space.
    /// </summary>
    public StorageRetentionPlan FinalPlan { get; }

    public StorageRetentionExecutionResult? ExecutionResult { get; }

    /// <summary>
    /// True only when an execution result was supplied, which EvaluateAsync does only after it has
    /// run retention actions.
    /// </summary>
    public bool AutomaticRetentionWasAttempted => ExecutionResult is not null;

    public bool NewAudioEvidenceWritesAllowed =>
        Decision is StorageWriteAdmissionDecision.AllowAudioEvidenceAndMetadata
            or StorageWriteAdmissionDecision.WarnAndAllowAudioEvidenceAndMetadata;

    /// <summary>
    /// Blocking audio still leaves metadata writable, so this differs from
    /// NewAudioEvidenceWritesAllowed in also accepting BlockAudioEvidenceKeepMetadata.
    /// </summary>
    public bool MetadataWritesRemainAllowed =>
        Decision is StorageWriteAdmissionDecision.AllowAudioEvidenceAndMetadata
            or StorageWriteAdmissionDecision.WarnAndAllowAudioEvidenceAndMetadata
            or StorageWriteAdmissionDecision.BlockAudioEvidenceKeepMetadata;

    public bool IsBlocked =>
        Decision == StorageWriteAdmissionDecision.BlockAudioEvidenceKeepMetadata;

    /// <summary>
    /// Looks only at the two warning flags, so it can be true alongside a block, and a disk-floor
    /// or capacity reason on its own does not set it.
    /// </summary>
    public bool RequiresWarning =>
        (Reasons & (
            StorageWriteAdmissionReason.EvidenceUsageWarningThresholdReached
            | StorageWriteAdmissionReason.FreeDiskWarningThresholdReached)) != 0;
}
