using ValdeNo.App.Wpf.Services;
using ValdeNo.Application.Storage;

namespace ValdeNo.App.Wpf.Presentation;

/// <summary>
/// What the storage panel shows and which of its commands may run: the active folder, a move that
/// waits for the next start, an old folder that still waits for cleanup, and the latest status
/// text.
/// </summary>
public sealed record StorageLocationPresentationState
{
    private StorageLocationPresentationState(
        bool isAvailable,
        string activeDataDirectory,
        string? pendingTargetDirectory,
        string? cleanupSourceDirectory,
        bool canRequestMigration,
        string statusText)
    {
        IsAvailable = isAvailable;
        ActiveDataDirectory = activeDataDirectory;
        PendingTargetDirectory = pendingTargetDirectory;
        CleanupSourceDirectory = cleanupSourceDirectory;
        CanRequestMigration = canRequestMigration;
        StatusText = statusText;
    }

    public bool IsAvailable { get; }

    public string ActiveDataDirectory { get; }

    public string? PendingTargetDirectory { get; }

    public string? CleanupSourceDirectory { get; }

    public string StatusText { get; }

    public bool CanRequestMigration { get; }

    public bool CanOpenActiveDataDirectory => IsAvailable && !string.IsNullOrWhiteSpace(ActiveDataDirectory);

    /// <summary>A pending move or cleanup is retried by restarting, which runs the startup migration.</summary>
    public bool CanRetryMigration => IsAvailable && (PendingTargetDirectory is not null || CleanupSourceDirectory is not null);

    public bool CanCancelPendingMigration => IsAvailable && PendingTargetDirectory is not null;

    /// <summary>No store is reachable; the folder, when known, is shown but nothing may be requested.</summary>
    public static StorageLocationPresentationState CreateUnavailable(string message, string? activeDataDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new StorageLocationPresentationState(
            false,
            activeDataDirectory ?? string.Empty,
            null,
            null,
            false,
            message);
    }

    public static StorageLocationPresentationState FromStartup(
        StorageLocationLoadResult location,
        StorageDirectoryMigrationResult startup,
        string? requestStatusText)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(startup);
        var trusted = location.Status is StorageLocationLoadStatus.Default or StorageLocationLoadStatus.Loaded;
        var pendingTarget = location.PendingMigration?.TargetDirectory;
        var cleanupSource = location.CleanupPending?.SourceDirectory;
        var statusText = requestStatusText
            ?? startup.UserVisibleMessage
            ?? location.UserVisibleMessage
            ?? (pendingTarget is not null
                ? "已记录迁移到 " + pendingTarget + "；下次启动时完成。"
                : cleanupSource is not null
                    ? StorageDirectoryMigrationPrivacyNotice.CleanupPendingText
                    : "数据保存在：" + location.ActiveDataDirectory);
        return new StorageLocationPresentationState(
            true,
            location.ActiveDataDirectory,
            pendingTarget,
            cleanupSource,
            trusted && pendingTarget is null && cleanupSource is null,
            statusText);
    }
}
