/*
 * Checks that the diagnostics package service writes exactly what it previewed. The preview fixes
 * the JSON content and its SHA-256. Export must produce a zip with three named entries, a checksum
 * file matching the reported hashes, and no local paths or database names in the JSON. Snapshots
 * carrying forbidden version strings are refused at preview time. Export refuses a preview whose
 * snapshot no longer matches its values, and refuses to replace an existing destination file.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Application.Diagnostics;
using ValdeNo.Application.Monitoring;

namespace ValdeNo.Tests.Application;

public sealed class DiagnosticsPackageTests : IDisposable
{
    private static readonly DateTimeOffset GeneratedAt = new(2025, 6, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A fresh temporary folder per test-class instance; it holds the database, if any, and the
    /// destination zip.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("valdeno-diagnostics-").FullName;

    private string Destination => Path.Combine(_root, "diagnostics.zip");

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// By default each platform field holds the real running values, which pass the preview checks.
    /// Each optional argument overrides one field so a test can inject a bad value or another
    /// schema version.
    /// </summary>
    private static DiagnosticsSnapshot Snapshot(int schemaVersion = 1, string? applicationVersion = null,
        string? operatingSystemVersion = null, string? dotNetVersion = null, RuntimePerformanceSnapshot? performance = null) => new(
        new DiagnosticsPlatformInfo(
            // The composition reads the version from its own assembly's informational version.
            applicationVersion ?? typeof(DiagnosticsPackageService).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion,
            operatingSystemVersion ?? Environment.OSVersion.Version.ToString(),
            dotNetVersion ?? Environment.Version.ToString(),
            DiagnosticsArchitecture.X64,
            DiagnosticsArchitecture.X64),
        schemaVersion,
        DiagnosticsRuntimeState.Monitoring,
        DiagnosticsDeviceCapabilityCategory.Usb,
        DiagnosticsCalibrationStatus.Uncalibrated,
        DiagnosticsStorageCapacityStatus.Normal,
        [new DiagnosticsSystemIssueCount(DiagnosticsSystemIssueCategory.DeviceConnection, 2)],
        GeneratedAt,
        performance);

    [Fact]
    public async Task Export_writes_the_previewed_package_and_nothing_else()
    {
        int schemaVersion;
        // Reads the schema version from a freshly initialized database so the snapshot carries a
        // real value. The repository is disposed before the export runs.
        await using (var repository = new SqliteMonitoringRepository(Path.Combine(_root, "monitoring.sqlite3")))
        {
            await repository.InitializeAsync();
            schemaVersion = await repository.GetSchemaVersionAsync();
        }
        // One observed callback duration gives the snapshot performance data to include.
        var probe = new RuntimePerformanceProbe(18);
        probe.ObserveCaptureCallbackDuration(2_000, 1_000_000);
        var service = new DiagnosticsPackageService();
        var preview = service.CreatePreview(Snapshot(schemaVersion, performance: probe.Snapshot()));

        var result = await service.ExportAsync(new DiagnosticsPackageRequest(Destination, preview));

        // The reported hash covers the whole zip file, in the uppercase hex that
        // Convert.ToHexString produces.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Destination))), result.Sha256);
        using var archive = ZipFile.OpenRead(Destination);
        // Exact names and order; any extra entry, for example one carrying the database, fails
        // this.
        Assert.Equal(["README.txt", "diagnostics.json", "SHA256SUMS.txt"], archive.Entries.Select(entry => entry.FullName));
        var json = ReadAll(archive, "diagnostics.json");
        // The exported JSON hashes to the preview's value, so the bytes written are the JSON the
        // user was shown.
        Assert.Equal(preview.DiagnosticsJsonSha256, Convert.ToHexString(SHA256.HashData(json)));
        var text = System.Text.Encoding.UTF8.GetString(json);
        // Neither the temporary root path nor the database file name may appear in the package
        // text.
        Assert.DoesNotContain(_root, text);
        Assert.DoesNotContain("monitoring.sqlite3", text);
        // Each result file gives one line in sha256sum style: hash, two spaces, archive path,
        // newline, in result.Files order. Splitting drops the empty piece after the last newline,
        // and the newline is added back so whole lines compare.
        Assert.Equal(
            result.Files.Select(file => $"{file.Sha256}  {file.ArchivePath}\n"),
            System.Text.Encoding.UTF8.GetString(ReadAll(archive, "SHA256SUMS.txt")).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line + "\n"));
    }

    /// <summary>
    /// Rows: an application version with a token-like suffix, a user-folder path as the application
    /// version, an operating system version with a path appended, and a .NET version with an empty
    /// component.
    /// </summary>
    [Theory]
    [InlineData("1.0.0-token.7", null, null)]
    [InlineData(@"C:\Users\alice\ValdeNo", null, null)]
    [InlineData(null, "10.0/home/alice", null)]
    [InlineData(null, null, "10..0")]
    public void Preview_refuses_a_snapshot_carrying_forbidden_content(string? application, string? os, string? dotNet)
    {
        Assert.ThrowsAny<ArgumentException>(() => new DiagnosticsPackageService().CreatePreview(Snapshot(
            applicationVersion: application, operatingSystemVersion: os, dotNetVersion: dotNet)));
    }

    [Fact]
    public async Task Export_refuses_a_stale_preview_and_never_overwrites()
    {
        var service = new DiagnosticsPackageService();
        var seen = service.CreatePreview(Snapshot());
        // Values, items, entries and hash come from the schema-1 preview, but the snapshot now
        // says schema 2, so the preview no longer describes its snapshot.
        var stale = new DiagnosticsPreview(Snapshot(schemaVersion: 2), seen.Values, seen.IncludedItems,
            seen.ExcludedItems, seen.ArchiveEntries, seen.DiagnosticsJsonSha256);

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.ExportAsync(new DiagnosticsPackageRequest(Destination, stale)).AsTask());
        // The refused export created nothing under the root, neither a zip nor a temporary file.
        Assert.Empty(Directory.EnumerateFiles(_root));

        // A valid preview now meets an existing destination, which must stay unchanged after the
        // IOException.
        File.WriteAllText(Destination, "existing");
        await Assert.ThrowsAsync<IOException>(
            () => service.ExportAsync(new DiagnosticsPackageRequest(Destination, seen)).AsTask());
        Assert.Equal("existing", File.ReadAllText(Destination));
    }

    /// <summary>
    /// Copies one zip entry fully into memory for hashing or decoding; the entry must exist.
    /// </summary>
    private static byte[] ReadAll(ZipArchive archive, string name)
    {
        using var stream = archive.GetEntry(name)!.Open();
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}
