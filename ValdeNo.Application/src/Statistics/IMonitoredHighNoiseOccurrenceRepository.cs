/*
 * Appends an occurrence and reports success as a bool. It reads occurrences for dayCount days from
 * firstDate in a Windows time-zone id, with the observation time passed in.
 */
namespace ValdeNo.Application.Statistics;

public interface IMonitoredHighNoiseOccurrenceRepository
{
    ValueTask<bool> TryAppendOccurrenceAsync(
        MonitoredHighNoiseOccurrenceRecord occurrence,
        CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<MonitoredHighNoiseOccurrenceRecord>> GetOccurrencesAsync(
        DateOnly firstDate,
        int dayCount,
        string windowsTimeZoneId,
        DateTimeOffset observedAtUtc,
        CancellationToken cancellationToken = default);
}
