namespace ValdeNo.Application.Statistics;

public enum MonitoredHighNoiseStatisticsRangeKind
{
    CustomCalendar,
    Rolling24Hours,
    Rolling7Days,
    Rolling30Days
}

/// <summary>
/// Saving is a state between the two, shown while the evidence write is still in progress.
/// </summary>
public enum MonitoredHighNoiseSavedNoiseStatus
{
    Unknown,
    NotSaved,
    Saving,
    Saved
}

public interface IMonitoredHighNoiseRangeStatisticsReader
{
    ValueTask<MonitoredHighNoiseRangeStatisticsSnapshot> GetRangeStatisticsAsync(
        MonitoredHighNoiseRangeStatisticsQuery query,
        CancellationToken cancellationToken = default);
}
