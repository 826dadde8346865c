/*
 * Persists one confirmed dBA threshold as a versioned JSON document with an optional pending audit
 * stamp. A save writes the threshold with a fresh stamp, and completing that stamp rewrites the
 * threshold without it. Both loading and saving test the value with
 * MonitoringProductDefaults.IsReasonableUserThreshold, so a value refused on save is also refused
 * on load. One lock covers the three instance operations.
 */
using System.Text.Json;
using ValdeNo.Application.Storage;
using ValdeNo.Presentation.Models;

namespace ValdeNo.Presentation.Settings;

/// <summary>
/// Keeps the user's confirmed dBA threshold in a JSON file. Each save also records a pending
/// configuration audit, which stays in the file until its audit entry is committed.
/// </summary>
public sealed class UserThresholdSettingsStore : IUserThresholdSettingsStore
{
    /// <summary>
    /// Any other stored version, older or newer, loads as invalid or unsupported.
    /// </summary>
    public const int SettingsSchemaVersion = 1;
    private readonly object _gate = new();

    public UserThresholdSettingsStore(string settingsPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsPath);
        // Resolved once, so a later change of the current directory does not move the file.
        SettingsPath = Path.GetFullPath(settingsPath);
    }

    public string SettingsPath { get; }

    public UserThresholdSettingsLoadResult Load()
    {
        lock (_gate)
        {
            string? text;
            try
            {
                // Only a missing file or folder yields null; other file system failures are caught
                // here.
                text = JsonSettingsFile.TryReadText(SettingsPath);
            }
            catch (Exception exception) when (JsonSettingsFile.IsFileSystemFailure(exception))
            {
                return UserThresholdSettingsLoadResult.Error("无法读取本机阈值设置：" + exception.Message + "；请检查本机存储后重新设置 dBA 阈值。");
            }

            if (text is null)
            {
                return UserThresholdSettingsLoadResult.NotFound();
            }

            try
            {
                var document = JsonSerializer.Deserialize<UserThresholdSettingsDocument>(text, JsonSettingsFile.Options);
                // An absent ConfirmedThresholdDba deserializes as 0 and then faces the same range
                // check as a save.
                if (document is null ||
                    document.SchemaVersion != SettingsSchemaVersion ||
                    !MonitoringProductDefaults.IsReasonableUserThreshold(document.ConfirmedThresholdDba))
                {
                    return UserThresholdSettingsLoadResult.InvalidOrUnsupported();
                }

                // A stamp with an empty id or a non-UTC time throws in ToStamp and is caught
                // below, so the stored threshold is rejected with it.
                return UserThresholdSettingsLoadResult.Loaded(
                    document.ConfirmedThresholdDba,
                    document.PendingAudit?.ToStamp());
            }
            catch (Exception exception) when (exception is JsonException or ArgumentException or NotSupportedException)
            {
                return UserThresholdSettingsLoadResult.InvalidOrUnsupported();
            }
        }
    }

    public void SaveConfirmedThreshold(double thresholdDba)
    {
        // Checked before the lock and the write, so a rejected value leaves the file as it was.
        if (!MonitoringProductDefaults.IsReasonableUserThreshold(thresholdDba))
        {
            throw new ArgumentOutOfRangeException(nameof(thresholdDba), thresholdDba, "用户 dBA 阈值超出支持范围。");
        }

        lock (_gate)
        {
            // Replaces any stamp still pending in the file with a new one.
            JsonSettingsFile.Write(
                SettingsPath,
                new UserThresholdSettingsDocument(SettingsSchemaVersion, thresholdDba, PendingAuditDocument.Create()));
        }
    }

    /// <summary>
    /// Clears the pending audit once its entry is committed. A newer save carries its own stamp,
    /// which is kept.
    /// </summary>
    public void CompletePendingConfigurationAudit(ConfigurationChangeAuditStamp stamp)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        lock (_gate)
        {
            // Load takes the same lock again, which is allowed because the lock is reentrant for
            // its holder.
            var loaded = Load();
            // Returns without writing unless a threshold loaded and the file's stamp has this
            // stamp's OperationId; a newer save's stamp therefore stays.
            if (loaded.Status != UserThresholdSettingsLoadStatus.Loaded ||
                loaded.ConfirmedThresholdDba is not { } threshold ||
                loaded.PendingConfigurationAudit?.OperationId != stamp.OperationId)
            {
                return;
            }

            // The loaded threshold is written back unchanged; only the pending audit is removed.
            JsonSettingsFile.Write(
                SettingsPath,
                new UserThresholdSettingsDocument(SettingsSchemaVersion, threshold, null));
        }
    }

    private sealed record UserThresholdSettingsDocument(
        int SchemaVersion,
        double ConfirmedThresholdDba,
        PendingAuditDocument? PendingAudit);
}
