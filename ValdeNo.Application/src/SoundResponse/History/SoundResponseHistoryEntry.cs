/*
 * Holds one immutable row of sound-response history. Each row records which operation, rule and
 * revision it belongs to, its persisted state and time, and optional asset, endpoint and
 * suppression details. Flags for suppression and draft preview are derived from those fields.
 */
using System.Collections.Immutable;
using ValdeNo.Application.SoundResponse.Persistence;

namespace ValdeNo.Application.SoundResponse.History;

public sealed record SoundResponseHistoryEntry(
    Guid OperationId,
    Guid RootDecisionId,
    Guid RuleId,
    int RuleRevision,
    SoundResponsePersistedOperationState State,
    DateTimeOffset OccurredAtUtc,
    string? TriggerCandidateId,
    Guid? AssetId,
    int? AssetRevision,
    string? AssetSha256,
    string? RequestedOutputEndpoint,
    string? ResolvedOutputEndpoint,
    string? RequestedApplicationVolume,
    SoundResponsePersistedMonitoringPolicy? MonitoringPolicy,
    string? SuppressionReason,
    int TriggerPath = 0,
    string? Actor = "runtime",
    Guid? CandidateSuppressionId = null,
    SoundResponseContaminationAdmission? ContaminationAdmission = null,
    IReadOnlyList<SoundResponseContaminationSourceIdentity>? ContaminationSources = null)
{
    /// <summary>
    /// This defaults to Empty rather than a default ImmutableArray, which would throw when
    /// enumerated, so readers need no check before enumerating.
    /// </summary>
    public ImmutableArray<SoundResponseHistoryOutputRoute> OutputRoutes { get; init; } =
        ImmutableArray<SoundResponseHistoryOutputRoute>.Empty;

    /// <summary>
    /// Any non-null reason counts, whatever State holds.
    /// </summary>
    public bool IsSuppressedBeforeOutput => SuppressionReason is not null;

    /// <summary>A candidate-level suppression has no operation, decision, rule or revision.</summary>
    public bool IsCandidateSuppression => CandidateSuppressionId is not null;

    /// <summary>
    /// Both TriggerPath 4 and the exact, case-sensitive actor text are needed, so an entry with a
    /// null Actor or different casing is not a preview.
    /// </summary>
    public bool IsDraftPreview =>
        TriggerPath == 4 && string.Equals(Actor, "draft-preview", StringComparison.Ordinal);
}
