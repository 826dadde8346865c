/*
 * Builds one range-statistics snapshot by reading high-noise occurrences and ordinary-monitoring
 * minute aggregates for a query. GetRangeStatisticsAsync checks each occurrence, drops those
 * before the query's start instant, and sorts the rest newest first. It then counts them by local
 * day and local hour. ReadOrdinaryMonitoringMetricsAsync separately picks a UTC minute window,
 * filters the aggregates in it and merges them into one energy-equivalent average, a maximum
 * threshold and a total valid duration. Any malformed repository result is turned into an
 * InvalidDataException.
 */
namespace ValdeNo.Application.Statistics;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Combines committed occurrence facts with explicit ordinary-monitoring aggregates in one immutable observation.
/// </summary>
public sealed class MonitoredHighNoiseRangeStatisticsService : IMonitoredHighNoiseRangeStatisticsReader
{
   /// <summary>
   /// Occurrence source; it is only read and is set once in the constructor.
   /// </summary>
   private readonly IMonitoredHighNoiseOccurrenceRepository _occurrenceRepository;
   /// <summary>
   /// Minute-aggregate source for ordinary monitoring; it is only read.
   /// </summary>
   private readonly IMonitoredLevelMinuteAggregateRepository _levelRepository;

   /// <summary>
   /// Instantiates the statistics service with read-only durable-history ports.
   /// </summary>
   public MonitoredHighNoiseRangeStatisticsService(IMonitoredHighNoiseOccurrenceRepository occurrenceRepository, IMonitoredLevelMinuteAggregateRepository levelRepository)
   {
      _occurrenceRepository = occurrenceRepository ?? throw new ArgumentNullException(nameof(occurrenceRepository));
      _levelRepository = levelRepository ?? throw new ArgumentNullException(nameof(levelRepository));
   }

   /// <inheritdoc />
   public async ValueTask<MonitoredHighNoiseRangeStatisticsSnapshot> GetRangeStatisticsAsync(MonitoredHighNoiseRangeStatisticsQuery query, CancellationToken cancellationToken = default)
   {
      ArgumentNullException.ThrowIfNull(query);
      query.Validate();
      cancellationToken.ThrowIfCancellationRequested();
      var repositoryFirstDate = query.FirstDate;
      var repositoryDayCount = query.DayCount;
      if (query.IsRolling)
      {
         // Rolling queries widen the repository request by up to two days on each side, clamped at
         // the DateOnly limits. For example, a query with FirstDate at DateOnly.MinValue gets no
         // leading days, while a 7-day query away from the limits asks the repository for 11 days.
         var leadingDays = Math.Min(2, query.FirstDate.DayNumber - DateOnly.MinValue.DayNumber);
         var trailingDays = Math.Min(2, DateOnly.MaxValue.DayNumber - query.LastDate.DayNumber);
         repositoryFirstDate = query.FirstDate.AddDays(-leadingDays);
         // Checked, so an overflowing day count throws OverflowException instead of wrapping.
         repositoryDayCount = checked(query.DayCount + leadingDays + trailingDays);
      }

      var sourceOccurrences = await _occurrenceRepository.GetOccurrencesAsync(repositoryFirstDate, repositoryDayCount, query.WindowsTimeZoneId, query.ObservedAtUtc, cancellationToken).ConfigureAwait(false);
      if (sourceOccurrences is null)
      {
         throw new InvalidDataException("The monitored high-noise repository returned no occurrence collection.");
      }

      // The zone lookup happens only after the occurrence read, so an unknown zone id fails after
      // the repository call.
      var timeZone = TimeZoneInfo.FindSystemTimeZoneById(query.WindowsTimeZoneId);
      var occurrenceIdentifiers = new HashSet<Guid>();
      var occurrenceBuilder = new List<MonitoredHighNoiseRangeOccurrence>(sourceOccurrences.Count);
      foreach (var sourceOccurrence in sourceOccurrences)
      {
         cancellationToken.ThrowIfCancellationRequested();
         if (sourceOccurrence is null)
         {
            throw new InvalidDataException("The monitored high-noise repository returned a null occurrence.");
         }

         // Validation failures are rethrown as InvalidDataException, so callers get one exception
         // type for every bad-repository case.
         try
         {
            sourceOccurrence.Validate();
         }
         catch (ArgumentException exception)
         {
            throw new InvalidDataException("The monitored high-noise repository returned an invalid occurrence.", exception);
         }

         // The duplicate check runs before the start-instant filter, so a repeated id throws even
         // when both copies would be skipped.
         if (!occurrenceIdentifiers.Add(sourceOccurrence.OccurrenceId))
         {
            throw new InvalidDataException("The monitored high-noise repository returned a duplicate occurrence identifier.");
         }

         if (sourceOccurrence.DetectedAtUtc > query.ObservedAtUtc)
         {
            throw new InvalidDataException("The monitored high-noise repository returned an occurrence beyond the observation boundary.");
         }

         // Occurrences before the start instant are filtered out quietly, whereas every earlier
         // check fails the whole query.
         if (query.StartInclusiveUtc is { } startInclusive && sourceOccurrence.DetectedAtUtc < startInclusive)
         {
            continue;
         }

         // The local date is used only for the range check; landing outside FirstDate..LastDate
         // throws rather than filters.
         var localDetectedAt = query.IsRolling ? TimeZoneInfo.ConvertTime(sourceOccurrence.DetectedAtUtc, timeZone) : sourceOccurrence.ProjectLocal(timeZone);
         var localDate = DateOnly.FromDateTime(localDetectedAt.DateTime);
         if (localDate < query.FirstDate || localDate > query.LastDate)
         {
            throw new InvalidDataException("The monitored high-noise repository returned an occurrence outside the requested local dates.");
         }

         // The stored local time always comes from ProjectLocal, even for rolling queries.
         occurrenceBuilder.Add(new MonitoredHighNoiseRangeOccurrence(sourceOccurrence.OccurrenceId, sourceOccurrence.DetectedAtUtc, sourceOccurrence.ProjectLocal(timeZone), sourceOccurrence.TriggerDecibelsA, sourceOccurrence.PeakDecibelsA, sourceOccurrence.ThresholdDecibelsA, sourceOccurrence.DetectedWindowsTimeZoneId, sourceOccurrence.SavedNoiseStatus, sourceOccurrence.SavedNoiseFileNamesText));
      }

      // Newest first, with ties ordered by OccurrenceId so the output order is deterministic.
      var occurrences = ImmutableArray.ToImmutableArray(occurrenceBuilder.OrderByDescending(static occurrence => occurrence.DetectedAtUtc).ThenBy(static occurrence => occurrence.OccurrenceId));
      var dailyCounts = new int[query.DayCount];
      var hourlyCounts = new int[24];
      foreach (var occurrence in occurrences)
      {
         // Local time is recomputed the same way as in the validation loop. That check already
         // ensures dayIndex lies in 0..DayCount-1; for example, a local date three days after
         // FirstDate gives index 3.
         var localDetectedAt = query.IsRolling ? TimeZoneInfo.ConvertTime(occurrence.DetectedAtUtc, timeZone) : occurrence.DetectedAtLocal;
         var localDate = DateOnly.FromDateTime(localDetectedAt.DateTime);
         var dayIndex = localDate.DayNumber - query.FirstDate.DayNumber;
         dailyCounts[dayIndex] = checked(dailyCounts[dayIndex] + 1);
         hourlyCounts[localDetectedAt.Hour] = checked(hourlyCounts[localDetectedAt.Hour] + 1);
      }

      // MoveToImmutable needs the count to equal the capacity, and both loops below fill exactly
      // DayCount and 24 entries.
      var dayBuilder = ImmutableArray.CreateBuilder<MonitoredHighNoiseRangeDailyCount>(query.DayCount);
      for (var index = 0; index < query.DayCount; index++)
      {
         dayBuilder.Add(new MonitoredHighNoiseRangeDailyCount(query.FirstDate.AddDays(index), dailyCounts[index]));
      }

      var hourBuilder = ImmutableArray.CreateBuilder<MonitoredHighNoiseRangeHourlyCount>(24);
      for (var hour = 0; hour < 24; hour++)
      {
         hourBuilder.Add(new MonitoredHighNoiseRangeHourlyCount(hour, hourlyCounts[hour]));
      }

      var occurrencesWithLevels = occurrences.Where(static occurrence => occurrence.HasLevelData).ToArray();
      var (ordinaryNoiseAverageDecibelsA, ordinaryMaximumThresholdDecibelsA, ordinaryValidDurationTicks) = await ReadOrdinaryMonitoringMetricsAsync(query, timeZone, cancellationToken).ConfigureAwait(false);
      // The snapshot is checked again before it is returned, so inconsistent counts surface here
      // and not in callers.
      var snapshot = new MonitoredHighNoiseRangeStatisticsSnapshot(query, query.FirstDate, query.LastDate, dayBuilder.MoveToImmutable(), hourBuilder.MoveToImmutable(), occurrences.Length, occurrencesWithLevels.Length, ordinaryNoiseAverageDecibelsA, ordinaryMaximumThresholdDecibelsA, occurrences, ordinaryValidDurationTicks);
      snapshot.Validate();
      return snapshot;
   }

   /// <summary>
   /// Returns nulls and zero duration when no aggregate applies.
   /// </summary>
   private async ValueTask<(double? AverageDecibelsA, double? MaximumThresholdDecibelsA, long ValidDurationTicks)> ReadOrdinaryMonitoringMetricsAsync(MonitoredHighNoiseRangeStatisticsQuery query, TimeZoneInfo timeZone, CancellationToken cancellationToken)
   {
      // The observation instant floored to its UTC minute; it is passed to the repository as the
      // second bound.
      var lowerExclusive = FloorToUtcMinute(query.ObservedAtUtc);
      DateTimeOffset lowerInclusive;
      if (query.StartInclusiveUtc is { } startInclusive)
      {
         // Rounding up leaves out a partially elapsed first minute: a start of 10:00:30 becomes
         // 10:01:00, while 10:00:00 stays as it is.
         lowerInclusive = CeilingToUtcMinute(startInclusive);
      }
      else
      {
         // With no start instant, the window begins two days before FirstDate's UTC midnight, so
         // local days in zones ahead of UTC are covered. Near the range start it falls back to
         // DateOnly-era MinValue.
         lowerInclusive = query.FirstDate.DayNumber >= DateOnly.MinValue.DayNumber + 2 ? new DateTimeOffset(query.FirstDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), TimeSpan.Zero).AddDays(-2) : DateTimeOffset.MinValue;
         if (query.LastDate.DayNumber <= DateOnly.MaxValue.DayNumber - 3)
         {
            // The UTC midnight after LastDate, plus two days, minus one minute. For LastDate D
            // this is D+2 23:59 UTC; it only replaces the observation bound when it is earlier.
            // The guard above keeps AddDays within range.
            var exclusiveTrailingBoundary = new DateTimeOffset(query.LastDate.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), TimeSpan.Zero).AddDays(2).AddMinutes(-1);
            if (exclusiveTrailingBoundary < lowerExclusive)
            {
               lowerExclusive = FloorToUtcMinute(exclusiveTrailingBoundary);
            }
         }
      }

      // An inverted window skips the repository call entirely.
      if (lowerInclusive > lowerExclusive)
      {
         return (null, null, 0L);
      }

      var aggregates = await _levelRepository.GetMonitoredLevelMinuteAggregatesAsync(lowerInclusive, lowerExclusive, cancellationToken).ConfigureAwait(false);
      if (aggregates is null)
      {
         throw new InvalidDataException("The ordinary-monitoring repository returned no aggregate collection.");
      }

      var applicable = new List<MonitoredLevelMinuteAggregateSnapshot>();
      foreach (var aggregate in aggregates)
      {
         cancellationToken.ThrowIfCancellationRequested();
         if (aggregate is null)
         {
            throw new InvalidDataException("The ordinary-monitoring repository returned a null aggregate.");
         }

         // Minutes after the observation instant are skipped here, unlike occurrences, which
         // throw.
         if (aggregate.MinuteStartUtc > query.ObservedAtUtc)
         {
            continue;
         }

         if (query.StartInclusiveUtc is { } startInclusiveInstant)
         {
            if (aggregate.MinuteStartUtc < startInclusiveInstant)
            {
               continue;
            }
         }
         else
         {
            // The UTC window is wider than the requested days, so this trims it to minutes whose
            // local date is inside FirstDate..LastDate.
            var localDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(aggregate.MinuteStartUtc, timeZone).DateTime);
            if (localDate < query.FirstDate || localDate > query.LastDate)
            {
               continue;
            }
         }

         applicable.Add(aggregate);
      }

      if (applicable.Count == 0)
      {
         return (null, null, 0L);
      }

      // Every aggregate is rescaled to the largest reference, so each factor 10^((ref−max)/10) is
      // at most 1 and cannot overflow. For example, a reference of 60 against a maximum of 70
      // scales by 0.1.
      var reference = applicable.Max(static aggregate => aggregate.EnergyReferenceDecibelsA);
      var validDurationTicks = 0L;
      var totalScaledEnergyDurationSeconds = 0.0;
      var maximumThreshold = double.NegativeInfinity;
      foreach (var aggregate in applicable)
      {
         checked
         {
            // Checked, so an overflowing total duration throws.
            validDurationTicks += aggregate.ValidDurationTicks;
         }

         totalScaledEnergyDurationSeconds += aggregate.ScaledEnergyDurationSeconds * Math.Pow(10, (aggregate.EnergyReferenceDecibelsA - reference) / 10);
         maximumThreshold = Math.Max(maximumThreshold, aggregate.MaximumThresholdDecibelsA);
      }

      var validDurationSeconds = TimeSpan.FromTicks(validDurationTicks).TotalSeconds;
      // Energy average over the valid time. For example, a reference of 70, a scaled total of 30 s
      // and a valid duration of 60 s give 70 + 10·log10(0.5) ≈ 66.99 dBA.
      var averageDecibelsA = reference + (10 * Math.Log10(totalScaledEnergyDurationSeconds / validDurationSeconds));
      // Guards against underflow to zero or a non-finite result after rescaling.
      if (!double.IsFinite(averageDecibelsA) || !double.IsFinite(maximumThreshold))
      {
         throw new InvalidDataException("Ordinary-monitoring aggregates produced invalid acoustic metrics.");
      }

      return (averageDecibelsA, maximumThreshold, validDurationTicks);
   }

   /// <summary>
   /// Drops the sub-minute remainder of the UTC ticks and always returns a zero offset.
   /// </summary>
   private static DateTimeOffset FloorToUtcMinute(DateTimeOffset value)
      => new(value.UtcTicks - (value.UtcTicks % TimeSpan.TicksPerMinute), TimeSpan.Zero);

   private static DateTimeOffset CeilingToUtcMinute(DateTimeOffset value)
   {
      var floored = FloorToUtcMinute(value);
      // Exact minutes stay as they are, and near MaxValue the floor is kept so AddMinutes cannot
      // overflow.
      return floored == value || floored > DateTimeOffset.MaxValue.AddMinutes(-1) ? floored : floored.AddMinutes(1);
   }
}
