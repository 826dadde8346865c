/*
 * Turns sound-response asset catalog entries into display text for a playback library. A label
 * mapper adjusts classification names, and a record pairs a full path with a display name. An item
 * wrapper reads every value from its catalog entry and formats duration and audio format from the
 * entry's inspection data, using fixed texts when that data is absent. A subclass represents an
 * asset that cannot be found, building a placeholder catalog entry and replacing all texts with
 * fixed wording.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using ValdeNo.Application.SoundResponseAssets;

namespace ValdeNo.Presentation.ViewModels;

internal static class SoundClassificationDisplayLabel
{
    private const string CatalogSilenceLabel = "静音";
    private const string UserNoiseLabel = "杂音";

    /// <summary>
    /// Exact ordinal match: only the catalog silence label is replaced with the user noise label,
    /// and any other label is returned unchanged.
    /// </summary>
    public static string ForUser(string classificationLabel) =>
        string.Equals(classificationLabel, CatalogSilenceLabel, StringComparison.Ordinal)
            ? UserNoiseLabel
            : classificationLabel;
}

public sealed record SoundResponseLocalAssetSelection(
    string FullPath,
    string DisplayName);

public class SoundResponsePlaybackLibraryItemViewModel
{
    public SoundResponsePlaybackLibraryItemViewModel(
        SoundResponseAssetCatalogItem source)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
    }

    internal SoundResponseAssetCatalogItem Source { get; }

    public virtual SoundResponseAssetIdentity AssetIdentity => Source.AssetIdentity;

    public virtual string DisplayName => Source.DisplayName;

    public virtual SoundResponseAssetValidationState ValidationState => Source.ValidationState;

    /// <summary>
    /// Catalog text is shown as is only for available assets. Otherwise it goes through
    /// AudioFailurePresentation.SanitizeExternalFailure together with a fallback message.
    /// </summary>
    public virtual string StatusText =>
        IsValidated
            ? Source.StatusText
            : AudioFailurePresentation.SanitizeExternalFailure(
                Source.StatusText,
                "这个响应声音当前不可用，请重新导入后再保存规则",
                "StatusText");

    public virtual bool IsValidated =>
        ValidationState == SoundResponseAssetValidationState.Available;

    public virtual string DurationText
    {
        get
        {
            var inspection = Source.Inspection;
            return inspection is null
                ? "时长不可用"
                : FormatDuration(inspection.Duration);
        }
    }

    public virtual string FormatText
    {
        get
        {
            var inspection = Source.Inspection;
            return inspection is null
                ? "格式不可用"
                : $"{DescribeContainer(inspection.ContainerFormat)} · " +
                  $"{inspection.SampleRate / 1_000d:0.#} kHz · " +
                  $"{inspection.Channels} 声道 · " +
                  DescribeSampleFormat(inspection.SampleFormat);
        }
    }

    public virtual string DetailText => DurationText;

    private static string DescribeContainer(
        SoundResponseAssetContainerFormat format) =>
        format switch
        {
            SoundResponseAssetContainerFormat.PcmWav => "PCM WAV",
            SoundResponseAssetContainerFormat.GeneratedAudio => "生成音频",
            _ => "未知格式"
        };

    private static string DescribeSampleFormat(
        SoundResponseAssetSampleFormat format) =>
        format switch
        {
            SoundResponseAssetSampleFormat.Pcm8 => "8-bit PCM",
            SoundResponseAssetSampleFormat.Pcm16 => "16-bit PCM",
            SoundResponseAssetSampleFormat.Pcm24 => "24-bit PCM",
            SoundResponseAssetSampleFormat.Pcm32 => "32-bit PCM",
            SoundResponseAssetSampleFormat.Float32 => "32-bit Float",
            _ => "未知采样"
        };

    /// <summary>
    /// 3725 s → "1:02:05", 90 s → "1:30", 2.5 s → "2.5" followed by the seconds unit.
    /// </summary>
    private static string FormatDuration(TimeSpan duration) =>
        duration.TotalHours >= 1
            ? duration.ToString("h\\:mm\\:ss", CultureInfo.InvariantCulture)
            : duration.TotalMinutes >= 1
                ? duration.ToString("m\\:ss", CultureInfo.InvariantCulture)
                : $"{duration.TotalSeconds:0.###} 秒";
}

public sealed class SoundResponseUnavailablePlaybackLibraryItemViewModel
    : SoundResponsePlaybackLibraryItemViewModel
{
    public SoundResponseUnavailablePlaybackLibraryItemViewModel(string assetIdentity)
        : base(CreatePlaceholder(assetIdentity))
    {
        // The given identity string is kept for display, because the base AssetIdentity comes from
        // the fixed placeholder.
        IdentityText = assetIdentity;
    }

    public string IdentityText { get; }

    public override string DisplayName => "音频不可用";

    public override string StatusText => "文件找不到了，可以移除";

    public override bool IsValidated => false;

    public override string DurationText => "时长不可用";

    public override string FormatText => "格式不可用";

    public override string DetailText => FormatText + " · " + DurationText;

    /// <summary>
    /// Every unavailable item shares the same fixed AssetIdentity, Missing validation state and
    /// null inspection; only IdentityText tells them apart.
    /// </summary>
    private static SoundResponseAssetCatalogItem CreatePlaceholder(string assetIdentity) =>
        new(
            new SoundResponseAssetIdentity(
                Guid.Parse("00000000-0000-0000-0000-000000000001"),
                1),
            assetIdentity,
            SoundResponseAssetStorageMode.ExternalOriginal,
            string.Empty,
            SoundResponseAssetValidationState.Missing,
            Inspection: null,
            "内容当前不可用。");
}
