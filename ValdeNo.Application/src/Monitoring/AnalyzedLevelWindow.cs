using ValdeNo.Core.Levels;
using ValdeNo.Dsp;

namespace ValdeNo.Application.Monitoring;

/// <summary>One bounded, fully analysed window plus audit-safe levels used for disclosure thresholds.</summary>
public sealed record AnalyzedLevelWindow
{
    /// <summary>
    /// Positional-style constructor with a hand-written Deconstruct; the two parameter lists must
    /// stay in the same order.
    /// </summary>
    public AnalyzedLevelWindow(
        LevelReading Reading,
        TimeSpan Duration,
        double? RawPeakDbfs,
        double? AWeightedDbfs,
        double? AWeightedPeakDba,
        AudioHealth Health,
        bool IsProvisionalInputMute = false)
    {
        // No validation happens here: negative durations and non-finite levels pass through
        // unchanged.
        this.Reading = Reading;
        this.Duration = Duration;
        this.RawPeakDbfs = RawPeakDbfs;
        this.AWeightedDbfs = AWeightedDbfs;
        this.AWeightedPeakDba = AWeightedPeakDba;
        this.Health = Health;
        this.IsProvisionalInputMute = IsProvisionalInputMute;
    }

    public LevelReading Reading { get; init; }
    public TimeSpan Duration { get; init; }
    /// <summary>Highest finite raw digital peak in dBFS, or null for a silence floor.</summary>
    public double? RawPeakDbfs { get; init; }
    /// <summary>Finite LAeq-style integrated A-weighted level in dB(A), or null for a silence floor.</summary>
    public double? AWeightedDbfs { get; init; }
    /// <summary>Highest finite A-weighted instantaneous peak in dB(A), or null for a silence floor.</summary>
    public double? AWeightedPeakDba { get; init; }
    /// <summary>
    /// IsProvisionalInputMute is meant to be true only when this health shows no live degradation.
    /// </summary>
    public AudioHealth Health { get; init; }
    /// <summary>True when this window had no live degraded health but Core kept it pending as a bounded provisional mute run.</summary>
    public bool IsProvisionalInputMute { get; init; }

    /// <summary>
    /// The out parameters mirror the constructor order, so positional patterns and deconstruction
    /// assign values by position; reordering either list silently swaps the two like-typed dB
    /// levels.
    /// </summary>
    public void Deconstruct(
        out LevelReading Reading,
        out TimeSpan Duration,
        out double? RawPeakDbfs,
        out double? AWeightedDbfs,
        out double? AWeightedPeakDba,
        out AudioHealth Health,
        out bool IsProvisionalInputMute)
    {
        Reading = this.Reading;
        Duration = this.Duration;
        RawPeakDbfs = this.RawPeakDbfs;
        AWeightedDbfs = this.AWeightedDbfs;
        AWeightedPeakDba = this.AWeightedPeakDba;
        Health = this.Health;
        IsProvisionalInputMute = this.IsProvisionalInputMute;
    }
}
