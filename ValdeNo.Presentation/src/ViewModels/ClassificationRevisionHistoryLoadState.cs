/*
 * Load progress of classification revision history: not loaded, loading, loaded, failed.
 */
namespace ValdeNo.Presentation.ViewModels;

public enum ClassificationRevisionHistoryLoadState
{
    NotLoaded,
    Loading,
    Loaded,
    Failed
}
