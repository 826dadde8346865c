using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

/// <param name="RootDecisionId">
/// Durable identity assigned to a non-suppressed evaluation. Null means the exact evidence
/// hash was duplicate-suppressed and must not create a persisted root decision.
/// </param>
public sealed record SoundResponseEvaluation(
    Guid? RootDecisionId,
    IReadOnlyList<SoundResponseOperation> Operations,
    IReadOnlyList<SoundResponseSuppressionReason> Suppressions)
{
    /// <summary>
    /// Conservative default for constructed values. The runtime boundary explicitly supplies
    /// definite/indefinite admission and exact source identities.
    /// </summary>
    public SoundResponseContaminationAdmission ContaminationAdmission { get; init; } =
        SoundResponseContaminationAdmission.Unknown;

    /// <summary>
    /// This is empty by default, paired with the Unknown admission, until the runtime boundary
    /// supplies exact source identities.
    /// </summary>
    public IReadOnlyList<SoundResponseContaminationSourceIdentity> ContaminationSources { get; init; } =
        Array.Empty<SoundResponseContaminationSourceIdentity>();

    /// <summary>
    /// Revision-checked stage results that have not been admitted into the true queue.
    /// </summary>
    public IReadOnlyList<SoundResponseStageResult> StagedResults { get; init; } =
        Array.Empty<SoundResponseStageResult>();
}
