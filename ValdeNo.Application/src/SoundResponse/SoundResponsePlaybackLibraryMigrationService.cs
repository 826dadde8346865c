/*
 * Loads the latest revision of every rule, drops deleted ones, and appends one new revision for
 * each rule whose action has no playback library list. Random-selection rules get the current
 * global library snapshot; every other such rule gets a one-item list holding its own asset
 * identity. The global library is read once, and only when at least one such rule uses random
 * selection. Rules that already carry a list are counted but left untouched.
 */
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

/// <summary>Appends missing action-owned playback libraries without rewriting configuration.</summary>
public sealed class SoundResponsePlaybackLibraryMigrationService
    : ISoundResponsePlaybackLibraryMigrationService
{
    /// <summary>
    /// Paired with the load size of 1000: a full page of 1000 means the store may hold more rules
    /// than may be loaded, so the migration throws instead of migrating a partial set.
    /// </summary>
    private const int MaximumRules = 999;
    private readonly ISoundResponsePersistenceRepository _repository;
    private readonly ISoundResponsePlaybackLibrarySnapshotProvider _globalLibrary;
    private readonly Func<DateTimeOffset> _utcNow;

    /// <summary>
    /// Creates a stateless migration.  Legacy file selections and the current
    /// global library form the two migration sources; current owned snapshots are preserved.
    /// </summary>
    public SoundResponsePlaybackLibraryMigrationService(
        ISoundResponsePersistenceRepository repository,
        ISoundResponsePlaybackLibrarySnapshotProvider globalLibrary,
        Func<DateTimeOffset>? utcNow = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _globalLibrary = globalLibrary ?? throw new ArgumentNullException(nameof(globalLibrary));
        // The injected clock lets callers fix timestamps; UtcNow rejects any value it returns that
        // is not UTC.
        _utcNow = utcNow ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <inheritdoc/>
    public async ValueTask<SoundResponsePlaybackLibraryMigrationResult> MigrateLegacyRulesAsync(
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<SoundResponseRuleRevisionRecord> records =
            await _repository.GetLatestRuleRevisionsAsync(
                1000,
                cancellationToken).ConfigureAwait(false);
        if (records.Count > MaximumRules)
            throw new InvalidDataException("The legacy rule migration exceeds its bounded rule-load contract.");
        SoundResponseRuleRevision[] current = [.. records
            .Where(static record => !record.IsDeleted)
            .Select(SoundResponseConfigurationCodec.FromRecord)
            .OrderBy(static revision => revision.RuleId)];
        // Each rule must appear once, since exactly one successor revision is appended per legacy
        // rule.
        if (current.Select(static revision => revision.RuleId).Distinct().Count() != current.Length)
            throw new InvalidDataException("The legacy rule migration received duplicate current rule identities.");
        // Only a null list marks a rule as legacy; an empty list counts as already migrated.
        SoundResponseRuleRevision[] legacy = [.. current
            .Where(static revision => revision.Action.PlaybackLibraryAssetIdentities is null)];
        SoundResponseRuleRevision[] globalRevisions = [.. legacy
            .Where(static revision =>
                SoundResponsePlaybackLibrary.IsRandomSelection(revision.Action.AssetIdentity))];
        IReadOnlyList<string>? globalSnapshot = null;
        if (globalRevisions.Length > 0)
        {
            SoundResponsePlaybackLibrarySnapshot snapshot =
                await _globalLibrary.GetCurrentPlaybackLibraryAsync(cancellationToken)
                    .ConfigureAwait(false);
            // One string snapshot is shared by every random-selection rule in this run.
            globalSnapshot = Array.AsReadOnly([.. snapshot.Assets
                .Select(static identity => identity.ToString())]);
        }
        int appended = 0;
        foreach (SoundResponseRuleRevision revision in legacy)
        {
            IReadOnlyList<string> identities = SoundResponsePlaybackLibrary.IsRandomSelection(
                revision.Action.AssetIdentity)
                    ? globalSnapshot!
                    : Array.AsReadOnly([revision.Action.AssetIdentity]);
            SoundResponseActionDefinition action = revision.Action with
            {
                PlaybackLibraryAssetIdentities = identities,
            };
            // Each appended revision takes its own timestamp; a non-UTC value throws before this
            // rule is appended, but earlier appends stay stored.
            DateTimeOffset occurredAt = UtcNow();
            SoundResponseRuleRevision next = SoundResponseConfigurationCodec.CreateRuleRevision(
                revision.RuleId,
                revision.Revision + 1,
                revision.Name,
                revision.Enabled,
                revision.Priority,
                revision.TriggerPolicyVersion,
                revision.Trigger,
                action,
                occurredAt);
            await _repository.AppendRuleRevisionAsync(
                SoundResponseConfigurationCodec.ToRecord(next, occurredAt),
                cancellationToken).ConfigureAwait(false);
            appended++;
        }
        // With 5 current rules of which 2 lack a list, the result is 5 inspected, 2 appended and 3
        // unchanged.
        return new SoundResponsePlaybackLibraryMigrationResult(
            current.Length,
            appended,
            current.Length - legacy.Length);
    }

    private DateTimeOffset UtcNow()
    {
        DateTimeOffset value = _utcNow();
        if (value.Offset != TimeSpan.Zero)
            throw new InvalidOperationException("The playback-library migration clock must return UTC.");
        return value;
    }
}
