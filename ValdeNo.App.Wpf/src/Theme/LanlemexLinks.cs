using System.ComponentModel;
using System.Diagnostics;
using ValdeNo.App.Wpf.Services;

namespace ValdeNo.App.Wpf.Theme;

/// <summary>
/// Opens a product web page in the default browser, by key ("help" or "support") or by an
/// absolute http(s) address; anything else is refused.
/// </summary>
internal static class LanlemexLinks
{
    private static readonly Dictionary<string, string> Pages = new(StringComparer.Ordinal)
    {
        ["help"] = "https://noise-monitor.example/faq",
        ["support"] = "https://noise-monitor.example/feedback",
    };

    public static bool TryOpen(string keyOrUrl)
    {
        if (string.IsNullOrWhiteSpace(keyOrUrl))
        {
            return false;
        }

        var address = Pages.TryGetValue(keyOrUrl, out var page) ? page : keyOrUrl;
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            LanlemexUiLog.Write("打开链接", exception.Message);
            return false;
        }
    }
}
