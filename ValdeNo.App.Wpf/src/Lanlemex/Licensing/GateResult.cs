namespace Lanlemex.Licensing;

/// <summary>
/// The licence gate's answer. <see cref="Member"/> is a verified paid licence; otherwise the
/// verified trial count is in <see cref="Remaining"/>. A non-empty <see cref="Need"/> blocks use:
/// "purchase" when the trial is used up, "unavailable" when nothing could be verified.
/// </summary>
public sealed record GateResult(bool Member, int Remaining, IReadOnlyList<string> Keys)
{
    public string Need { get; init; } = string.Empty;

    /// <summary>Customer-facing reason for a block; null when use is allowed.</summary>
    public string? Message { get; init; }

    /// <summary>Signed attestation or trial receipts backing a reservation, as JSON.</summary>
    public string? Proof { get; init; }

    public bool Allowed => Need.Length == 0 && (Member || Remaining > 0);

    public static GateResult Block(string need, string message) =>
        new(false, 0, Array.Empty<string>()) { Need = need, Message = message };
}
