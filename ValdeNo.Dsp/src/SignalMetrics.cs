namespace ValdeNo.Dsp;

/// <summary>Digital signal metrics over normalized finite PCM samples.</summary>
public readonly record struct SignalMetrics(
    int SampleCount,
    double Rms,
    double Peak,
    double? Dbfs,
    double? PeakDbfs,
    AudioHealth Health)
{
    /// <summary>True when the window contained enough valid samples to estimate level.</summary>
    public bool HasValidReading => Dbfs is not null;
}
