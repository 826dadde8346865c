/*
 * Records an isolation decision with its suppression reason, contamination admission and optional
 * contributing sources.
 */
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

public sealed record ResponseIsolationAdmission(
    bool IsAllowed,
    SoundResponseSuppressionReason SuppressionReason,
    SoundResponseContaminationAdmission ContaminationAdmission = SoundResponseContaminationAdmission.Unknown,
    IReadOnlyList<SoundResponseContaminationSourceIdentity>? Sources = null)
{
    /// <summary>
    /// A null Sources gives an empty array, and sorting by interval, then operation, then root id
    /// yields the same order whatever the input order.
    /// </summary>
    public IReadOnlyList<SoundResponseContaminationSourceIdentity> DeterministicSources =>
        (Sources ?? Array.Empty<SoundResponseContaminationSourceIdentity>())
        .OrderBy(source => source.IntervalId)
        .ThenBy(source => source.OperationId)
        .ThenBy(source => source.RootDecisionId)
        .ToArray();
}
