using System.Security.Cryptography;
using ValdeNo.Application.Ports.Evidence;

namespace ValdeNo.Adapters.Evidence;

/// <summary>
/// .NET <see cref="SHA256"/> adapter (no cloud).
/// </summary>
public sealed class LocalContentAddressingAdapter : IContentAddressingPort
{
    /// <inheritdoc />
    public string FingerprintKind => "sha256";

    /// <inheritdoc />
    public string HashHex(ReadOnlySpan<byte> payload)
    {
        // SHA-256 always yields 32 bytes, so the result is 64 hex characters.
        var hash = SHA256.HashData(payload);
        // Lowercase so fingerprints compare equal as plain strings and match blob file names.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
