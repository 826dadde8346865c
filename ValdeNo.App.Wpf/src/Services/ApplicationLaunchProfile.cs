using System.Reflection;
using ValdeNo.Application.Storage;

namespace ValdeNo.App.Wpf.Services;

/// <summary>
/// Which build is running: the production program, or a preview build that keeps its own
/// single-instance identity and storage. The channel is read from the assembly's
/// <c>LanlemexLaunchChannel</c> metadata; a build without it is production.
/// </summary>
internal sealed class ApplicationLaunchProfile
{
    internal const string ChannelMetadataKey = "LanlemexLaunchChannel";
    internal const string ProductionApplicationId = "Lanlemex.NoiseMonitor";

    private ApplicationLaunchProfile(bool isPreview, bool isLanlemexIsolated)
    {
        IsPreview = isPreview;
        IsLanlemexIsolated = isLanlemexIsolated;
        ApplicationId = isPreview ? ProductionApplicationId + ".Preview" : ProductionApplicationId;
    }

    public string ApplicationId { get; }

    public bool IsPreview { get; }

    /// <summary>An isolated preview starts from empty settings instead of a copy of production's.</summary>
    public bool IsLanlemexIsolated { get; }

    /// <summary>Only the production program may register itself to start with Windows.</summary>
    public bool AllowWindowsStartupRegistration => !IsPreview;

    public static ApplicationLaunchProfile ResolveCurrentAssembly() =>
        Resolve(Assembly.GetEntryAssembly() ?? typeof(ApplicationLaunchProfile).Assembly);

    internal static ApplicationLaunchProfile Resolve(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var channels = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => attribute.Key == ChannelMetadataKey)
            .Select(attribute => attribute.Value?.Trim())
            .ToArray();
        if (channels.Length > 1)
        {
            throw new InvalidOperationException("程序的发布通道标记重复，无法确定以正式版还是预览版启动。");
        }

        return channels.FirstOrDefault() switch
        {
            null or "" or "production" => new ApplicationLaunchProfile(false, false),
            "preview" => new ApplicationLaunchProfile(true, false),
            "preview-isolated" => new ApplicationLaunchProfile(true, true),
            var unknown => throw new InvalidOperationException(
                "程序的发布通道标记无效（" + unknown + "），无法确定以正式版还是预览版启动。")
        };
    }

    /// <summary>Production and preview keep their storage control apart.</summary>
    public StorageLocationStore CreateStorageLocationStore() =>
        IsPreview
            ? StorageLocationStore.CreateForCurrentUser(ApplicationId)
            : StorageLocationStore.CreateForCurrentUser();
}
