/*
 * Manages the sound-response asset catalog as an append-only revision history: reads use the
 * repository's latest-asset query, and writes append a new record instead of changing an old one.
 * Imports and generated assets first get a write identity, either a fresh id at revision 1 or the
 * next revision after checking stored history. The store then builds the asset and admits and
 * freezes it, and only an admitted asset is appended. Deletion appends a tombstone revision marked
 * Deleted. Listing re-admits each live asset to report its current state, and each freeze handle
 * that is returned is disposed after use.
 */
using ValdeNo.Application.SoundResponse.Persistence;

namespace ValdeNo.Application.SoundResponseAssets;

public sealed class SoundResponseAssetConfigurationService : ISoundResponseAssetConfigurationService
{
    /// <summary>
    /// Upper bound on catalog rows. Queries ask for one more than this, so 1000 rows returned shows
    /// the bound is exceeded instead of the list being cut off without notice.
    /// </summary>
    private const int MaximumAssets = 999;
    /// <summary>
    /// Bound on the revisions loaded for one asset, checked the same way with a query limit of
    /// 1000.
    /// </summary>
    private const int MaximumAssetHistory = 999;

    private readonly ISoundResponsePersistenceRepository _repository;
    private readonly ISoundResponseAssetStore _store;
    /// <summary>
    /// Every read of this clock goes through UtcNow, which rejects any value with a non-zero
    /// offset.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;

    public SoundResponseAssetConfigurationService(ISoundResponsePersistenceRepository repository, ISoundResponseAssetStore store,
        Func<DateTimeOffset>? utcNow = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Falls back to the system UTC clock when no clock is supplied.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Builds the settings catalog from each asset's latest record, in repository order. Too many
    /// rows or a duplicate id throws InvalidDataException rather than returning a partial list.
    /// Deleted assets are skipped. Records the codec cannot map become Unsupported placeholder
    /// items. Each other asset is admitted and frozen by the store, so its reported state reflects
    /// the content as it is now. This method has no catch, so store and repository errors reach the
    /// caller.
    /// </summary>
    public async ValueTask<IReadOnlyList<SoundResponseAssetCatalogItem>> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<SoundResponseAssetRecord> latest = await _repository.GetLatestAssetsAsync(
            MaximumAssets + 1, cancellationToken).ConfigureAwait(false);
        if (latest.Count > MaximumAssets)
        {
            throw new InvalidDataException("声音响应内容数量超过设置页的有界加载契约。");
        }
        var observed = new HashSet<Guid>();
        var result = new List<SoundResponseAssetCatalogItem>(latest.Count);
        foreach (SoundResponseAssetRecord record in latest)
        {
            if (!observed.Add(record.AssetId))
            {
                throw new InvalidDataException("声音响应内容目录返回了重复的资产身份。");
            }
            record.Validate();
            // The record holds the state as a number, which is cast to the enum here. Tombstones
            // are left out of the catalog entirely.
            if ((SoundResponseAssetValidationState)record.ValidationState == SoundResponseAssetValidationState.Deleted)
            {
                continue;
            }
            SoundResponseAsset? asset = SoundResponseConfigurationCodec.FromRecord(record);
            // A null from the codec marks a record it cannot map. The record is still listed, with
            // a fixed fingerprint label, no inspection and a disabled message, so it stays
            // visible.
            if (asset is null)
            {
                result.Add(new SoundResponseAssetCatalogItem(
                    new SoundResponseAssetIdentity(record.AssetId, record.Revision),
                    record.DisplayName, (SoundResponseAssetStorageMode)record.StorageMode,
                    "legacy-unsupported", SoundResponseAssetValidationState.Unsupported,
                    null, "内容格式不受支持，已安全禁用。"));
                continue;
            }
            // The handle, when one is returned, is disposed in finally even if building the item
            // throws.
            SoundResponseAssetFreezeResult check = await _store.AdmitAndFreezeAsync(asset, cancellationToken).ConfigureAwait(false);
            try
            {
                result.Add(new SoundResponseAssetCatalogItem(SoundResponseAssetIdentity.FromAsset(asset),
                    asset.DisplayName, asset.StorageMode, asset.ContentFingerprint, check.Admission.State,
                    check.Handle?.Inspection, FormatAdmissionStatus(check.Admission)));
            }
            finally
            {
                if (check.Handle is not null)
                {
                    await check.Handle.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Both file imports share ImportFileCoreAsync and differ only in the store request they build.
    /// The managed copy also passes the draft's expected SHA-256.
    /// </summary>
    public ValueTask<SoundResponseAssetConfigurationResult> ImportReferencedAsync(SoundResponseFileAssetDraft draft,
        CancellationToken cancellationToken = default) => ImportFileCoreAsync(draft,
            (store, identity, value, token) => store.ImportReferencedAsync(new SoundResponseReferencedImportRequest(
                identity.AssetId, identity.Revision, value.DisplayName, value.SourcePath, identity.AddedAtUtc), token), cancellationToken);

    public ValueTask<SoundResponseAssetConfigurationResult> ImportManagedCopyAsync(SoundResponseFileAssetDraft draft,
        CancellationToken cancellationToken = default) => ImportFileCoreAsync(draft,
            (store, identity, value, token) => store.ImportManagedCopyAsync(new SoundResponseManagedImportRequest(
                identity.AssetId, identity.Revision, value.DisplayName, value.SourcePath, identity.AddedAtUtc,
                value.ExpectedSha256), token), cancellationToken);

    /// <summary>
    /// Follows the same flow as the file imports: resolve the identity, let the store build the
    /// asset, then admit and append. Only the listed exception types become failure results, so
    /// cancellation and any other exception propagate.
    /// </summary>
    public async ValueTask<SoundResponseAssetConfigurationResult> CreateGeneratedAsync(SoundResponseGeneratedAssetDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        try
        {
            AssetWriteIdentity identity = await ResolveWriteIdentityAsync(
                draft.ExistingAssetId, draft.ExpectedRevision, cancellationToken).ConfigureAwait(false);
            SoundResponseAsset asset = await _store.CreateGeneratedAsync(new SoundResponseGeneratedAssetRequest(
                identity.AssetId, identity.Revision, draft.DisplayName, draft.Kind, draft.Seed, draft.SampleRate,
                draft.Channels, draft.Duration, identity.AddedAtUtc), cancellationToken).ConfigureAwait(false);
            return await PersistAndInspectAsync(asset, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return SoundResponseAssetConfigurationResult.Failure("响应内容未保存：" + ex.Message);
        }
    }

    /// <summary>
    /// Soft-deletes by appending a tombstone revision, so nothing is removed. The identity must
    /// name the current revision. For example, with history 1..3, identity revision 3 appends
    /// revision 4 marked Deleted, while identity revision 2 fails as a stale edit.
    /// </summary>
    public async ValueTask<SoundResponseAssetConfigurationResult> DeleteAsync(SoundResponseAssetIdentity identity,
        CancellationToken cancellationToken = default)
    {
        try
        {
            IReadOnlyList<SoundResponseAssetRecord> history = await _repository.GetAssetRevisionHistoryAsync(
                identity.AssetId, MaximumAssetHistory + 1, cancellationToken).ConfigureAwait(false);
            if (history.Count == 0)
            {
                return SoundResponseAssetConfigurationResult.Failure("音频已不存在或无法读取，未删除。");
            }
            if (history.Count > MaximumAssetHistory)
            {
                return SoundResponseAssetConfigurationResult.Failure("音频修订历史超过有界加载契约，未删除。");
            }
            // Rejects a history that holds another asset's id or a repeated revision number before
            // the highest revision is trusted.
            if (history.Any(item => item.AssetId != identity.AssetId)
                || history.Select(item => item.Revision).Distinct().Count() != history.Count)
            {
                return SoundResponseAssetConfigurationResult.Failure("音频修订历史无效，未删除。");
            }
            // The history is known to be non-empty here, so MaxBy returns a record.
            SoundResponseAssetRecord current = history.MaxBy(item => item.Revision)!;
            if (current.Revision != identity.Revision)
            {
                return SoundResponseAssetConfigurationResult.Failure("音频已被其他修改更新，请刷新后再删除。");
            }
            SoundResponseAsset? currentAsset = SoundResponseConfigurationCodec.FromRecord(current);
            if (currentAsset is null)
            {
                return SoundResponseAssetConfigurationResult.Failure("旧版不受支持的内容不能加入或删除播放库。");
            }
            if (currentAsset.ValidationState == SoundResponseAssetValidationState.Deleted)
            {
                return SoundResponseAssetConfigurationResult.Failure("音频已经从播放库删除。");
            }
            // The tombstone copies every field of the current revision except the revision,
            // timestamp and state. The checked increment turns int.MaxValue + 1 into
            // OverflowException, which the catch below turns into a failure result.
            SoundResponseAsset tombstone = new(
                currentAsset.AssetId,
                checked(currentAsset.Revision + 1),
                currentAsset.DisplayName,
                currentAsset.StorageMode,
                currentAsset.Location,
                currentAsset.Sha256,
                currentAsset.SizeBytes,
                currentAsset.ContainerFormat,
                currentAsset.SampleFormat,
                currentAsset.SampleRate,
                currentAsset.Channels,
                currentAsset.Duration,
                UtcNow(),
                SoundResponseAssetValidationState.Deleted,
                currentAsset.GeneratedDefinition);
            // Unlike imports, the tombstone is appended without going through store admission.
            await _repository.AppendAssetAsync(SoundResponseConfigurationCodec.ToRecord(tombstone), cancellationToken)
                .ConfigureAwait(false);
            return new SoundResponseAssetConfigurationResult(
                true,
                tombstone,
                null,
                "音频已从播放库删除；历史记录和本机内容文件均已保留。");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException or OverflowException)
        {
            return SoundResponseAssetConfigurationResult.Failure("音频未删除：" + ex.Message);
        }
    }

    /// <summary>
    /// Shared import path. The delegate receives the store, the resolved identity and the draft, so
    /// each public import supplies only its request shape. Argument, data, operation and I/O
    /// errors, including those from identity resolution, become failure results that carry the
    /// exception message.
    /// </summary>
    private async ValueTask<SoundResponseAssetConfigurationResult> ImportFileCoreAsync(SoundResponseFileAssetDraft draft,
        Func<ISoundResponseAssetStore, AssetWriteIdentity, SoundResponseFileAssetDraft, CancellationToken, ValueTask<SoundResponseAsset>> import,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        try
        {
            AssetWriteIdentity identity = await ResolveWriteIdentityAsync(
                draft.ExistingAssetId, draft.ExpectedRevision, cancellationToken).ConfigureAwait(false);
            SoundResponseAsset asset = await import(_store, identity, draft, cancellationToken).ConfigureAwait(false);
            return await PersistAndInspectAsync(asset, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return SoundResponseAssetConfigurationResult.Failure("响应内容未保存：" + ex.Message);
        }
    }

    /// <summary>
    /// Admits and freezes the new asset. Only an Admitted result is appended to the repository;
    /// otherwise nothing is persisted. The handle is disposed in finally whichever path returns.
    /// </summary>
    private async ValueTask<SoundResponseAssetConfigurationResult> PersistAndInspectAsync(SoundResponseAsset asset,
        CancellationToken cancellationToken)
    {
        SoundResponseAssetFreezeResult check = await _store.AdmitAndFreezeAsync(asset, cancellationToken).ConfigureAwait(false);
        try
        {
            if (check.Admission.Admission != SoundResponseAssetAdmission.Admitted)
            {
                return SoundResponseAssetConfigurationResult.Failure("响应内容未保存：" +
                    FormatAdmissionStatus(check.Admission));
            }
            await _repository.AppendAssetAsync(SoundResponseConfigurationCodec.ToRecord(asset), cancellationToken)
                .ConfigureAwait(false);
            // The inspection is read here, before the finally block disposes the handle.
            return SoundResponseAssetConfigurationResult.Success(asset, check.Handle?.Inspection);
        }
        finally
        {
            if (check.Handle is not null)
            {
                await check.Handle.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns a fresh id at revision 1 when both inputs are null; otherwise it checks an update
    /// against stored history. Supplying only one input, an empty Guid or a revision below 1 throws
    /// ArgumentException. The history must be non-empty and within bounds, belong to this id, have
    /// its highest revision equal to expected, and contain no repeats. For example, expected 3
    /// against history 1..3 yields revision 4.
    /// </summary>
    private async ValueTask<AssetWriteIdentity> ResolveWriteIdentityAsync(Guid? existingAssetId, int? expectedRevision,
        CancellationToken cancellationToken)
    {
        // The timestamp is taken first, so a non-UTC clock fails before any repository read.
        DateTimeOffset now = UtcNow();
        if (existingAssetId is null && expectedRevision is null)
        {
            return new AssetWriteIdentity(Guid.NewGuid(), 1, now);
        }
        if (existingAssetId is not { } assetId || assetId == Guid.Empty
            || expectedRevision is not { } expected || expected < 1)
        {
            throw new ArgumentException("更新内容必须同时提供当前资产身份和当前修订号。");
        }
        IReadOnlyList<SoundResponseAssetRecord> history = await _repository.GetAssetRevisionHistoryAsync(
            assetId, MaximumAssetHistory + 1, cancellationToken).ConfigureAwait(false);
        if (history.Count == 0)
        {
            throw new InvalidDataException("内容已不存在或无法读取，未保存修改。");
        }
        if (history.Count > MaximumAssetHistory)
        {
            throw new InvalidDataException("内容修订历史超过有界加载契约，未保存修改。");
        }
        if (history.Any(item => item.AssetId != assetId))
        {
            throw new InvalidDataException("内容修订历史包含错误的资产身份。");
        }
        if (history.Max(item => item.Revision) != expected)
        {
            throw new InvalidDataException("内容已被其他修改更新，请刷新后重新确认。");
        }
        int distinctRevisions = history.Select(item => item.Revision).Distinct().Count();
        if (distinctRevisions != history.Count)
        {
            throw new InvalidDataException("内容修订历史包含重复修订号。");
        }
        // Checked arithmetic makes an expected revision of int.MaxValue throw OverflowException
        // instead of wrapping to a negative revision.
        int next = checked(expected + 1);
        return new AssetWriteIdentity(assetId, next, now);
    }

    private DateTimeOffset UtcNow()
    {
        // Only a zero offset is accepted. A local-time clock throws InvalidOperationException,
        // which the create, import and delete paths turn into failure results.
        DateTimeOffset value = _utcNow();
        if (value.Offset != TimeSpan.Zero)
        {
            throw new InvalidOperationException("声音响应配置时钟必须返回 UTC。");
        }
        return value;
    }

    /// <summary>
    /// Maps the admission outcome to a user message. The specific problem states are checked first.
    /// The verified message needs both the Validated state and the Admitted admission, so any other
    /// combination reads as not approved for playback.
    /// </summary>
    private static string FormatAdmissionStatus(SoundResponseAssetAdmissionResult admission)
    {
        if (admission.State is SoundResponseAssetValidationState.Missing)
        {
            return "内容缺失，已安全关闭，需重新确认。";
        }
        if (admission.State is SoundResponseAssetValidationState.Changed)
        {
            return "内容已变化，需要重新确认。";
        }
        if (admission.State is SoundResponseAssetValidationState.Unreadable)
        {
            return "内容不可读，已安全关闭。";
        }
        if (admission.State is SoundResponseAssetValidationState.Unsupported)
        {
            return "内容格式不受支持，已安全关闭。";
        }
        if (admission.State is SoundResponseAssetValidationState.Deleted)
        {
            return "内容已从播放库删除。";
        }
        return admission.State is SoundResponseAssetValidationState.Validated
            && admission.Admission is SoundResponseAssetAdmission.Admitted
                ? "内容已验证。"
                : "内容未获准播放。";
    }

    /// <summary>
    /// Holds the id, revision and timestamp that every write request built from one resolution
    /// shares.
    /// </summary>
    private readonly record struct AssetWriteIdentity(Guid AssetId, int Revision, DateTimeOffset AddedAtUtc);
}
