/*
 * Models a sound response rule as an append-only history of validated revisions. A revision checks
 * its identity fields, its deletion flag and its nested trigger and action definitions. Both the
 * rule constructor and AppendRevision run that check before storing anything. Appending also
 * requires the same rule id and a revision number exactly one above the current one. The first
 * revision fixes the rule id, and the last revision is the current one.
 */
using System.Collections.ObjectModel;

namespace ValdeNo.Core.SoundResponse;

public sealed record SoundResponseRuleRevision(
    Guid RuleId,
    int Revision,
    string Name,
    bool Enabled,
    int Priority,
    string TriggerPolicyVersion,
    SoundResponseTriggerDefinition Trigger,
    SoundResponseActionDefinition Action,
    DateTimeOffset EffectiveFromUtc,
    string CanonicalPayloadSha256,
    bool IsDeleted = false)
{
    public void Validate()
    {
        // EffectiveFromUtc must carry a zero offset, so 12:00+02:00 is rejected even though it
        // names a valid instant.
        if (RuleId == Guid.Empty ||
            Revision < 1 ||
            string.IsNullOrWhiteSpace(Name) ||
            string.IsNullOrWhiteSpace(TriggerPolicyVersion) ||
            !IsSha256(CanonicalPayloadSha256) ||
            EffectiveFromUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("A rule revision has incomplete identity fields.");
        }

        // A deleted revision must also be disabled, so deletion is recorded as a new revision and
        // the history is kept.
        if (IsDeleted && Enabled)
        {
            throw new ArgumentException("A deleted rule revision cannot remain enabled.");
        }

        Trigger.Validate();
        Action.Validate();
    }

    /// <summary>
    /// Accepts exactly 64 hex characters in upper or lower case.
    /// </summary>
    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(Uri.IsHexDigit);
}

public sealed class SoundResponseRule
{
    private readonly List<SoundResponseRuleRevision> _revisions;
    /// <summary>
    /// The wrapper is created once over the live list, so readers of Revisions see later appends
    /// but cannot modify the list.
    /// </summary>
    private readonly ReadOnlyCollection<SoundResponseRuleRevision> _readOnlyRevisions;

    public SoundResponseRule(SoundResponseRuleRevision firstRevision)
    {
        ArgumentNullException.ThrowIfNull(firstRevision);
        firstRevision.Validate();
        _revisions = [firstRevision];
        _readOnlyRevisions = _revisions.AsReadOnly();
    }

    public Guid RuleId => _revisions[0].RuleId;

    /// <summary>
    /// The constructor seeds the list with one revision, so the index ^1 always resolves.
    /// </summary>
    public SoundResponseRuleRevision Current => _revisions[^1];

    public IReadOnlyList<SoundResponseRuleRevision> Revisions => _readOnlyRevisions;

    public void AppendRevision(SoundResponseRuleRevision replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        replacement.Validate();
        // With Current at revision 3, only revision 4 of the same rule is accepted. Revision 3 or
        // 5 throws and leaves the history unchanged.
        if (replacement.RuleId != RuleId || replacement.Revision != Current.Revision + 1)
        {
            throw new InvalidOperationException("Rule revisions must be appended contiguously for the same rule.");
        }

        _revisions.Add(replacement);
    }
}
