/*
 * Text joins the two notices, about the copy kept at the old location and its later cleanup, with
 * one space. All three are constants.
 */
namespace ValdeNo.Application.Storage;

public static class StorageDirectoryMigrationPrivacyNotice
{
    public const string SelectionText =
        "更换期间旧位置会暂时保留一份数据。";

    public const string CleanupPendingText =
        "旧位置还保留着一份数据，切换完成后会清理。";

    public const string Text =
        SelectionText + " " + CleanupPendingText;
}
