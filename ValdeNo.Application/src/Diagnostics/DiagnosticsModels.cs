using System.Collections.Immutable;
using ValdeNo.Application.Monitoring;

namespace ValdeNo.Application.Diagnostics;

/// <summary>
/// Describes the non-sensitive build and platform identity used by an offline diagnostics package.
/// </summary>
public sealed record DiagnosticsPlatformInfo(
    string ApplicationVersion,
    string OperatingSystemVersion,
    string DotNetVersion,
    DiagnosticsArchitecture ProcessArchitecture,
    DiagnosticsArchitecture OperatingSystemArchitecture);

/// <summary>
/// Carries the finite, privacy-bounded diagnostic state used to preview and build offline packages.
/// </summary>
/// <remarks>
/// The snapshot deliberately stores categories and aggregate counts instead of operating-system
/// messages, absolute paths, stack traces, audio data or analysis results.
/// </remarks>
public sealed class DiagnosticsSnapshot
{
    /// <summary>Initializes a new diagnostics snapshot.</summary>
    public DiagnosticsSnapshot(
        DiagnosticsPlatformInfo platform,
        int schemaVersion,
        DiagnosticsRuntimeState runtimeState,
        DiagnosticsDeviceCapabilityCategory deviceCapabilityCategory,
        DiagnosticsCalibrationStatus calibrationStatus,
        DiagnosticsStorageCapacityStatus storageCapacityStatus,
        IEnumerable<DiagnosticsSystemIssueCount> recentSystemIssueCounts,
        DateTimeOffset generatedAtUtc,
        RuntimePerformanceSnapshot? runtimePerformance = null)
    {
        ArgumentNullException.ThrowIfNull(platform);
        // Zero and negative versions are rejected; any positive value is accepted without an upper
        // bound.
        if (schemaVersion <= 0) { throw new ArgumentOutOfRangeException(nameof(schemaVersion), schemaVersion, "The diagnostics schema version must be positive."); }
        Platform = platform;
        SchemaVersion = schemaVersion;
        RuntimeState = runtimeState;
        DeviceCapabilityCategory = deviceCapabilityCategory;
        CalibrationStatus = calibrationStatus;
        StorageCapacityStatus = storageCapacityStatus;
        // The issue counts are copied and validated here, so later changes to the caller's
        // sequence do not affect the snapshot.
        RecentSystemIssueCounts = NormalizeIssueCounts(recentSystemIssueCounts);
        GeneratedAtUtc = RequireUtc(generatedAtUtc, nameof(generatedAtUtc));
        RuntimePerformance = runtimePerformance;
    }

    /// <summary>Gets the non-sensitive build and platform identity.</summary>
    public DiagnosticsPlatformInfo Platform { get; }

    /// <summary>Gets the diagnostics data-contract version.</summary>
    public int SchemaVersion { get; }

    /// <summary>Gets a bounded runtime-state category.</summary>
    public DiagnosticsRuntimeState RuntimeState { get; }

    /// <summary>Gets a coarse media-device capability category.</summary>
    public DiagnosticsDeviceCapabilityCategory DeviceCapabilityCategory { get; }

    /// <summary>Gets whether built-in calibration calibration data exists without exposing the data.</summary>
    public DiagnosticsCalibrationStatus CalibrationStatus { get; }

    /// <summary>Gets the storage-capacity level for the local data directory without exposing the path.</summary>
    public DiagnosticsStorageCapacityStatus StorageCapacityStatus { get; }

    /// <summary>Gets recent bounded system-issue counts in deterministic category order.</summary>
    public ImmutableArray<DiagnosticsSystemIssueCount> RecentSystemIssueCounts { get; }

    /// <summary>Gets the UTC instant at which the snapshot was captured.</summary>
    public DateTimeOffset GeneratedAtUtc { get; }

    /// <summary>Gets the local, bounded runtime-performance observations included with the optional diagnostics package.</summary>
    public RuntimePerformanceSnapshot? RuntimePerformance { get; }

    private static ImmutableArray<DiagnosticsSystemIssueCount> NormalizeIssueCounts(
        IEnumerable<DiagnosticsSystemIssueCount>? issueCounts)
    {
        // A null sequence is treated as "no issues recorded" and yields an empty array, unlike a
        // null platform, which throws.
        if (issueCounts is null) { return []; }

        HashSet<DiagnosticsSystemIssueCategory> categories = [];
        ImmutableArray<DiagnosticsSystemIssueCount>.Builder counts = ImmutableArray.CreateBuilder<DiagnosticsSystemIssueCount>();
        foreach (DiagnosticsSystemIssueCount issueCount in issueCounts)
        {
            // A null element is reported against the collection parameter, because the element
            // itself has no parameter name.
            ArgumentNullException.ThrowIfNull(issueCount, nameof(issueCounts));
            // Enum.IsDefined rejects numeric values cast to the enum that have no named member, so
            // only known categories can reach the package.
            if (!Enum.IsDefined(issueCount.Category)) { throw new ArgumentOutOfRangeException(nameof(issueCounts), "An unknown diagnostics issue category was supplied."); }
            if (issueCount.Count < 0) { throw new ArgumentOutOfRangeException(nameof(issueCounts), "A diagnostics issue count cannot be negative."); }
            // HashSet.Add returns false for a category already seen, so a second entry for the
            // same category fails the whole snapshot instead of being summed or overwritten.
            if (!categories.Add(issueCount.Category)) { throw new ArgumentException("A diagnostics snapshot cannot contain the same issue category twice.", nameof(issueCounts)); }
            counts.Add(issueCount);
        }

        // Sorting by category makes the stored order independent of the caller's enumeration
        // order, so two snapshots with the same counts serialize identically. Duplicates were
        // already rejected, so the order is strict.
        return [.. counts.OrderBy(issueCount => issueCount.Category)];
    }

    private static DateTimeOffset RequireUtc(DateTimeOffset value, string parameterName)
    {
        // Only offset zero is accepted; a local time is rejected rather than converted, so a
        // caller cannot pass a wall-clock value by mistake. For example, 12:00+08:00 throws even
        // though it names the same instant as 04:00Z.
        if (value.Offset != TimeSpan.Zero) { throw new ArgumentException("A diagnostics snapshot timestamp must use UTC offset zero.", parameterName); }
        return value;
    }
}

/// <summary>
/// A reviewable, redaction-focused view of the exact diagnostics data that can be packaged.
/// </summary>
public sealed class DiagnosticsPreview
{
    /// <summary>
    /// The constructor is internal, so code outside this assembly can only obtain a preview from
    /// code in this assembly. That keeps the values, entry list and hash describing the same
    /// snapshot.
    /// </summary>
    internal DiagnosticsPreview(
        DiagnosticsSnapshot snapshot,
        ImmutableArray<DiagnosticsPreviewValue> values,
        ImmutableArray<DiagnosticsPreviewItem> includedItems,
        ImmutableArray<string> excludedItems,
        ImmutableArray<string> archiveEntries,
        string diagnosticsJsonSha256)
    {
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        Values = values;
        IncludedItems = includedItems;
        ExcludedItems = excludedItems;
        ArchiveEntries = archiveEntries;
        // The hash string is only checked for null; its format is not validated here.
        DiagnosticsJsonSha256 = diagnosticsJsonSha256 ?? throw new ArgumentNullException(nameof(diagnosticsJsonSha256));
    }

    /// <summary>Gets the UTC instant at which diagnostics were collected.</summary>
    public DateTimeOffset GeneratedAtUtc => Snapshot.GeneratedAtUtc;

    /// <summary>Gets the exact diagnostic values that can enter the package.</summary>
    public ImmutableArray<DiagnosticsPreviewValue> Values { get; }

    /// <summary>Gets human-readable categories included in the diagnostics.json payload.</summary>
    public ImmutableArray<DiagnosticsPreviewItem> IncludedItems { get; }

    /// <summary>Gets categories that the package deliberately omits from the ZIP.</summary>
    public ImmutableArray<string> ExcludedItems { get; }

    /// <summary>Gets every package-relative path that would be written.</summary>
    public ImmutableArray<string> ArchiveEntries { get; }

    /// <summary>Gets the canonical SHA-256 of diagnostics.json for this exact preview.</summary>
    public string DiagnosticsJsonSha256 { get; }

    /// <summary>
    /// The snapshot stays internal so packaging can rebuild from exactly the data the user
    /// previewed, while callers see only the derived values.
    /// </summary>
    internal DiagnosticsSnapshot Snapshot { get; }
}

/// <summary>
/// Names a diagnostic category without carrying its potentially sensitive contents.
/// </summary>
public sealed record DiagnosticsPreviewItem(string Title, string Description);

/// <summary>
/// Pairs a diagnostic name with the exact bounded value that may be packaged.
/// </summary>
public sealed record DiagnosticsPreviewValue(string Name, string Value);

/// <summary>A request to write a finalized diagnostics preview to a local ZIP file.</summary>
public sealed record DiagnosticsPackageRequest
{
    /// <summary>Initializes a new package request and canonicalizes its destination path.</summary>
    public DiagnosticsPackageRequest(string destinationPath, DiagnosticsPreview preview)
    {
        // The path is validated before the null check on preview, so an invalid destination is
        // reported first even when preview is also null.
        DestinationPath = NormalizeDestinationPath(destinationPath);
        Preview = preview ?? throw new ArgumentNullException(nameof(preview));
    }

    /// <summary>Gets the canonicalized local ZIP file path selected by the user.</summary>
    public string DestinationPath { get; }

    /// <summary>Gets the exact diagnostics preview that must be packaged.</summary>
    public DiagnosticsPreview Preview { get; }

    /// <summary>Validates and canonicalizes a user-supplied local ZIP destination.</summary>
    public static string NormalizeDestinationPath(string destinationPath)
    {
        if (string.IsNullOrWhiteSpace(destinationPath)) { throw new ArgumentException("请选择离线诊断 ZIP 的保存位置。", nameof(destinationPath)); }

        string fullPath;
        try
        {
            // The fully-qualified check runs before GetFullPath, so a relative path is never
            // resolved against the process working directory. Its ArgumentException is rewrapped
            // by the catch below into the generic invalid-location message.
            if (!Path.IsPathFullyQualified(destinationPath)) { throw new ArgumentException("离线诊断 ZIP 的保存位置必须是完整路径。", nameof(destinationPath)); }
            fullPath = Path.GetFullPath(destinationPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new ArgumentException("离线诊断 ZIP 的保存位置无效。", nameof(destinationPath), exception);
        }

        // The extension test is case-insensitive, so "report.ZIP" is accepted. The file-name test
        // rejects a path that ends in a directory separator, where GetFileName returns an empty
        // string.
        if (!string.Equals(Path.GetExtension(fullPath), ".zip", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(Path.GetFileName(fullPath)))
        {
            throw new ArgumentException("离线诊断包必须保存为带文件名的 .zip 文件。", nameof(destinationPath));
        }

        // The returned path is the GetFullPath result, so segments like ".." have already been
        // collapsed. For example, C:\a\..\b\x.zip becomes C:\b\x.zip.
        return fullPath;
    }
}

/// <summary>
/// Describes a locally stored diagnostics ZIP and the exact files it contains.
/// </summary>
public sealed record DiagnosticsPackageResult(
    string DestinationPath,
    string Sha256,
    long ByteLength,
    ImmutableArray<DiagnosticsPackageFile> Files,
    DateTimeOffset GeneratedAtUtc);

/// <summary>Records one diagnostic file and its hash without opening the local package again.</summary>
public sealed record DiagnosticsPackageFile(string ArchivePath, long ByteLength, string Sha256);
