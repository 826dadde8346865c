/*
 * Builds an offline diagnostics package from a DiagnosticsSnapshot in two steps, keeping its
 * contents limited to a fixed set of non-identifying fields. CreatePreview turns the snapshot into
 * display rows, attaches the fixed included and excluded lists, and returns the SHA-256 of the
 * diagnostics JSON. ExportAsync later rebuilds that JSON from the preview's snapshot and writes
 * nothing unless the hash still matches. It then writes README.txt, diagnostics.json and
 * SHA256SUMS.txt into an uncompressed ZIP with fixed entry timestamps, inside a hidden partial
 * file next to the destination. It hashes the finished archive and only then moves it into place;
 * snapshots, payloads and archive paths pass DiagnosticsContentSafety checks first, and the
 * partial file is deleted, best effort, whenever publishing does not complete.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValdeNo.Application.Monitoring;

namespace ValdeNo.Application.Diagnostics;

/// <summary>
/// Holds no mutable state: every field is readonly and set once, so one instance can produce both
/// previews and exports.
/// </summary>
public sealed class DiagnosticsPackageService
{
    private const string ReadmePath = "README.txt";
    private const string DiagnosticsJsonPath = "diagnostics.json";
    private const string Sha256SumsPath = "SHA256SUMS.txt";
    /// <summary>
    /// ZIP entries store DOS-style times whose earliest representable date is 1 January 1980;
    /// pinning every entry to it keeps archive bytes independent of when export runs.
    /// </summary>
    private static readonly DateTimeOffset DeterministicZipTimestamp
        = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Without a BOM, the bytes hashed into SHA256SUMS.txt are exactly the text;
    /// throwOnInvalidBytes makes a string with an unpaired surrogate fail to encode instead of
    /// being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
    /// <summary>
    /// Written into both the README and diagnostics.json, so it is part of the bytes the preview
    /// hash covers.
    /// </summary>
    private readonly string _formatVersion = "valdeno-diagnostics/v1";

    /// <summary>
    /// Shown in the preview as a description of the package; these rows do not drive what
    /// CreateDiagnosticsJson writes.
    /// </summary>
    private readonly ImmutableArray<DiagnosticsPreviewItem> _includedItems =
    [
        new("应用与平台", "应用版本、Windows 版本、.NET 版本和处理器架构。"),
        new("本地结构状态", "SQLite schema 版本与当前高噪记录状态；不读取或复制数据库文件。"),
        new("设备与校准类别", "设备能力类别和校准状态，不含设备名称、端点 ID、容器 ID、硬件 ID 或指纹。"),
        new("存储容量状态", "正常、预警或阻止新音频写入等粗粒度状态，不含路径和文件清单。"),
        new("近期结构化问题计数", "最近七日系统空档/错误类别及计数；不含事件文本、详情、时间线或异常消息。"),
        new("运行时性能摘要", "可选的固定容量派生计数、p99/max 延迟、首个可见 dBA 和模型可用性；不含采样序列、设备标识或音频。"),
        new("生成信息与隐私边界", "生成 UTC、固定格式版本以及本包的排除项。")
    ];

    /// <summary>
    /// Preview-only list of content kinds the package leaves out; the README text and the
    /// privacyBoundary flags state the same boundary separately.
    /// </summary>
    private readonly ImmutableArray<string> _excludedItems =
    [
        "任何 WAV、PCM 或其他音频内容",
        "SQLite 数据库或数据库内容",
        "事件文本、备注、分类原始标签或分类原始分数",
        "用户路径、证据路径或文件清单",
        "端点 ID、容器 ID、硬件 ID、设备名称或设备指纹",
        "令牌、凭据、密钥、密码或异常详情"
    ];

    /// <summary>
    /// Entry names in the order ExportAsync writes them; SHA256SUMS.txt comes last because it is
    /// built from the hashes of the two earlier entries.
    /// </summary>
    private readonly ImmutableArray<string> _archiveEntries =
    [
        ReadmePath,
        DiagnosticsJsonPath,
        Sha256SumsPath
    ];

    /// <summary>
    /// Validates the snapshot and builds the same JSON bytes ExportAsync will rebuild. It returns
    /// their uppercase hex SHA-256 (64 characters) with the display rows; that hash is the token
    /// ExportAsync compares, tying an export to exactly this serialized content.
    /// </summary>
    public DiagnosticsPreview CreatePreview(DiagnosticsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        DiagnosticsContentSafety.EnsureSnapshotIsSafe(snapshot);

        var diagnosticsJson = CreateDiagnosticsJson(snapshot);
        // Runs on the final JSON bytes, so a hash is only ever issued for a payload that passed
        // this check.
        DiagnosticsContentSafety.EnsurePayloadIsSafe(diagnosticsJson);
        return new DiagnosticsPreview(
            snapshot,
            CreatePreviewValues(snapshot),
            _includedItems,
            _excludedItems,
            _archiveEntries,
            Convert.ToHexString(SHA256.HashData(diagnosticsJson)));
    }

    /// <summary>
    /// Produces the preview rows in a fixed order, ending with the generation time. The performance
    /// rows are a subset of the JSON: they show only p99 upper bounds, first dBA and the model
    /// fields, while the JSON also carries maxima, sample and bucket counts and first-dBA
    /// latencies.
    /// </summary>
    private static ImmutableArray<DiagnosticsPreviewValue> CreatePreviewValues(DiagnosticsSnapshot snapshot)
    {
        var values = ImmutableArray.CreateBuilder<DiagnosticsPreviewValue>();
        values.Add(new DiagnosticsPreviewValue("应用版本", snapshot.Platform.ApplicationVersion));
        values.Add(new DiagnosticsPreviewValue("Windows 版本",
            snapshot.Platform.OperatingSystemVersion));
        values.Add(new DiagnosticsPreviewValue(".NET 版本", snapshot.Platform.DotNetVersion));
        values.Add(new DiagnosticsPreviewValue("进程架构",
            snapshot.Platform.ProcessArchitecture.ToString()));
        values.Add(new DiagnosticsPreviewValue("操作系统架构",
            snapshot.Platform.OperatingSystemArchitecture.ToString()));
        values.Add(new DiagnosticsPreviewValue("Schema 版本",
            snapshot.SchemaVersion.ToString(CultureInfo.InvariantCulture)));
        values.Add(new DiagnosticsPreviewValue("高噪记录状态",
            DescribeRuntimeState(snapshot.RuntimeState)));
        values.Add(new DiagnosticsPreviewValue("设备能力类别",
            snapshot.DeviceCapabilityCategory.ToString()));
        values.Add(new DiagnosticsPreviewValue("校准状态", snapshot.CalibrationStatus.ToString()));
        values.Add(new DiagnosticsPreviewValue("存储容量状态", snapshot.StorageCapacityStatus.ToString()));
        // Fixed literal matching the JSON window field; nothing here filters the counts by date.
        values.Add(new DiagnosticsPreviewValue("近期问题统计窗口", "LastSevenDays"));
        // Adds one row per issue category, with the category appended to the label; an empty
        // collection adds no rows.
        foreach (var issueCount in snapshot.RecentSystemIssueCounts)
        {
            values.Add(new DiagnosticsPreviewValue(
                "近期问题类别：" + issueCount.Category,
                issueCount.Count.ToString(CultureInfo.InvariantCulture)));
        }

        var performance = snapshot.RuntimePerformance;
        // Without performance data, all six performance rows are omitted rather than shown as
        // NotObserved.
        if (performance is not null)
        {
            values.Add(new DiagnosticsPreviewValue("性能：回调 p99 upper-bound ms",
                FormatDurationMilliseconds(performance.CaptureCallbackDuration.P99UpperBound)));
            values.Add(new DiagnosticsPreviewValue("性能：分析延迟 p99 upper-bound ms",
                FormatDurationMilliseconds(performance.AnalysisLatency.P99UpperBound)));
            values.Add(new DiagnosticsPreviewValue("性能：显示延迟 p99 upper-bound ms",
                FormatDurationMilliseconds(performance.DisplayLatency.P99UpperBound)));
            values.Add(new DiagnosticsPreviewValue("性能：首个可见 dBA",
                FormatNullableDouble(performance.FirstDba)));
            values.Add(new DiagnosticsPreviewValue("性能：模型状态",
                performance.ModelStatus.ToString()));
            values.Add(new DiagnosticsPreviewValue("性能：模型不可用原因",
                performance.ModelUnavailableReason.ToString()));
        }
        // Round-trip "O" format with invariant culture, the same call used for generatedAtUtc in
        // the JSON, so the shown value matches the packaged one.
        values.Add(new DiagnosticsPreviewValue("生成 UTC",
            snapshot.GeneratedAtUtc.ToString("O", CultureInfo.InvariantCulture)));
        return values.ToImmutable();
    }

    /// <summary>
    /// Maps the four named states to localized labels; any other numeric value throws and makes
    /// CreatePreview fail, whereas the JSON side writes RuntimeState.ToString() and does not throw.
    /// </summary>
    private static string DescribeRuntimeState(DiagnosticsRuntimeState state) => state switch
    {
        DiagnosticsRuntimeState.Monitoring => "记录中",
        DiagnosticsRuntimeState.Paused => "已暂停",
        DiagnosticsRuntimeState.Stopped => "已停止",
        DiagnosticsRuntimeState.Unknown => "未知",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state,
            "Unknown high-noise record state.")
    };

    /// <summary>
    /// Steps run in order: argument and cancellation checks, snapshot safety, destination checks,
    /// regenerating and comparing the JSON hash, then writing. Nothing touches disk before the hash
    /// matches. It returns the destination, archive hash, byte length, the two hashed entries and
    /// the preview's generation time.
    /// </summary>
    public async ValueTask<DiagnosticsPackageResult> ExportAsync(DiagnosticsPackageRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        DiagnosticsContentSafety.EnsureSnapshotIsSafe(request.Preview.Snapshot);
        // Fails early if the parent directory is missing or the target exists; File.Move below
        // repeats the existence rule by refusing to overwrite.
        EnsureDestinationCanBeCreated(request.DestinationPath);

        var diagnosticsJson = CreateDiagnosticsJson(request.Preview.Snapshot);
        DiagnosticsContentSafety.EnsurePayloadIsSafe(diagnosticsJson);
        var regeneratedHash = Convert.ToHexString(SHA256.HashData(diagnosticsJson));
        // Both hex strings decode to byte arrays that are compared in constant time. FromHexString
        // throws FormatException on invalid hex, and arrays of different lengths compare unequal.
        // A mismatch means the snapshot now serializes differently from what the user previewed.
        if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(request.Preview.DiagnosticsJsonSha256),
                Convert.FromHexString(regeneratedHash)))
        {
            throw new InvalidOperationException(
                "离线诊断预览已失效；为避免输出未经预览的内容，本次不会生成 ZIP。");
        }

        // The partial file sits in the destination directory under a hidden, GUID-bearing name, so
        // publishing is a rename within one directory rather than a copy.
        var partialPath = CreatePartialPath(request.DestinationPath);
        // Records whether the move succeeded; the finally block deletes the partial file only
        // while this is false.
        var published = false;
        var packageByteLength = 0L;
        var packageSha256 = string.Empty;
        var files = ImmutableArray.CreateBuilder<DiagnosticsPackageFile>();
        try
        {
            // CreateNew fails if the partial name was taken between CreatePartialPath's check and
            // here. ReadWrite access is needed because the same stream is read back for hashing.
            await using (var partialStream = new FileStream(partialPath, FileMode.CreateNew,
                FileAccess.ReadWrite, FileShare.None, bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                // leaveOpen keeps the file stream alive after the archive is disposed. Disposing
                // the archive writes the central directory, so the stream must outlive it for the
                // length and hash below to cover the complete ZIP.
                using (var archive = new ZipArchive(partialStream, ZipArchiveMode.Create,
                    leaveOpen: true))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    files.Add(await WriteTextEntryAsync(archive, ReadmePath, CreateReadme(),
                        cancellationToken).ConfigureAwait(false));
                    cancellationToken.ThrowIfCancellationRequested();
                    files.Add(await WriteBytesEntryAsync(archive, DiagnosticsJsonPath,
                        diagnosticsJson, cancellationToken).ConfigureAwait(false));
                    cancellationToken.ThrowIfCancellationRequested();
                    // The sums entry's own descriptor is discarded, so the result lists only
                    // README.txt and diagnostics.json, matching the README's statement that the
                    // manifest excludes itself.
                    await WriteTextEntryAsync(archive, Sha256SumsPath, CreateSha256Sums(files),
                        cancellationToken).ConfigureAwait(false);
                }

                // Flush, length and hash run after the archive block closes, so they cover the
                // finished archive; rewinding to 0 is required because writing left the position
                // at the end.
                await partialStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                packageByteLength = partialStream.Length;
                partialStream.Position = 0;
                var hash = await SHA256.HashDataAsync(partialStream, cancellationToken)
                    .ConfigureAwait(false);
                packageSha256 = Convert.ToHexString(hash);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // With overwrite false, the move fails if a file appeared at the destination after the
            // earlier check; that exception leaves published false, so the partial file is cleaned
            // up.
            File.Move(partialPath, request.DestinationPath, overwrite: false);
            published = true;
            return new DiagnosticsPackageResult(request.DestinationPath, packageSha256,
                packageByteLength, files.ToImmutable(), request.Preview.GeneratedAtUtc);
        }
        finally
        {
            // Runs for exceptions and cancellation anywhere inside the try, including before the
            // file exists; TryDeletePartialFile tolerates a missing file.
            if (!published)
            {
                TryDeletePartialFile(partialPath);
            }
        }
    }

    /// <summary>
    /// Checks the string, encodes it as BOM-less UTF-8, then delegates so text entries get the same
    /// path and payload checks and hashing as byte entries.
    /// </summary>
    private static async ValueTask<DiagnosticsPackageFile> WriteTextEntryAsync(ZipArchive archive,
        string archivePath, string content, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        DiagnosticsContentSafety.EnsurePayloadIsSafe(content);
        var bytes = Utf8WithoutBom.GetBytes(content);
        return await WriteBytesEntryAsync(archive, archivePath, bytes, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the entry uncompressed with the fixed timestamp. It returns the path, byte length and
    /// uppercase hex SHA-256 of exactly the bytes written.
    /// </summary>
    private static async ValueTask<DiagnosticsPackageFile> WriteBytesEntryAsync(ZipArchive archive,
        string archivePath, byte[] content, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentNullException.ThrowIfNull(content);
        DiagnosticsContentSafety.EnsureArchivePathIsSafe(archivePath);
        DiagnosticsContentSafety.EnsurePayloadIsSafe(content);

        var entry = archive.CreateEntry(archivePath, CompressionLevel.NoCompression);
        entry.LastWriteTime = DeterministicZipTimestamp;
        // A Create-mode archive allows only one open entry at a time, so this stream must be
        // disposed before the next CreateEntry; await using ends it when the method returns.
        await using var destination = entry.Open();
        await destination.WriteAsync(content, cancellationToken).ConfigureAwait(false);
        var sha256 = Convert.ToHexString(SHA256.HashData(content));
        return new DiagnosticsPackageFile(archivePath, content.Length, sha256);
    }

    /// <summary>
    /// Built from literals plus the format version; it passes the same payload check in
    /// WriteTextEntryAsync as any other entry.
    /// </summary>
    private string CreateReadme() =>
        "ValdeNo 离线诊断包\n格式版本：" + _formatVersion + "\n\n" +
        "用途与隐私边界\n" +
        "- 本包只能由用户主动创建，并应先在应用内预览允许内容。\n" +
        "- 本包仅用于排查本机软件状态；不是专业声学测量、法定计量、执法、违法或责任认定结论。\n" +
        "- 本包绝不包含 WAV、PCM 或其他音频；绝不包含 SQLite 数据库或数据库内容。\n" +
        "- 本包绝不包含事件文本、备注、分类原始标签、分类原始分数、用户路径、证据路径或文件清单。\n" +
        "- 本包绝不包含设备名称、端点 ID、容器 ID、硬件 ID、设备指纹、令牌、凭据、密钥、密码或异常详情。\n\n" +
        "内容\n" +
        "- diagnostics.json：仅含允许清单中的应用/平台版本、schema、运行状态、设备能力类别、校准状态、存储容量状态、最近七日结构化问题计数、可选运行时性能摘要、隐私边界和生成 UTC。\n" +
        "- SHA256SUMS.txt：diagnostics.json 与 README.txt 的 SHA-256；清单不包含自身。\n";

    /// <summary>
    /// Writes the snapshot as indented JSON in a fixed property order, with enums written as their
    /// names via ToString. Output depends only on the snapshot and the format version, which lets
    /// ExportAsync reproduce the preview hash byte for byte. Renaming or reordering properties
    /// changes every hash but stays consistent between preview and export.
    /// </summary>
    private byte[] CreateDiagnosticsJson(DiagnosticsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using var memory = new MemoryStream();
        // The writer is disposed in this inner block so its buffered output is flushed into memory
        // before ToArray reads it; reading inside the block could return truncated JSON.
        using (var writer = new Utf8JsonWriter(memory, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("formatVersion", _formatVersion);
            writer.WriteString("generatedAtUtc",
                snapshot.GeneratedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteStartObject("application");
            writer.WriteString("version", snapshot.Platform.ApplicationVersion);
            writer.WriteString("operatingSystemVersion", snapshot.Platform.OperatingSystemVersion);
            writer.WriteString("dotNetVersion", snapshot.Platform.DotNetVersion);
            writer.WriteString("processArchitecture", snapshot.Platform.ProcessArchitecture.ToString());
            writer.WriteString("operatingSystemArchitecture",
                snapshot.Platform.OperatingSystemArchitecture.ToString());
            writer.WriteEndObject();
            writer.WriteStartObject("monitoring");
            writer.WriteNumber("schemaVersion", snapshot.SchemaVersion);
            writer.WriteString("runtimeState", snapshot.RuntimeState.ToString());
            writer.WriteString("deviceCapabilityCategory", snapshot.DeviceCapabilityCategory.ToString());
            writer.WriteString("calibrationStatus", snapshot.CalibrationStatus.ToString());
            writer.WriteEndObject();
            writer.WriteStartObject("storage");
            writer.WriteString("capacityStatus", snapshot.StorageCapacityStatus.ToString());
            writer.WriteEndObject();
            writer.WriteStartObject("recentSystemIssues");
            writer.WriteString("window", "LastSevenDays");
            writer.WriteStartArray("counts");
            foreach (var issueCount in snapshot.RecentSystemIssueCounts)
            {
                writer.WriteStartObject();
                writer.WriteString("category", issueCount.Category.ToString());
                writer.WriteNumber("count", issueCount.Count);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
            var performance = snapshot.RuntimePerformance;
            // Without performance data, the performanceSummary object is omitted entirely rather
            // than written as null.
            if (performance is not null)
            {
                writer.WriteStartObject("performanceSummary");
                WriteDurationSummary(writer, "captureCallbackDuration",
                    performance.CaptureCallbackDuration);
                WriteDurationSummary(writer, "analysisLatency", performance.AnalysisLatency);
                WriteDurationSummary(writer, "displayLatency", performance.DisplayLatency);
                WriteNullableDouble(writer, "firstVisibleDba", performance.FirstDba);
                WriteNullableMilliseconds(writer, "firstVisibleDbaDisplayLatencyMs",
                    performance.FirstDbaDisplayLatency);
                WriteNullableMilliseconds(writer, "firstVisibleDbaAttemptToDisplayLatencyMs",
                    performance.FirstDbaAttemptToDisplayLatency);
                writer.WriteString("modelStatus", performance.ModelStatus.ToString());
                writer.WriteString("modelUnavailableReason",
                    performance.ModelUnavailableReason.ToString());
                writer.WriteEndObject();
            }

            // Constant false flags, not derived from the snapshot.
            writer.WriteStartObject("privacyBoundary");
            writer.WriteBoolean("audioIncluded", false);
            writer.WriteBoolean("sqliteDatabaseIncluded", false);
            writer.WriteBoolean("eventTextIncluded", false);
            writer.WriteBoolean("classificationRawLabelsIncluded", false);
            writer.WriteBoolean("userPathsIncluded", false);
            writer.WriteBoolean("endpointOrContainerIdentifiersIncluded", false);
            writer.WriteBoolean("deviceNamesIncluded", false);
            writer.WriteBoolean("evidencePathsIncluded", false);
            writer.WriteBoolean("credentialsIncluded", false);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Missing p99 or maximum bounds become JSON null rather than being omitted, so every duration
    /// summary has the same six properties.
    /// </summary>
    private static void WriteDurationSummary(Utf8JsonWriter writer, string propertyName,
        RuntimeDurationSnapshot duration)
    {
        writer.WriteStartObject(propertyName);
        writer.WriteBoolean("observed", duration.Observed);
        writer.WriteNumber("nonEmptyBucketCount", duration.NonEmptyBucketCount);
        writer.WriteNumber("totalSampleCount", duration.TotalSampleCount);
        writer.WriteNumber("bucketCount", duration.BucketCount);
        WriteNullableMilliseconds(writer, "p99UpperBoundMs", duration.P99UpperBound);
        WriteNullableMilliseconds(writer, "maximumUpperBoundMs", duration.MaximumUpperBound);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes TotalMilliseconds as a JSON number, so a 1.5 ms TimeSpan becomes 1.5; null writes an
    /// explicit null.
    /// </summary>
    private static void WriteNullableMilliseconds(Utf8JsonWriter writer, string propertyName,
        TimeSpan? value)
    {
        if (value is { } duration)
        {
            writer.WriteNumber(propertyName, duration.TotalMilliseconds);
            return;
        }

        writer.WriteNull(propertyName);
    }

    private static void WriteNullableDouble(Utf8JsonWriter writer, string propertyName, double? value)
    {
        if (value is { } number)
        {
            writer.WriteNumber(propertyName, number);
            return;
        }

        writer.WriteNull(propertyName);
    }

    /// <summary>
    /// Formats with at most three decimals and no trailing zeros: 12.34567 ms gives "12.346" and 4
    /// ms gives "4"; null becomes the literal NotObserved.
    /// </summary>
    private static string FormatDurationMilliseconds(TimeSpan? value) => value is { } duration
        ? duration.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture)
        : "NotObserved";

    private static string FormatNullableDouble(double? value) => value is { } number
        ? number.ToString("0.###", CultureInfo.InvariantCulture)
        : "NotObserved";

    /// <summary>
    /// Writes one line per entry in sha256sum style: the hash, two spaces, the path and a LF.
    /// Hashes are uppercase hex from Convert.ToHexString, and paths are checked again because they
    /// become entry text.
    /// </summary>
    private static string CreateSha256Sums(ImmutableArray<DiagnosticsPackageFile>.Builder files)
    {
        var builder = new StringBuilder();
        foreach (var file in files)
        {
            DiagnosticsContentSafety.EnsureArchivePathIsSafe(file.ArchivePath);
            builder.Append(file.Sha256).Append("  ").Append(file.ArchivePath).Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// A bare file name such as report.zip has an empty parent and is rejected, as is a path whose
    /// directory does not exist; directories are never created here.
    /// </summary>
    private static void EnsureDestinationCanBeCreated(string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var parent = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent))
        {
            throw new DirectoryNotFoundException(
                "离线诊断 ZIP 的保存目录不存在；应用不会自动创建目录。");
        }

        if (File.Exists(destinationPath))
        {
            throw new IOException("离线诊断 ZIP 的目标文件已存在；不会覆盖已有文件。");
        }
    }

    /// <summary>
    /// Builds ".{fileName}.{32 hex digits}.partial" in the destination directory, so report.zip
    /// gives ".report.zip.&lt;guid&gt;.partial". It tries up to 32 fresh GUIDs and throws
    /// IOException if every candidate already exists.
    /// </summary>
    private static string CreatePartialPath(string destinationPath)
    {
        var directory = Path.GetDirectoryName(destinationPath);
        var fileName = Path.GetFileName(destinationPath);
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
        {
            throw new InvalidOperationException("无法在所选目录中创建离线诊断 ZIP 的临时文件。");
        }

        for (var attempt = 0; attempt < 32; attempt++)
        {
            var partialPath = Path.Combine(
                directory,
                $".{fileName}.{Guid.NewGuid():N}.partial");
            if (!File.Exists(partialPath))
            {
                return partialPath;
            }
        }

        throw new IOException("无法创建唯一的离线诊断 ZIP 临时文件。");
    }

    /// <summary>
    /// Swallows only IO and access errors, so a locked partial file can be left behind; other
    /// exception types still propagate out of the finally block.
    /// </summary>
    private static void TryDeletePartialFile(string partialPath)
    {
        try
        {
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Cleanup is best-effort.
        }
    }
}
