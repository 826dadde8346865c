namespace ValdeNo.Adapters.Evidence;

/// <summary>
/// Filesystem locations for verbatim excerpt bytes captured during import (sibling tree under the evidence root).
/// </summary>
public static class EvidenceContentArtifactPaths
{
    /// <summary>Directory name under the evidence root for extracted blobs (not a migration/seed bundle).</summary>
    public const string StagingBlobDirectoryName = "_valdeno_evidence_blobs";

    /// <summary>
    /// Computes <c>Path.Combine(rootFull, StagingBlobDirectoryName, contentSha256Hex.ext)</c> after normalizing
    /// <paramref name="contentSha256Hex"/> to lowercase hex. Callers should first enforce
    /// <see cref="SafeArchivalLocatorPolicy.TryAssertRelativeArchivalSubpathSafe"/> on the logical locator.
    /// </summary>
    public static string ResolveBlobCopyPath(string evidenceRootPath, string contentSha256Hex, string blobFileExtensionOrEmpty)
    {
        // Only the root and hash are null-checked; a null extension is treated as empty.
        ArgumentNullException.ThrowIfNull(evidenceRootPath);
        ArgumentNullException.ThrowIfNull(contentSha256Hex);

        var trimmed = contentSha256Hex.Trim();
        if (trimmed.Length == 0)
            throw new ArgumentException("SHA-256 hex string is required.", nameof(contentSha256Hex));

        // Trimmed and made absolute so the same root gives the same blob path regardless of the
        // working directory.
        var root = Path.GetFullPath(evidenceRootPath.Trim());
        var ext = string.IsNullOrWhiteSpace(blobFileExtensionOrEmpty)
            ? string.Empty
            : blobFileExtensionOrEmpty.Trim();
        // Only the hash is lowercased; the extension is kept as given and must include its own
        // dot, e.g. "AB12" + ".txt" gives "ab12.txt".
        var leaf = $"{trimmed.ToLowerInvariant()}{ext}";
        return Path.Combine(root, StagingBlobDirectoryName, leaf);
    }
}
