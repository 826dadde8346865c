/*
 * Carries the outcome of loading the user-confirmed dBA threshold. Only the Loaded factory sets
 * the threshold, and every other status leaves it null. Unlike the retention load result, no
 * default value is substituted, so callers must handle a missing threshold. NotFound and Loaded
 * carry no user message.
 */
using ValdeNo.Application.Storage;

namespace ValdeNo.Presentation.Settings;

public sealed record UserThresholdSettingsLoadResult(
    UserThresholdSettingsLoadStatus Status,
    double? ConfirmedThresholdDba = null,
    string? UserVisibleMessage = null,
    ConfigurationChangeAuditStamp? PendingConfigurationAudit = null)
{
    public static UserThresholdSettingsLoadResult NotFound()
        => new(UserThresholdSettingsLoadStatus.NotFound);

    public static UserThresholdSettingsLoadResult Loaded(
        double confirmedThresholdDba,
        ConfigurationChangeAuditStamp? pendingConfigurationAudit = null)
        => new(
            UserThresholdSettingsLoadStatus.Loaded,
            confirmedThresholdDba,
            PendingConfigurationAudit: pendingConfigurationAudit);

    /// <summary>
    /// A blank message is replaced by a fixed prompt asking the user to set the threshold again.
    /// Any other message is only trimmed, and no safe-default sentence is appended.
    /// </summary>
    public static UserThresholdSettingsLoadResult InvalidOrUnsupported(string? message = null)
        => new(
            UserThresholdSettingsLoadStatus.InvalidOrUnsupported,
            UserVisibleMessage: string.IsNullOrWhiteSpace(message)
                ? "已忽略损坏或旧版本的阈值设置；请重新设置 dBA 阈值。"
                : message.Trim());

    /// <summary>
    /// Although the parameter is non-nullable, the IsNullOrWhiteSpace check also covers null or
    /// whitespace-only text, which receives the storage-check prompt.
    /// </summary>
    public static UserThresholdSettingsLoadResult Error(string message)
        => new(
            UserThresholdSettingsLoadStatus.Error,
            UserVisibleMessage: string.IsNullOrWhiteSpace(message)
                ? "无法读取本机阈值设置；请检查本机存储后重新设置 dBA 阈值。"
                : message.Trim());
}
