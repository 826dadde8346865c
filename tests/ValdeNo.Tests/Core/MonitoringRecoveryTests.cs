/*
 * Checks that RecoveryObservation and RenderDeviceChange reject invalid arguments when they are
 * constructed.
 */
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Tests.Core;

public class MonitoringRecoveryTests
{
    /// <summary>
    /// A zero offset makes this a UTC value.
    /// </summary>
    private static readonly DateTimeOffset Utc = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);

    [Fact]
    public void RecoveryObservation_RefusesUnknownEpochUndefinedReasonAndLocalTime()
    {
        // An unknown epoch is rejected even when the reason given is LegacyEpochUnknown.
        Assert.Throws<ArgumentException>(() => new RecoveryObservation(
            Utc, MonotonicEpochId.Unknown, MonitoringInterruptionReason.LegacyEpochUnknown));
        Assert.Throws<ArgumentOutOfRangeException>(() => new RecoveryObservation(
            Utc, MonotonicEpochId.New(), (MonitoringInterruptionReason)0));
        // A +8 h offset is not UTC; ThrowsAny also accepts exception types derived from
        // ArgumentException.
        Assert.ThrowsAny<ArgumentException>(() => new RecoveryObservation(
            new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.FromHours(8)),
            MonotonicEpochId.New(),
            MonitoringInterruptionReason.LegacyEpochUnknown));
    }

    [Fact]
    public void RenderDeviceChange_NeedsADefinedKindAndASnapshot()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new RenderDeviceChange(
            (RenderDeviceChangeKind)42, null, null, MonotonicTimestamp.Zero));
        // A Removed change with both snapshots null is rejected.
        Assert.Throws<ArgumentException>(() => new RenderDeviceChange(
            RenderDeviceChangeKind.Removed, null, null, MonotonicTimestamp.Zero));
    }
}
