/*
 * Checks a record of a suppressed sound-response decision before it is stored or trusted, and
 * recomputes its idempotency fingerprint. Validate checks the identifiers, ranges and timestamps.
 * It then confirms that the stored SHA-256 matches the frozen trigger JSON and that the ancestor
 * list is a distinct GUID array containing any parent. The fingerprint is compared last, so it is
 * only checked against fields that have already passed their own checks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValdeNo.Application.SoundResponse.Persistence;

public sealed record SoundResponseSuppressedDecisionRecord(
     Guid OperationId, Guid RootDecisionId, Guid? ParentOperationId, string AncestorOperationIdsJson,
     Guid RuleId, int RuleRevision,
     int TriggerPath, string TriggerCandidateId, string? TriggerEventId, string TriggerSnapshotJson,
     string TriggerSnapshotSha256, string SuppressionReason, DateTimeOffset DetectedAtUtc,
     long DetectedAtMonotonicTicks, DateTimeOffset DecidedAtUtc, long DecidedAtMonotonicTicks,
     Guid MonotonicEpochId, Guid AuditId, string Actor, string IdempotencyFingerprint)
{
    public void Validate()
    {
        SoundResponseRuleRevisionRecord.RequireId(OperationId, nameof(OperationId));
        SoundResponseRuleRevisionRecord.RequireId(RootDecisionId, nameof(RootDecisionId));
        SoundResponseRuleRevisionRecord.RequireId(RuleId, nameof(RuleId));
        SoundResponseRuleRevisionRecord.Positive(RuleRevision, nameof(RuleRevision));
        // Only values 0 through 4 pass, so there are five trigger paths.
        if (TriggerPath is < 0 or > 4) throw new ArgumentOutOfRangeException(nameof(TriggerPath));
        SoundResponseRuleRevisionRecord.Require(TriggerCandidateId, nameof(TriggerCandidateId));
        // A null event identifier is allowed, but an empty or whitespace-only one is rejected.
        if (TriggerEventId != null && string.IsNullOrWhiteSpace(TriggerEventId)) throw new ArgumentException("A trigger event identifier cannot be blank.", nameof(TriggerEventId));
        SoundResponseRuleRevisionRecord.Require(TriggerSnapshotJson, nameof(TriggerSnapshotJson));
        SoundResponseRuleRevisionRecord.Sha(TriggerSnapshotSha256, nameof(TriggerSnapshotSha256));
        ValidateJson(TriggerSnapshotJson, nameof(TriggerSnapshotJson));
        // The hash covers the exact UTF-8 bytes of the JSON text, so reformatting or reordering
        // the same content changes it.
        string snapshotHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(TriggerSnapshotJson)));
        // Convert.ToHexString emits uppercase hex, so the case-insensitive comparison also accepts
        // a lowercase stored digest.
        if (!string.Equals(TriggerSnapshotSha256, snapshotHash, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("The trigger snapshot SHA-256 must authenticate the exact frozen JSON.", nameof(TriggerSnapshotSha256));
        SoundResponseRuleRevisionRecord.Require(SuppressionReason, nameof(SuppressionReason));
        SoundResponseRuleRevisionRecord.Utc(DetectedAtUtc, nameof(DetectedAtUtc)); SoundResponseRuleRevisionRecord.Utc(DecidedAtUtc, nameof(DecidedAtUtc));
        // A decision may share its detection tick but cannot precede it. For example, detected 100
        // and decided 100 passes, while detected 100 and decided 99 throws.
        if (DetectedAtMonotonicTicks < 0 || DecidedAtMonotonicTicks < DetectedAtMonotonicTicks) throw new ArgumentOutOfRangeException(nameof(DecidedAtMonotonicTicks));
        SoundResponseRuleRevisionRecord.RequireId(MonotonicEpochId, nameof(MonotonicEpochId)); SoundResponseRuleRevisionRecord.RequireId(AuditId, nameof(AuditId));
        SoundResponseRuleRevisionRecord.Require(Actor, nameof(Actor));
        ValidateAncestorIdentity();
        SoundResponseRuleRevisionRecord.Sha(IdempotencyFingerprint, nameof(IdempotencyFingerprint));
        // Unlike the snapshot digest, this comparison is ordinal, so the stored fingerprint must
        // match the computed casing exactly.
        if (!string.Equals(IdempotencyFingerprint, ComputeFingerprint(), StringComparison.Ordinal)) throw new ArgumentException("The fingerprint must cover every immutable suppressed-decision field.", nameof(IdempotencyFingerprint));
    }
    /// <summary>
    /// The times are reduced to UtcTicks, so the same instant under different offsets gives the
    /// same fingerprint. The fingerprint field itself is excluded.
    /// </summary>
    public string ComputeFingerprint() => CanonicalHash.Compute(OperationId, RootDecisionId, ParentOperationId, AncestorOperationIdsJson, RuleId, RuleRevision, TriggerPath, TriggerCandidateId, TriggerEventId, TriggerSnapshotJson, TriggerSnapshotSha256, SuppressionReason, DetectedAtUtc.UtcTicks, DetectedAtMonotonicTicks, DecidedAtUtc.UtcTicks, DecidedAtMonotonicTicks, MonotonicEpochId, AuditId, Actor);
    private void ValidateAncestorIdentity()
    {
        // A null parent means a root-level operation; only the empty GUID is refused.
        if (ParentOperationId == Guid.Empty) throw new ArgumentException("A parent operation identifier cannot be empty.", nameof(ParentOperationId));
        try
        {
            using var document = JsonDocument.Parse(AncestorOperationIdsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Array) throw new ArgumentException("Ancestor operation identities must be a JSON array.", nameof(AncestorOperationIdsJson));
            var identities = new HashSet<Guid>();
            foreach (var element in document.RootElement.EnumerateArray())
                if (element.ValueKind != JsonValueKind.String || !Guid.TryParse(element.GetString(), out var identity) || identity == Guid.Empty || identity == OperationId || !identities.Add(identity)) throw new ArgumentException("Ancestor operation identities must be distinct non-empty GUID strings and cannot contain the operation itself.", nameof(AncestorOperationIdsJson));
            // With no parent, any valid array passes, including an empty one. With a parent, that
            // parent must appear among the ancestors.
            if (ParentOperationId is { } parent && (parent == OperationId || !identities.Contains(parent))) throw new ArgumentException("A parent operation identity must be included in the frozen ancestors.", nameof(ParentOperationId));
        }
        catch (JsonException exception) { throw new ArgumentException("Ancestor operation identities must be valid JSON.", nameof(AncestorOperationIdsJson), exception); }
    }
    private static void ValidateJson(string json, string parameterName)
    {
        // Only well-formedness is checked, so any JSON value, even a bare number, is accepted.
        try { using var _ = JsonDocument.Parse(json); }
        catch (JsonException exception) { throw new ArgumentException("A valid JSON snapshot is required.", parameterName, exception); }
    }
}
