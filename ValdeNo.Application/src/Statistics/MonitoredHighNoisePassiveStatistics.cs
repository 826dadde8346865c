namespace ValdeNo.Application.Statistics;

public enum MonitoredHighNoiseStatisticsRangeKind
{
    CustomCalendar,
    Rolling24Hours,
    Rolling7Days,
    Rolling30Days,
    /// <summary>
    /// The running session's view; it has no preset duration, so a range query rejects it.
    /// </summary>
    CurrentSession,
    Last24Hours = Rolling24Hours,
    Last7Days = Rolling7Days,
    Last30Days = Rolling30Days
}

/// <summary>
/// Saving is a state between the two, shown while the evidence write is still in progress.
/// </summary>
public enum MonitoredHighNoiseSavedNoiseStatus
{
    Unknown,
    NotSaved,
    Saving,
    Saved,
    Yes = Saved,
    No = NotSaved,
    InProgress = Saving
}

public interface IMonitoredHighNoiseRangeStatisticsReader
{
    ValueTask<MonitoredHighNoiseRangeStatisticsSnapshot> GetRangeStatisticsAsync(
        MonitoredHighNoiseRangeStatisticsQuery query,
        CancellationToken cancellationToken = default);
}
