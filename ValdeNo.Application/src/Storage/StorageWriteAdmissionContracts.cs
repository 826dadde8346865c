/*
 * Expresses write admission. Before an evidence write the gate returns a result, and decisions
 * range from allowing, through warning, to blocking audio while keeping metadata. Flagged reasons
 * explain the decision, and a probe reports free disk bytes.
 */
namespace ValdeNo.Application.Storage;

public enum StorageWriteDecision
{
    ContinueAudioAndMetadata,
    WarnAndContinueAudioAndMetadata,
    StopNewAudioWritesKeepMetadata
}

public enum StorageWriteAdmissionDecision
{
    AllowAudioEvidenceAndMetadata,
    WarnAndAllowAudioEvidenceAndMetadata,
    BlockAudioEvidenceKeepMetadata,
    Normal = AllowAudioEvidenceAndMetadata,
    EarlyWarning = WarnAndAllowAudioEvidenceAndMetadata,
    BlockAudioEvidence = BlockAudioEvidenceKeepMetadata
}

/// <summary>
/// Reasons are bits; for example, DiskSafetyFloorReached with EvidenceCapacityExceeded gives 4 | 8
/// = 12.
/// </summary>
[Flags]
public enum StorageWriteAdmissionReason
{
    None = 0,
    EvidenceUsageWarningThresholdReached = 1 << 0,
    FreeDiskWarningThresholdReached = 1 << 1,
    DiskSafetyFloorReached = 1 << 2,
    EvidenceCapacityExceeded = 1 << 3,
    EvidenceCapacityBlockedByLockedEvidence = 1 << 4,
    AutomaticRetentionExecutionFailed = 1 << 5,
    EvidenceCapacityRequiresDeletionAuthorization = 1 << 6,
}

public interface IStorageSpaceProbe
{
    ValueTask<long> GetAvailableDiskBytesAsync(
        CancellationToken cancellationToken = default);
}

public interface IStorageWriteAdmissionGate
{
    ValueTask<StorageWriteAdmissionResult> EvaluateBeforeEvidenceWriteAsync(
        CancellationToken cancellationToken = default);
}
