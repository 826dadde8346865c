/*
 * Load progress of event review history: not loaded, loading, loaded, failed.
 */
namespace ValdeNo.Presentation.Review;

public enum EventReviewHistoryLoadState
{
    NotLoaded,
    Loading,
    Loaded,
    Failed
}
