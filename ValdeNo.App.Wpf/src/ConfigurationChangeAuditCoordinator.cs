/*
 * Threshold and retention audits run the same path. The store is loaded, and a missing stamp, an
 * unclean load or a missing confirmed threshold ends with NothingPending. Otherwise an audit entry
 * is built from the stamp, the schema version and the saved values, and AppendOnceAsync writes it
 * unless its operation key is already stored. The stamp is cleared only after that. Any failure
 * except cancellation becomes a Failed result whose message includes the exception text, while
 * cancellation reaches the caller, leaving the stamp for a later call.
 */
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Presentation.Settings;

namespace ValdeNo.App.Wpf;

/// <summary>
/// Writes the audit entry that a saved threshold or retention setting still owes, then clears the
/// pending stamp from the settings file. The entry's operation key comes from the stamp, so a run
/// interrupted after the append finds the entry and only clears the stamp.
/// </summary>
internal sealed class ConfigurationChangeAuditCoordinator
{
    private readonly SqliteMonitoringRepository _repository;

    public ConfigurationChangeAuditCoordinator(SqliteMonitoringRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
    }

    public async Task<ConfigurationAuditCompletion> CompleteThresholdAuditAsync(
        UserThresholdSettingsStore store,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        var loaded = store.Load();
        // A threshold audit also needs the confirmed dBA value, so a stamp without one is treated
        // as nothing pending.
        if (loaded.Status != UserThresholdSettingsLoadStatus.Loaded ||
            loaded.PendingConfigurationAudit is not { } stamp ||
            loaded.ConfirmedThresholdDba is not { } thresholdDba)
        {
            return new ConfigurationAuditCompletion(ConfigurationAuditCompletionStatus.NothingPending, "没有待写入的阈值变更审计。");
        }

        try
        {
            await AppendOnceAsync(
                    ConfigurationChangeAuditOperation.CreateThresholdAudit(
                        stamp,
                        UserThresholdSettingsStore.SettingsSchemaVersion,
                        thresholdDba),
                    cancellationToken)
                .ConfigureAwait(false);
            // If clearing throws, the entry is already stored and the result is Failed; the next
            // call finds the entry by key and only clears the stamp.
            store.CompletePendingConfigurationAudit(stamp);
            return new ConfigurationAuditCompletion(ConfigurationAuditCompletionStatus.Completed, "dBA 阈值变更已写入审计记录");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The exception filter lets OperationCanceledException pass through, so a cancelled
            // run is never reported as a failed audit.
            return new ConfigurationAuditCompletion(ConfigurationAuditCompletionStatus.Failed, "dBA 阈值变更审计未写入（" + exception.Message + "）");
        }
    }

    public async Task<ConfigurationAuditCompletion> CompleteRetentionAuditAsync(
        RetentionSettingsStore store,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        var loaded = store.Load();
        if (loaded.Status != RetentionSettingsLoadStatus.Loaded ||
            loaded.PendingConfigurationAudit is not { } stamp)
        {
            return new ConfigurationAuditCompletion(ConfigurationAuditCompletionStatus.NothingPending, "没有待写入的留存设置变更审计。");
        }

        try
        {
            // The retention entry records the values the store converts with ToAuditValues from
            // the settings it just loaded.
            await AppendOnceAsync(
                    ConfigurationChangeAuditOperation.CreateRetentionAudit(
                        stamp,
                        RetentionSettingsStore.SettingsSchemaVersion,
                        RetentionSettingsStore.ToAuditValues(loaded.Settings)),
                    cancellationToken)
                .ConfigureAwait(false);
            store.CompletePendingConfigurationAudit(stamp);
            return new ConfigurationAuditCompletion(ConfigurationAuditCompletionStatus.Completed, "记录保存设置变更已写入审计记录");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new ConfigurationAuditCompletion(ConfigurationAuditCompletionStatus.Failed, "记录保存设置变更审计未写入（" + exception.Message + "）");
        }
    }

    private async Task AppendOnceAsync(AuditEntry entry, CancellationToken cancellationToken)
    {
        // Without a key there is nothing to look the entry up by, so it is refused; the callers
        // turn this into a Failed result.
        var operationKey = entry.OperationKey
            ?? throw new InvalidOperationException("配置变更审计缺少操作键。");
        var existing = await _repository
            .GetAuditByOperationKeyAsync(operationKey, cancellationToken)
            .ConfigureAwait(false);
        // A stored entry with the same key counts as done, so a repeated call writes nothing and
        // still clears the stamp.
        if (existing is null)
        {
            await _repository.AppendAuditAsync(entry, cancellationToken).ConfigureAwait(false);
        }
    }
}
