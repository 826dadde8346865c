namespace ValdeNo.Application.Detection;

/// <summary>One bounded timeline observation submitted to the trigger machine.</summary>
/// <param name="MonotonicTime">
/// Elapsed time on the same monotonic clock as all other samples.
/// </param>
/// <param name="WindowDuration">Observation coverage ending at the sample.</param>
/// <param name="CenterDba">Calibrated centre value when available.</param>
/// <param name="UpperDba">Calibrated upper value when available.</param>
/// <param name="PeakDba">Calibrated peak value when available.</param>
/// <param name="IsUncalibrated">Whether the source could not be calibrated.</param>
/// <param name="IsClipped">Whether the input was clipped or otherwise saturated.</param>
/// <param name="IsInputValid">Whether the declared window was fully and validly observed.</param>
public readonly record struct TriggerSample(
    TimeSpan MonotonicTime,
    TimeSpan WindowDuration,
    double? CenterDba,
    double? UpperDba,
    double? PeakDba,
    bool IsUncalibrated,
    bool IsClipped,
    bool IsInputValid)
{
    /// <summary>
    /// A gap sample carries no decibel values and is flagged both uncalibrated and invalid, so it
    /// covers the window without contributing a level.
    /// </summary>
    public static TriggerSample InputGap(TimeSpan monotonicTime, TimeSpan windowDuration) =>
        new(
            monotonicTime,
            windowDuration,
            null,
            null,
            null,
            IsUncalibrated: true,
            IsClipped: false,
            IsInputValid: false);
}
