/*
 * Holds one row of sound-response history for export and checks it before it leaves. A row is
 * either an operation entry, keyed by operation, root decision, rule and revision, or a candidate
 * suppression, keyed only by its own suppression id and carrying its contamination admission and
 * sources. Validate throws ArgumentException at the first broken rule: first the rules for the
 * row's kind, then output routes, time and trigger fields, asset identity, both endpoint
 * fingerprints through ValidateEndpointFingerprint, and finally the display name against the
 * options.
 */
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Persistence;

namespace ValdeNo.Application.Export;

public sealed partial record SoundResponseHistoryExportEntry(
    Guid? OperationId,
    Guid? RootDecisionId,
    Guid? RuleId,
    int? RuleRevision,
    SoundResponsePersistedOperationState State,
    DateTimeOffset OccurredAtUtc,
    string TriggerCandidateId,
    Guid? AssetId,
    int? AssetRevision,
    string? AssetSha256,
    string? RequestedEndpointFingerprint,
    string? ResolvedEndpointFingerprint,
    string RequestedApplicationVolume,
    SoundResponsePersistedMonitoringPolicy? MonitoringPolicy,
    string? SuppressionReason,
    string? ContentDisplayName,
    int TriggerPath = 0,
    string Actor = "runtime",
    Guid? CandidateSuppressionId = null,
    SoundResponseContaminationAdmission? ContaminationAdmission = null,
    IReadOnlyList<SoundResponseContaminationSourceIdentity>? ContaminationSources = null)
{
    public Guid? OperationId { get; init; } = OperationId;
    public Guid? RootDecisionId { get; init; } = RootDecisionId;
    public Guid? RuleId { get; init; } = RuleId;
    public int? RuleRevision { get; init; } = RuleRevision;
    public SoundResponsePersistedOperationState State { get; init; } = State;
    public DateTimeOffset OccurredAtUtc { get; init; } = OccurredAtUtc;
    public string TriggerCandidateId { get; init; } = TriggerCandidateId;
    public Guid? AssetId { get; init; } = AssetId;
    public int? AssetRevision { get; init; } = AssetRevision;
    public string? AssetSha256 { get; init; } = AssetSha256;
    public string? RequestedEndpointFingerprint { get; init; } = RequestedEndpointFingerprint;
    public string? ResolvedEndpointFingerprint { get; init; } = ResolvedEndpointFingerprint;
    public string RequestedApplicationVolume { get; init; } = RequestedApplicationVolume;
    public SoundResponsePersistedMonitoringPolicy? MonitoringPolicy { get; init; } = MonitoringPolicy;
    public string? SuppressionReason { get; init; } = SuppressionReason;
    public string? ContentDisplayName { get; init; } = ContentDisplayName;
    public int TriggerPath { get; init; } = TriggerPath;
    public string Actor { get; init; } = Actor;
    public Guid? CandidateSuppressionId { get; init; } = CandidateSuppressionId;
    public SoundResponseContaminationAdmission? ContaminationAdmission { get; init; } = ContaminationAdmission;
    public IReadOnlyList<SoundResponseContaminationSourceIdentity>? ContaminationSources { get; init; } = ContaminationSources;
    /// <summary>
    /// OutputRoutes is not a constructor parameter, so it can only be set through an initializer or
    /// a with-expression. It starts as Empty, so the Length checks in Validate see zero routes when
    /// none are given.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<SoundResponseHistoryExportRoute> OutputRoutes { get; init; } =
        System.Collections.Immutable.ImmutableArray<SoundResponseHistoryExportRoute>.Empty;

    /// <summary>
    /// A candidate suppression is recorded under its own suppression id, never under an operation.
    /// </summary>
    public bool IsCandidateSuppression => CandidateSuppressionId is not null;

    internal void Validate(SoundResponseHistoryExportOptions options)
    {
        if (IsCandidateSuppression)
        {
            // A non-null but empty Guid is rejected as well, so a suppression id of Guid.Empty
            // fails here.
            if (CandidateSuppressionId == Guid.Empty ||
                OperationId is not null || RootDecisionId is not null || RuleId is not null || RuleRevision is not null)
                throw new ArgumentException("A candidate suppression must not fabricate operation, root, or rule identities.");
            // The admission must be present and must not be the enum's default value, so a zero
            // admission counts as missing.
            if (State != SoundResponsePersistedOperationState.Suppressed || string.IsNullOrWhiteSpace(SuppressionReason) ||
                ContaminationAdmission is null || ContaminationAdmission == default(SoundResponseContaminationAdmission))
                throw new ArgumentException("A candidate suppression export requires its causal suppression result.");
            // A null source list is treated as an empty list for the count and admission checks
            // below.
            var contaminationSources = ContaminationSources ?? [];
            // Up to 4096 sources pass, and 4097 throw.
            if (contaminationSources.Count > 4096)
                throw new ArgumentException("Candidate-suppression export sources exceed their bounded contract.", nameof(options));
            foreach (var source in contaminationSources)
                source.Validate();
            // Only IntersectsSystemOutput requires at least one source; any other non-default
            // admission may come with none.
            if (ContaminationAdmission == SoundResponseContaminationAdmission.IntersectsSystemOutput && contaminationSources.Count == 0)
                throw new ArgumentException("A known candidate contamination must retain its source identities.");
        }
        else
        {
            // Each id must be non-null and not Guid.Empty, and the revision must be at least 1, so
            // a revision of 0 is rejected.
            if (OperationId is null || OperationId == Guid.Empty || RootDecisionId is null || RootDecisionId == Guid.Empty || RuleId is null || RuleId == Guid.Empty || RuleRevision is null or < 1)
                throw new ArgumentException("An operation history export entry requires operation, root, rule and revision identities.");
            // An empty, non-null source list still passes, because the property pattern only
            // matches a list with one or more sources.
            if (ContaminationAdmission is not null || ContaminationSources is { Count: > 0 })
                throw new ArgumentException("Operation history cannot carry candidate-suppression provenance.");
        }

        // A suppression must carry no routes, while an operation may carry up to 8; a ninth route
        // is rejected by the next check.
        if (IsCandidateSuppression && OutputRoutes.Length != 0)
            throw new ArgumentException("A candidate suppression cannot carry physical output routes.");
        if (OutputRoutes.Length > 8)
            throw new ArgumentException("Output-route export exceeds the bounded fleet contract.");
        foreach (var route in OutputRoutes)
            route.Validate();
        // The offset must be exactly zero, so the same instant given with a +02:00 offset is
        // rejected. TriggerPath must lie between 0 and 4 inclusive.
        if (OccurredAtUtc.Offset != TimeSpan.Zero || string.IsNullOrWhiteSpace(TriggerCandidateId) ||
            TriggerPath is < 0 or > 4 ||
            string.IsNullOrWhiteSpace(Actor))
            throw new ArgumentException("A history export entry requires UTC time and a candidate identity.");
        // AssetId and AssetRevision must be set together or both left null. An id without a
        // revision throws, as does a revision below 1.
        if ((AssetId is null) != (AssetRevision is null) || AssetRevision is < 1)
            throw new ArgumentException("Asset identity and revision must be supplied together.");
        // A supplied hash must be exactly 64 hex digits, and Uri.IsHexDigit accepts both upper and
        // lower case letters.
        if (AssetSha256 is { } sha && (sha.Length != 64 || sha.Any(c => !Uri.IsHexDigit(c))))
            throw new ArgumentException("Asset SHA-256 must be valid when supplied.");
        ValidateEndpointFingerprint(RequestedEndpointFingerprint, nameof(RequestedEndpointFingerprint));
        ValidateEndpointFingerprint(ResolvedEndpointFingerprint, nameof(ResolvedEndpointFingerprint));
        // The opt-in check runs before the path check, so without the option any display name is
        // refused.
        if (ContentDisplayName is not null && !options.IncludeContentDisplayNames)
            throw new ArgumentException("Content display names require explicit user opt-in.");
        // Rejects fully qualified paths and any slash, backslash or colon, which also excludes URI
        // schemes and drive letters.
        if (ContentDisplayName is { } displayName &&
            (Path.IsPathFullyQualified(displayName) || displayName.Contains('\\') || displayName.Contains('/') || displayName.Contains(':')))
            throw new ArgumentException("A content display name must not contain a local path or URI.", nameof(options));
    }

    /// <summary>
    /// Null passes. Any other value must start with the case-sensitive prefix "endpoint:" and be
    /// followed by exactly 16 hex digits, for 25 characters in total.
    /// </summary>
    internal static void ValidateEndpointFingerprint(string? value, string parameterName)
    {
        if (value is not null &&
            (!value.StartsWith("endpoint:", StringComparison.Ordinal) ||
             value.Length != "endpoint:".Length + 16 ||
             value["endpoint:".Length..].Any(character => !Uri.IsHexDigit(character))))
            throw new ArgumentException("Only a truncated endpoint fingerprint may be exported.", parameterName);
    }
}
