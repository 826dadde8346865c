using System.IO;
using ValdeNo.App.Wpf.Presentation;
using ValdeNo.Application.Storage;

namespace ValdeNo.App.Wpf.Services;

public sealed class StorageLocationMigrationCommandService
{
    private readonly StorageLocationStore _store;

    public StorageLocationMigrationCommandService(StorageLocationStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public static bool CanCancelPendingMigration(StorageLocationPresentationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.IsAvailable && state.CanCancelPendingMigration;
    }

    public StorageLocationMigrationCancellationResult CancelPendingMigration(
        StorageLocationPresentationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The state may be stale; refusing still reloads the store so the caller shows the current
        // location.
        if (!CanCancelPendingMigration(state))
        {
            return new StorageLocationMigrationCancellationResult(
                false,
                _store.Load(),
                "当前迁移已进入复制或清理阶段，或状态已变化；没有取消任何内容。");
        }

        try
        {
            // The active data folder is passed so the store can confirm the pending move still
            // belongs to it.
            var cancelled = _store.CancelPendingMigration(state.ActiveDataDirectory);
            return new StorageLocationMigrationCancellationResult(
                true,
                _store.Load(),
                $"已取消迁移到 {cancelled.TargetDirectory}；当前存储位置保持不变。");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new StorageLocationMigrationCancellationResult(
                false,
                _store.Load(),
                "未取消存储迁移：" + exception.Message);
        }
    }
}

public sealed record StorageLocationMigrationCancellationResult(
    bool Succeeded,
    StorageLocationLoadResult Location,
    string UserVisibleMessage)
{
    public bool HasPendingMigration => Location.PendingMigration is not null;
}
