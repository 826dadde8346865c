/*
 * Review outcomes; HomeActivity is first, so it is the 0 default.
 */
namespace ValdeNo.Application.Review;

public enum UserEventReviewDisposition
{
    HomeActivity,
    PossibleExternal,
    Unknown,
    FalsePositive
}
