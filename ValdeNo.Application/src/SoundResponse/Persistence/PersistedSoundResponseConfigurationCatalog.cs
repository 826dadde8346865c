/*
 * Serves current snapshots of rules, asset revisions and the playback library. Each call reads the
 * repository afresh and decodes rows through SoundResponseConfigurationCodec. A result that breaks
 * a bound, repeats an identity or decodes inconsistently throws InvalidDataException instead of
 * being trimmed. Every bounded read asks for one row more than allowed, so exceeding the bound is
 * detected rather than hidden by the limit. The only state is the repository and the two bounds
 * fixed by the constructor.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Persistence;

public sealed class PersistedSoundResponseConfigurationCatalog :
    ISoundResponseRuntimeRuleSnapshotProvider,
    ISoundResponseAssetRevisionSnapshotProvider,
    ISoundResponsePlaybackLibrarySnapshotProvider
{
    private readonly ISoundResponsePersistenceRepository _repository;
    /// <summary>
    /// Maximum number of latest rule rows, deleted ones included, that GetCurrentAsync accepts.
    /// </summary>
    private readonly int _maximumCurrentRules;
    private readonly int _maximumAssetRevisions;

    public PersistedSoundResponseConfigurationCatalog(
        ISoundResponsePersistenceRepository repository,
        int maximumCurrentRules = 999,
        int maximumAssetRevisions = 999)
    {
        _repository = repository
            ?? throw new ArgumentNullException(nameof(repository));

        // Limiting both bounds to 1–999 keeps each plus-one query at 1000 rows or fewer.
        if (maximumCurrentRules is < 1 or > 999)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCurrentRules));
        }

        if (maximumAssetRevisions is < 1 or > 999)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumAssetRevisions));
        }

        _maximumCurrentRules = maximumCurrentRules;
        _maximumAssetRevisions = maximumAssetRevisions;
    }

    public async ValueTask<IReadOnlyList<SoundResponseRuleRevision>> GetCurrentAsync(
        CancellationToken cancellationToken = default)
    {
        // Example: with a bound of 999 the query asks for 1000 rows. If all 1000 come back, the
        // catalog throws rather than load a catalog that may be incomplete.
        var rows = await _repository.GetLatestRuleRevisionsAsync(_maximumCurrentRules + 1, cancellationToken).ConfigureAwait(false);
        if (rows.Count > _maximumCurrentRules)
        {
            throw new InvalidDataException("The current sound-response rule catalog exceeds its bounded load contract.");
        }

        // The identity check covers deleted rows too, so a deleted and a live row for the same
        // rule still count as a duplicate.
        var ruleIds = new HashSet<Guid>();
        var decoded = new List<SoundResponseRuleRevision>(rows.Count);
        foreach (var record in rows)
        {
            if (!ruleIds.Add(record.RuleId))
            {
                throw new InvalidDataException("The current rule catalog returned more than one revision for one rule identity.");
            }

            // Deleted rows count toward the bound and the uniqueness check but are left out of the
            // result.
            if (!record.IsDeleted)
            {
                decoded.Add(SoundResponseConfigurationCodec.FromRecord(record));
            }
        }

        // At most one rule may be enabled. A catalog with no enabled rule is returned normally.
        if (decoded.Count(revision => revision.Enabled) > 1)
        {
            throw new InvalidDataException("The current sound-response rule catalog contains more than one enabled rule.");
        }

        return decoded;
    }

    public async ValueTask<bool> IsCurrentAsync(
        Guid ruleId,
        int revision,
        CancellationToken cancellationToken = default)
    {
        // Invalid input returns false without a repository call.
        if (ruleId == Guid.Empty || revision < 1)
        {
            return false;
        }

        // The single newest row must match both the rule and the revision. A row for another rule,
        // or an older revision, yields false.
        var history = await _repository.GetRuleRevisionHistoryAsync(ruleId, 1, cancellationToken).ConfigureAwait(false);
        if (history.Count != 1 || history[0].RuleId != ruleId || history[0].Revision != revision)
        {
            return false;
        }

        if (history[0].IsDeleted)
        {
            return false;
        }

        // A repository malfunction or retained historical row that no longer
        // satisfies the current contract must not be accepted as current.
        SoundResponseConfigurationCodec.FromRecord(history[0]);
        // Any exception the codec throws reaches the caller; it is not turned into false.
        return true;
    }

    public async ValueTask<SoundResponseAsset?> ResolveAsync(
        Guid assetId,
        int revision,
        CancellationToken cancellationToken = default)
    {
        if (assetId == Guid.Empty || revision < 1)
        {
            return null;
        }

        // Overflow throws even when the wanted revision is among the rows returned.
        var history = await _repository.GetAssetRevisionHistoryAsync(assetId, _maximumAssetRevisions + 1, cancellationToken).ConfigureAwait(false);
        if (history.Count > _maximumAssetRevisions)
        {
            throw new InvalidDataException("The selected asset revision lies beyond the bounded history contract.");
        }

        // Filtering on AssetId as well discards rows the repository returned for other assets.
        var matches = history.Where(record => record.AssetId == assetId && record.Revision == revision).ToArray();
        if (matches.Length == 0)
        {
            return null;
        }

        // A missing revision gives null, but two matching rows throw, because the caller could not
        // tell which one is meant.
        if (matches.Length != 1)
        {
            throw new InvalidDataException("The asset history returned a duplicate revision identity.");
        }

        return SoundResponseConfigurationCodec.FromRecord(matches[0]);
    }

    public async ValueTask<SoundResponsePlaybackLibrarySnapshot> GetCurrentPlaybackLibraryAsync(
        CancellationToken cancellationToken = default)
    {
        // This read uses a fixed 1000/999 pair instead of the constructor's bounds.
        var rows = await _repository.GetLatestAssetsAsync(
                1000,
                cancellationToken).ConfigureAwait(false);
        if (rows.Count > 999)
        {
            throw new InvalidDataException("The current playback library exceeds its bounded load contract.");
        }

        var assetIds = new HashSet<Guid>();
        var identities = new List<SoundResponseAssetIdentity>(rows.Count);
        foreach (var record in rows)
        {
            // Identity and duplicate checks run on every row, even rows whose validation state
            // keeps them out of the library.
            if (record.AssetId == Guid.Empty || record.Revision < 1)
            {
                throw new InvalidDataException("The playback library returned an invalid asset identity.");
            }

            if (!assetIds.Add(record.AssetId))
            {
                throw new InvalidDataException("The playback library returned more than one latest revision for one asset identity.");
            }

            // The stored state is cast to the enum. Only rows marked Validated are decoded and
            // added to the library.
            if ((SoundResponseAssetValidationState)record.ValidationState == SoundResponseAssetValidationState.Validated)
            {
                // Here FromRecord can return null, and that is treated as corrupt data.
                var asset = SoundResponseConfigurationCodec.FromRecord(record)
                    ?? throw new InvalidDataException("A validated playback-library item could not be decoded.");
                if (asset.ValidationState != SoundResponseAssetValidationState.Validated)
                {
                    throw new InvalidDataException("The playback-library record and decoded asset validation state disagree.");
                }

                identities.Add(SoundResponseAssetIdentity.FromAsset(asset));
            }
        }

        // Sorting by the ordinal string form keeps the snapshot order independent of the order the
        // repository returns rows in.
        return new SoundResponsePlaybackLibrarySnapshot(
            identities.OrderBy(identity => identity.ToString(), StringComparer.Ordinal));
    }
}
