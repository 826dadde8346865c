/*
 * Defines the validated stamp and value records for a configuration change and turns them into
 * audit entries and a matching outbox operation key. A caller creates one stamp, either through
 * CreateStamp or directly, and passes it to CreateThresholdAudit or CreateRetentionAudit and to
 * CreateOperationKey. Every entry and key built from that stamp share its operation identifier and
 * timestamp, so they describe the same change. The detail text is a semicolon-separated list of
 * name=value pairs. Its values are formatted with the invariant culture and lowercase booleans, so
 * the same settings always give the same string.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Storage;

/// <summary>
/// Identity and product-clock timestamp shared by configuration audit entries
/// and the outbox operation that commits with them.
/// </summary>
public sealed record ConfigurationChangeAuditStamp
{
    public ConfigurationChangeAuditStamp(
        Guid operationId,
        DateTimeOffset occurredAtUtc)
    {
        // The empty Guid is rejected because the operation identifier becomes the audit subject id
        // and the suffix of the operation key.
        if (operationId == Guid.Empty)
            throw new ArgumentException(
                "A configuration audit stamp requires a non-empty operation identifier.",
                nameof(operationId));

        // Only the offset is checked, so a timestamp such as 12:00+02:00 is rejected even though
        // it is the same instant as 10:00Z; callers must convert first.
        if (occurredAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException(
                "A configuration audit stamp must use a UTC timestamp.",
                nameof(occurredAtUtc));

        OperationId = operationId;
        OccurredAtUtc = occurredAtUtc;
    }

    public Guid OperationId { get; }

    public DateTimeOffset OccurredAtUtc { get; }

    public static ConfigurationChangeAuditStamp Create(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return new ConfigurationChangeAuditStamp(
            Guid.NewGuid(),
            clock.UtcNow.ToUniversalTime());
    }
}

/// <summary>
/// Exact scalar configuration values used in reviewable settings-change audit
/// details.
/// </summary>
public sealed record RetentionConfigurationAuditValues
{
    public RetentionConfigurationAuditValues(
        int retentionDays,
        long maximumEvidenceBytes,
        int recycleBinRetentionDays,
        long earlyWarningEvidenceBytes,
        long earlyWarningFreeDiskBytes,
        long minimumFreeDiskBytes,
        bool requestStartWithWindows,
        int closeWindowBehavior,
        bool showPowerSleepGuidance)
    {
        // Retention days, maximum evidence bytes and recycle-bin days must be at least 1; the
        // three disk and warning thresholds may be 0. Each field is checked on its own, and no
        // relation between the fields is enforced.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(retentionDays, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maximumEvidenceBytes, 0L);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(recycleBinRetentionDays, 0);
        ArgumentOutOfRangeException.ThrowIfNegative(earlyWarningEvidenceBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(earlyWarningFreeDiskBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(minimumFreeDiskBytes);

        // Only the persisted values 0 and 1 are accepted; any other integer throws before the
        // record is built.
        if (closeWindowBehavior is not (0 or 1))
            throw new ArgumentOutOfRangeException(
                nameof(closeWindowBehavior),
                closeWindowBehavior,
                "The persisted close-window behavior is not defined.");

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

    public int RetentionDays { get; }
    public long MaximumEvidenceBytes { get; }
    public int RecycleBinRetentionDays { get; }
    public long EarlyWarningEvidenceBytes { get; }
    public long EarlyWarningFreeDiskBytes { get; }
    public long MinimumFreeDiskBytes { get; }
    public bool RequestStartWithWindows { get; }
    public int CloseWindowBehavior { get; }
    public bool ShowPowerSleepGuidance { get; }
}

/// <summary>
/// Builds reviewable setting-change records and the durable operation key used
/// by DTO/use-case services. This owns no schedule, lease, or sink execution.
/// </summary>
public static class ConfigurationChangeAuditOperation
{
    public const string DetailSchemaVersion = "configuration-audit-v1";
    public const string SubjectType = "configuration-change";
    public const string LocalUserActor = "local-user";

    /// <summary>
    /// Returns a stamp with a new random operation id each time, so two calls never describe the
    /// same change.
    /// </summary>
    public static ConfigurationChangeAuditStamp CreateStamp(IClock clock) =>
        ConfigurationChangeAuditStamp.Create(clock);

    public static AuditEntry CreateThresholdAudit(
        ConfigurationChangeAuditStamp stamp,
        int settingsSchemaVersion,
        double thresholdDba)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        ValidateSettingsSchemaVersion(settingsSchemaVersion);
        // NaN and both infinities are rejected because they would not appear in the detail text as
        // a numeric value.
        if (!double.IsFinite(thresholdDba))
            throw new ArgumentOutOfRangeException(
                nameof(thresholdDba),
                thresholdDba,
                "The persisted threshold must be finite.");

        // The R format writes a string that parses back to the same double, and the invariant
        // culture keeps the dot separator. For example, 55.5 gives thresholdDba=55.5 rather than
        // 55,5 under a comma-decimal culture.
        var detail = FormattableString.Invariant(
            $"{DetailSchemaVersion}; kind=threshold; settingsSchema={settingsSchemaVersion}; thresholdDba={thresholdDba:R}");
        return CreateAudit(stamp, detail);
    }

    public static AuditEntry CreateRetentionAudit(
        ConfigurationChangeAuditStamp stamp,
        int settingsSchemaVersion,
        RetentionConfigurationAuditValues values)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        ArgumentNullException.ThrowIfNull(values);
        ValidateSettingsSchemaVersion(settingsSchemaVersion);

        // bool.ToString gives True or False, so it is lowercased explicitly to write true or false
        // in the detail.
        var detail = FormattableString.Invariant(
            $"{DetailSchemaVersion}; kind=retention; settingsSchema={settingsSchemaVersion}; retentionDays={values.RetentionDays}; maximumEvidenceBytes={values.MaximumEvidenceBytes}; recycleBinRetentionDays={values.RecycleBinRetentionDays}; earlyWarningEvidenceBytes={values.EarlyWarningEvidenceBytes}; earlyWarningFreeDiskBytes={values.EarlyWarningFreeDiskBytes}; minimumFreeDiskBytes={values.MinimumFreeDiskBytes}; requestStartWithWindows={values.RequestStartWithWindows.ToString().ToLowerInvariant()}; closeWindowBehavior={values.CloseWindowBehavior}; showPowerSleepGuidance={values.ShowPowerSleepGuidance.ToString().ToLowerInvariant()}");

        return CreateAudit(stamp, detail);
    }

    public static string CreateOperationKey(ConfigurationChangeAuditStamp stamp)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        // The N format writes the Guid as 32 hex digits with no hyphens. The key is therefore
        // configuration-change:v1: followed by those digits and depends only on the stamp.
        return $"configuration-change:v1:{stamp.OperationId:N}";
    }

    /// <summary>
    /// Each call gets a fresh entry id. The timestamp, subject id and operation key come from the
    /// stamp, so a threshold entry and a retention entry made from one stamp differ only in entry
    /// id and detail. Zero and Unknown are passed instead of monotonic clock readings.
    /// </summary>
    private static AuditEntry CreateAudit(
        ConfigurationChangeAuditStamp stamp,
        string detail) => new(
            AuditEntryId.New(),
            stamp.OccurredAtUtc,
            MonotonicTimestamp.Zero,
            MonotonicEpochId.Unknown,
            AuditAction.SettingChanged,
            SubjectType,
            stamp.OperationId.ToString("N"),
            detail,
            LocalUserActor,
            operationKey: CreateOperationKey(stamp));

    private static void ValidateSettingsSchemaVersion(int settingsSchemaVersion)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(settingsSchemaVersion, 0);
    }
}
