namespace ValdeNo.Dsp.ClassificationInput;

/// <summary>Exact model-facing window and hop contract.</summary>
public static class YamNetInputSpecification
{
    /// <summary>Matches YamNet 1.0's 16 kHz mono input contract.</summary>
    public const int TargetSampleRate = 16000;

    /// <summary>Exactly 0.96 second at <see cref="TargetSampleRate"/>.</summary>
    public const int WindowSampleCount = 15360;

    /// <summary>Exactly 0.48 second at <see cref="TargetSampleRate"/>.</summary>
    public const int HopSampleCount = 7680;

    /// <summary>Documented minimum sample count for YamNet's first model output frame.</summary>
    public const int DocumentedFirstModelOutputMinimumSampleCount = 15600;

    /// <summary>Exactly 0.96 second.</summary>
    public static TimeSpan WindowDuration => DurationForSamples(WindowSampleCount);

    /// <summary>Exactly 0.48 second.</summary>
    public static TimeSpan HopDuration => DurationForSamples(HopSampleCount);

    /// <summary>15,600 samples = 0.975 second.</summary>
    public static TimeSpan DocumentedFirstModelOutputMinimumDuration =>
        DurationForSamples(DocumentedFirstModelOutputMinimumSampleCount);

    /// <summary>
    /// Exact at 16 kHz because one sample is 625 ticks; 15360 samples gives 9 600 000 ticks.
    /// </summary>
    private static TimeSpan DurationForSamples(int sampleCount) =>
        TimeSpan.FromTicks(
            checked(sampleCount * TimeSpan.TicksPerSecond) /
            TargetSampleRate);
}
