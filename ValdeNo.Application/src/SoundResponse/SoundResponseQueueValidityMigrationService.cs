/*
 * Upgrades stored rules whose action has a zero queue validity by appending a new revision that
 * carries the default validity. Records come from one bounded read of the repository, and deleted
 * ones are skipped. The remaining revisions are checked for unique rule ids before any write.
 * Upgrades are then appended one at a time in rule-id order.
 */
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

public sealed class SoundResponseQueueValidityMigrationService(
    ISoundResponsePersistenceRepository repository,
    Func<DateTimeOffset>? utcNow = null) : ISoundResponseQueueValidityMigrationService
{
    private const int MaximumRules = 999;
    private readonly ISoundResponsePersistenceRepository _repository =
        repository ?? throw new ArgumentNullException(nameof(repository));
    /// <summary>
    /// With no clock supplied, the system UTC time is used.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);

    public async ValueTask<SoundResponseQueueValidityMigrationResult> MigrateAsync(
        CancellationToken cancellationToken = default)
    {
        // One more than the limit is requested so that overflow is detectable: a 1000th record
        // makes the migration throw before anything is written.
        IReadOnlyList<SoundResponseRuleRevisionRecord> records = await _repository
            .GetLatestRuleRevisionsAsync(MaximumRules + 1, cancellationToken)
            .ConfigureAwait(false);
        if (records.Count > MaximumRules)
        {
            throw new InvalidDataException(
                "The queue-validity migration exceeds its bounded rule-load contract.");
        }
        SoundResponseRuleRevision[] current = records
            .Where(record => !record.IsDeleted)
            .Select(SoundResponseConfigurationCodec.FromRecord)
            .OrderBy(revision => revision.RuleId)
            .ToArray();
        // Duplicate rule ids would append competing upgrades built from different bases for one
        // rule, so the whole run fails first.
        if (current.Select(revision => revision.RuleId).Distinct().Count() != current.Length)
        {
            throw new InvalidDataException(
                "The queue-validity migration received duplicate current rule identities.");
        }
        int appended = 0;
        foreach (SoundResponseRuleRevision revision in current.Where(
            revision => SoundResponseQueueValidityPolicy.RequiresUpgrade(revision.Action)))
        {
            // Each upgrade takes its own checked timestamp, which is used both in the revision and
            // in its stored record.
            DateTimeOffset timestamp = UtcNow();
            SoundResponseRuleRevision upgraded = SoundResponseConfigurationCodec.CreateRuleRevision(
                revision.RuleId,
                revision.Revision + 1,
                revision.Name,
                revision.Enabled,
                revision.Priority,
                revision.TriggerPolicyVersion,
                revision.Trigger,
                SoundResponseQueueValidityPolicy.Upgrade(revision.Action),
                timestamp);
            await _repository.AppendRuleRevisionAsync(
                    SoundResponseConfigurationCodec.ToRecord(upgraded, timestamp),
                    cancellationToken)
                .ConfigureAwait(false);
            appended++;
        }
        // The unchanged count is derived: for example, 10 current rules with 3 zero-validity
        // actions give (10, 3, 7).
        return new SoundResponseQueueValidityMigrationResult(
            current.Length,
            appended,
            current.Length - appended);
    }

    private DateTimeOffset UtcNow()
    {
        DateTimeOffset timestamp = _utcNow();
        // A clock returning a non-zero offset, such as +02:00, throws rather than being converted.
        if (timestamp.Offset != TimeSpan.Zero)
        {
            throw new InvalidOperationException(
                "The queue-validity migration clock must return UTC.");
        }
        return timestamp;
    }
}
