/*
 * Holds one fixed-length window of 16 kHz float samples and its start time, copying the caller's
 * samples so later changes to their buffer leave the window unchanged.
 */
using ValdeNo.Core.Time;

namespace ValdeNo.Dsp.ClassificationInput;

public sealed class YamNetInputWindow
{
    private readonly float[] _samples;

    internal YamNetInputWindow(MonotonicTimestamp startedAt, ReadOnlySpan<float> samples)
    {
        // At 16000 Hz, 15360 samples span 0.96 seconds; any other length is rejected.
        if (samples.Length != 15360)
        {
            throw new ArgumentException(
                $"A YAMNet product window must contain exactly {15360} samples.",
                nameof(samples));
        }

        StartedAt = startedAt;
        SampleRate = 16000;
        _samples = samples.ToArray();
    }

    public MonotonicTimestamp StartedAt { get; }

    public MonotonicTimestamp EndedAt => StartedAt.Add(YamNetInputSpecification.WindowDuration);

    public int SampleRate { get; }

    public int SampleCount => _samples.Length;

    public ReadOnlyMemory<float> Samples => _samples;
}
