using System.IO;

namespace ValdeNo.App.Wpf.Services;

/// <summary>
/// Where the window keeps its own small files (log, first-run marker, remembered sound types) and
/// where the installed resources (models, bundled sounds) are read from.
/// </summary>
internal static class LanlemexLaunchOptions
{
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lanlemex",
        "NoiseMonitor");

    public static string ResourceRoot { get; } = AppContext.BaseDirectory;
}
