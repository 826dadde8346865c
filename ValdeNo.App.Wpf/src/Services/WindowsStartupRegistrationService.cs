using System.IO;
using Microsoft.Win32;

namespace ValdeNo.App.Wpf.Services;

/// <summary>
/// Adds or removes the program in the current user's Windows "Run" list, so that it starts at
/// sign-in when the user asked for it in settings.
/// </summary>
internal sealed class WindowsStartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string LanlemexValueName = "Lanlemex NoiseMonitor";

    private readonly string _valueName;
    private readonly Func<string?> _resolveExecutablePath;

    internal WindowsStartupRegistrationService(string valueName, Func<string?> resolveExecutablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(valueName);
        ArgumentNullException.ThrowIfNull(resolveExecutablePath);
        _valueName = valueName;
        _resolveExecutablePath = resolveExecutablePath;
    }

    public static WindowsStartupRegistrationService ForLanlemex() =>
        new(LanlemexValueName, () => Environment.ProcessPath);

    /// <summary>
    /// Writes or removes the Run entry. With <paramref name="validatePublishedExecutable"/> a
    /// missing or relative executable path throws; without it, such a path only leaves the entry
    /// unchanged, so that constructing a window never fails on it.
    /// </summary>
    public void Apply(bool startWithWindows, bool validatePublishedExecutable)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new IOException("无法打开当前用户的 Windows 启动项。");
        if (!startWithWindows)
        {
            key.DeleteValue(_valueName, throwOnMissingValue: false);
            return;
        }

        var executablePath = _resolveExecutablePath();
        if (string.IsNullOrWhiteSpace(executablePath) ||
            !Path.IsPathFullyQualified(executablePath) ||
            !File.Exists(executablePath))
        {
            if (validatePublishedExecutable)
            {
                throw new InvalidOperationException("无法确定已安装程序的完整路径，开机启动未设置。");
            }

            return;
        }

        var command = "\"" + Path.GetFullPath(executablePath) + "\"";
        if (!string.Equals(key.GetValue(_valueName) as string, command, StringComparison.OrdinalIgnoreCase))
        {
            key.SetValue(_valueName, command, RegistryValueKind.String);
        }
    }
}
