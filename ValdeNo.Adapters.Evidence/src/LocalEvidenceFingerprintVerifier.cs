/*
 * Re-checks one archived file against its recorded byte length and SHA-256 hex digest. The path is
 * resolved under the root first, then existence, length and hash are tested in that order, and the
 * first failing check is returned with a message and failure kind.
 */
using ValdeNo.Application.Ports.Evidence;

namespace ValdeNo.Adapters.Evidence;

/// <summary>
/// Local-only re-check against the captured root. Does not mutate fingerprints or bypass verification failures —
/// callers keep the corrupt marker transition.
/// </summary>
public sealed class LocalEvidenceFingerprintVerifier : IEvidenceFingerprintVerifierPort
{
    /// <inheritdoc />
    public EvidenceFingerprintVerification Verify(
        string absoluteRootPath,
        string relativeArchivalPath,
        long expectedByteLength,
        string expectedContentSha256Hex)
    {
        ArgumentNullException.ThrowIfNull(absoluteRootPath);
        ArgumentNullException.ThrowIfNull(relativeArchivalPath);
        ArgumentNullException.ThrowIfNull(expectedContentSha256Hex);

        var root = Path.GetFullPath(absoluteRootPath.Trim());
        // A null result is reported as PathOutsideRoot before the file system is touched.
        var combined = SafeArchivalLocatorPolicy.SanitizeToCombinedPath(root, relativeArchivalPath);
        if (combined is not { } full)
            return new EvidenceFingerprintVerification(
                false,
                "Archival path escapes the configured import root.",
                EvidenceFingerprintFailure.PathOutsideRoot);

        if (!File.Exists(full))
            return new EvidenceFingerprintVerification(
                false,
                "Expected evidence file missing under the import root.",
                EvidenceFingerprintFailure.FileMissing);

        try
        {
            var info = new FileInfo(full);
            // Comparing lengths first avoids reading and hashing a file whose size already
            // differs, e.g. 1024 bytes on disk against 1000 expected.
            if (info.Length != expectedByteLength)
                return new EvidenceFingerprintVerification(
                    false,
                    $"Byte size {info.Length} does not match frozen baseline {expectedByteLength}.",
                    EvidenceFingerprintFailure.LengthMismatch);

            // Reads the whole file into memory to hash it.
            var payload = File.ReadAllBytes(full);
            var actual = new LocalContentAddressingAdapter().HashHex(payload);
            var exp = (expectedContentSha256Hex ?? string.Empty).Trim();
            // The computed digest is lowercase; comparing ignoring case and after trimming lets an
            // uppercase or space-padded expected value still match.
            if (!string.Equals(actual, exp, StringComparison.OrdinalIgnoreCase))
                return new EvidenceFingerprintVerification(
                    false,
                    "Content hash does not match the frozen SHA-256 baseline.",
                    EvidenceFingerprintFailure.HashMismatch);

            return new EvidenceFingerprintVerification(true);
        }
        catch (IOException ex)
        {
            // Only IOException becomes ReadFailed with the exception message; other exceptions
            // propagate to the caller.
            return new EvidenceFingerprintVerification(
                false,
                ex.Message,
                EvidenceFingerprintFailure.ReadFailed);
        }
    }
}
