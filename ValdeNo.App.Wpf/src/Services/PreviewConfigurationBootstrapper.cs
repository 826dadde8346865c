using System.IO;
using ValdeNo.Application.Storage;

namespace ValdeNo.App.Wpf.Services;

/// <summary>
/// Gives a preview build the production program's settings the first time it starts, so the
/// preview monitors with the same threshold, retention, calibration and microphones. Evidence,
/// events and consent are never copied; settings the preview already has are never overwritten.
/// </summary>
internal static class PreviewConfigurationBootstrapper
{
    internal static readonly string[] SettingsFileNames =
    [
        "user-threshold-settings.json",
        "retention-settings.json",
        "calibration-profiles.json",
        "capture-endpoints.json",
    ];

    public static void BootstrapFromProduction(
        ApplicationLaunchProfile previewProfile,
        StorageLocationStore productionStore)
    {
        ArgumentNullException.ThrowIfNull(previewProfile);
        ArgumentNullException.ThrowIfNull(productionStore);
        if (!previewProfile.IsPreview || previewProfile.IsLanlemexIsolated)
        {
            return;
        }

        var sourceDirectory = productionStore.Load().ActiveDataDirectory;
        var targetDirectory = previewProfile.CreateStorageLocationStore().Load().ActiveDataDirectory;
        if (string.IsNullOrWhiteSpace(sourceDirectory) ||
            string.IsNullOrWhiteSpace(targetDirectory) ||
            !Directory.Exists(sourceDirectory) ||
            string.Equals(
                Path.GetFullPath(sourceDirectory),
                Path.GetFullPath(targetDirectory),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Directory.CreateDirectory(targetDirectory);
        foreach (var fileName in SettingsFileNames)
        {
            var source = Path.Combine(sourceDirectory, fileName);
            var target = Path.Combine(targetDirectory, fileName);
            if (File.Exists(source) && !File.Exists(target))
            {
                File.Copy(source, target, overwrite: false);
            }
        }
    }
}
