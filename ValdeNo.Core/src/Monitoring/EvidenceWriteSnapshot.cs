/*
 * Records how writing an evidence clip turned out, pairing a status with a diagnostic text that
 * must be present for Failed or Truncated and absent for every other status. The constructor
 * enforces that pairing, and HasFailure tests the same two statuses.
 */
namespace ValdeNo.Core.Monitoring;

using ValdeNo.Core.Primitives;

public sealed record EvidenceWriteSnapshot
{
    public static EvidenceWriteSnapshot LegacyNotProvided { get; } = new(
        EvidenceWriteStatus.LegacyNotProvided,
        failureDetail: null);

    public EvidenceWriteSnapshot(EvidenceWriteStatus status, string? failureDetail = null)
    {
        // Rejects numeric casts to undefined statuses, which a switch on Status would not expect.
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(
                nameof(status),
                status,
                "Unknown evidence write status.");
        }

        // Detail passes through the optional-text guard first, and the presence rules below are
        // checked on its result.
        string? normalizedFailureDetail = DomainGuard.Optional(failureDetail);
        bool requiresFailureDetail = status is EvidenceWriteStatus.Failed
            or EvidenceWriteStatus.Truncated;
        if (requiresFailureDetail && normalizedFailureDetail is null)
        {
            throw new ArgumentException(
                "A failed evidence write requires a diagnostic detail.",
                nameof(failureDetail));
        }

        if (!requiresFailureDetail && normalizedFailureDetail is not null)
        {
            throw new ArgumentException(
                "Only failed evidence-write states may carry a failure detail.",
                nameof(failureDetail));
        }
        Status = status;
        FailureDetail = normalizedFailureDetail;
    }

    public EvidenceWriteStatus Status { get; }

    public string? FailureDetail { get; }

    /// <summary>
    /// Must stay in step with the constructor's requiresFailureDetail test, so FailureDetail is
    /// non-null exactly when this is true.
    /// </summary>
    public bool HasFailure => Status is EvidenceWriteStatus.Failed
        or EvidenceWriteStatus.Truncated;
}
