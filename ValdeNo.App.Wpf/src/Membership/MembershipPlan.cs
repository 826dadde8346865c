using System.Globalization;
using System.Text.Json;

namespace ValdeNo.App.Wpf.Membership;

/// <summary>A plan the service offers (<c>state.plans</c> item); the price is in yuan.</summary>
internal sealed record MembershipPlan(string Id, string Name, decimal Price, int Days, bool IsPermanent)
{
    /// <summary>The price as shown after "¥": no trailing zeros, e.g. "99" or "9.9".</summary>
    public string PriceNumber => Price.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Null for an item without an id or a usable price, so it is never offered.</summary>
    internal static MembershipPlan? Parse(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(id.GetString()) ||
            !element.TryGetProperty("price", out var priceElement) ||
            !TryReadPrice(priceElement, out var price) || price < 0)
        {
            return null;
        }

        var name = element.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
            ? n.GetString()!
            : id.GetString()!;
        var days = element.TryGetProperty("days", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out var value) ? value : 0;
        var permanent = element.TryGetProperty("permanent", out var p) && p.ValueKind == JsonValueKind.True;
        return new MembershipPlan(id.GetString()!, name, price, days, permanent);
    }

    private static bool TryReadPrice(JsonElement element, out decimal price)
    {
        price = 0;
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetDecimal(out price),
            JsonValueKind.String => decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out price),
            _ => false
        };
    }
}
