using ValdeNo.Core.Calibration;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Primitives;

namespace ValdeNo.Core.Monitoring;

/// <summary>
/// Reduced level evidence derived from an event's committed audio frames.
/// </summary>
/// <remarks>
/// Uncalibrated events preserve the exact center ±5 dB range.
/// </remarks>
public sealed record EventLevelSummary
{
    /// <summary>
    /// Creates one event-level summary.
    /// </summary>
    public EventLevelSummary(
        double averageDecibelsA,
        double peakDecibelsA,
        double averageRawDbfs,
        double peakRawDbfs,
        CalibrationStatus calibrationStatus,
        double? averageLowerBoundDecibelsA,
        double? averageUpperBoundDecibelsA,
        double? peakLowerBoundDecibelsA,
        double? peakUpperBoundDecibelsA)
    {
        DomainGuard.Finite(averageDecibelsA, nameof(averageDecibelsA));
        DomainGuard.Finite(peakDecibelsA, nameof(peakDecibelsA));
        DomainGuard.Finite(averageRawDbfs, nameof(averageRawDbfs));
        DomainGuard.Finite(peakRawDbfs, nameof(peakRawDbfs));
        // Only the dBA pair is ordered; the raw dBFS pair is checked for finiteness alone.
        if (peakDecibelsA < averageDecibelsA)
        {
            throw new ArgumentOutOfRangeException(
                nameof(peakDecibelsA),
                peakDecibelsA,
                "Peak dBA cannot be lower than average dBA.");
        }

        // An undefined enum value cast from an integer would otherwise bypass both range branches
        // below.
        if (!Enum.IsDefined(calibrationStatus))
        {
            throw new ArgumentOutOfRangeException(
                nameof(calibrationStatus),
                calibrationStatus,
                "Unknown calibration status.");
        }

        // Uncalibrated events must carry all four bounds; calibrated events must carry none.
        if (calibrationStatus == CalibrationStatus.Uncalibrated)
        {
            ValidateUncalibratedRange(
                averageDecibelsA,
                averageLowerBoundDecibelsA,
                averageUpperBoundDecibelsA,
                nameof(averageDecibelsA));
            ValidateUncalibratedRange(
                peakDecibelsA,
                peakLowerBoundDecibelsA,
                peakUpperBoundDecibelsA,
                nameof(peakDecibelsA));
        }
        else if (averageLowerBoundDecibelsA is not null ||
                 averageUpperBoundDecibelsA is not null ||
                 peakLowerBoundDecibelsA is not null ||
                 peakUpperBoundDecibelsA is not null)
        {
            // Any single non-null bound on a calibrated summary is enough to reject it.
            throw new ArgumentException(
                "Calibrated event summaries must not expose an uncalibrated range.");
        }

        AverageDecibelsA = averageDecibelsA;
        PeakDecibelsA = peakDecibelsA;
        AverageRawDbfs = averageRawDbfs;
        PeakRawDbfs = peakRawDbfs;
        CalibrationStatus = calibrationStatus;
        AverageLowerBoundDecibelsA = averageLowerBoundDecibelsA;
        AverageUpperBoundDecibelsA = averageUpperBoundDecibelsA;
        PeakLowerBoundDecibelsA = peakLowerBoundDecibelsA;
        PeakUpperBoundDecibelsA = peakUpperBoundDecibelsA;
    }

    /// <summary>
    /// Arithmetic mean of the retained frame estimates.
    /// </summary>
    public double AverageDecibelsA { get; }

    /// <summary>
    /// Maximum retained frame estimate.
    /// </summary>
    public double PeakDecibelsA { get; }

    /// <summary>
    /// Arithmetic mean of retained raw frame levels.
    /// </summary>
    public double AverageRawDbfs { get; }

    /// <summary>
    /// Maximum retained raw frame level.
    /// </summary>
    public double PeakRawDbfs { get; }

    /// <summary>
    /// Calibration status inherited from every retained frame.
    /// </summary>
    public CalibrationStatus CalibrationStatus { get; }

    /// <summary>
    /// Lower range bound for the average estimate when the event is uncalibrated.
    /// </summary>
    public double? AverageLowerBoundDecibelsA { get; }

    /// <summary>
    /// Upper range bound for the average estimate when the event is uncalibrated.
    /// </summary>
    public double? AverageUpperBoundDecibelsA { get; }

    /// <summary>
    /// Lower range bound for the peak estimate when the event is uncalibrated.
    /// </summary>
    public double? PeakLowerBoundDecibelsA { get; }

    /// <summary>
    /// Upper range bound for the peak estimate when the event is uncalibrated.
    /// </summary>
    public double? PeakUpperBoundDecibelsA { get; }

    /// <summary>
    /// Creates an exact one-frame summary from a committed event frame.
    /// </summary>
    public static EventLevelSummary FromSingleReading(LevelReading reading)
    {
        // An unavailable reading has no values, so the null-forgiving accesses below depend on
        // this check.
        ArgumentNullException.ThrowIfNull(reading);
        if (!reading.IsAvailable)
        {
            throw new ArgumentException(
                "An unavailable level reading cannot produce an event level summary.",
                nameof(reading));
        }

        // One frame is both its own average and peak, e.g. 72 dBA gives average 72 and peak 72,
        // with bounds 67 and 77 copied into both ranges.
        return new EventLevelSummary(
            reading.DecibelsA!.Value,
            reading.DecibelsA.Value,
            reading.RawDbfs!.Value,
            reading.RawDbfs.Value,
            reading.Calibration.Status,
            reading.LowerBoundDecibelsA,
            reading.UpperBoundDecibelsA,
            reading.LowerBoundDecibelsA,
            reading.UpperBoundDecibelsA);
    }

    private static void ValidateUncalibratedRange(
        double center,
        double? lower,
        double? upper,
        string parameterName)
    {
        // Exact equality is intended: bounds must equal center minus and plus 5, e.g. center 60.3
        // needs exactly the doubles 60.3 - 5 and 60.3 + 5, so bounds recomputed by another route
        // can fail.
        if (lower is null || upper is null ||
            lower.Value != center - 5d ||
            upper.Value != center + 5d)
        {
            throw new ArgumentException(
                "Uncalibrated summaries must preserve the exact center ±5 dB range.",
                parameterName);
        }
    }
}
