/*
 * Store for the user's confirmed threshold in dBA, with the statuses a load can report.
 */
namespace ValdeNo.Presentation.Settings;

public interface IUserThresholdSettingsStore
{
    UserThresholdSettingsLoadResult Load();

    void SaveConfirmedThreshold(double thresholdDba);
}

public enum UserThresholdSettingsLoadStatus
{
    NotFound,
    Loaded,
    InvalidOrUnsupported,
    Error
}
