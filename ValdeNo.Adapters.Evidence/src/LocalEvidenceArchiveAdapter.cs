/*
 * Lists every file under the root, recursively, as join candidates carrying a forward-slash path
 * relative to the root, a text preview of the first bytes, last write time, length and a flag for
 * being written after the cutoff. Files are streamed lazily, so stopping at the entry cap also
 * ends the directory walk; a missing root gives an empty list.
 */
using ValdeNo.Application.Ports.Evidence;

namespace ValdeNo.Adapters.Evidence;

/// <summary>
/// Recursive, local-only walk under an explicit root. Enumeration bounds guard against runaway listings (<see cref="MaxEntries"/>).
/// </summary>
public sealed class LocalEvidenceArchiveAdapter : IEvidenceArchivePort
{
    /// <summary>Safety stop: maximum join candidates emitted per enumeration call.</summary>
    public const int MaxEntries = 5_000;

    /// <inheritdoc />
    public IReadOnlyList<EvidenceJoinCandidate> EnumerateForStore(
        string rootPath,
        StoreFacility? store,
        DateTimeOffset? logicalCutoff)
    {
        ArgumentNullException.ThrowIfNull(rootPath);
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException("Root path is required.", nameof(rootPath));

        var fullRoot = Path.GetFullPath(rootPath);
        var results = new List<EvidenceJoinCandidate>();

        var files = EnumerateFiles(fullRoot, logicalCutoff);

        foreach (var file in files)
        {
            // Checked before each candidate is built, so at most MaxEntries are returned; breaking
            // also stops the lazy file enumeration.
            if (results.Count >= MaxEntries) break;

            if (TryBuildCandidate(store: store, root: fullRoot, fileInfo: file, logicalCutoff, out var candidate))
                results.Add(candidate!);
        }

        return results;
    }

    private static IEnumerable<FileInfo> EnumerateFiles(string fullRoot, DateTimeOffset? logicalCutoff)
    {
        var dir = new DirectoryInfo(fullRoot);
        if (!dir.Exists) yield break;

        foreach (var file in dir.EnumerateFiles("*.*", SearchOption.AllDirectories))
        {
            yield return file;
        }
    }

    private static bool TryBuildCandidate(
        StoreFacility? store,
        string root,
        FileInfo fileInfo,
        DateTimeOffset? logicalCutoff,
        out EvidenceJoinCandidate? candidate)
    {
        candidate = null;
        string locator;
        try
        {
            locator = Path.GetRelativePath(root, fileInfo.FullName).Replace('\\', '/');
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Rejects any locator containing two dots, which covers paths leading above the root and
        // also file names like a..b.txt.
        if (locator.Contains("..", StringComparison.Ordinal)) return false;

        // The cutoff only flags, never filters: with a 12:00 UTC cutoff, a file written at 12:05
        // is still returned, with the flag set.
        var above = logicalCutoff is { } cut && fileInfo.LastWriteTimeUtc > cut.UtcDateTime;

        var preview = string.Empty;
        try
        {
            using var fs = fileInfo.OpenRead();
            // The buffer is the smaller of the file length and 512 bytes: a 100-byte file gets
            // 100, a 10000-byte file gets 512. Read may fill less, so only the bytes actually read
            // are decoded.
            var buffer = new byte[Math.Min(512, (int)Math.Min(fileInfo.Length, 512))];
            var read = fs.Read(buffer);
            preview = LocalEvidenceContent.PreviewPlainText(buffer.AsMemory(0, read));
        }
        catch
        {
            // Any failure opening or reading the file leaves the preview empty, but the candidate
            // is still emitted.
            preview = string.Empty;
        }

        candidate = new EvidenceJoinCandidate(
            store,
            locator,
            preview,
            fileInfo.LastWriteTimeUtc,
            fileInfo.Length,
            above);

        return true;
    }
}
