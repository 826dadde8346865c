/*
 * Applies A-weighting to a sample stream with a cascade of four sections: two bilinear-transformed
 * second-order high-pass sections and two identical first-order low-pass sections, followed by one
 * gain. The constructor designs every section for the sample rate. It then sets that gain so the
 * cascade's magnitude is 1 (0 dB) at 1 kHz, which is why GetResponseDecibels and Process describe
 * the same response. Each section keeps its own delay state, so one instance serves one continuous
 * stream, and Reset clears it before reuse.
 */
using System.Numerics;

namespace ValdeNo.Dsp;

public sealed class AWeightingFilter
{
    /// <summary>
    /// Analog pole frequencies in hertz: F1 is the double pole of the first section, F2 and F3 are
    /// the poles of the second, and F4 is the corner of each low-pass section.
    /// </summary>
    private const double F1 = 20.598997;
    private const double F2 = 107.65265;
    private const double F3 = 737.86223;
    private const double F4 = 12194.217;
    /// <summary>
    /// Fractions of the sample rate at which the low-pass sections are fitted, e.g. 12 kHz and 21.6
    /// kHz at 48 kHz.
    /// </summary>
    private const double LowPassMidMatchRatio = 0.25;
    private const double LowPassHighMatchRatio = 0.45;

    private readonly Biquad _highPass;
    private readonly Biquad _midBand;
    private readonly Biquad _lowPassFirst;
    private readonly Biquad _lowPassSecond;
    private readonly double _gain;

    public AWeightingFilter(int sampleRate)
    {
        if (sampleRate is < 8000 or > 192000)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate,
                "A-weighting supports sample rates from 8 kHz through 192 kHz.");
        }

        SampleRate = sampleRate;

        var poleOne = 2 * Math.PI * F1;
        var poleTwo = 2 * Math.PI * F2;
        var poleThree = 2 * Math.PI * F3;

        // Arguments go highest power first: s² over (s + 2πF1)², a second-order high-pass with
        // both poles at F1.
        _highPass = Biquad.FromAnalogSecondOrder(
            1, 0, 0,
            1, 2 * poleOne, poleOne * poleOne,
            sampleRate);

        _midBand = Biquad.FromAnalogSecondOrder(
            1, 0, 0,
            1, poleTwo + poleThree, poleTwo * poleThree,
            sampleRate);

        // Two instances give the double pole at F4; one shared instance would run its delay state
        // twice per sample.
        _lowPassFirst = Biquad.FromMatchedFirstOrderLowPass(F4, sampleRate);
        _lowPassSecond = Biquad.FromMatchedFirstOrderLowPass(F4, sampleRate);

        var rawGainAtOneKiloHertz = GetUnnormalizedMagnitude(1000);
        if (!double.IsFinite(rawGainAtOneKiloHertz) || rawGainAtOneKiloHertz <= 0)
        {
            throw new InvalidOperationException("Unable to normalize the A-weighting filter.");
        }

        // Dividing by the unscaled 1 kHz magnitude makes GetResponseDecibels(1000) return 0 dB up
        // to rounding.
        _gain = 1.0 / rawGainAtOneKiloHertz;
    }

    public int SampleRate { get; }

    internal double GetResponseDecibels(double frequencyHz)
    {
        if (!double.IsFinite(frequencyHz) || frequencyHz <= 0 || frequencyHz >= SampleRate / 2.0)
        {
            throw new ArgumentOutOfRangeException(nameof(frequencyHz), frequencyHz,
                "Frequency must be positive and below Nyquist.");
        }

        return 20.0 * Math.Log10(GetUnnormalizedMagnitude(frequencyHz) * _gain);
    }

    public double Process(float sample)
    {
        var filtered = _highPass.Process(sample);
        filtered = _midBand.Process(filtered);
        filtered = _lowPassFirst.Process(filtered);
        filtered = _lowPassSecond.Process(filtered);
        return filtered * _gain;
    }

    public void Reset()
    {
        _highPass.Reset();
        _midBand.Reset();
        _lowPassFirst.Reset();
        _lowPassSecond.Reset();
    }

    private double GetUnnormalizedMagnitude(double frequencyHz)
    {
        // Converts hertz to radians per sample, e.g. 1000 Hz at 48 kHz is about 0.131; the cascade
        // magnitude is the product of its sections' magnitudes.
        var angularFrequency = 2 * Math.PI * frequencyHz / SampleRate;
        return _highPass.GetMagnitude(angularFrequency)
            * _midBand.GetMagnitude(angularFrequency)
            * _lowPassFirst.GetMagnitude(angularFrequency)
            * _lowPassSecond.GetMagnitude(angularFrequency);
    }

    private sealed class Biquad
    {
        private readonly double _b0;
        private readonly double _b1;
        private readonly double _b2;
        private readonly double _a1;
        private readonly double _a2;

        private double _delay1;
        private double _delay2;

        private Biquad(double b0, double b1, double b2, double a1, double a2)
        {
            _b0 = b0;
            _b1 = b1;
            _b2 = b2;
            _a1 = a1;
            _a2 = a2;
        }

        public static Biquad FromAnalogSecondOrder(
            double b2, double b1, double b0,
            double a2, double a1, double a0,
            int sampleRate)
        {
            // Bilinear transform with K = 2·sampleRate and no prewarping: substituting s = K(1 −
            // z⁻¹)/(1 + z⁻¹) and multiplying through by (1 + z⁻¹)² yields these coefficients.
            var sampleRateSquared = 4.0 * sampleRate * sampleRate;
            var doubleRate = 2.0 * sampleRate;

            var numeratorZero = b2 * sampleRateSquared + b1 * doubleRate + b0;
            var numeratorOne = -2.0 * b2 * sampleRateSquared + 2.0 * b0;
            var numeratorTwo = b2 * sampleRateSquared - b1 * doubleRate + b0;

            var denominatorZero = a2 * sampleRateSquared + a1 * doubleRate + a0;
            var denominatorOne = -2.0 * a2 * sampleRateSquared + 2.0 * a0;
            var denominatorTwo = a2 * sampleRateSquared - a1 * doubleRate + a0;

            // Every coefficient is divided by denominatorZero so that a0 becomes 1, which is why a
            // zero or non-finite value is rejected.
            if (!double.IsFinite(denominatorZero) || Math.Abs(denominatorZero) < double.Epsilon)
            {
                throw new InvalidOperationException("The A-weighting filter denominator is invalid.");
            }

            return new Biquad(
                numeratorZero / denominatorZero,
                numeratorOne / denominatorZero,
                numeratorTwo / denominatorZero,
                denominatorOne / denominatorZero,
                denominatorTwo / denominatorZero);
        }

        public static Biquad FromMatchedFirstOrderLowPass(double cornerHz, int sampleRate)
        {
            // The pole (firstRoot) and zero (secondRoot) are solved from the analog power at 0.25
            // and 0.45 of the sample rate.
            var lowPower = AnalogFirstOrderPower(LowPassMidMatchRatio * sampleRate, cornerHz);
            var highPower = AnalogFirstOrderPower(LowPassHighMatchRatio * sampleRate, cornerHz);
            var oneMinusCosine = Math.Cos(0.9 * Math.PI);

            var sumRootProduct = lowPower;
            var sum = (highPower - oneMinusCosine - lowPower * (1.0 - oneMinusCosine))
                / (oneMinusCosine * (highPower - 1.0));
            var productMinusOne = sumRootProduct + sum - 1.0;

            var firstRoot = SolveUnitCircleRoot(sum);
            var secondRoot = SolveUnitCircleRoot(productMinusOne / sumRootProduct);

            // NaN from a coefficient outside [−1, 1], or a root on or outside the unit circle,
            // would give an undefined or unstable section.
            if (!double.IsFinite(firstRoot) || !double.IsFinite(secondRoot)
                || Math.Abs(firstRoot) >= 1.0 || Math.Abs(secondRoot) >= 1.0)
            {
                throw new InvalidOperationException("The matched A-weighting low-pass section is not stable.");
            }

            // Chosen so that H(1) = gain(1 − secondRoot)/(1 − firstRoot) = 1, so the section
            // passes DC unchanged.
            var gain = (1.0 - firstRoot) / (1.0 - secondRoot);
            return new Biquad(
                gain,
                -gain * secondRoot,
                0.0,
                -firstRoot,
                0.0);
        }

        public double Process(double input)
        {
            // Transposed direct form II: the output uses the first delay before both delays are
            // updated, so these lines must stay in this order.
            var output = _b0 * input + _delay1;
            _delay1 = _b1 * input - _a1 * output + _delay2;
            _delay2 = _b2 * input - _a2 * output;
            return output;
        }

        public double GetMagnitude(double angularFrequency)
        {
            var wInverse = Complex.FromPolarCoordinates(1.0, -angularFrequency);
            var wInverseSquared = wInverse * wInverse;
            var numerator = _b0 + _b1 * wInverse + _b2 * wInverseSquared;
            var denominator = 1.0 + _a1 * wInverse + _a2 * wInverseSquared;
            return Complex.Abs(numerator / denominator);
        }

        public void Reset()
        {
            _delay1 = 0.0;
            _delay2 = 0.0;
        }

        private static double AnalogFirstOrderPower(double frequencyHz, double cornerHz)
        {
            // E.g. 12000 Hz over a 12194.217 Hz corner is a ratio of 0.984, giving a power of
            // about 0.508.
            var ratio = frequencyHz / cornerHz;
            return 1.0 / (1.0 + ratio * ratio);
        }

        private static double SolveUnitCircleRoot(double coefficient)
        {
            // Returns the smaller-magnitude root of c·r² − 2r + c = 0 in a form without
            // cancellation, e.g. c = 0.6 gives 0.6 / 1.8 ≈ 0.333; for |c| > 1, Sqrt returns NaN.
            return coefficient / (1.0 + Math.Sqrt(1.0 - coefficient * coefficient));
        }
    }
}
