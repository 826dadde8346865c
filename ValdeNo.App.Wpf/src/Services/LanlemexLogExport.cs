using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace ValdeNo.App.Wpf.Services;

/// <summary>Packs the diagnostics summary and the UI log into one zip for support.</summary>
internal static class LanlemexLogExport
{
    public static string SuggestedFileName(DateTime localNow) =>
        "噪音监测日志-" + localNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip";

    public static void Export(string destinationPath, string diagnosticsText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // The save dialog already asked before overwriting, so an existing file is replaced.
        using var stream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
        var summary = archive.CreateEntry("诊断信息.txt");
        using (var writer = new StreamWriter(summary.Open()))
        {
            writer.Write(diagnosticsText);
        }

        foreach (var log in new[] { LanlemexUiLog.LogPath + ".1", LanlemexUiLog.LogPath })
        {
            if (File.Exists(log))
            {
                // The log may be appended to while it is copied, so it is opened for shared read.
                using var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var target = archive.CreateEntry(Path.GetFileName(log)).Open();
                source.CopyTo(target);
            }
        }
    }

    /// <summary>Opens the folder that holds the UI log in Explorer; false when it could not.</summary>
    public static bool TryOpenFolder()
    {
        try
        {
            var folder = Path.GetDirectoryName(LanlemexUiLog.LogPath)!;
            Directory.CreateDirectory(folder);
            // A folder handed to a running Explorer starts no new process, so Process.Start may
            // return null although the folder opened; only an exception means it failed.
            using var process = Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            LanlemexUiLog.Write("日志", exception.Message);
            return false;
        }
    }
}
