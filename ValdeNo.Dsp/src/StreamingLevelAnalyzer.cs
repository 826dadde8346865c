/*
 * Decodes interleaved PCM frame by frame and runs each channel through its own A-weighting filter.
 * It accumulates unweighted and weighted energy and peak for every channel. When a window's frame
 * count is reached, a LevelWindow is built and the accumulators are cleared. Leftover frames carry
 * into the next Process call, so window edges do not depend on how the bytes were split. The
 * filters keep their state across windows and calls until Reset.
 */
using ValdeNo.Core.Audio;

namespace ValdeNo.Dsp;

/// <summary>
/// Analyzes captured WAVE PCM in fixed wall-clock increments, independently of the audio block size.
/// </summary>
/// <remarks>
/// Multi-channel captures report the channel with the highest A-weighted energy in each window,
/// while clipping is judged on the highest unweighted peak of any channel.
/// </remarks>
public sealed class StreamingLevelAnalyzer
{
    private readonly PcmFormat _format;
    private readonly MeasurementProfile _measurementProfile;
    /// <summary>
    /// One filter per channel, because each filter carries its own state from sample to sample.
    /// </summary>
    private readonly AWeightingFilter[] _aWeightingFilters;
    private readonly ChannelAccumulator[] _channels;
    /// <summary>
    /// Sample rate / 10, rounded half away from zero and at least 1. For example, 44100 gives 4410,
    /// 11025 gives 1103 (from 1102.5), and 4 gives 1.
    /// </summary>
    private readonly int _windowSampleCount;
    /// <summary>
    /// Reused on every call. Process returns a copy, so a later call cannot change earlier results.
    /// </summary>
    private readonly List<LevelWindow> _completedWindows = [];
    private long _windowIndex;
    /// <summary>
    /// Counts frames, not individual channel samples.
    /// </summary>
    private int _samplesInWindow;
    /// <summary>
    /// Also counted per frame, so a frame with two bad channels adds one.
    /// </summary>
    private int _invalidSamplesInWindow;

    /// <summary>Creates an analyzer for a negotiated PCM stream and calibration profile.</summary>
    public StreamingLevelAnalyzer(PcmFormat format, MeasurementProfile measurementProfile)
    {
        ArgumentNullException.ThrowIfNull(format);

        _format = format;
        _measurementProfile = measurementProfile;
        _aWeightingFilters = new AWeightingFilter[format.Channels];
        for (int channel = 0; channel < format.Channels; channel++)
        {
            _aWeightingFilters[channel] = new AWeightingFilter(format.SampleRate);
        }

        _channels = new ChannelAccumulator[format.Channels];
        _windowSampleCount = Math.Max(1, (int)Math.Round(format.SampleRate / 10d, MidpointRounding.AwayFromZero));
    }

    /// <summary>Exact sample count of a standard 100 ms window at this sample rate.</summary>
    public int WindowSampleCount => _windowSampleCount;

    /// <summary>
    /// Feeds one or more complete interleaved PCM frames and returns windows completed by this block.
    /// The analyzer has no observable concept of physical block size: live capture chunks and archived
    /// file read blocks produce exactly the same 100 ms boundaries.
    /// </summary>
    public IReadOnlyList<LevelWindow> Process(ReadOnlySpan<byte> pcm)
    {
        if (pcm.Length % _format.FrameBytes != 0)
        {
            throw new ArgumentException("PCM block ends with an incomplete interleaved frame.", nameof(pcm));
        }

        _completedWindows.Clear();
        int frameBytes = _format.FrameBytes;
        int bytesPerSample = _format.BytesPerSample;
        int frameCount = pcm.Length / frameBytes;
        for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
        {
            int frameOrigin = frameIndex * frameBytes;
            bool frameContainsNonFiniteSample = false;
            for (int channel = 0; channel < _channels.Length; channel++)
            {
                int sampleOrigin = frameOrigin + channel * bytesPerSample;
                float unweighted = PcmDecoder.DecodeSample(
                    pcm.Slice(sampleOrigin, bytesPerSample),
                    _format);
                if (!float.IsFinite(unweighted))
                {
                    frameContainsNonFiniteSample = true;
                    // Zero is also what the filter receives, so a NaN or infinity never enters the
                    // filter state.
                    unweighted = 0;
                }

                double aWeighted = _aWeightingFilters[channel].Process(unweighted);
                _channels[channel].Add(unweighted, aWeighted);
            }

            _samplesInWindow++;
            if (frameContainsNonFiniteSample)
            {
                _invalidSamplesInWindow++;
            }

            // Only full windows are emitted. A partial window waits for more data, and Reset drops
            // it.
            if (_samplesInWindow == _windowSampleCount)
            {
                _completedWindows.Add(CreateWindow());
                ResetCurrentWindow();
            }
        }

        return _completedWindows.ToArray();
    }

    /// <summary>Reinitializes all streaming state for an explicit stream discontinuity or reconnection.</summary>
    public void Reset()
    {
        foreach (AWeightingFilter filter in _aWeightingFilters)
        {
            filter.Reset();
        }

        // Numbering restarts at 0, and ResetCurrentWindow drops any partial window.
        _windowIndex = 0;
        ResetCurrentWindow();
        _completedWindows.Clear();
    }

    private LevelWindow CreateWindow()
    {
        int unweightedChannel = 0;
        double maxUnweightedPeak = 0;
        for (int channel = 0; channel < _channels.Length; channel++)
        {
            // The channel with the most A-weighted energy is reported. The strict comparison keeps
            // the lowest index on ties, so silent multichannel input reports channel 0.
            if (_channels[channel].AWeightedSumSquares > _channels[unweightedChannel].AWeightedSumSquares)
            {
                unweightedChannel = channel;
            }

            // Clipping uses the largest unweighted peak over all channels, even when a different
            // channel is reported.
            maxUnweightedPeak = Math.Max(maxUnweightedPeak, _channels[channel].UnweightedPeak);
        }

        // The ref avoids copying the struct. Both the unweighted and the A-weighted metrics below
        // read it, so both describe the same channel.
        ref ChannelAccumulator accumulator = ref _channels[unweightedChannel];
        SignalMetrics unweighted = CreateMetrics(
            _samplesInWindow,
            accumulator.UnweightedSumSquares,
            accumulator.UnweightedPeak,
            _invalidSamplesInWindow,
            maxUnweightedPeak);
        // No clipPeak is passed, so the A-weighted metrics never carry ClippingDetected. The
        // combined health gets that flag from the unweighted side.
        SignalMetrics aWeighted = CreateMetrics(
            _samplesInWindow,
            accumulator.AWeightedSumSquares,
            accumulator.AWeightedPeak,
            _invalidSamplesInWindow);
        // The A-weighted Dbfs is null for a silent window and is passed on unchanged.
        MeasurementEstimate estimate = MeasurementEstimate.FromAWeightedDbfs(
            aWeighted.Dbfs,
            _measurementProfile);

        return new LevelWindow(
            _windowIndex++,
            TimeSpan.FromSeconds(_samplesInWindow / (double)_format.SampleRate),
            unweighted,
            aWeighted,
            estimate,
            unweighted.Health | aWeighted.Health);
    }

    private static SignalMetrics CreateMetrics(
        int sampleCount,
        double sumSquares,
        double peak,
        int nonFiniteSampleCount,
        double? clipPeak = null)
    {
        // sampleCount is always a full window size of at least 1, so this never divides by zero.
        double rms = Math.Sqrt(sumSquares / sampleCount);
        AudioHealth health = nonFiniteSampleCount > 0
            ? AudioHealth.NonFiniteSamples
            : AudioHealth.None;
        // A null clipPeak compares false, so only a caller that passes one can flag clipping.
        if (clipPeak >= SignalMetricsCalculator.ClippingThreshold)
        {
            health |= AudioHealth.ClippingDetected;
        }

        if (rms <= 0)
        {
            health |= AudioHealth.Silent;
            return new SignalMetrics(
                sampleCount,
                0,
                peak,
                null,
                peak > 0 ? SignalMetricsCalculator.ToDbfs(peak) : null,
                health);
        }

        return new SignalMetrics(
            sampleCount,
            rms,
            peak,
            SignalMetricsCalculator.ToDbfs(rms),
            SignalMetricsCalculator.ToDbfs(peak),
            health);
    }

    private void ResetCurrentWindow()
    {
        _samplesInWindow = 0;
        _invalidSamplesInWindow = 0;
        // Zeroes every ChannelAccumulator struct in place.
        Array.Clear(_channels);
    }

    private struct ChannelAccumulator
    {
        public double UnweightedSumSquares;
        public double UnweightedPeak;
        public double AWeightedSumSquares;
        public double AWeightedPeak;

        public void Add(double unweighted, double aWeighted)
        {
            UnweightedSumSquares += unweighted * unweighted;
            UnweightedPeak = Math.Max(UnweightedPeak, Math.Abs(unweighted));
            AWeightedSumSquares += aWeighted * aWeighted;
            AWeightedPeak = Math.Max(AWeightedPeak, Math.Abs(aWeighted));
        }
    }
}
