/*
 * Holds one prepared sound response operation as an immutable record: the trigger and rule it came
 * from, the decision, the chosen output endpoint, an asset or a generator, volume, timestamps,
 * monitoring policy, contamination frontier, an optional daily-limit key and up to eight output
 * routes. Validate checks each field's shape and range and the rules between fields. It then
 * recomputes the fingerprint with ComputeFingerprint and requires an exact match with the stored
 * IdempotencyFingerprint. ComputeFingerprint hashes a fixed, ordered field list with CanonicalHash
 * and appends a hash of the routes, sorted by ordinal, only when routes exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Persistence;

/// <summary>
/// Immutable prepared response operation.  The fingerprint covers all
/// semantically exact assignment pins.
/// </summary>
public sealed record SoundResponsePreparedOperation(
    Guid OperationId,
    Guid RootDecisionId,
    Guid? ParentOperationId,
    string AncestorOperationIdsJson,
    Guid RuleId,
    int RuleRevision,
    int TriggerPath,
    string TriggerCandidateId,
    string TriggerEventId,
    string TriggerSnapshotJson,
    string TriggerSnapshotSha256,
    SoundResponsePersistedDecision Decision,
    string SuppressionReason,
    string RequestedOutputEndpoint,
    string FrozenOutputEndpointSnapshot,
    string ResolvedOutputEndpoint,
    long EndpointSelectionGeneration,
    string FallbackReason,
    Guid? AssetId,
    int? AssetRevision,
    string? AssetSha256,
    string GeneratorVersion,
    string RequestedApplicationVolume,
    DateTimeOffset DetectedAtUtc,
    long DetectedAtMonotonicTicks,
    DateTimeOffset DecidedAtUtc,
    long DecidedAtMonotonicTicks,
    DateTimeOffset PreparedAtUtc,
    long PreparedAtMonotonicTicks,
    Guid MonotonicEpochId,
    long QueueExpiresAtMonotonicTicks,
    SoundResponsePersistedMonitoringPolicy MonitoringPolicy,
    SoundResponseContaminationFrontier Frontier,
    Guid TriggerAuditId,
    string Actor,
    string IdempotencyFingerprint,
    SoundResponseDailyLimitKey? DailyLimitKey = null)
{
    /// <summary>
    /// Starts empty, so an operation built without routes skips route validation and gets no route
    /// hash in its fingerprint.
    /// </summary>
    private IReadOnlyList<SoundResponsePreparedOutputRoute> _outputRoutes = Array.Empty<SoundResponsePreparedOutputRoute>();
    public IReadOnlyList<SoundResponsePreparedOutputRoute> OutputRoutes
    {
        get => _outputRoutes;
        // Null throws. Otherwise the values are copied into a new array and wrapped read-only, so
        // later changes to the caller's collection cannot alter routes that were already
        // fingerprinted.
        init => _outputRoutes = Array.AsReadOnly((value ?? throw new ArgumentNullException(nameof(value))).ToArray());
    }

    public void Validate()
    {
        // An independent hostile validator must trust nothing.  The caller's
        // fingerprint is compared with a value derived from this same object;
        // a locally self-consistent SQL snapshot with a different canonical
        // field set cannot slip past construction-time-only validation.
        SoundResponseRuleRevisionRecord.RequireId(OperationId, nameof(OperationId));
        SoundResponseRuleRevisionRecord.RequireId(RootDecisionId, nameof(RootDecisionId));
        SoundResponseRuleRevisionRecord.RequireId(RuleId, nameof(RuleId));
        SoundResponseRuleRevisionRecord.Positive(RuleRevision, nameof(RuleRevision));
        SoundResponseRuleRevisionRecord.Require(AncestorOperationIdsJson, nameof(AncestorOperationIdsJson));
        // A TriggerPath outside 0..4, a negative generation, or an undefined Decision or
        // MonitoringPolicy value all throw this same exception.
        if (TriggerPath is < 0 or > 4 || EndpointSelectionGeneration < 0 ||
            !Enum.IsDefined(Decision) || !Enum.IsDefined(MonitoringPolicy))
            throw new ArgumentOutOfRangeException(nameof(TriggerPath));
        SoundResponseRuleRevisionRecord.Require(TriggerCandidateId, nameof(TriggerCandidateId));
        SoundResponseRuleRevisionRecord.Require(TriggerSnapshotJson, nameof(TriggerSnapshotJson));
        SoundResponseRuleRevisionRecord.Sha(TriggerSnapshotSha256, nameof(TriggerSnapshotSha256));
        SoundResponseRuleRevisionRecord.Require(RequestedOutputEndpoint, nameof(RequestedOutputEndpoint));
        SoundResponseRuleRevisionRecord.Require(FrozenOutputEndpointSnapshot, nameof(FrozenOutputEndpointSnapshot));
        // Exactly one source is allowed. With AssetId set, GeneratorVersion must be blank and
        // AssetRevision at least 1. With AssetId null, GeneratorVersion must be non-blank. For
        // example, AssetId set with GeneratorVersion "" passes the first test, but AssetRevision 0
        // then throws.
        if ((AssetId.HasValue != string.IsNullOrWhiteSpace(GeneratorVersion)) ||
            (AssetId.HasValue && AssetRevision is null or < 1))
            throw new ArgumentException("Exactly one valid asset revision or generator is required.");
        // The asset hash is optional even when an asset is present, and is checked only if
        // supplied.
        if (AssetSha256 is not null) SoundResponseRuleRevisionRecord.Sha(AssetSha256, nameof(AssetSha256));
        // Only a leading sign and a decimal point are accepted, read in the invariant culture.
        // "1.5" passes, "1,5" and "1e0" fail to parse, and "2.01" parses but is out of range.
        if (!decimal.TryParse(RequestedApplicationVolume,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal requestedVolume) ||
            requestedVolume < 0m || requestedVolume > 2m)
            throw new ArgumentException("Volume must be invariant decimal text in [0,2].", nameof(RequestedApplicationVolume));
        SoundResponseRuleRevisionRecord.Utc(DetectedAtUtc, nameof(DetectedAtUtc));
        SoundResponseRuleRevisionRecord.Utc(DecidedAtUtc, nameof(DecidedAtUtc));
        SoundResponseRuleRevisionRecord.Utc(PreparedAtUtc, nameof(PreparedAtUtc));
        // Monotonic ticks must not decrease from detect to decide to prepare to queue expiry, and
        // equal values are allowed. For example, detect 10, decide 10, prepare 12 and expiry 11
        // fails on the last comparison.
        if (DetectedAtMonotonicTicks < 0 || DecidedAtMonotonicTicks < DetectedAtMonotonicTicks ||
            PreparedAtMonotonicTicks < DecidedAtMonotonicTicks || QueueExpiresAtMonotonicTicks < PreparedAtMonotonicTicks)
            throw new ArgumentOutOfRangeException(nameof(PreparedAtMonotonicTicks));
        SoundResponseRuleRevisionRecord.RequireId(MonotonicEpochId, nameof(MonotonicEpochId));
        SoundResponseRuleRevisionRecord.RequireId(TriggerAuditId, nameof(TriggerAuditId));
        SoundResponseRuleRevisionRecord.Require(Actor, nameof(Actor));
        // The frontier is validated here because its fields are part of the fingerprint.
        Frontier.Validate();
        if (DailyLimitKey is { } dailyLimitKey)
        {
            dailyLimitKey.Validate();
            // A daily-limit key for another rule or revision is rejected even if the key is valid
            // by itself.
            if (dailyLimitKey.RuleId != RuleId || dailyLimitKey.RuleRevision != RuleRevision)
                throw new ArgumentException(
                    "The daily-limit key must bind the same frozen rule revision as the prepared operation.",
                    nameof(DailyLimitKey));
        }
        // Routes are checked before the fingerprint comparison, so a malformed route set fails
        // with a route error rather than a fingerprint mismatch.
        ValidateOutputRoutes();
        // The comparison is ordinal, so a fingerprint that differs only in letter case still
        // fails.
        if (!string.Equals(IdempotencyFingerprint, ComputeFingerprint(), StringComparison.Ordinal))
            throw new ArgumentException(
                "The fingerprint must cover every immutable prepared field.",
                nameof(IdempotencyFingerprint));
    }

    public string ComputeFingerprint()
    {
        // The order of this list defines the hash, so reordering, adding or removing an entry
        // changes the fingerprint of every stored operation. Times are reduced to UtcTicks, so the
        // same instant with a different offset hashes the same. A null DailyLimitKey contributes
        // four nulls.
        var fields = new object?[]
        {
            OperationId, RootDecisionId, ParentOperationId, AncestorOperationIdsJson,
            RuleId, RuleRevision, TriggerPath, TriggerCandidateId, TriggerEventId,
            TriggerSnapshotJson, TriggerSnapshotSha256, Decision, SuppressionReason,
            RequestedOutputEndpoint, FrozenOutputEndpointSnapshot, ResolvedOutputEndpoint,
            EndpointSelectionGeneration, FallbackReason, AssetId, AssetRevision,
            AssetSha256, GeneratorVersion, RequestedApplicationVolume,
            DetectedAtUtc.UtcTicks, DetectedAtMonotonicTicks,
            DecidedAtUtc.UtcTicks, DecidedAtMonotonicTicks, PreparedAtUtc.UtcTicks,
            PreparedAtMonotonicTicks, MonotonicEpochId, QueueExpiresAtMonotonicTicks,
            MonitoringPolicy, Frontier.IntervalId, Frontier.InputSessionId,
            Frontier.StartedAtUtc.UtcTicks, Frontier.StartedAtMonotonicTicks,
            Frontier.ConservativeLeadTicks, Frontier.ConservativeTailTicks,
            Frontier.BoundaryPolicyVersion, Frontier.BoundaryConfidence, Frontier.CollisionState,
            TriggerAuditId, Actor, DailyLimitKey?.RuleId,
            DailyLimitKey?.RuleRevision, DailyLimitKey?.LocalDate,
            DailyLimitKey?.WindowsTimeZoneId
        };
        // With no routes, the fingerprint is the hash of the scalar fields alone.
        if (OutputRoutes.Count == 0)
        {
            return CanonicalHash.Compute(fields);
        }

        // Routes are sorted by ordinal first, so the order they were supplied in does not matter.
        // Their flattened fields are hashed into one value, and that value is appended as the last
        // field.
        var routeHash = CanonicalHash.Compute(OutputRoutes
            .OrderBy(route => route.Ordinal)
            .SelectMany(route => route.GetFingerprintFields())
            .ToArray());
        return CanonicalHash.Compute(fields.Append(routeHash).ToArray());
    }

    private void ValidateOutputRoutes()
    {
        if (OutputRoutes.Count == 0)
        {
            return;
        }
        // More than eight can never trigger a durable claim because the fixed
        // start slots are an exact projection, not discovered implicitly later.
        if (OutputRoutes.Count > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(OutputRoutes));
        }
        // After sorting, each ordinal must equal its index. Ordinals {0,2} fail at index 1 because
        // that route has ordinal 2, and {0,0} also fails at index 1, so gaps and duplicates are
        // both caught.
        var routes = OutputRoutes.OrderBy(route => route.Ordinal).ToArray();
        for (var index = 0; index < routes.Length; index++)
        {
            var route = routes[index];
            route.Validate();
            if (route.Ordinal != index)
                throw new ArgumentException("Output route ordinals must be contiguous from zero.", nameof(OutputRoutes));
        }
        // Distinct uses the default equality of RenderLegId, so two routes that share an id fail
        // even when their ordinals are valid.
        if (routes.Select(route => route.RenderLegId).Distinct().Count() != routes.Length)
            throw new ArgumentException("Output route identities must be distinct.", nameof(OutputRoutes));
        // Route zero must repeat the scalar endpoint fields exactly, so code that reads only those
        // scalar fields sees the same endpoint as the first route.
        var first = routes[0];
        if (!string.Equals(first.RequestedOutputEndpoint, RequestedOutputEndpoint, StringComparison.Ordinal) ||
            !string.Equals(first.FrozenOutputEndpointSnapshot, FrozenOutputEndpointSnapshot, StringComparison.Ordinal) ||
            !string.Equals(first.ResolvedOutputEndpoint, ResolvedOutputEndpoint, StringComparison.Ordinal) ||
            first.EndpointSelectionGeneration != EndpointSelectionGeneration ||
            !string.Equals(first.FallbackReason, FallbackReason, StringComparison.Ordinal))
            throw new ArgumentException("Legacy scalar endpoint fields must project the first output route.", nameof(OutputRoutes));
    }
}
