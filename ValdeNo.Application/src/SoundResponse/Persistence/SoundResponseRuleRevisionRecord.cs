/*
 * Holds one stored rule revision, with its trigger and action kept as JSON text and a canonical
 * payload hash. Validate checks the record's invariants and throws an ArgumentException-family
 * error at the first one broken. Its static helpers are public and can be reused by other records.
 */
using System.Collections.Immutable;
using System.Linq;

namespace ValdeNo.Application.SoundResponse.Persistence;

public sealed record SoundResponseRuleRevisionRecord(
    Guid RuleId,
    int Revision,
    string Name,
    bool Enabled,
    int Priority,
    string TriggerPolicyVersion,
    string TriggerDefinitionJson,
    string ResponseActionJson,
    SoundResponsePersistedMonitoringPolicy MonitoringPolicy,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset EffectiveFromUtc,
    int? ReplacedByRevision,
    string CanonicalPayloadSha256,
    bool IsDeleted = false)
{
    /// <summary>
    /// Checks run in the order written, so only the first failing field is reported.
    /// </summary>
    public void Validate()
    {
        RequireId(RuleId, nameof(RuleId));
        Positive(Revision, nameof(Revision));
        Require(Name, nameof(Name));
        Require(TriggerPolicyVersion, nameof(TriggerPolicyVersion));
        Require(TriggerDefinitionJson, nameof(TriggerDefinitionJson));
        Require(ResponseActionJson, nameof(ResponseActionJson));
        if (!Enum.IsDefined(MonitoringPolicy))
        {
            throw new ArgumentOutOfRangeException(nameof(MonitoringPolicy));
        }

        // A deleted revision must be disabled. The catalog relies on this when it leaves deleted
        // rows out of the enabled count.
        if (IsDeleted && Enabled)
        {
            throw new ArgumentException("A deleted rule revision cannot remain enabled.");
        }
        Utc(CreatedAtUtc, nameof(CreatedAtUtc));
        Utc(EffectiveFromUtc, nameof(EffectiveFromUtc));
        Sha(CanonicalPayloadSha256, nameof(CanonicalPayloadSha256));
        // A replacement must be a later revision. With Revision 3, a ReplacedByRevision of 3
        // throws and 4 passes; null skips the check.
        if (ReplacedByRevision is { } replacement && replacement <= Revision)
        {
            throw new ArgumentOutOfRangeException(nameof(ReplacedByRevision));
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only strings all fail.
    /// </summary>
    public static void Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A value is required.", name);
        }
    }

    public static void RequireId(Guid value, string name)
    {
        if (value == Guid.Empty)
        {
            throw new ArgumentException("An identifier is required.", name);
        }
    }

    public static void Positive(int value, string name)
    {
        if (value < 1)
        {
            throw new ArgumentOutOfRangeException(name);
        }
    }

    /// <summary>
    /// This checks only the offset. A +02:00 value is rejected even if it names the same instant.
    /// </summary>
    public static void Utc(DateTimeOffset value, string name)
    {
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("UTC is required.", name);
        }
    }

    public static void Sha(string value, string name)
    {
        Require(value, name);
        // The hash must be exactly 64 hex characters in either case; the Require call above has
        // already rejected null.
        if (value.Length != 64 || value.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new ArgumentException("A SHA-256 is required.", name);
        }
    }
}
