/*
 * Retention settings: what closing the window does, the outcomes a load can report, and a store
 * that loads and saves them.
 */
namespace ValdeNo.Presentation.Settings;

public enum RetentionCloseWindowBehavior
{
    ExitApplication,
    RequestBackgroundMonitoring,
    ExitAfterDraining = ExitApplication
}

public enum RetentionSettingsLoadStatus
{
    NotFound,
    Loaded,
    InvalidOrUnsupported,
    Error
}

public interface IRetentionSettingsStore
{
    RetentionSettingsLoadResult Load();

    void Save(RetentionSettings settings);
}
