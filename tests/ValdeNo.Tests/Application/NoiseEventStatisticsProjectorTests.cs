/*
 * Tests the statistics projection over hand-built noise events. The Event helper places each event
 * at an offset from a fixed UTC midnight, so each test reads its times directly as hours of the
 * day. The first test checks how event time splits across calendar days and hour-of-day buckets,
 * including an event that crosses midnight. The second checks that an event with no contamination
 * assessment is left out of the threshold figures but still counted per day.
 */
using System.Collections.Immutable;
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;

namespace ValdeNo.Tests.Application;

public sealed class NoiseEventStatisticsProjectorTests
{
    /// <summary>
    /// Origin is midnight UTC on 1 June 2025, so an offset of 10.5 hours means 10:30 and falls in
    /// the hour-10 bucket.
    /// </summary>
    private static readonly DateTimeOffset Origin = new(2025, 6, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly MonitoringSessionId Session = new(Guid.NewGuid());

    private static readonly AudioDeviceSnapshot Device = new(
        "endpoint-1", null, null, "Microphone", AudioDeviceKind.Usb,
        new AudioFormat(48_000, 1, AudioSampleFormat.Pcm16), null,
        BluetoothAudioMode.NotApplicable, DeviceProcessingState.Disabled, RawCaptureState.NotSupported,
        Origin);

    private static readonly NoiseRuleSnapshot Rules = new(
        "v1", 60, TimeSpan.FromSeconds(2), 3, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(10), 10, 3,
        TimeSpan.FromSeconds(10), 0.5);

    /// <summary>
    /// Builds an event whose monotonic start is its offset from Origin and whose monotonic end adds
    /// the same duration, so both clocks agree on length; every level figure is derived from peak,
    /// and the last two collections are left empty.
    /// </summary>
    private static NoiseEvent Event(DateTimeOffset startUtc, TimeSpan duration, double peak)
    {
        var start = new MonotonicTimestamp(startUtc - Origin);
        var levels = new EventLevelSummary(peak - 10, peak, -40, -30, CalibrationStatus.Uncalibrated,
            peak - 15, peak - 5, peak - 5, peak + 5);
        return new NoiseEvent(
            new NoiseEventId(Guid.NewGuid()), Session, startUtc, startUtc + duration,
            start, new MonotonicTimestamp(start.Elapsed + duration), levels, Device,
            CalibrationState.Uncalibrated(), Rules, [], []);
    }

    [Fact]
    public void Splits_event_time_into_calendar_days_and_hours()
    {
        // Runs 10:30 to 11:15, so its 45 minutes split into 30 in hour 10 and 15 in hour 11.
        var morning = Event(Origin.AddHours(10.5), TimeSpan.FromMinutes(45), 70);
        // Runs 23:50 to 00:10 and crosses midnight: 10 minutes belong to 1 June and 10 to 2 June
        // in hour 0.
        var midnight = Event(Origin.AddHours(23).AddMinutes(50), TimeSpan.FromMinutes(20), 80);

        // The events are passed out of time order, yet Daily is asserted in ascending date order.
        var projection = NoiseEventStatisticsProjector.Project([midnight, morning]);

        Assert.Equal(2, projection.EventCount);
        Assert.Collection(
            projection.Daily,
            day =>
            {
                Assert.Equal(new DateOnly(2025, 6, 1), day.Date);
                Assert.Equal(2, day.EventCount);
                // 45 minutes of the morning event plus only the 10 pre-midnight minutes of the
                // other event give 55.
                Assert.Equal(TimeSpan.FromMinutes(55), day.TotalDuration);
                // The day's peak comes from the midnight event, even though only part of it lies
                // on this day.
                Assert.Equal(80, day.PeakDecibelsA);
                // The morning event is longest with 45 minutes, against 20 for the event that
                // crosses midnight.
                Assert.Equal(morning.Id, day.LongestEventId);
            },
            day =>
            {
                Assert.Equal(new DateOnly(2025, 6, 2), day.Date);
                // 2 June lists only the event that crossed into it.
                Assert.Equal(midnight.Id, Assert.Single(day.EventIds));
                Assert.Equal(TimeSpan.FromMinutes(10), day.TotalDuration);
            });
        // Hourly holds one bucket for each hour of the day, whether or not it has events.
        Assert.Equal(24, projection.Hourly.Length);
        Assert.Equal(TimeSpan.FromMinutes(30), projection.Hourly[10].TotalDuration);
        Assert.Equal(TimeSpan.FromMinutes(15), projection.Hourly[11].TotalDuration);
        Assert.Equal(TimeSpan.FromMinutes(10), projection.Hourly[0].TotalDuration);
        Assert.Equal(TimeSpan.Zero, projection.Hourly[12].TotalDuration);
        // An hour with no events reports zero duration and a null peak rather than a peak of zero.
        Assert.Null(projection.Hourly[12].PeakDecibelsA);
    }

    [Fact]
    public void Events_without_contamination_assessment_are_kept_out_of_clean_figures()
    {
        // The helper supplies no contamination data, so this event has no assessment.
        var noiseEvent = Event(Origin.AddHours(8), TimeSpan.FromMinutes(5), 75);

        var projection = NoiseEventStatisticsProjector.Project([noiseEvent]);

        Assert.Equal(MonitoringContaminationAssessment.Unknown, projection.GetEventContamination(noiseEvent.Id).Assessment);
        // An unassessed event does not count toward time above threshold, so availability is
        // NoMatchingEvents and the total is null rather than zero.
        Assert.Equal(NoiseEventThresholdDurationAvailability.NoMatchingEvents, projection.ThresholdDuration.Availability);
        Assert.Null(projection.ThresholdDuration.TotalDurationAboveThreshold);
        // The same event is still counted in the daily figures.
        Assert.Single(projection.Daily);
    }
}
