using System.Text.Json;

namespace ValdeNo.App.Wpf.Membership;

/// <summary>The order being paid (<c>state.payment</c>).</summary>
internal sealed record MembershipPayment(
    string OrderId,
    string Status,
    string? Qr,
    DateTimeOffset? ExpiresAt,
    bool Succeeded,
    bool Terminal,
    bool TestMode)
{
    /// <summary>Null for anything but an object with an order id.</summary>
    internal static MembershipPayment? Parse(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            Text(element, "orderId") is not { Length: > 0 } orderId)
        {
            return null;
        }

        DateTimeOffset? expiresAt = Text(element, "expiresAt") is { } expires &&
            DateTimeOffset.TryParse(expires, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
        var succeeded = Bool(element, "succeeded");
        return new MembershipPayment(
            orderId,
            Text(element, "status") ?? string.Empty,
            Text(element, "qr"),
            expiresAt,
            succeeded,
            // A paid order is finished as well.
            succeeded || Bool(element, "terminal"),
            Bool(element, "testMode"));
    }

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static bool Bool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
}
