using ValdeNo.Application.Ports.Evidence;

namespace ValdeNo.Adapters.Evidence;

/// <summary>
/// Local-only re-check against the captured root. Does not mutate fingerprints or bypass verification failures —
/// callers keep the corrupt marker transition.
/// </summary>
public sealed class LocalEvidenceFingerprintVerifier : IEvidenceFingerprintVerifierPort
{
    /// <inheritdoc />
    public EvidenceVerificationResult Verify(
        string absoluteRootPath,
        string relativeArchivalPath,
        long expectedByteLength,
        string expectedContentSha256Hex)
    {
        // Checked in order: path containment, existence, length, then hash, so the cheapest
        // failure is reported first.
        ArgumentNullException.ThrowIfNull(absoluteRootPath);
        ArgumentNullException.ThrowIfNull(relativeArchivalPath);
        ArgumentNullException.ThrowIfNull(expectedContentSha256Hex);

        var root = Path.GetFullPath(absoluteRootPath.Trim());
        // Returns null when the relative path would resolve outside the root.
        var combined = SafeArchivalLocatorPolicy.SanitizeToCombinedPath(root, relativeArchivalPath);
        if (combined is not { } full)
            return new EvidenceVerificationResult(
                false,
                "Archival path escapes the configured import root.",
                EvidenceVerificationFailure.PathOutsideRoot);

        if (!File.Exists(full))
            return new EvidenceVerificationResult(
                false,
                "Expected evidence file missing under the import root.",
                EvidenceVerificationFailure.FileMissing);

        try
        {
            var info = new FileInfo(full);
            // Size is compared before reading so a mismatched file is never fully loaded.
            if (info.Length != expectedByteLength)
                return new EvidenceVerificationResult(
                    false,
                    $"Byte size {info.Length} does not match frozen baseline {expectedByteLength}.",
                    EvidenceVerificationFailure.LengthMismatch);

            // The whole file is read into memory before hashing.
            var payload = File.ReadAllBytes(full);
            var actual = new LocalContentAddressingAdapter().HashHex(payload);
            var exp = (expectedContentSha256Hex ?? string.Empty).Trim();
            // Case-insensitive so an uppercase baseline still matches the lowercase hash.
            if (!string.Equals(actual, exp, StringComparison.OrdinalIgnoreCase))
                return new EvidenceVerificationResult(
                    false,
                    "Content hash does not match the frozen SHA-256 baseline.",
                    EvidenceVerificationFailure.HashMismatch);

            return new EvidenceVerificationResult(true);
        }
        catch (IOException ex)
        {
            return new EvidenceVerificationResult(
                false,
                ex.Message,
                EvidenceVerificationFailure.ReadFailed);
        }
    }
}
