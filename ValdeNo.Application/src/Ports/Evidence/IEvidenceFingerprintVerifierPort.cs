namespace ValdeNo.Application.Ports.Evidence;

/// <summary>
/// Re-checks an archived evidence file against its recorded length and SHA-256.
/// </summary>
public interface IEvidenceFingerprintVerifierPort
{
    EvidenceFingerprintVerification Verify(
        string absoluteRootPath,
        string relativeArchivalPath,
        long expectedByteLength,
        string expectedContentSha256Hex);
}

/// <summary>Why a fingerprint check failed; <see cref="None"/> when it passed.</summary>
public enum EvidenceFingerprintFailure
{
    None,
    PathOutsideRoot,
    FileMissing,
    LengthMismatch,
    HashMismatch,
    ReadFailed,
}

/// <summary>Outcome of <see cref="IEvidenceFingerprintVerifierPort.Verify"/>.</summary>
public sealed record EvidenceFingerprintVerification(
    bool IsValid,
    string? Detail = null,
    EvidenceFingerprintFailure Failure = EvidenceFingerprintFailure.None);
