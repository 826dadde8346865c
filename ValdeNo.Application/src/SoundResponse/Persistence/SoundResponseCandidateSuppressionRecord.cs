/*
 * Stores and checks one suppressed sound-response trigger candidate, together with the
 * contamination sources that caused the suppression. Validate checks each field, recomputes the
 * SHA-256 of the snapshot JSON, and parses the sources JSON. It then requires that JSON to equal
 * its own re-serialization, and finally requires the stored fingerprint to equal
 * ComputeFingerprint over the other fields. SerializeSources and ParseSources enforce the same
 * count limit, length limit and distinct-interval rule, so JSON written by SerializeSources
 * round-trips through Validate. Field-level checks are delegated to static helpers on
 * SoundResponseRuleRevisionRecord.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ValdeNo.Application.SoundResponse.Persistence;

public sealed record SoundResponseCandidateSuppressionRecord(
    Guid SuppressionId,
    string TriggerCandidateId,
    long CandidateSequenceNumber,
    int TriggerPath,
    string TriggerSnapshotJson,
    string TriggerSnapshotSha256,
    string SuppressionReason,
    SoundResponseContaminationAdmission ContaminationAdmission,
    string ContaminationSourcesJson,
    DateTimeOffset DetectedAtUtc,
    long WindowStartsAtMonotonicTicks,
    long WindowEndsAtMonotonicTicks,
    DateTimeOffset DecidedAtUtc,
    long DecidedAtMonotonicTicks,
    Guid MonotonicEpochId,
    long CaptureAttempt,
    long ContinuityEpoch,
    string InputEndpointIdentity,
    string InputFormatConfigurationHash,
    string MonitoringMode,
    Guid AuditId,
    string Actor,
    string IdempotencyFingerprint)
{
    /// <summary>
    /// Upper bound on entries, enforced both when serializing and when parsing.
    /// </summary>
    public const int MaximumContaminationSources = 4096;
    /// <summary>
    /// 1,048,576 characters, compared against string Length, which counts UTF-16 code units.
    /// </summary>
    public const int MaximumContaminationSourcesJsonLength = 1024 * 1024;

    public void Validate()
    {
        SoundResponseRuleRevisionRecord.RequireId(SuppressionId, nameof(SuppressionId));
        SoundResponseRuleRevisionRecord.Require(TriggerCandidateId, nameof(TriggerCandidateId));
        // TriggerPath is accepted only in the range 0 to 3.
        if (CandidateSequenceNumber < 0 || TriggerPath is < 0 or >= 4)
            throw new ArgumentOutOfRangeException(nameof(CandidateSequenceNumber));
        SoundResponseRuleRevisionRecord.Require(TriggerSnapshotJson, nameof(TriggerSnapshotJson));
        SoundResponseRuleRevisionRecord.Sha(TriggerSnapshotSha256, nameof(TriggerSnapshotSha256));
        ValidateJson(TriggerSnapshotJson, nameof(TriggerSnapshotJson));
        // Hashes the UTF-8 bytes of the exact string, so reformatting the snapshot (for example,
        // adding whitespace) changes the hash. ToHexString yields uppercase, and the comparison
        // ignores case, so a lowercase stored hash also passes.
        string actualSnapshotSha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(TriggerSnapshotJson)));
        if (!string.Equals(TriggerSnapshotSha256, actualSnapshotSha, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The trigger snapshot SHA-256 must authenticate the exact candidate JSON.", nameof(TriggerSnapshotSha256));
        SoundResponseRuleRevisionRecord.Require(SuppressionReason, nameof(SuppressionReason));
        if (SuppressionReason is not ("CandidateContaminated" or "CandidateContaminationUnknown"))
            throw new ArgumentOutOfRangeException(nameof(SuppressionReason));
        // Rejects the zero value as well as any numeric value that has no named member.
        if (ContaminationAdmission is 0 || !Enum.IsDefined(ContaminationAdmission))
            throw new ArgumentOutOfRangeException(nameof(ContaminationAdmission));
        IReadOnlyList<SoundResponseContaminationSourceIdentity> sources = ParseSources(ContaminationSourcesJson);
        // Only IntersectsSystemOutput demands at least one source; other admissions may store an
        // empty array.
        if (ContaminationAdmission == SoundResponseContaminationAdmission.IntersectsSystemOutput && sources.Count == 0)
            throw new ArgumentException("A known output intersection must retain its output source identities.", nameof(ContaminationSourcesJson));
        // Parses and then re-serializes, comparing ordinally. The stored JSON must therefore match
        // SerializeSources exactly; the same sources in another order or with extra whitespace
        // fail.
        if (!string.Equals(ContaminationSourcesJson, SerializeSources(sources), StringComparison.Ordinal))
            throw new ArgumentException("Contamination sources must use deterministic canonical ordering.", nameof(ContaminationSourcesJson));

        SoundResponseRuleRevisionRecord.Utc(DetectedAtUtc, nameof(DetectedAtUtc));
        SoundResponseRuleRevisionRecord.Utc(DecidedAtUtc, nameof(DecidedAtUtc));
        // Requires 0 <= start <= end <= decided. For example, start 100, end 250 and decided 250
        // pass, while decided 249 fails.
        if (WindowStartsAtMonotonicTicks < 0
            || WindowEndsAtMonotonicTicks < WindowStartsAtMonotonicTicks
            || DecidedAtMonotonicTicks < WindowEndsAtMonotonicTicks
            || CaptureAttempt < 0
            || ContinuityEpoch < 0)
            throw new ArgumentOutOfRangeException(nameof(WindowStartsAtMonotonicTicks));
        SoundResponseRuleRevisionRecord.RequireId(MonotonicEpochId, nameof(MonotonicEpochId));
        SoundResponseRuleRevisionRecord.Require(InputEndpointIdentity, nameof(InputEndpointIdentity));
        SoundResponseRuleRevisionRecord.Require(InputFormatConfigurationHash, nameof(InputFormatConfigurationHash));
        SoundResponseRuleRevisionRecord.Require(MonitoringMode, nameof(MonitoringMode));
        SoundResponseRuleRevisionRecord.RequireId(AuditId, nameof(AuditId));
        SoundResponseRuleRevisionRecord.Require(Actor, nameof(Actor));
        SoundResponseRuleRevisionRecord.Sha(IdempotencyFingerprint, nameof(IdempotencyFingerprint));
        // Compared ordinally, so the stored fingerprint must match CanonicalHash's output exactly,
        // including letter case, unlike the snapshot hash check.
        if (!string.Equals(IdempotencyFingerprint, ComputeFingerprint(), StringComparison.Ordinal))
            throw new ArgumentException("The fingerprint must cover every immutable candidate-suppression field.", nameof(IdempotencyFingerprint));
    }

    /// <summary>
    /// Covers every field except IdempotencyFingerprint itself. Timestamps enter as UtcTicks, so
    /// the same instant expressed with different offsets yields the same value.
    /// </summary>
    public string ComputeFingerprint() => CanonicalHash.Compute(
        SuppressionId,
        TriggerCandidateId,
        CandidateSequenceNumber,
        TriggerPath,
        TriggerSnapshotJson,
        TriggerSnapshotSha256,
        SuppressionReason,
        ContaminationAdmission,
        ContaminationSourcesJson,
        DetectedAtUtc.UtcTicks,
        WindowStartsAtMonotonicTicks,
        WindowEndsAtMonotonicTicks,
        DecidedAtUtc.UtcTicks,
        DecidedAtMonotonicTicks,
        MonotonicEpochId,
        CaptureAttempt,
        ContinuityEpoch,
        InputEndpointIdentity,
        InputFormatConfigurationHash,
        MonitoringMode,
        AuditId,
        Actor);

    public static string SerializeSources(IEnumerable<SoundResponseContaminationSourceIdentity> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // Select is lazy, so a null entry throws once it is reached. Take stops after 4,097 items,
        // which lets an oversized input be detected without materializing the whole sequence.
        var bounded = sources.Select(source => source ?? throw new ArgumentException("Contamination sources cannot contain null.", nameof(sources))).Take(MaximumContaminationSources + 1).ToArray();
        if (bounded.Length > MaximumContaminationSources)
            throw new ArgumentOutOfRangeException(nameof(sources), $"Candidate suppression can retain at most {MaximumContaminationSources} contamination sources.");
        // Sorting by IntervalId, then OperationId, then RootDecisionId gives the canonical order
        // that Validate expects to find in stored JSON.
        var canonical = bounded.OrderBy(source => source.IntervalId).ThenBy(source => source.OperationId).ThenBy(source => source.RootDecisionId).ToArray();
        foreach (var source in canonical) source.Validate();
        // Two sources with the same IntervalId are rejected even if their other fields differ.
        if (canonical.Select(source => source.IntervalId).Distinct().Count() != canonical.Length)
            throw new ArgumentException("Contamination interval identities must be distinct.", nameof(sources));
        // Uses default serializer options, which must match the deserialization in ParseSources
        // for the round trip in Validate to hold.
        string json = JsonSerializer.Serialize(canonical);
        if (json.Length > MaximumContaminationSourcesJsonLength)
            throw new ArgumentOutOfRangeException(nameof(sources), "The contamination-source snapshot exceeds its bounded contract.");
        return json;
    }

    public static IReadOnlyList<SoundResponseContaminationSourceIdentity> ParseSources(string json)
    {
        SoundResponseRuleRevisionRecord.Require(json, nameof(json));
        // Length is checked before deserializing, which bounds the cost of parsing.
        if (json.Length > MaximumContaminationSourcesJsonLength)
            throw new ArgumentOutOfRangeException(nameof(json), "The contamination-source snapshot exceeds its bounded contract.");
        try
        {
            // The literal JSON null deserializes to null and is turned into an ArgumentException.
            // That exception is not caught by the JsonException handler below.
            var sources = JsonSerializer.Deserialize<SoundResponseContaminationSourceIdentity[]>(json)
                ?? throw new ArgumentException("Contamination sources must be a JSON array.", nameof(json));
            // Unlike SerializeSources, the count is checked only after the whole array has been
            // deserialized.
            if (sources.Length > MaximumContaminationSources)
                throw new ArgumentOutOfRangeException(nameof(json), $"Candidate suppression can retain at most {MaximumContaminationSources} contamination sources.");
            foreach (var source in sources)
                source.Validate();
            if (sources.Select(source => source.IntervalId).Distinct().Count() != sources.Length)
                throw new ArgumentException("Contamination interval identities must be distinct.", nameof(json));
            return sources;
        }
        catch (JsonException exception)
        {
            // Malformed JSON is wrapped, so callers see ArgumentException for both syntax and
            // content errors.
            throw new ArgumentException("Contamination sources must be valid JSON.", nameof(json), exception);
        }
    }

    private static void ValidateJson(string json, string parameterName)
    {
        // Checks well-formedness only: any JSON value, including a scalar, passes, and the
        // document is disposed at once.
        try { using var document = JsonDocument.Parse(json); }
        catch (JsonException exception) { throw new ArgumentException("A valid JSON snapshot is required.", parameterName, exception); }
    }
}
