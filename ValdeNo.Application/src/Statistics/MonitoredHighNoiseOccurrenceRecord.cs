/*
 * Holds one detected high-noise occurrence: its UTC detection instant, optional trigger, peak and
 * threshold levels, an optional saved local-time basis, and whether a saved noise recording is
 * linked. Validate checks that these optional parts agree with each other and stay in range, and
 * it throws ArgumentException or ArgumentOutOfRangeException at the first rule broken.
 * ProjectLocal shows the instant in local time, using the saved offset when there is one and a
 * caller-supplied zone when there is not.
 */
namespace ValdeNo.Application.Statistics;

/// <summary>
/// A monitored high-noise occurrence plus its durable noise-recording outcome.
/// </summary>
public sealed record MonitoredHighNoiseOccurrenceRecord(
    Guid OccurrenceId,
    DateTimeOffset DetectedAtUtc,
    double? TriggerDecibelsA = null,
    double? PeakDecibelsA = null,
    double? ThresholdDecibelsA = null,
    TimeSpan? DetectedUtcOffset = null,
    string? DetectedWindowsTimeZoneId = null,
    bool SupportsSavedNoiseStatus = false,
    MonitoredHighNoiseSavedNoiseStatus SavedNoiseStatus = MonitoredHighNoiseSavedNoiseStatus.Unknown,
    string? SavedNoiseFileNames = null)
{
    /// <summary>
    /// Only the trigger level is checked here, but once Validate has passed, peak and threshold are
    /// present exactly when the trigger is.
    /// </summary>
    public bool HasLevelData => TriggerDecibelsA is not null;

    /// <summary>
    /// The file names of the noise recordings the occurrence saved, or
    /// <see langword="null"/> when none are recorded.
    /// </summary>
    public string? SavedNoiseFileNamesText =>
        string.IsNullOrWhiteSpace(SavedNoiseFileNames) ? null : SavedNoiseFileNames;

    /// <summary>
    /// Once Validate has passed, a saved offset also means a non-blank time-zone ID is present.
    /// </summary>
    public bool HasSavedLocalTimeBasis => DetectedUtcOffset is not null;

    public void Validate()
    {
        if (OccurrenceId == Guid.Empty)
            throw new ArgumentException(
                "A monitored high-noise occurrence requires a non-empty identifier.",
                nameof(OccurrenceId));

        // The same instant written with a +02:00 offset is still rejected, because the value must
        // carry offset zero.
        if (DetectedAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException(
                "A monitored high-noise occurrence requires a UTC detection instant.",
                nameof(DetectedAtUtc));

        var levelDataPresent = TriggerDecibelsA is not null;
        // Each level's presence is compared with the trigger's presence, so a trigger of 70 and a
        // peak of 82 with no threshold fails here.
        if (PeakDecibelsA is not null != levelDataPresent
            || ThresholdDecibelsA is not null != levelDataPresent)
            throw new ArgumentException(
                "A monitored high-noise occurrence requires trigger, peak, and threshold levels to be present or absent together.");

        // These checks run after the pairing check, and absent levels pass them.
        ValidateFinite(TriggerDecibelsA, nameof(TriggerDecibelsA));
        ValidateFinite(PeakDecibelsA, nameof(PeakDecibelsA));
        ValidateFinite(ThresholdDecibelsA, nameof(ThresholdDecibelsA));

        // The saved UTC offset and the time-zone identifier exist together or
        // not at all.
        if ((DetectedUtcOffset is not null) !=
            !string.IsNullOrWhiteSpace(DetectedWindowsTimeZoneId))
            throw new ArgumentException(
                "A monitored high-noise occurrence requires its saved UTC offset and Windows time-zone ID together.");

        // Both ends are inclusive, so +14:00 passes and +14:30 fails.
        if (DetectedUtcOffset is { } offset &&
            (offset < TimeSpan.FromHours(-14) || offset > TimeSpan.FromHours(14)))
            throw new ArgumentOutOfRangeException(
                nameof(DetectedUtcOffset),
                offset,
                "A saved local UTC offset must be between -14 and +14 hours.");

        if (DetectedWindowsTimeZoneId is { Length: > 256 })
            throw new ArgumentOutOfRangeException(
                nameof(DetectedWindowsTimeZoneId),
                "A saved Windows time-zone ID cannot exceed 256 characters.");

        // Catches integers cast to the enum that match no named member.
        if (!Enum.IsDefined(SavedNoiseStatus))
            throw new ArgumentOutOfRangeException(
                nameof(SavedNoiseStatus),
                SavedNoiseStatus,
                "The monitored high-noise saved-noise status is not defined.");

        // When saved-noise status is not supported, Unknown is the only status allowed.
        if (!SupportsSavedNoiseStatus &&
            SavedNoiseStatus != MonitoredHighNoiseSavedNoiseStatus.Unknown)
            throw new ArgumentException(
                "A legacy occurrence without durable recording linkage cannot claim a saved-noise outcome.",
                nameof(SavedNoiseStatus));
    }

    /// <summary>
    /// Projects the UTC detection instant to local time. An occurrence without
    /// a saved UTC offset uses the supplied compatibility zone.
    /// </summary>
    public DateTimeOffset ProjectLocal(TimeZoneInfo legacyCompatibilityTimeZone)
    {
        ArgumentNullException.ThrowIfNull(legacyCompatibilityTimeZone);
        // A saved offset is a fixed shift: 12:00 UTC with +02:00 gives 14:00+02:00, whatever the
        // saved zone's rules say. Without one, the fallback zone's rules at that instant decide
        // the offset.
        return DetectedUtcOffset is { } utcOffset
            ? DetectedAtUtc.ToOffset(utcOffset)
            : TimeZoneInfo.ConvertTime(DetectedAtUtc, legacyCompatibilityTimeZone);
    }

    // +Infinity and -Infinity must both be rejected, not just NaN.
    private static void ValidateFinite(double? value, string parameterName)
    {
        // Absent levels are allowed here because the pairing rule in Validate already governs
        // presence.
        if (value is null)
            return;

        if (!double.IsFinite(value.Value))
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "A monitored high-noise level must be finite when present.");
    }
}
