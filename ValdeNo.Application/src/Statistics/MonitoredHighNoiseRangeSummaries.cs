using ValdeNo.Application.Monitoring;

namespace ValdeNo.Application.Statistics;

/// <summary>
/// Represents confirmed high-noise occurrences from one completed range and keeps enough
/// metadata to state whether the local-hour presentation is exact or inferred.
/// </summary>
/// <param name="OccurrenceId">The stable occurrence identity.</param>
/// <param name="DetectedAtUtc">The canonical UTC instant of the on-to-off transition.</param>
/// <param name="DetectedAtLocal">The saved local presentation instant.</param>
/// <param name="TriggerDecibelsA">The saved trigger level, when telemetry was enabled.</param>
/// <param name="PeakDecibelsA">The saved peak level, when telemetry was enabled.</param>
/// <param name="ThresholdDecibelsA">The saved locked threshold, when telemetry was enabled.</param>
/// <param name="DetectedWindowsTimeZoneId">
/// An optional saved Windows time-zone identifier for exact historic local-hour presentation.
/// </param>
/// <param name="SavedNoiseStatus">The optional conservative saved-noise retention classification.</param>
/// <param name="SavedNoiseFileNames">The optional sanitized saved filenames from safe metadata.</param>
public sealed record MonitoredHighNoiseRangeOccurrence(
    Guid OccurrenceId,
    DateTimeOffset DetectedAtUtc,
    DateTimeOffset DetectedAtLocal,
    double? TriggerDecibelsA,
    double? PeakDecibelsA,
    double? ThresholdDecibelsA,
    string? DetectedWindowsTimeZoneId = null,
    MonitoredHighNoiseSavedNoiseStatus SavedNoiseStatus = MonitoredHighNoiseSavedNoiseStatus.Unknown,
    string? SavedNoiseFileNames = null)
{
    /// <summary>
    /// Gets whether level telemetry was available for this occurrence.
    /// </summary>
    public bool HasLevelData => TriggerDecibelsA.HasValue;

    /// <summary>
    /// Gets whether saved local presentation can use the hour recorded at local detection.
    /// </summary>
    public bool UsesSavedLocalTimeBasis => !string.IsNullOrWhiteSpace(DetectedWindowsTimeZoneId);

    /// <summary>
    /// Validates the occurrence.
    /// </summary>
    public void Validate()
    {
        // A status cast from an integer that names no member is rejected here, before the record
        // check, so the error names this property.
        if (!Enum.IsDefined(SavedNoiseStatus))
        {
            throw new ArgumentOutOfRangeException(
                nameof(SavedNoiseStatus),
                SavedNoiseStatus,
                "The projected saved-noise status is not defined.");
        }

        // The record is built only to reuse its validation. The local offset is passed only when a
        // time-zone identifier was saved, so an occurrence without one is checked as having no
        // local basis. A non-default status doubles as the flag that a status was recorded.
        new MonitoredHighNoiseOccurrenceRecord(
            OccurrenceId,
            DetectedAtUtc,
            TriggerDecibelsA,
            PeakDecibelsA,
            ThresholdDecibelsA,
            UsesSavedLocalTimeBasis
                ? DetectedAtLocal.Offset
                : null,
            DetectedWindowsTimeZoneId,
            SavedNoiseStatus != default,
            SavedNoiseStatus,
            null)
            .Validate();

        // Offsets may differ, but the instant must match. For example, 14:00 at +02:00 and 12:00
        // UTC pass, while 14:00 at +02:00 against 13:00 UTC throws.
        if (DetectedAtLocal.UtcDateTime != DetectedAtUtc.UtcDateTime)
        {
            throw new ArgumentException(
                "A local monitored high-noise timestamp must represent the same instant as its UTC timestamp.",
                nameof(DetectedAtLocal));
        }
    }
}

/// <summary>
/// Represents one clock-hour bin of occurrence counts.
/// </summary>
/// <param name="HourOfDay">A local hour from zero through twenty-three.</param>
/// <param name="OccurrenceCount">The non-negative number of occurrences in the bin.</param>
public sealed record MonitoredHighNoiseRangeHourlyCount(
    int HourOfDay,
    int OccurrenceCount)
{
    /// <summary>
    /// Validates the clock hour and the occurrence count.
    /// </summary>
    public void Validate()
    {
        // Bins cover a single day's clock hours, so 24 is rejected rather than wrapped to 0.
        if (HourOfDay is < 0 or > 23)
        {
            throw new ArgumentOutOfRangeException(
                nameof(HourOfDay),
                HourOfDay,
                "A clock hour must be between 0 and 23.");
        }

        // Zero is allowed so that an hour with no occurrences can still appear as an empty bin.
        ArgumentOutOfRangeException.ThrowIfNegative(OccurrenceCount);
    }
}
