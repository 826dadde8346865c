/*
 * Stores the retention, storage-limit and window options as one versioned JSON document through
 * JsonSettingsFile, along with a pending audit stamp. Save writes the settings with a fresh stamp.
 * The caller then commits the audit entry, whose values ToAuditValues builds, and passes that
 * stamp to CompletePendingConfigurationAudit, which rewrites the file without it. Load reports a
 * missing file, an unreadable file and a malformed or out-of-range document as separate result
 * kinds. The three instance operations share one lock, so a completion's read and rewrite cannot
 * interleave with a save made through this instance.
 */
using System.Text.Json;
using ValdeNo.Application.Storage;

namespace ValdeNo.Presentation.Settings;

/// <summary>
/// Keeps the retention, storage-limit and window options in one JSON file. Each save also records a
/// pending configuration audit, which stays in the file until its audit entry is committed.
/// </summary>
public sealed class RetentionSettingsStore : IRetentionSettingsStore
{
    /// <summary>
    /// Written into every saved document; Load treats any other value as invalid or unsupported.
    /// </summary>
    public const int SettingsSchemaVersion = 1;
    /// <summary>
    /// Guards only this instance; a second store object on the same path has its own lock.
    /// </summary>
    private readonly object _gate = new();

    public RetentionSettingsStore(string settingsPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsPath);
        // Resolved once, so a later change of the current directory does not move where reads and
        // writes go.
        SettingsPath = Path.GetFullPath(settingsPath);
    }

    public string SettingsPath { get; }

    public RetentionSettingsLoadResult Load()
    {
        lock (_gate)
        {
            string? text;
            try
            {
                // A missing file or folder comes back as null; any other file system failure
                // throws and becomes an error result here.
                text = JsonSettingsFile.TryReadText(SettingsPath);
            }
            catch (Exception exception) when (JsonSettingsFile.IsFileSystemFailure(exception))
            {
                return RetentionSettingsLoadResult.Error("无法读取本机留存设置：" + exception.Message);
            }

            if (text is null)
            {
                // A missing file gives NotFound, kept apart from the invalid case below.
                return RetentionSettingsLoadResult.NotFound();
            }

            try
            {
                // Deserialize gives null for the JSON literal null, and absent properties take
                // default values; e.g. a file holding only {} has SchemaVersion 0 and is rejected
                // as unsupported.
                var document = JsonSerializer.Deserialize<RetentionSettingsDocument>(text, JsonSettingsFile.Options);
                if (document is null || document.SchemaVersion != SettingsSchemaVersion)
                {
                    return RetentionSettingsLoadResult.InvalidOrUnsupported();
                }

                // Range checks belong to RetentionSettings.TryCreate; CloseWindowBehavior is cast
                // back from the int that From stores.
                if (!RetentionSettings.TryCreate(
                        document.RetentionDays,
                        document.MaximumEvidenceBytes,
                        document.RecycleBinRetentionDays,
                        document.EarlyWarningEvidenceBytes,
                        document.EarlyWarningFreeDiskBytes,
                        document.MinimumFreeDiskBytes,
                        document.RequestStartWithWindows,
                        (RetentionCloseWindowBehavior)document.CloseWindowBehavior,
                        document.ShowPowerSleepGuidance,
                        out var settings,
                        out var validationError))
                {
                    return RetentionSettingsLoadResult.InvalidOrUnsupported("已忽略超出范围的留存设置：" + validationError);
                }

                // ToStamp throws ArgumentException for an empty id or a non-UTC time; the catch
                // below then rejects the whole file, valid settings included.
                return RetentionSettingsLoadResult.Loaded(settings, document.PendingAudit?.ToStamp());
            }
            catch (Exception exception) when (exception is JsonException or ArgumentException or NotSupportedException)
            {
                // Malformed JSON, wrong value types and serializer limits all end here as one
                // invalid result.
                return RetentionSettingsLoadResult.InvalidOrUnsupported();
            }
        }
    }

    public void Save(RetentionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            // Every save carries a new stamp and replaces any stamp still in the file.
            JsonSettingsFile.Write(SettingsPath, RetentionSettingsDocument.From(settings, PendingAuditDocument.Create()));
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
            // Load takes the same lock again; a C# lock is reentrant for the thread that holds it,
            // so the check and the rewrite see no save in between.
            var loaded = Load();
            // Returns without writing when the file is absent or invalid, has no stamp, or holds
            // another save's stamp; e.g. save A, then save B, then completing A leaves B's stamp
            // in place.
            if (loaded.Status != RetentionSettingsLoadStatus.Loaded ||
                loaded.PendingConfigurationAudit?.OperationId != stamp.OperationId)
            {
                return;
            }

            // The loaded settings are written back unchanged, with no pending audit.
            JsonSettingsFile.Write(SettingsPath, RetentionSettingsDocument.From(loaded.Settings, null));
        }
    }

    /// <summary>The exact values the audit entry of a save records.</summary>
    public static RetentionConfigurationAuditValues ToAuditValues(RetentionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Uses the same fields as the stored document, with CloseWindowBehavior as its int, so the
        // audit records what the file holds.
        return new RetentionConfigurationAuditValues(
            settings.RetentionDays,
            settings.MaximumEvidenceBytes,
            settings.RecycleBinRetentionDays,
            settings.EarlyWarningEvidenceBytes,
            settings.EarlyWarningFreeDiskBytes,
            settings.MinimumFreeDiskBytes,
            settings.RequestStartWithWindows,
            (int)settings.CloseWindowBehavior,
            settings.ShowPowerSleepGuidance);
    }

    /// <summary>
    /// The JSON shape on disk; property names are written exactly as declared, because the options
    /// set no naming policy.
    /// </summary>
    private sealed record RetentionSettingsDocument(
        int SchemaVersion,
        int RetentionDays,
        long MaximumEvidenceBytes,
        int RecycleBinRetentionDays,
        long EarlyWarningEvidenceBytes,
        long EarlyWarningFreeDiskBytes,
        long MinimumFreeDiskBytes,
        bool RequestStartWithWindows,
        int CloseWindowBehavior,
        bool ShowPowerSleepGuidance,
        PendingAuditDocument? PendingAudit)
    {
        /// <summary>
        /// Every document written gets the current schema version, whatever version was read.
        /// </summary>
        public static RetentionSettingsDocument From(RetentionSettings settings, PendingAuditDocument? pendingAudit) => new(
            SettingsSchemaVersion,
            settings.RetentionDays,
            settings.MaximumEvidenceBytes,
            settings.RecycleBinRetentionDays,
            settings.EarlyWarningEvidenceBytes,
            settings.EarlyWarningFreeDiskBytes,
            settings.MinimumFreeDiskBytes,
            settings.RequestStartWithWindows,
            (int)settings.CloseWindowBehavior,
            settings.ShowPowerSleepGuidance,
            pendingAudit);
    }
}
