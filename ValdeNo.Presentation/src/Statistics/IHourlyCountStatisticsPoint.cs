/*
 * One hourly statistics point: the hour, its event count, summary text.
 */
namespace ValdeNo.Presentation.Statistics;

public interface IHourlyCountStatisticsPoint
{
    int Hour { get; }

    int EventCount { get; }

    string SummaryText { get; }
}
