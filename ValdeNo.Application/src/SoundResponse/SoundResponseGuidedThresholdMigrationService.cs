/*
 * Migrates stored sound-response rules from a loudness gate on vocalization triggers to an
 * independent user-defined dBA threshold condition, appending one new revision per qualifying
 * rule. MigrateAsync loads the latest revision of each rule and drops deleted ones. It decodes and
 * orders the rest by rule id, then rejects the batch on overflow or duplicate ids before writing
 * anything. Only rules still on the legacy trigger policy version whose trigger the policy class
 * accepts are upgraded. Each upgraded rule is written through the repository with a timestamp from
 * an injectable clock that must report UTC.
 */
using System.IO;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

public sealed record SoundResponseGuidedThresholdMigrationResult(
    int InspectedRules,
    int AppendedRevisions,
    int UnchangedRules);

public sealed class SoundResponseGuidedThresholdMigrationService
    : ISoundResponseGuidedThresholdMigrationService
{
    /// <summary>
    /// Loading one record beyond this cap lets the count check tell "exactly 999" from "more than
    /// 999": a result of 1000 records is rejected instead of migrating a truncated set.
    /// </summary>
    private const int MaximumRules = 999;

    private readonly ISoundResponsePersistenceRepository _repository;
    private readonly Func<DateTimeOffset> _utcNow;

    public SoundResponseGuidedThresholdMigrationService(
        ISoundResponsePersistenceRepository repository,
        Func<DateTimeOffset>? utcNow = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        // With no clock supplied, the system UTC clock is used; tests can pass a fixed function.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public async ValueTask<SoundResponseGuidedThresholdMigrationResult> MigrateAsync(
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<SoundResponseRuleRevisionRecord> latest = await _repository
            .GetLatestRuleRevisionsAsync(MaximumRules + 1, cancellationToken)
            .ConfigureAwait(false);
        if (latest.Count > MaximumRules)
        {
            throw new InvalidDataException("The guided-threshold migration exceeds its bounded rule-load contract.");
        }

        SoundResponseRuleRevision[] current = latest
            .Where(static record => !record.IsDeleted)
            .Select(SoundResponseConfigurationCodec.FromRecord)
            .OrderBy(static revision => revision.RuleId)
            .ToArray();
        // Two current revisions sharing a rule id would both be upgraded to the same next revision
        // number, so the whole run stops first.
        if (current.Select(static revision => revision.RuleId).Distinct().Count() != current.Length)
        {
            throw new InvalidDataException("The guided-threshold migration received duplicate current rule identities.");
        }

        int appended = 0;
        foreach (SoundResponseRuleRevision revision in current.Where(static revision =>
            string.Equals(revision.TriggerPolicyVersion, SoundResponseGuidedThresholdPolicy.LegacyTriggerPolicyVersion, StringComparison.Ordinal) &&
            SoundResponseGuidedThresholdPolicy.RequiresIndependentThresholdUpgrade(revision.Trigger)))
        {
            SoundResponseTriggerDefinition upgraded = SoundResponseGuidedThresholdPolicy.Upgrade(revision.Trigger);
            // Each appended revision takes its own clock reading, used both inside the revision
            // and as the record's timestamp.
            DateTimeOffset recordedUtc = UtcNow();
            SoundResponseRuleRevision successor = SoundResponseConfigurationCodec.CreateRuleRevision(
                revision.RuleId,
                revision.Revision + 1,
                revision.Name,
                revision.Enabled,
                revision.Priority,
                revision.TriggerPolicyVersion,
                upgraded,
                revision.Action,
                recordedUtc);
            await _repository.AppendRuleRevisionAsync(
                    SoundResponseConfigurationCodec.ToRecord(successor, recordedUtc),
                    cancellationToken)
                .ConfigureAwait(false);
            appended++;
        }

        // Deleted rules count nowhere; with 10 current rules and 3 appended, the result is (10, 3,
        // 7).
        return new SoundResponseGuidedThresholdMigrationResult(
            current.Length,
            appended,
            current.Length - appended);
    }

    /// <summary>
    /// A clock value with offset +02:00 throws here, after any earlier revisions in the loop have
    /// already been appended.
    /// </summary>
    private DateTimeOffset UtcNow()
    {
        DateTimeOffset value = _utcNow();
        if (value.Offset != TimeSpan.Zero)
        {
            throw new InvalidOperationException("The guided-threshold migration clock must return UTC.");
        }

        return value;
    }
}
