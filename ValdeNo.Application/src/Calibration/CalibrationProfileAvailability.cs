/*
 * Describes whether a calibration profile can be used, as a reason code plus a set of limitation
 * flags. The Available and Unavailable factories keep the reason and the flags consistent.
 * MonitoringInvalidationReason turns one unavailable reason into the invalidation reason used for
 * monitoring, and Deconstruct lets callers pattern-match on both values.
 */
using ValdeNo.Core.Calibration;

namespace ValdeNo.Application.Calibration;

public sealed record CalibrationProfileAvailability
{
    public CalibrationProfileAvailability(
        CalibrationProfileAvailabilityReason Reason,
        CalibrationProfileLimitation Limitations = CalibrationProfileLimitation.None)
    {
        this.Reason = Reason;
        this.Limitations = Limitations;
    }

    public CalibrationProfileAvailabilityReason Reason { get; init; }

    public CalibrationProfileLimitation Limitations { get; init; }

    public bool IsAvailable => Reason == CalibrationProfileAvailabilityReason.Available;

    public bool HasLimitations => Limitations != CalibrationProfileLimitation.None;

    /// <summary>
    /// Only DeviceChainChanged maps to an invalidation reason; every other reason, Available
    /// included, gives null.
    /// </summary>
    public CalibrationInvalidationReason? MonitoringInvalidationReason => Reason switch
    {
        CalibrationProfileAvailabilityReason.DeviceChainChanged => CalibrationInvalidationReason.DeviceChainChanged,
        _ => null,
    };

    public static CalibrationProfileAvailability Available(
        CalibrationProfileLimitation limitations = CalibrationProfileLimitation.None)
    {
        // Rejects any flag bit outside the Known mask, so an integer cast with an extra bit set
        // throws instead of being stored.
        if ((limitations & ~CalibrationProfileLimitation.Known) != 0)
            throw new ArgumentOutOfRangeException(nameof(limitations), limitations, "Unknown calibration-profile limitation.");

        return new CalibrationProfileAvailability(
            CalibrationProfileAvailabilityReason.Available,
            limitations);
    }

    public static CalibrationProfileAvailability Unavailable(
        CalibrationProfileAvailabilityReason reason)
    {
        // Results from this factory carry no limitations, so limitations only describe a usable
        // profile.
        if (reason == CalibrationProfileAvailabilityReason.Available)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                reason,
                "An unavailable result requires an unavailable reason.");
        }

        return new CalibrationProfileAvailability(
            reason,
            CalibrationProfileLimitation.None);
    }

    public void Deconstruct(
        out CalibrationProfileAvailabilityReason Reason,
        out CalibrationProfileLimitation Limitations)
    {
        Reason = this.Reason;
        Limitations = this.Limitations;
    }
}
