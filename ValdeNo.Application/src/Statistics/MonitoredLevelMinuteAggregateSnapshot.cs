namespace ValdeNo.Application.Statistics;

using System;

/// <summary>
/// Describes one qualifying ordinary-monitoring level attempt as a UTC minute aggregate.
/// </summary>
public sealed record MonitoredLevelMinuteAggregateSnapshot
{
   /// <summary>
   /// Instantiates one ordinary-monitoring level minute aggregate.
   /// </summary>
   public MonitoredLevelMinuteAggregateSnapshot(Guid seriesId, DateTimeOffset minuteStartUtc, long revision, long validDurationTicks, double energyReferenceDecibelsA, double scaledEnergyDurationSeconds, double maximumThresholdDecibelsA)
   {
      // An empty series identifier is rejected, so every aggregate names a real source series.
      if (seriesId == Guid.Empty)
      {
         throw new ArgumentException("An ordinary-monitoring aggregate requires a non-empty series identifier.", nameof(seriesId));
      }

      // The check uses local Ticks, which equal UTC ticks only because the offset must be zero.
      if (minuteStartUtc.Offset != TimeSpan.Zero || minuteStartUtc.Ticks % TimeSpan.TicksPerMinute != 0L)
      {
         throw new ArgumentException("An ordinary-monitoring aggregate requires an exact UTC minute boundary.", nameof(minuteStartUtc));
      }

      // Revisions start at 1; zero and negative values are rejected.
      ArgumentOutOfRangeException.ThrowIfLessThan(revision, 1L, nameof(revision));
      // Duration must be at least one tick, so the average below never divides by zero.
      ArgumentOutOfRangeException.ThrowIfLessThan(validDurationTicks, 1L, nameof(validDurationTicks));
      ValidateFinite(energyReferenceDecibelsA, nameof(energyReferenceDecibelsA));
      // Exposure must be strictly positive, because log10 of zero or a negative value is not
      // finite.
      if (!double.IsFinite(scaledEnergyDurationSeconds) || scaledEnergyDurationSeconds <= 0)
      {
         throw new ArgumentOutOfRangeException(nameof(scaledEnergyDurationSeconds), scaledEnergyDurationSeconds, "Scaled ordinary-monitoring acoustic exposure must be positive and finite.");
      }

      ValidateFinite(maximumThresholdDecibelsA, nameof(maximumThresholdDecibelsA));
      var durationSeconds = TimeSpan.FromTicks(validDurationTicks).TotalSeconds;
      // Even with finite inputs, an extreme ratio can push the logarithm out of range; checking
      // here keeps AverageDecibelsA finite for every constructed instance.
      if (!double.IsFinite(energyReferenceDecibelsA + (10 * Math.Log10(scaledEnergyDurationSeconds / durationSeconds))))
      {
         throw new ArgumentException("The ordinary-monitoring aggregate must produce a finite average dBA value.", nameof(scaledEnergyDurationSeconds));
      }

      SeriesId = seriesId;
      MinuteStartUtc = minuteStartUtc;
      Revision = revision;
      ValidDurationTicks = validDurationTicks;
      EnergyReferenceDecibelsA = energyReferenceDecibelsA;
      ScaledEnergyDurationSeconds = scaledEnergyDurationSeconds;
      MaximumThresholdDecibelsA = maximumThresholdDecibelsA;
   }

   /// <summary>
   /// Gets the source series identifier.
   /// </summary>
   public Guid SeriesId { get; }

   /// <summary>
   /// Gets the exact UTC minute boundary.
   /// </summary>
   public DateTimeOffset MinuteStartUtc { get; }

   /// <summary>
   /// Gets the source-specific aggregate revision.
   /// </summary>
   public long Revision { get; }

   /// <summary>
   /// Gets the measured valid duration in exact source ticks.
   /// </summary>
   public long ValidDurationTicks { get; }

   /// <summary>
   /// Gets the measured valid time interval.
   /// </summary>
   public TimeSpan ValidDuration => TimeSpan.FromTicks(ValidDurationTicks);

   /// <summary>
   /// Gets the positive acoustic-energy reference.
   /// </summary>
   public double EnergyReferenceDecibelsA { get; }

   /// <summary>
   /// Gets the positive relative acoustic exposure.
   /// </summary>
   public double ScaledEnergyDurationSeconds { get; }

   /// <summary>
   /// Gets the qualifying maximum occurrence threshold contained in the minute.
   /// </summary>
   public double MaximumThresholdDecibelsA { get; }

   /// <summary>
   /// Gets the minute-local energy-equivalent average.
   /// </summary>
   public double AverageDecibelsA => EnergyReferenceDecibelsA + (10 * Math.Log10(ScaledEnergyDurationSeconds / ValidDuration.TotalSeconds));

   private static void ValidateFinite(double value, string parameterName)
   {
      if (!double.IsFinite(value))
      {
         throw new ArgumentOutOfRangeException(parameterName, value, "An ordinary-monitoring aggregate value must be finite.");
      }
   }
}
