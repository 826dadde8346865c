/*
 * Holds the retention, disk-space and window-behaviour settings as an immutable value, and wraps
 * the outcome of loading them. The constructor and TryCreate both run the same TryValidate checks,
 * so any instance satisfies every range and ordering rule. The constructor throws on bad input,
 * while TryCreate reports the message instead. ToStorageRetentionPolicy hands the storage-related
 * values to the storage layer. RetentionSettingsLoadResult pairs a load status with usable
 * settings, substituting Default and a user-facing fallback message whenever loading did not
 * succeed.
 */
using System.Diagnostics.CodeAnalysis;
using ValdeNo.Application.Storage;

namespace ValdeNo.Presentation.Settings;

public sealed record RetentionSettings
{
    public const int MinimumRetentionDays = 1;
    public const int MaximumRetentionDays = 365;
    public const int MinimumRecycleBinRetentionDays = 1;
    public const int MaximumRecycleBinRetentionDays = 90;
    public const long MinimumMaximumEvidenceBytes = 1_073_741_824L;
    public const long MaximumMaximumEvidenceBytes = 107_374_182_400L;
    public const long MinimumAllowedFreeDiskBytes = 536_870_912L;
    public const long MaximumAllowedFreeDiskBytes = 53_687_091_200L;

    public RetentionSettings(
        int retentionDays,
        long maximumEvidenceBytes,
        int recycleBinRetentionDays,
        long earlyWarningEvidenceBytes,
        long earlyWarningFreeDiskBytes,
        long minimumFreeDiskBytes,
        bool requestStartWithWindows,
        RetentionCloseWindowBehavior closeWindowBehavior,
        bool showPowerSleepGuidance)
    {
        if (!TryValidate(
                retentionDays,
                maximumEvidenceBytes,
                recycleBinRetentionDays,
                earlyWarningEvidenceBytes,
                earlyWarningFreeDiskBytes,
                minimumFreeDiskBytes,
                closeWindowBehavior,
                out var validationError))
        {
            // The exception names retentionDays as the parameter whichever argument failed. The ??
            // fallback only satisfies nullability, since TryValidate always sets a message when it
            // returns false.
            throw new ArgumentOutOfRangeException(nameof(retentionDays), validationError ?? "留存设置不在支持范围内。");
        }

        RetentionDays = retentionDays;
        MaximumEvidenceBytes = maximumEvidenceBytes;
        RecycleBinRetentionDays = recycleBinRetentionDays;
        EarlyWarningEvidenceBytes = earlyWarningEvidenceBytes;
        EarlyWarningFreeDiskBytes = earlyWarningFreeDiskBytes;
        MinimumFreeDiskBytes = minimumFreeDiskBytes;
        RequestStartWithWindows = requestStartWithWindows;
        CloseWindowBehavior = closeWindowBehavior;
        ShowPowerSleepGuidance = showPowerSleepGuidance;
    }

    /// <summary>
    /// Default values: 30 days, a 5 GiB cap, a 7-day recycle bin, a 4 GiB evidence warning, a 2 GiB
    /// free-disk warning and a 1 GiB minimum free disk. They pass validation because 4 GiB lies
    /// between half the cap (2.5 GiB) and the cap, and 2 GiB is at least 1 GiB. A default that
    /// failed validation would throw during type initialization.
    /// </summary>
    public static RetentionSettings Default { get; } = new(
        retentionDays: 30,
        maximumEvidenceBytes: 5_368_709_120L,
        recycleBinRetentionDays: 7,
        earlyWarningEvidenceBytes: 4_294_967_296L,
        earlyWarningFreeDiskBytes: 2_147_483_648L,
        minimumFreeDiskBytes: 1_073_741_824L,
        requestStartWithWindows: false,
        closeWindowBehavior: RetentionCloseWindowBehavior.ExitApplication,
        showPowerSleepGuidance: true);

    public int RetentionDays { get; }

    public long MaximumEvidenceBytes { get; }

    public int RecycleBinRetentionDays { get; }

    public long EarlyWarningEvidenceBytes { get; }

    public long EarlyWarningFreeDiskBytes { get; }

    public long MinimumFreeDiskBytes { get; }

    public bool RequestStartWithWindows { get; }

    public RetentionCloseWindowBehavior CloseWindowBehavior { get; }

    public bool ShowPowerSleepGuidance { get; }

    /// <summary>
    /// Day counts become whole-day TimeSpans, so 30 becomes 30 days. Automatic permanent deletion
    /// for capacity is always disabled here. The start-with-Windows, close-window and power-sleep
    /// guidance options are not part of the policy.
    /// </summary>
    public StorageRetentionPolicy ToStorageRetentionPolicy()
    {
        return new StorageRetentionPolicy(
            retentionPeriod: TimeSpan.FromDays(RetentionDays),
            maximumEvidenceBytes: MaximumEvidenceBytes,
            recycleBinRetentionPeriod: TimeSpan.FromDays(RecycleBinRetentionDays),
            earlyWarningEvidenceBytes: EarlyWarningEvidenceBytes,
            earlyWarningFreeDiskBytes: EarlyWarningFreeDiskBytes,
            minimumFreeDiskBytes: MinimumFreeDiskBytes,
            allowAutomaticPermanentDeletionForCapacity: false);
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so only one message is reported
    /// at a time. The recycle-bin-versus-retention comparison runs only after both day counts are
    /// known to be in range.
    /// </summary>
    public static bool TryValidate(
        int retentionDays,
        long maximumEvidenceBytes,
        int recycleBinRetentionDays,
        long earlyWarningEvidenceBytes,
        long earlyWarningFreeDiskBytes,
        long minimumFreeDiskBytes,
        RetentionCloseWindowBehavior closeWindowBehavior,
        [NotNullWhen(false)] out string? validationError)
    {
        if (retentionDays < MinimumRetentionDays || retentionDays > MaximumRetentionDays)
        {
            validationError = $"自动留存天数必须在 {MinimumRetentionDays} 到 {MaximumRetentionDays} 天之间。";
            return false;
        }

        if (recycleBinRetentionDays < MinimumRecycleBinRetentionDays ||
            recycleBinRetentionDays > MaximumRecycleBinRetentionDays)
        {
            validationError = $"回收站留存天数必须在 {MinimumRecycleBinRetentionDays} 到 {MaximumRecycleBinRetentionDays} 天之间。";
            return false;
        }

        // The recycle bin period may equal the retention period but not exceed it. For example,
        // retention 5 with recycle bin 7 fails here.
        if (recycleBinRetentionDays > retentionDays)
        {
            validationError = "回收站留存天数不能超过自动留存天数。";
            return false;
        }

        if (maximumEvidenceBytes < MinimumMaximumEvidenceBytes ||
            maximumEvidenceBytes > MaximumMaximumEvidenceBytes)
        {
            validationError = "音频证据容量上限必须在 1 GiB 到 100 GiB 之间。";
            return false;
        }

        // Integer division rounds an odd cap down. With the 5 GiB cap (5_368_709_120), the warning
        // must be at least 2_684_354_560 and strictly below 5_368_709_120, so 4 GiB passes and a
        // value equal to the cap fails.
        var minimumEarlyWarningBytes = maximumEvidenceBytes / 2L;
        if (earlyWarningEvidenceBytes < minimumEarlyWarningBytes ||
            earlyWarningEvidenceBytes >= maximumEvidenceBytes)
        {
            validationError = "证据容量预警阈值必须不低于容量上限的一半，且必须低于容量上限。";
            return false;
        }

        if (minimumFreeDiskBytes < MinimumAllowedFreeDiskBytes ||
            minimumFreeDiskBytes > MaximumAllowedFreeDiskBytes)
        {
            validationError = "最低可用磁盘空间必须在 512 MiB 到 50 GiB 之间。";
            return false;
        }

        // The disk warning may equal the minimum free space. Both share the same 50 GiB ceiling,
        // so a 50 GiB minimum forces the warning to be exactly 50 GiB.
        if (earlyWarningFreeDiskBytes < minimumFreeDiskBytes ||
            earlyWarningFreeDiskBytes > MaximumAllowedFreeDiskBytes)
        {
            validationError = "磁盘预警阈值必须不低于最低可用磁盘空间，且不高于 50 GiB。";
            return false;
        }

        // Enum.IsDefined rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(closeWindowBehavior))
        {
            validationError = "关窗后的运行选项无效。";
            return false;
        }

        validationError = null;
        return true;
    }

    /// <summary>
    /// This is the non-throwing path. On failure, settings is null and validationError carries the
    /// first failed rule. On success, the constructor validates again and cannot throw, because it
    /// receives the same inputs.
    /// </summary>
    public static bool TryCreate(
        int retentionDays,
        long maximumEvidenceBytes,
        int recycleBinRetentionDays,
        long earlyWarningEvidenceBytes,
        long earlyWarningFreeDiskBytes,
        long minimumFreeDiskBytes,
        bool requestStartWithWindows,
        RetentionCloseWindowBehavior closeWindowBehavior,
        bool showPowerSleepGuidance,
        [NotNullWhen(true)] out RetentionSettings? settings,
        [NotNullWhen(false)] out string? validationError)
    {
        if (!TryValidate(
                retentionDays,
                maximumEvidenceBytes,
                recycleBinRetentionDays,
                earlyWarningEvidenceBytes,
                earlyWarningFreeDiskBytes,
                minimumFreeDiskBytes,
                closeWindowBehavior,
                out validationError))
        {
            settings = null;
            return false;
        }

        settings = new RetentionSettings(
            retentionDays,
            maximumEvidenceBytes,
            recycleBinRetentionDays,
            earlyWarningEvidenceBytes,
            earlyWarningFreeDiskBytes,
            minimumFreeDiskBytes,
            requestStartWithWindows,
            closeWindowBehavior,
            showPowerSleepGuidance);
        return true;
    }
}

public sealed record RetentionSettingsLoadResult(
    RetentionSettingsLoadStatus Status,
    RetentionSettings Settings,
    string? UserVisibleMessage = null,
    ConfigurationChangeAuditStamp? PendingConfigurationAudit = null)
{
    /// <summary>
    /// This is true for any status other than Loaded, because every other factory fills Settings
    /// with Default.
    /// </summary>
    public bool UsesSafeDefault => Status is not RetentionSettingsLoadStatus.Loaded;

    public static RetentionSettingsLoadResult NotFound()
        => new(
            Status: RetentionSettingsLoadStatus.NotFound,
            Settings: RetentionSettings.Default,
            UserVisibleMessage: "尚未保存自定义留存设置；当前采用安全默认：30 天、5 GiB、回收站 7 天。");

    public static RetentionSettingsLoadResult Loaded(
        RetentionSettings settings,
        ConfigurationChangeAuditStamp? pendingConfigurationAudit = null)
    {
        // Rejecting null means a Loaded result always carries real settings rather than the
        // default.
        ArgumentNullException.ThrowIfNull(settings);
        return new RetentionSettingsLoadResult(
            Status: RetentionSettingsLoadStatus.Loaded,
            Settings: settings,
            UserVisibleMessage: "已加载本机留存设置。",
            PendingConfigurationAudit: pendingConfigurationAudit);
    }

    public static RetentionSettingsLoadResult InvalidOrUnsupported(string? message = null)
        => new(
            Status: RetentionSettingsLoadStatus.InvalidOrUnsupported,
            Settings: RetentionSettings.Default,
            UserVisibleMessage: EnsureSafeFallbackMessage(
                message,
                "已忽略损坏、旧版本或超出范围的留存设置；当前采用安全默认：30 天、5 GiB、回收站 7 天。"));

    public static RetentionSettingsLoadResult Error(string? message = null)
        => new(
            Status: RetentionSettingsLoadStatus.Error,
            Settings: RetentionSettings.Default,
            UserVisibleMessage: EnsureSafeFallbackMessage(
                message,
                "无法读取本机留存设置；当前采用安全默认：30 天、5 GiB、回收站 7 天。"));

    /// <summary>
    /// A null or whitespace message yields the full default text. Otherwise the message is trimmed,
    /// and the safe-default sentence is appended unless the text already contains the ordinal
    /// marker "安全默认", which prevents a duplicate. For example, " 文件损坏 " becomes "文件损坏 当前采用安全默认：30
    /// 天、5 GiB、回收站 7 天。".
    /// </summary>
    private static string EnsureSafeFallbackMessage(string? message, string defaultMessage)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return defaultMessage;
        }

        var trimmed = message.Trim();
        return trimmed.Contains("安全默认", StringComparison.Ordinal)
            ? trimmed
            : $"{trimmed} 当前采用安全默认：30 天、5 GiB、回收站 7 天。";
    }
}
