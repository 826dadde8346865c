/*
 * Converts a mono sample stream from any positive source rate to the 16 kHz model rate as blocks
 * arrive. Push appends samples and emits every output whose 64 source taps have all arrived.
 * Complete then flushes the tail, treating samples past the end as silence. Each output is a dot
 * product of buffered source samples with a cached kernel of unity gain, chosen by the output's
 * fractional source position. Consumed samples are first skipped by moving a head offset, then
 * removed from the list once per call.
 */
using System.Runtime.InteropServices;

namespace ValdeNo.Dsp.ClassificationInput;

/// <summary>Sixty-four Blackman-windowed sinc taps with downsampling-aware cutoff.</summary>
internal sealed class StreamingSincResampler
{
    private const int HalfTapCount = 32;
    /// <summary>
    /// Downsampling puts the sinc cutoff below the target Nyquist. For 48 kHz input the cutoff is
    /// 0.9 × 16000 / 48000 = 0.3 of the source Nyquist, which is 7200 Hz, under 8000 Hz.
    /// </summary>
    private const double DownsamplingCutoffSafetyFactor = 0.9;

    private readonly int _sourceSampleRate;
    private readonly double _cutoff;
    /// <summary>
    /// Keyed by outputIndex × sourceRate mod 16000, so a rate needs at most 16000 / gcd(rate,
    /// 16000) kernels: one kernel for 48 kHz and 160 for 44.1 kHz.
    /// </summary>
    private readonly Dictionary<long, double[]> _kernelsByFractionalNumerator = [];
    private readonly List<float> _sourceSamples = [];
    private readonly List<float> _output = [];
    /// <summary>
    /// Entries before this offset in _sourceSamples are already discarded. _sourceStartIndex is the
    /// absolute stream index of the entry at this offset.
    /// </summary>
    private int _sourceHeadOffset;
    private long _sourceStartIndex;
    private long _sourceEndExclusive;
    private long _nextOutputIndex;

    public StreamingSincResampler(int sourceSampleRate)
    {
        if (sourceSampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourceSampleRate),
                sourceSampleRate,
                "Source sample rate must be positive.");
        }

        _sourceSampleRate = sourceSampleRate;
        // Upsampling or an equal rate keeps the full source band (cutoff 1), because the target
        // Nyquist is then at or above the source's.
        _cutoff = sourceSampleRate > YamNetInputSpecification.TargetSampleRate
            ? DownsamplingCutoffSafetyFactor *
              YamNetInputSpecification.TargetSampleRate / sourceSampleRate
            : 1;
    }

    internal int BufferedSourceSampleCount => _sourceSamples.Count - _sourceHeadOffset;
    internal int PhysicalSourceSampleCount => _sourceSamples.Count;

    public ReadOnlySpan<float> Push(ReadOnlySpan<float> samples)
    {
        _sourceSamples.AddRange(samples);
        _sourceEndExclusive = checked(_sourceEndExclusive + samples.Length);
        return Produce(padEndWithSilence: false);
    }

    public ReadOnlySpan<float> Complete() => Produce(padEndWithSilence: true);

    private ReadOnlySpan<float> Produce(bool padEndWithSilence)
    {
        _output.Clear();
        if (_sourceEndExclusive == 0)
        {
            return default;
        }

        // Only Complete bounds the output count, at ceil(sourceCount × 16000 / sourceRate). For
        // example, 1000 samples at 44.1 kHz give ceil(362.8) = 363 outputs.
        long expectedOutputCount = padEndWithSilence
            ? DivideRoundUp(
                checked(_sourceEndExclusive * YamNetInputSpecification.TargetSampleRate),
                _sourceSampleRate)
            : long.MaxValue;

        // When padding, the availability test is skipped, so the last outputs use whatever taps
        // exist.
        while (_nextOutputIndex < expectedOutputCount &&
               (padEndWithSilence || IsKernelAvailable(_sourceEndExclusive, _nextOutputIndex)))
        {
            _output.Add(Interpolate(_nextOutputIndex, _sourceEndExclusive));
            _nextOutputIndex++;
            DiscardUnusedPrefix();
        }

        CompactConsumedPrefix();
        // The span views _output, which the next Push or Complete clears and refills, so the
        // caller must consume or copy it first.
        return CollectionsMarshal.AsSpan(_output);
    }

    private bool IsKernelAvailable(long sourceEndExclusive, long outputIndex) =>
        checked(GetSourceCenterIndex(outputIndex) + HalfTapCount) < sourceEndExclusive;

    private float Interpolate(long outputIndex, long sourceEndExclusive)
    {
        long scaled = checked(outputIndex * _sourceSampleRate);
        // Output n sits at source position n × sourceRate / 16000. For 44.1 kHz and n = 1 that is
        // 44100 / 16000, giving firstIndex 2 and numerator 12100 (offset 0.75625).
        long firstIndex = scaled / YamNetInputSpecification.TargetSampleRate;
        long fractionalNumerator = scaled % YamNetInputSpecification.TargetSampleRate;
        double[] kernel = GetNormalizedKernel(fractionalNumerator);

        double result = 0;
        // Taps run from -31 to +32 around firstIndex, so coefficientIndex = tap + 31 addresses the
        // 64 kernel entries.
        for (int tap = -(HalfTapCount - 1), coefficientIndex = 0;
             tap <= HalfTapCount;
             tap++, coefficientIndex++)
        {
            long sourceIndex = checked(firstIndex + tap);
            // Indices before the retained buffer (at stream start) or past the end (during
            // Complete) add nothing. They act as zero samples, and the kernel is not renormalized
            // for them.
            if (sourceIndex < _sourceStartIndex || sourceIndex >= sourceEndExclusive)
            {
                continue;
            }

            int bufferIndex = checked(_sourceHeadOffset + (int)(sourceIndex - _sourceStartIndex));
            result += kernel[coefficientIndex] * _sourceSamples[bufferIndex];
        }

        return (float)result;
    }

    private double[] GetNormalizedKernel(long fractionalNumerator)
    {
        if (_kernelsByFractionalNumerator.TryGetValue(
            fractionalNumerator,
            out double[]? kernel))
        {
            return kernel;
        }

        double fractionalOffset = fractionalNumerator /
                                  (double)YamNetInputSpecification.TargetSampleRate;
        kernel = new double[HalfTapCount * 2];
        double sum = 0;
        for (int tap = -(HalfTapCount - 1), index = 0; tap <= HalfTapCount; tap++, index++)
        {
            // Each coefficient is taken at the distance from the output position (firstIndex +
            // fractional offset) to source sample firstIndex + tap.
            double coefficient = CalculateCoefficient(fractionalOffset - tap);
            kernel[index] = coefficient;
            sum += coefficient;
        }

        if (Math.Abs(sum) < double.Epsilon)
        {
            throw new InvalidOperationException("The resampling kernel has no usable gain.");
        }

        // Dividing by the sum gives every kernel unity DC gain, so a constant input stays constant
        // except at the zero-filled edges.
        for (int index = 0; index < kernel.Length; index++)
        {
            kernel[index] /= sum;
        }

        _kernelsByFractionalNumerator.Add(fractionalNumerator, kernel);
        return kernel;
    }

    private double CalculateCoefficient(double distance)
    {
        double magnitude = Math.Abs(distance);
        if (magnitude >= HalfTapCount)
        {
            return 0;
        }

        double window = magnitude / HalfTapCount;
        // The window is 1 at distance 0 and falls to 0.42 - 0.5 + 0.08 = 0 at distance 32.
        double hannWindow = 0.42 +
                            0.5 * Math.Cos(Math.PI * window) +
                            0.08 * Math.Cos(2.0 * Math.PI * window);
        // Scaling the sinc argument by the cutoff widens its main lobe, which lowers the passband
        // edge. Scaling the result by the cutoff keeps the gain comparable before normalization.
        return _cutoff * Sinc(_cutoff * distance) * hannWindow;
    }

    private void DiscardUnusedPrefix()
    {
        // The next output's first tap is its center - 31, and no later output reads anything
        // older.
        long nextAnchor = checked(
            GetSourceCenterIndex(_nextOutputIndex) - HalfTapCount + 1);
        // Clamped at 0 and at the number of samples actually buffered.
        int removable = checked((int)Math.Min(
            Math.Max(0, nextAnchor - _sourceStartIndex),
            BufferedSourceSampleCount));
        if (removable == 0)
        {
            return;
        }

        // Only the offset moves here. The physical removal waits for CompactConsumedPrefix, so
        // each Produce call shifts the list at most once.
        _sourceHeadOffset += removable;
        _sourceStartIndex += removable;
    }

    private void CompactConsumedPrefix()
    {
        if (_sourceHeadOffset == 0)
        {
            return;
        }

        _sourceSamples.RemoveRange(0, _sourceHeadOffset);
        _sourceHeadOffset = 0;
    }

    private long GetSourceCenterIndex(long outputIndex) =>
        checked(outputIndex * _sourceSampleRate) / YamNetInputSpecification.TargetSampleRate;

    private static long DivideRoundUp(long dividend, long divisor) =>
        checked(dividend + divisor - 1) / divisor;

    private static double Sinc(double value)
    {
        // Guards the 0 / 0 at zero distance, where the limit is 1.
        if (Math.Abs(value) < 1e-12)
        {
            return 1;
        }

        double radians = Math.PI * value;
        return Math.Sin(radians) / radians;
    }
}
