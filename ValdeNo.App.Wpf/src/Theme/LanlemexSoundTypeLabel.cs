using System.Globalization;
using System.Windows.Data;

namespace ValdeNo.App.Wpf.Theme;

// Detection rules return chinese names prefixed with "疑似"; the bare name is
// shown, and with the "prefix" parameter the marker is returned on its own.
public sealed class LanlemexSoundTypeLabel : IValueConverter
{
    /// <summary>
    /// Compared ordinally, so only this exact character sequence at the start counts as the marker.
    /// </summary>
    private const string Prefix = "疑似";

    public static string NameOf(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        // A label that is only the prefix is kept whole instead of trimmed to an empty name.
        return trimmed.StartsWith(Prefix, StringComparison.Ordinal) && trimmed.Length > Prefix.Length
            ? trimmed[Prefix.Length..].Trim()
            : trimmed;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var text = value as string ?? string.Empty;
        // Must match the length rule in NameOf so the marker shows exactly when the name has been
        // stripped.
        var hasMarker = text.Trim().StartsWith(Prefix, StringComparison.Ordinal) && text.Trim().Length > Prefix.Length;
        if (parameter as string == "prefix")
        {
            // The trailing space separates the marker from the bare name shown next to it.
            return hasMarker ? "疑似 " : string.Empty;
        }

        return NameOf(text);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
