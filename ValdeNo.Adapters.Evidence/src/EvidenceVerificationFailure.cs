namespace ValdeNo.Adapters.Evidence;

/// <summary>
/// Optional classification when <see cref="LocalEvidenceFingerprintVerifier"/> reports a mismatch — lets callers and
/// tooling tell why a verification failed.
/// </summary>
public enum EvidenceVerificationFailure
{
    /// <summary>
    /// Used for successful results.
    /// </summary>
    None,
    PathOutsideRoot,
    FileMissing,
    LengthMismatch,
    HashMismatch,
    ReadFailed,
}
