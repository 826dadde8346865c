/*
 * Upserts one per-minute level aggregate, and reads aggregates between a first and a last minute
 * start in UTC.
 */
namespace ValdeNo.Application.Statistics;

public interface IMonitoredLevelMinuteAggregateRepository
{
    ValueTask UpsertMonitoredLevelMinuteAggregateAsync(
        MonitoredLevelMinuteAggregateSnapshot aggregate,
        CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<MonitoredLevelMinuteAggregateSnapshot>> GetMonitoredLevelMinuteAggregatesAsync(
        DateTimeOffset firstMinuteStartUtc,
        DateTimeOffset lastMinuteStartUtc,
        CancellationToken cancellationToken = default);
}
