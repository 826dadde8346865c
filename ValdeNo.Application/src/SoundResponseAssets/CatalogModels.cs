/*
 * Immutable records carry sound-response asset data between generation and the staff-facing
 * catalog. One is a draft specifying how an asset is generated, one is a catalog row with
 * identity, storage mode and validation state, and one is a save result built only through its two
 * factory methods.
 */
namespace ValdeNo.Application.SoundResponseAssets;

/// <summary>表示创建一份内部响应素材所需的确定生成规格。</summary>
public sealed record SoundResponseGeneratedAssetDraft(
    string DisplayName,
    string Kind,
    ulong Seed,
    int SampleRate,
    int Channels,
    TimeSpan Duration,
    Guid? ExistingAssetId = null,
    int? ExpectedRevision = null);

/// <summary>描述 SoundResponses 目录行显式携带的真实素材身份、存储模式和状态。</summary>
public sealed record SoundResponseAssetCatalogItem(
    SoundResponseAssetIdentity AssetIdentity,
    string DisplayName,
    SoundResponseAssetStorageMode StorageMode,
    string ContentFingerprint,
    SoundResponseAssetValidationState ValidationState,
    SoundResponseAssetInspection? Inspection,
    string StatusText);

/// <summary>描述一次可保存内容生成或修订的员工侧展示结果。</summary>
public sealed record SoundResponseAssetConfigurationResult(
    bool Succeeded,
    SoundResponseAsset? Asset,
    SoundResponseAssetInspection? Inspection,
    string StatusText)
{
    /// <summary>生成内容修订已保存的成功结果。</summary>
    public static SoundResponseAssetConfigurationResult Success(
        SoundResponseAsset asset,
        SoundResponseAssetInspection inspection)
    {
        // A null asset throws ArgumentNullException before construction, so a successful result
        // never has a null Asset; inspection is not checked and may be null.
        return new SoundResponseAssetConfigurationResult(true, asset ?? throw new ArgumentNullException(nameof(asset)), inspection, "响应内容修订已追加保存。");
    }

    /// <summary>生成失败结果；状态文本为空时使用默认说明。</summary>
    public static SoundResponseAssetConfigurationResult Failure(string statusText)
    {
        // Null, empty or whitespace-only text, such as "  ", is replaced by the fixed default
        // message, so a failure's StatusText is never blank.
        return new SoundResponseAssetConfigurationResult(false, null, null, string.IsNullOrWhiteSpace(statusText) ? "响应内容未保存。" : statusText);
    }
}
