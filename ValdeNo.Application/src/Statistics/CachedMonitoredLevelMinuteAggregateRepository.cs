/*
 * Keeps whole UTC days of minute aggregates from an inner repository in memory, keyed by midnight
 * UTC. Range reads spanning fewer than 64 days are split into one ReadDayAsync call per day, then
 * filtered back to the requested minutes. Longer ranges go straight to the inner repository. A
 * write generation counter is guarded by the same lock as the day map: a read captures it before
 * fetching and compares it afterwards, and writes bump it both before and after they run. Eviction
 * removes the least recently accessed day until both the day limit and the row limit fit.
 */
using System.Collections.Concurrent;

namespace ValdeNo.Application.Statistics;

/// <summary>
/// Caches minute aggregates by UTC day. A day is dropped from the cache
/// whenever one of its aggregates is written, and reads that overlap a write
/// are not cached.
/// </summary>
public sealed class CachedMonitoredLevelMinuteAggregateRepository(
    IMonitoredLevelMinuteAggregateRepository repository)
    : IMonitoredLevelMinuteAggregateRepository
{
    /// <summary>
    /// Serves as the cache's day capacity and also as the span cutoff: a query whose last day is 64
    /// or more days after its first day bypasses the cache.
    /// </summary>
    private const int MaximumCachedDays = 64;
    /// <summary>
    /// Caps the total rows across all cached days; a single day larger than this is returned to the
    /// caller but never stored.
    /// </summary>
    private const int MaximumCachedRows = 100_000;

    private readonly IMonitoredLevelMinuteAggregateRepository _repository = repository
        ?? throw new ArgumentNullException(nameof(repository));
    private readonly object _gate = new();
    private readonly Dictionary<DateTimeOffset, DayEntry> _days = [];
    /// <summary>
    /// Every Invalidate increments this, for any day, so a read of any day that is in flight during
    /// a write will not store its result.
    /// </summary>
    private long _writeGeneration;
    /// <summary>
    /// Monotonic counter that gives the least-recently-used order; each cache hit or insert takes
    /// the next value.
    /// </summary>
    private long _accessSequence;
    /// <summary>
    /// Running sum of Rows.Length over _days, kept in step by RemoveDay and the insert in
    /// ReadDayAsync.
    /// </summary>
    private int _cachedRows;

    public async ValueTask UpsertMonitoredLevelMinuteAggregateAsync(
        MonitoredLevelMinuteAggregateSnapshot aggregate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(aggregate);
        var day = StartOfDay(aggregate.MinuteStartUtc);
        // The first invalidation drops the stale day and stops in-flight reads from storing. The
        // one in finally stops reads that started during the write, and drops anything cached
        // meanwhile. It runs even if the write throws or is cancelled.
        Invalidate(day);
        try
        {
            await _repository.UpsertMonitoredLevelMinuteAggregateAsync(
                aggregate,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Invalidate(day);
        }
    }

    public async ValueTask<IReadOnlyList<MonitoredLevelMinuteAggregateSnapshot>>
        GetMonitoredLevelMinuteAggregatesAsync(
            DateTimeOffset firstMinuteStartUtc,
            DateTimeOffset lastMinuteStartUtc,
            CancellationToken cancellationToken = default)
    {
        ValidateMinute(firstMinuteStartUtc, nameof(firstMinuteStartUtc));
        ValidateMinute(lastMinuteStartUtc, nameof(lastMinuteStartUtc));
        // Equal bounds are allowed and select a single minute.
        ArgumentOutOfRangeException.ThrowIfLessThan(
            lastMinuteStartUtc,
            firstMinuteStartUtc,
            nameof(lastMinuteStartUtc));
        cancellationToken.ThrowIfCancellationRequested();

        var firstDay = StartOfDay(firstMinuteStartUtc);
        var lastDay = StartOfDay(lastMinuteStartUtc);
        // Counts whole days between the two midnights, so a same-day query gives 0; a difference
        // of 63 goes through the cache, while 64 goes direct.
        if ((lastDay - firstDay).Days >= MaximumCachedDays)
        {
            return await _repository
                .GetMonitoredLevelMinuteAggregatesAsync(
                    firstMinuteStartUtc,
                    lastMinuteStartUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        var result = new List<MonitoredLevelMinuteAggregateSnapshot>();
        var day = firstDay;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ReadDayAsync returns the whole day, so only the first and last days actually lose
            // rows to this filter.
            foreach (var row in await ReadDayAsync(day, cancellationToken)
                .ConfigureAwait(false))
            {
                if (row.MinuteStartUtc >= firstMinuteStartUtc
                    && row.MinuteStartUtc <= lastMinuteStartUtc)
                {
                    result.Add(row);
                }
            }

            // The check comes after processing, so a range where firstDay equals lastDay is read
            // exactly once.
            if (day == lastDay) return result;
            day = day.AddDays(1);
        }
    }

    private async ValueTask<MonitoredLevelMinuteAggregateSnapshot[]> ReadDayAsync(
        DateTimeOffset day,
        CancellationToken cancellationToken)
    {
        long generation;
        lock (_gate)
        {
            // A hit refreshes the access order and hands out the cached array itself.
            if (_days.TryGetValue(day, out var cached))
            {
                cached.LastAccess = ++_accessSequence;
                return cached.Rows;
            }

            // Captured inside the lock, so any Invalidate between here and the second lock makes
            // the comparison fail.
            generation = _writeGeneration;
        }

        // Bounds are inclusive minute starts, so 23:59 is the last minute of the day.
        var dayEnd = day.AddHours(23).AddMinutes(59);
        IReadOnlyList<MonitoredLevelMinuteAggregateSnapshot> rows = await
            _repository.GetMonitoredLevelMinuteAggregatesAsync(
                day,
                dayEnd,
                cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var materialized = rows.ToArray();

        lock (_gate)
        {
            if (generation != _writeGeneration || materialized.Length > MaximumCachedRows)
                return materialized;

            // Another read of the same day may have inserted it in the meantime; removing it first
            // keeps Add from throwing on a duplicate key and keeps _cachedRows correct.
            RemoveDay(day);
            // This always ends: materialized.Length is at most MaximumCachedRows here, so an empty
            // map satisfies both conditions, and MinBy is only reached while entries remain.
            while (_days.Count >= MaximumCachedDays
                || _cachedRows + materialized.Length > MaximumCachedRows)
            {
                var oldest = _days.MinBy(pair => pair.Value.LastAccess).Key;
                RemoveDay(oldest);
            }

            _days.Add(day, new DayEntry(materialized, ++_accessSequence));
            _cachedRows += materialized.Length;
        }

        return materialized;
    }

    private void Invalidate(DateTimeOffset day)
    {
        lock (_gate)
        {
            _writeGeneration++;
            RemoveDay(day);
        }
    }

    private void RemoveDay(DateTimeOffset day)
    {
        if (_days.Remove(day, out var removed))
        {
            _cachedRows -= removed.Rows.Length;
        }
    }

    /// <summary>
    /// Takes the calendar date in the instant's own offset and pins it to midnight UTC; for
    /// zero-offset inputs this is the UTC day.
    /// </summary>
    private static DateTimeOffset StartOfDay(DateTimeOffset instant) =>
        new(instant.Date, TimeSpan.Zero);

    private static void ValidateMinute(DateTimeOffset instant, string parameterName)
    {
        // At 100 ns per tick, 600,000,000 ticks are one minute: 12:34:00.0 passes, while
        // 12:34:00.5 or any non-zero offset throws.
        if (instant.Offset != TimeSpan.Zero || instant.Ticks % 600_000_000L != 0)
        {
            throw new ArgumentException(
                "An exact UTC minute boundary is required.",
                parameterName);
        }
    }

    /// <summary>
    /// Rows is fixed once inserted; LastAccess is only changed while _gate is held.
    /// </summary>
    private sealed class DayEntry
    {
        public DayEntry(
            MonitoredLevelMinuteAggregateSnapshot[] rows,
            long lastAccess)
        {
            Rows = rows;
            LastAccess = lastAccess;
        }

        public MonitoredLevelMinuteAggregateSnapshot[] Rows { get; }

        public long LastAccess { get; set; }
    }
}
