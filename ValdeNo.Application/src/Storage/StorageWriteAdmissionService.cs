/*
 * Decides whether new audio evidence may be written. It measures free disk space and plans
 * retention; when the plan has actions, it executes them once, then measures and plans again. The
 * decision and reasons come from the final plan together with any execution failures, while the
 * first plan is kept for reporting. PreviewPolicyAsync measures the disk and plans under a
 * supplied policy without executing anything.
 */
namespace ValdeNo.Application.Storage;

public sealed class StorageWriteAdmissionService : IStorageWriteAdmissionGate
{
    private readonly IStorageSpaceProbe _storageSpaceProbe;
    private readonly StorageRetentionExecutionService _retentionExecution;

    public StorageWriteAdmissionService(
        IStorageSpaceProbe storageSpaceProbe,
        StorageRetentionExecutionService retentionExecution)
    {
        ArgumentNullException.ThrowIfNull(storageSpaceProbe);
        ArgumentNullException.ThrowIfNull(retentionExecution);

        _storageSpaceProbe = storageSpaceProbe;
        _retentionExecution = retentionExecution;
    }

    /// <summary>
    /// The startup check and the pre-write check run the same evaluation, so either one may execute
    /// retention actions.
    /// </summary>
    public ValueTask<StorageWriteAdmissionResult> EvaluateAtStartupAsync(
        CancellationToken cancellationToken = default) => EvaluateAsync(cancellationToken);

    public ValueTask<StorageWriteAdmissionResult> EvaluateBeforeEvidenceWriteAsync(
        CancellationToken cancellationToken = default) => EvaluateAsync(cancellationToken);

    public async ValueTask<StorageRetentionPlan> PreviewPolicyAsync(
        StorageRetentionPolicy policy,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(policy);

        // Reads current free space so the preview reflects the disk as it is now, then only asks
        // for a plan under the given policy.
        var currentDisk = await MeasureAvailableDiskBytesAsync(cancellationToken)
            .ConfigureAwait(false);
        return await _retentionExecution.PreviewPolicyAsync(
                policy,
                currentDisk,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask<StorageWriteAdmissionResult> EvaluateAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var initialDisk = await MeasureAvailableDiskBytesAsync(cancellationToken)
            .ConfigureAwait(false);
        var initialPlan = await _retentionExecution.PlanAsync(initialDisk, cancellationToken)
            .ConfigureAwait(false);

        var finalPlan = initialPlan;
        StorageRetentionExecutionResult? executionResult = null;

        // Retention runs only when the first plan proposes actions; otherwise the initial plan is
        // reused as the final one and the disk is not read a second time.
        if (!initialPlan.Actions.IsEmpty)
        {
            executionResult = await _retentionExecution.ExecuteAsync(
                    initialPlan,
                    cancellationToken)
                .ConfigureAwait(false);

            // Free space is read again because execution may have released space, and planning
            // from the old reading would judge the disk by stale numbers.
            var checkedDisk = await MeasureAvailableDiskBytesAsync(cancellationToken)
                .ConfigureAwait(false);
            finalPlan = await _retentionExecution.PlanAsync(checkedDisk, cancellationToken)
                .ConfigureAwait(false);
        }

        var reasons = CreateReasons(finalPlan, executionResult);
        return new StorageWriteAdmissionResult(
            CreateDecision(finalPlan, executionResult),
            reasons,
            initialPlan,
            finalPlan,
            executionResult);
    }

    private async ValueTask<long> MeasureAvailableDiskBytesAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var bytes = await _storageSpaceProbe.GetAvailableDiskBytesAsync(cancellationToken)
            .ConfigureAwait(false);
        // A negative reading from the probe surfaces as an exception named after
        // availableDiskBytes, not as a blocked decision.
        ArgumentOutOfRangeException.ThrowIfNegative(bytes, "availableDiskBytes");
        return bytes;
    }

    private static StorageWriteAdmissionDecision CreateDecision(
        StorageRetentionPlan finalPlan,
        StorageRetentionExecutionResult? executionResult)
    {
        // Any execution failure blocks audio even if the final plan looks healthy, and a
        // disk-floor or capacity breach blocks it too; all three possible decisions keep metadata
        // writable.
        if (executionResult?.HasFailures == true
            || finalPlan.IsDiskSafetyFloorReached
            || finalPlan.IsCurrentCapacityExceeded)
        {
            return StorageWriteAdmissionDecision.BlockAudioEvidenceKeepMetadata;
        }

        return finalPlan.RequiresEarlyWarning
            ? StorageWriteAdmissionDecision.WarnAndAllowAudioEvidenceAndMetadata
            : StorageWriteAdmissionDecision.AllowAudioEvidenceAndMetadata;
    }

    /// <summary>
    /// Each flag is tested on its own, so several can be set at once, for example a free-disk
    /// warning together with a disk-floor breach.
    /// </summary>
    private static StorageWriteAdmissionReason CreateReasons(
        StorageRetentionPlan finalPlan,
        StorageRetentionExecutionResult? executionResult)
    {
        var reasons = StorageWriteAdmissionReason.None;

        // Both warning tests are inclusive: under the default policy, exactly 4 GiB of evidence or
        // exactly 2 GiB of free disk each add a warning flag.
        if (finalPlan.CurrentEvidenceBytes >= finalPlan.Policy.EarlyWarningEvidenceBytes)
            reasons |= StorageWriteAdmissionReason.EvidenceUsageWarningThresholdReached;
        if (finalPlan.AvailableDiskBytes <= finalPlan.Policy.EarlyWarningFreeDiskBytes)
            reasons |= StorageWriteAdmissionReason.FreeDiskWarningThresholdReached;
        if (finalPlan.IsDiskSafetyFloorReached)
            reasons |= StorageWriteAdmissionReason.DiskSafetyFloorReached;
        if (finalPlan.IsCurrentCapacityExceeded)
            reasons |= StorageWriteAdmissionReason.EvidenceCapacityExceeded;
        if (finalPlan.IsCapacityBlockedByLockedEvidence)
            reasons |= StorageWriteAdmissionReason.EvidenceCapacityBlockedByLockedEvidence;
        if (finalPlan.IsCapacityCleanupAwaitingAuthorization)
            reasons |= StorageWriteAdmissionReason.EvidenceCapacityRequiresDeletionAuthorization;
        if (executionResult?.HasFailures == true)
            reasons |= StorageWriteAdmissionReason.AutomaticRetentionExecutionFailed;

        return reasons;
    }
}
