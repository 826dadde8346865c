/*
 * Imports a bundled set of WAV sounds into the sound-response asset store from a pack directory
 * containing manifest.json. The manifest is read with a size cap and checked as a whole before
 * anything is imported. Each entry then either reuses an already validated stored asset with the
 * same SHA-256 fingerprint, or is imported as a managed copy whose stored fingerprint must match
 * the manifest. An imported copy that does not match is deleted again. I/O, access, data and
 * argument failures for a single entry become user-facing notices rather than ending the run. The
 * result carries the distinct asset identities and the notices.
 */
namespace ValdeNo.App.Wpf.SoundResponse;

using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Presentation.ViewModels;

public sealed class SoundResponseBundledAssetSeeder
{
    public const string ManifestFileName = "manifest.json";
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Validation accepts between 1 and 32 entries; more makes the whole manifest invalid.
    /// </summary>
    private const int MaximumAssets = 32;
    /// <summary>
    /// 256 * 1024 = 262144 bytes; the manifest length must be at least 1 byte and no more than
    /// this.
    /// </summary>
    private const long MaximumManifestBytes = 256 * 1024;
    private const int MaximumDisplayNameLength = 120;

    /// <summary>
    /// Case-insensitive binding lets keys such as "schemaVersion" or "assets" fill the Pascal-case
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly ISoundResponseAssetConfigurationService _assets;

    public SoundResponseBundledAssetSeeder(ISoundResponseAssetConfigurationService assets)
    {
        _assets = assets ?? throw new ArgumentNullException(nameof(assets));
    }

    public async ValueTask<SoundResponseBundledAssetSeedResult> SeedAsync(string packDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packDirectory);
        // An absolute root is needed so that ResolvePackFile can compare the prefix of each
        // resolved file path against it.
        var root = Path.GetFullPath(packDirectory);
        // A missing manifest, a size failure or a parse failure throws from here, and no entry is
        // processed.
        var manifest = await ReadManifestAsync(Path.Combine(root, ManifestFileName), cancellationToken)
            .ConfigureAwait(false);
        // Manifest-level problems throw before any import, so a bad manifest never adds partial
        // content.
        ValidateManifest(manifest);

        // The store snapshot is taken once. Manifest hashes are unique, so an asset imported
        // earlier in this loop cannot be needed for reuse later in it.
        var current = await _assets.GetLatestAsync(cancellationToken).ConfigureAwait(false);
        var identities = new List<string>(manifest.Assets.Count);
        var notices = new List<string>();
        foreach (var item in manifest.Assets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The pack file is resolved even when a stored copy will be reused. A missing file
                // or a reparse point still turns the entry into a notice.
                var filePath = ResolvePackFile(root, item.FileName);
                // Only Validated assets are reused, and fingerprints are compared
                // case-insensitively, so "ABC…" and "abc…" count as the same content.
                var existing = current.FirstOrDefault(candidate =>
                    candidate.ValidationState == SoundResponseAssetValidationState.Validated &&
                    string.Equals(candidate.ContentFingerprint, item.Sha256, StringComparison.OrdinalIgnoreCase));
                if (existing is not null)
                {
                    identities.Add(existing.AssetIdentity.ToString());
                    continue;
                }

                var imported = await _assets.ImportManagedCopyAsync(
                        new SoundResponseFileAssetDraft(item.DisplayName, filePath, null, null, item.Sha256),
                        cancellationToken)
                    .ConfigureAwait(false);
                // A reported failure, or a success that returns no asset, becomes a notice. The
                // store's status text is sanitized, with a fixed fallback message.
                if (!imported.Succeeded || imported.Asset is null)
                {
                    notices.Add(
                        $"初始音频“{item.DisplayName}”未导入：{AudioFailurePresentation.SanitizeExternalFailure(imported.StatusText, "无法读取或导入，请检查本机存储后重试")}。");
                    continue;
                }

                var identity = SoundResponseAssetIdentity.FromAsset(imported.Asset);
                // The store's own fingerprint is checked against the manifest hash, so content
                // that differs from the manifest is not kept.
                if (!string.Equals(imported.Asset.ContentFingerprint, item.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // If deletion fails, the thrown InvalidDataException is caught below and
                    // becomes a notice, and the loop moves on to the next entry.
                    var deleted = await _assets.DeleteAsync(identity, cancellationToken).ConfigureAwait(false);
                    if (!deleted.Succeeded)
                    {
                        throw new InvalidDataException(
                            $"初始音频“{item.DisplayName}”与签名清单不一致，且无法安全隔离导入内容：{deleted.StatusText}");
                    }

                    notices.Add($"初始音频“{item.DisplayName}”校验失败，未加入任何规则。");
                    continue;
                }

                identities.Add(identity.ToString());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                  or InvalidDataException or ArgumentException)
            {
                notices.Add(
                    $"初始音频“{item.DisplayName}”不可用：{AudioFailurePresentation.Describe(exception, "无法读取或导入，请检查本机存储后重试")}。");
            }
        }

        // Distinct with ordinal comparison drops repeated identity strings and keeps the
        // first-seen order.
        return new SoundResponseBundledAssetSeedResult(
            Array.AsReadOnly(identities.Distinct(StringComparer.Ordinal).ToArray()),
            Array.AsReadOnly(notices.ToArray()));
    }

    private static async ValueTask<SoundResponseBundledAssetManifest> ReadManifestAsync(string manifestPath,
        CancellationToken cancellationToken)
    {
        // FileMode.Open throws FileNotFoundException, an IOException, when the manifest does not
        // exist. SeedAsync does not catch this.
        await using var stream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            16 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (stream.Length <= 0 || stream.Length > MaximumManifestBytes)
        {
            throw new InvalidDataException("初始音频清单为空或超过大小上限。");
        }

        try
        {
            var manifest = await JsonSerializer
                .DeserializeAsync<SoundResponseBundledAssetManifest>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // JSON that is a literal null deserializes to null and is reported as unparsable.
            return manifest ?? throw new InvalidDataException("初始音频清单无法解析。");
        }
        catch (JsonException exception)
        {
            // JSON syntax errors are rethrown as InvalidDataException so that callers handle one
            // exception type for bad manifests.
            throw new InvalidDataException("初始音频清单无法解析。", exception);
        }
    }

    private static void ValidateManifest(SoundResponseBundledAssetManifest manifest)
    {
        if (manifest.SchemaVersion != CurrentSchemaVersion)
        {
            throw new InvalidDataException("初始音频清单版本不受支持。");
        }

        if (manifest.Assets.Count is < 1 or > MaximumAssets)
        {
            throw new InvalidDataException("初始音频清单的项目数量无效。");
        }

        var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in manifest.Assets)
        {
            // These checks throw ArgumentException. Because validation runs outside the per-entry
            // try, they fail the whole manifest.
            ArgumentException.ThrowIfNullOrWhiteSpace(item.FileName);
            ArgumentException.ThrowIfNullOrWhiteSpace(item.DisplayName);
            ArgumentException.ThrowIfNullOrWhiteSpace(item.Sha256);
            // A name must be its own file-name component, so "sub/a.wav" or "../a.wav" is
            // rejected. The extension is checked case-insensitively, so "A.WAV" passes.
            if (!string.Equals(item.FileName, Path.GetFileName(item.FileName), StringComparison.Ordinal) ||
                !string.Equals(Path.GetExtension(item.FileName), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("初始音频清单只能引用清单目录内的 WAV 文件。");
            }

            if (item.DisplayName.Length > MaximumDisplayNameLength)
            {
                throw new InvalidDataException("初始音频显示名称过长。");
            }

            // A SHA-256 digest in hex is 32 bytes × 2 = 64 characters, and every character must be
            // 0-9, a-f or A-F.
            if (item.Sha256.Length != 64 || item.Sha256.Any(value => !Uri.IsHexDigit(value)))
            {
                throw new InvalidDataException("初始音频清单包含无效 SHA-256。");
            }

            // HashSet.Add returns false on a repeat. The sets use ignore-case comparers, so
            // "a.wav" and "A.wav" count as duplicates.
            if (!fileNames.Add(item.FileName) || !hashes.Add(item.Sha256))
            {
                throw new InvalidDataException("初始音频清单包含重复文件或重复内容。");
            }
        }
    }

    private static string ResolvePackFile(string root, string fileName)
    {
        // GetFullPath collapses segments such as "..", and only then is the prefix compared.
        var fullPath = Path.GetFullPath(Path.Combine(root, fileName));
        // The trailing separator keeps a sibling directory from matching. With root "C:\pack", the
        // prefix "C:\pack\" rejects "C:\packs\a.wav".
        var rootPrefix = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("初始音频路径超出受控资源目录。");
        }

        // File.GetAttributes also throws for a missing path. That exception is caught in SeedAsync
        // and turned into a notice.
        RejectReparsePoint(root);
        RejectReparsePoint(fullPath);
        return fullPath;
    }

    private static void RejectReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("初始音频资源路径不能经过符号链接或重解析点。");
        }
    }
}

/// <summary>
/// AssetIdentities holds the identity strings usable for the seeded sounds, and Notices holds the
/// per-entry messages for the user.
/// </summary>
public sealed record SoundResponseBundledAssetSeedResult(
    IReadOnlyList<string> AssetIdentities,
    IReadOnlyList<string> Notices);

public sealed class SoundResponseBundledAssetManifest
{
    public int SchemaVersion { get; init; }
    /// <summary>
    /// Assets defaults to an empty collection, so a manifest without an assets key fails the count
    /// check rather than producing null.
    /// </summary>
    public Collection<SoundResponseBundledAssetManifestItem> Assets { get; init; } = new();
}
