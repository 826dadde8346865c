using System.Runtime.InteropServices;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Time;

namespace ValdeNo.Dsp.ClassificationInput;

/// <summary>
/// Streams asynchronous PCM into gap-free YAMNet windows, independently of capture block boundaries.
/// </summary>
public sealed class YamNetInputPreprocessor
{
    private const long TimestampRoundingToleranceTicks = 1;

    private readonly List<float> _resampledSamples = [];
    private AudioFormat? _format;
    private PcmFormat? _pcmFormat;
    private MonotonicTimestamp _segmentStartedAt;
    private MonotonicTimestamp _expectedNextBlockStartedAt;
    private StreamingSincResampler? _resampler;
    private float[] _decodedSamples = [];
    private long _resampledStartIndex;
    private long _nextWindowStartIndex;
    private bool _hasSegment;

    /// <summary>
    /// Processes one captured block and returns zero or more newly complete overlapping model windows.
    /// A mismatched timeline, format or observable capture gap resets the stream before decoding <paramref name="block"/>.
    /// </summary>
    public IReadOnlyList<YamNetInputWindow> Process(AudioBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);

        if (!_hasSegment || !CanContinue(block))
        {
            ResetInternal();
            StartSegment(block);
        }

        // The scratch buffer only grows, so steady block sizes allocate once.
        if (_decodedSamples.Length < block.FrameCount)
        {
            _decodedSamples = new float[block.FrameCount];
        }

        int decodedSamples = PcmDecoder.DecodeToMono(
            block.Samples.Span,
            _pcmFormat!,
            _decodedSamples);
        ReadOnlySpan<float> targetSamples = _resampler is null
            ? _decodedSamples.AsSpan(0, decodedSamples)
            : _resampler.Push(_decodedSamples.AsSpan(0, decodedSamples));
        // The next block must start where this one ended, within one tick, or the segment
        // restarts.
        _expectedNextBlockStartedAt = block.EndedAt;

        return AppendAndFrame(targetSamples);
    }

    /// <summary>Drops all partial state because the caller received an explicit stream discontinuity.</summary>
    public void SignalGap() => ResetInternal();

    /// <summary>Drops all partial state. No subsequent window can bridge the reset.</summary>
    public void Reset() => ResetInternal();

    /// <summary>
    /// Finishes the current capture segment, flushing any resampler tail and emitting only windows it completes.
    /// No samples are borrowed from an unknown gap or from a previous capture segment.
    /// </summary>
    public IReadOnlyList<YamNetInputWindow> Complete()
    {
        if (!_hasSegment)
        {
            return [];
        }

        ReadOnlySpan<float> final = _resampler is not null
            ? _resampler.Complete()
            : [];
        YamNetInputWindow[] windows = AppendAndFrame(final);
        ResetInternal();
        return windows;
    }

    private bool CanContinue(AudioBlock block)
    {
        // Any change in format, even one with equal audio content, starts a new segment because
        // decoding and resampling state depend on it.
        if (_format != block.Format)
        {
            return false;
        }

        long actualDifferenceTicks = (block.StartedAt.Elapsed - _expectedNextBlockStartedAt.Elapsed).Ticks;
        // One tick of slack absorbs rounding when block start and end times are derived from
        // sample counts.
        return Math.Abs(actualDifferenceTicks) <= TimestampRoundingToleranceTicks;
    }

    private void StartSegment(AudioBlock block)
    {
        _format = block.Format;
        _pcmFormat = PcmDecoder.ToPcmFormat(block.Format);
        _segmentStartedAt = block.StartedAt;
        // At the target rate samples bypass the resampler and are framed directly.
        _resampler = block.Format.SampleRate == YamNetInputSpecification.TargetSampleRate
            ? null
            : new StreamingSincResampler(block.Format.SampleRate);
        _hasSegment = true;
    }

    private YamNetInputWindow[] AppendAndFrame(ReadOnlySpan<float> samples)
    {
        _resampledSamples.AddRange(samples);
        long resampledEndExclusive = checked(_resampledStartIndex + _resampledSamples.Count);
        List<YamNetInputWindow>? windows = null;
        // Windows overlap by half: each is 15360 samples and starts 7680 after the previous one.
        while (resampledEndExclusive - _nextWindowStartIndex >= YamNetInputSpecification.WindowSampleCount)
        {
            int offset = checked((int)(_nextWindowStartIndex - _resampledStartIndex));
            windows ??= [];
            windows.Add(new YamNetInputWindow(
                _segmentStartedAt.Add(DurationForTargetSamples(_nextWindowStartIndex)),
                CollectionsMarshal.AsSpan(_resampledSamples)
                    .Slice(offset, YamNetInputSpecification.WindowSampleCount)));
            _nextWindowStartIndex += YamNetInputSpecification.HopSampleCount;
            // Samples before the next window start are dropped; the second half of the window just
            // emitted stays as the next window's first half.
            DiscardEmittedPrefix();
            resampledEndExclusive = checked(_resampledStartIndex + _resampledSamples.Count);
        }

        return windows?.ToArray() ?? [];
    }

    private void DiscardEmittedPrefix()
    {
        int removable = checked((int)Math.Min(
            _nextWindowStartIndex - _resampledStartIndex,
            _resampledSamples.Count));
        if (removable == 0)
        {
            return;
        }

        _resampledSamples.RemoveRange(0, removable);
        _resampledStartIndex += removable;
    }

    private void ResetInternal()
    {
        _resampledSamples.Clear();
        _format = null;
        _pcmFormat = null;
        _resampler = null;
        _expectedNextBlockStartedAt = default;
        _resampledStartIndex = 0;
        _nextWindowStartIndex = 0;
        _hasSegment = false;
    }

    private static TimeSpan DurationForTargetSamples(long sampleCount) =>
        TimeSpan.FromTicks(
            checked(sampleCount * TimeSpan.TicksPerSecond) /
            YamNetInputSpecification.TargetSampleRate);
}
