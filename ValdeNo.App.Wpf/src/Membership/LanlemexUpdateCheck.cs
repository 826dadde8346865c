using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using ValdeNo.App.Wpf.Services;

namespace ValdeNo.App.Wpf.Membership;

/// <summary>
/// Asks the account service, through the membership component, whether a newer version of the
/// product exists, and starts the installed updater when the user or the service asks for it.
/// </summary>
internal static class LanlemexUpdateCheck
{
    internal const string UpdaterFileName = "LanlemexUpdater.exe";

    internal sealed record Result(string Status, string Summary)
    {
        public bool HasUpdate { get; init; }
        public string Message { get; init; } = string.Empty;
        public string? Notes { get; init; }
        public string DownloadUrl { get; init; } = string.Empty;
        /// <summary>The service asks for the update to be installed at once, restarting the program.</summary>
        public bool WantsRestartUpdate { get; init; }
        /// <summary>The service asks for the update to be downloaded in the background.</summary>
        public bool WantsBackgroundDownload { get; init; }
        public string? AutoUpdateMessage { get; init; }
        /// <summary>Outcome of comparing the installed files with the service's list; null when not checked.</summary>
        public string? Integrity { get; init; }
        public bool Tampered { get; init; }
        public string? IntegrityMessage { get; init; }
    }

    public static async Task<Result> CheckAsync(string bridgePath, string product, string version, string installRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bridgePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(product);
        ArgumentException.ThrowIfNullOrWhiteSpace(installRoot);
        var reply = await MembershipBridgeClient.Shared.SendRawAsync(
            "check_update",
            new JsonObject { ["product"] = product, ["version"] = version }).ConfigureAwait(false);
        var update = reply?["update"];
        if (reply?["ok"]?.GetValueKind() != System.Text.Json.JsonValueKind.True || update is null)
        {
            return new Result("unavailable", "暂时没法检查更新，请稍后再试。");
        }

        var latest = Text(update, "version");
        var hasUpdate = !string.IsNullOrWhiteSpace(latest) &&
            !string.Equals(latest.TrimStart('V', 'v'), version.TrimStart('V', 'v'), StringComparison.OrdinalIgnoreCase);
        return new Result(hasUpdate ? "update" : "current", hasUpdate ? "发现新版本 " + latest : "已是最新版本")
        {
            HasUpdate = hasUpdate,
            Message = hasUpdate ? "发现新版本 " + latest : "已是最新版本",
            Notes = Text(update, "notes"),
            DownloadUrl = Text(update, "downloadUrl") ?? string.Empty,
            WantsRestartUpdate = hasUpdate && Bool(update, "restartUpdate"),
            WantsBackgroundDownload = hasUpdate && Bool(update, "backgroundDownload"),
            AutoUpdateMessage = Text(update, "autoUpdateMessage"),
        };
    }

    /// <summary>Starts the installed updater for a found update; false when there is none or it cannot start.</summary>
    public static bool StartUpdater(Result result, string version, string installRoot)
    {
        ArgumentNullException.ThrowIfNull(result);
        var updater = Path.Combine(installRoot, UpdaterFileName);
        if (!result.HasUpdate || string.IsNullOrWhiteSpace(result.DownloadUrl) || !File.Exists(updater))
        {
            return false;
        }

        try
        {
            var startInfo = new ProcessStartInfo(updater) { UseShellExecute = false, WorkingDirectory = installRoot };
            startInfo.ArgumentList.Add("--from-version");
            startInfo.ArgumentList.Add(version);
            startInfo.ArgumentList.Add("--download");
            startInfo.ArgumentList.Add(result.DownloadUrl);
            using var process = Process.Start(startInfo);
            return process is not null;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            LanlemexUiLog.Write("检查更新", "启动更新程序失败：" + exception.Message);
            return false;
        }
    }

    private static string? Text(JsonNode node, string name) =>
        (node[name] as JsonValue)?.TryGetValue<string>(out var value) == true ? value : null;

    private static bool Bool(JsonNode node, string name) =>
        node[name]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
}
