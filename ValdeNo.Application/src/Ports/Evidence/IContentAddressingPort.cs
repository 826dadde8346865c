namespace ValdeNo.Application.Ports.Evidence;

/// <summary>
/// Content fingerprinting for evidence bytes, named by the algorithm it uses.
/// </summary>
public interface IContentAddressingPort
{
    /// <summary>Algorithm name recorded next to each fingerprint, for example "sha256".</summary>
    string FingerprintKind { get; }

    /// <summary>Lowercase hexadecimal fingerprint of the payload.</summary>
    string HashHex(ReadOnlySpan<byte> payload);
}
