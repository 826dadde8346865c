namespace ValdeNo.Adapters.Evidence;

/// <summary>
/// Result of integrity verification for a retained evidence object.
/// </summary>
/// <param name="Failure">Failure classification; <see cref="EvidenceVerificationFailure.None"/> when valid.</param>
/// <param name="ActualByteLength">Byte length observed at the storage reference.</param>
/// <param name="ActualSha256">Lowercase hexadecimal SHA-256 digest observed at the storage reference.</param>
/// <param name="Detail">Caller-safe diagnostic detail without media paths or file contents.</param>
public sealed record EvidenceVerificationResult(
    EvidenceVerificationFailure Failure,
    long? ActualByteLength = null,
    string? ActualSha256 = null,
    string? Detail = null)
{
    /// <summary>
    /// Gets a value indicating whether the retained object matched its recorded facts.
    /// </summary>
    public bool IsValid => Failure == EvidenceVerificationFailure.None;
}
