using System.Globalization;
using System.IO;

namespace ValdeNo.App.Wpf.Services;

/// <summary>
/// Appends one line per call to the UI log in the data root. Writing never throws: the log only
/// helps support and must not break the window.
/// </summary>
internal static class LanlemexUiLog
{
    private const long MaximumLogBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();

    public static string LogPath { get; } = Path.Combine(LanlemexLaunchOptions.DataRoot, "lanlemex-ui.log");

    public static void Write(string area, string? text)
    {
        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{area}] {text?.ReplaceLineEndings(" ")}{Environment.NewLine}");
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LanlemexLaunchOptions.DataRoot);
                // The log keeps one previous generation, so it never grows without bound.
                var file = new FileInfo(LogPath);
                if (file.Exists && file.Length > MaximumLogBytes)
                {
                    File.Move(LogPath, LogPath + ".1", overwrite: true);
                }

                File.AppendAllText(LogPath, line);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
