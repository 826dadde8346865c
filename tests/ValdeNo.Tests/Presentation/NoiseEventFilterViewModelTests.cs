/*
 * Checks how NoiseEventFilterViewModel turns its trigger checkboxes and review choice into a
 * filter, how Clear restores the defaults, and that a date range is valid unless its start falls
 * after its end.
 */
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.Statistics;

namespace ValdeNo.Tests.Presentation;

public sealed class NoiseEventFilterViewModelTests
{
    [Fact]
    public void Trigger_checkboxes_build_the_filter_and_clear_resets_it()
    {
        var filter = new NoiseEventFilterViewModel
        {
            IncludeSustainedLoudness = true,
            IncludeStrongImpulse = true,
            Review = UserEventReviewFilter.Unreviewed
        };

        // Each checked trigger box contributes its flag, and the flags are combined with a bitwise
        // OR.
        var built = filter.BuildFilter();
        Assert.Equal(LoudnessTriggerReason.SustainedLoudness | LoudnessTriggerReason.StrongImpulse, built.TriggerReasons);
        Assert.Equal(UserEventReviewFilter.Unreviewed, built.Review);

        // Clear resets every checkbox, sets the trigger flags back to None, and sets the review
        // choice back to Any.
        filter.Clear();

        Assert.Equal(LoudnessTriggerReason.None, filter.BuildFilter().TriggerReasons);
        Assert.False(filter.IncludeSustainedLoudness);
        Assert.Equal(UserEventReviewFilter.Any, filter.Review);
    }

    /// <summary>
    /// Equal start and end days form a valid one-day range; only a start after the end is invalid.
    /// </summary>
    [Theory]
    [InlineData(2, 1, false)]
    [InlineData(1, 1, true)]
    [InlineData(1, 2, true)]
    public void Only_a_reversed_date_range_is_invalid(int startDay, int endDay, bool expectedValid)
    {
        var filter = new NoiseEventFilterViewModel
        {
            StartDateInclusive = new DateOnly(2024, 5, startDay),
            EndDateInclusive = new DateOnly(2024, 5, endDay)
        };

        Assert.Equal(expectedValid, filter.HasValidDateRange);
    }
}
