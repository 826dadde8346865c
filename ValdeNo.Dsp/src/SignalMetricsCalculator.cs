/*
 * Reduces a span of normalized samples to RMS, peak, their dBFS values and health flags for
 * silence, clipping and non-finite input. Calculate reports levels through ToDbfs, which rejects
 * amplitudes of zero or below, so silent results carry null decibels instead.
 */
namespace ValdeNo.Dsp;

/// <summary>Transparent RMS/Peak calculations before acoustic calibration is applied.</summary>
public static class SignalMetricsCalculator
{
    /// <summary>Normalized peak threshold reported as clipping risk.</summary>
    public const double ClippingThreshold = 0.999;

    /// <summary>Computes RMS, peak and digital-scale decibels for finite normalized samples.</summary>
    public static SignalMetrics Calculate(ReadOnlySpan<float> samples, int nonFiniteSampleCount = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(nonFiniteSampleCount);

        if (samples.IsEmpty)
        {
            AudioHealth emptyHealth = AudioHealth.NoSamples;
            if (nonFiniteSampleCount > 0)
            {
                emptyHealth |= AudioHealth.NonFiniteSamples;
            }

            return new SignalMetrics(0, 0, 0, null, null, emptyHealth);
        }

        double sumSquares = 0;
        double peak = 0;
        // Starts from the caller's count, so frames the decoder already zeroed still mark the
        // window as NonFiniteSamples.
        int invalidSamples = nonFiniteSampleCount;

        for (int i = 0; i < samples.Length; i++)
        {
            double sample = samples[i];
            // Non-finite samples are skipped but stay in the RMS denominator. Three samples of 0.5
            // plus one NaN give sqrt(0.75 / 4) ≈ 0.433.
            if (!double.IsFinite(sample))
            {
                invalidSamples++;
                continue;
            }

            double magnitude = Math.Abs(sample);
            peak = Math.Max(peak, magnitude);
            sumSquares += sample * sample;
        }

        double rms = Math.Sqrt(sumSquares / samples.Length);
        AudioHealth health = AudioHealth.None;
        if (invalidSamples > 0)
        {
            health |= AudioHealth.NonFiniteSamples;
        }

        // The threshold is inclusive, so a peak of exactly 0.999 sets ClippingDetected.
        if (peak >= ClippingThreshold)
        {
            health |= AudioHealth.ClippingDetected;
        }

        // A silent window gets a null Dbfs, which makes HasValidReading false. PeakDbfs is still
        // reported when any finite sample was nonzero.
        if (rms <= 0)
        {
            health |= AudioHealth.Silent;
            return new SignalMetrics(
                samples.Length,
                0,
                peak,
                null,
                peak > 0 ? ToDbfs(peak) : null,
                health);
        }

        return new SignalMetrics(
            samples.Length,
            rms,
            peak,
            ToDbfs(rms),
            ToDbfs(peak),
            health);
    }

    /// <summary>Converts a strictly positive normalized amplitude expressed in linear units to dBFS.</summary>
    public static double ToDbfs(double amplitude)
    {
        if (!double.IsFinite(amplitude) || amplitude <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amplitude), amplitude, "Amplitude must be finite and positive.");
        }

        // An amplitude of 0.5 gives about -6.02 dBFS, and 1.0 gives 0.
        return 20d * Math.Log10(amplitude);
    }
}
