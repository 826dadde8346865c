using NAudio.Wave;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// One playing operation: repeats its source as the playback mode asks, applies the fade-in, the
/// user gain (ramped on live changes) and a fade-out, either before a known end or after
/// RequestStop. IsCompleted turns true in the read that ends the operation.
/// </summary>
internal sealed class OperationSampleProvider : ISampleProvider
{
    private readonly object _gate = new();
    private readonly ISampleProvider _source;
    private readonly SoundResponsePlaybackMode _playbackMode;
    private readonly int _channels;
    private readonly int? _loopCount;
    private readonly long _fadeInFrames;
    private readonly long _fadeOutFrames;
    /// <summary>
    /// Length of the whole operation in frames when it is known beforehand.
    /// </summary>
    private readonly long? _totalFrames;
    /// <summary>
    /// Starts at 1 because the first pass is already under way when the provider is built.
    /// </summary>
    private int _passesStarted = 1;
    /// <summary>
    /// Counts frames across all passes. Fades, the known end and the stop end are all measured on
    /// it.
    /// </summary>
    private long _positionFrames;
    private long? _stopEndFrame;
    private double _gain;
    private double _gainTarget;
    private double _gainStep;
    private long _gainRampFramesLeft;
    /// <summary>
    /// Volatile because IsCompleted is read without the lock.
    /// </summary>
    private volatile bool _completed;

    public OperationSampleProvider(
        ISampleProvider source,
        SoundResponsePlaybackMode playbackMode,
        double initialApplicationVolume,
        int? fixedLoopCount,
        TimeSpan? fixedDuration,
        TimeSpan fadeIn,
        TimeSpan fadeOut)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        _playbackMode = playbackMode;
        _channels = source.WaveFormat.Channels;
        _loopCount = fixedLoopCount;
        _fadeInFrames = ToFrames(fadeIn);
        _fadeOutFrames = ToFrames(fadeOut);
        _gain = _gainTarget = initialApplicationVolume;
        // A non-rewindable source, or one reporting zero frames, gives no known length. Once then
        // has no fixed end and no fade-out before it.
        var sourceFrames = source is IRewindableSampleProvider rewindable && rewindable.TotalFrames > 0
            ? rewindable.TotalFrames
            : (long?)null;
        // Example at 48000 Hz: a 48000-frame source with FixedLoopCount 3 gives 144000 frames, and
        // a null loop count counts as 1. FixedDuration of 2.5 s gives 120000. UntilUserStops has
        // no known end.
        _totalFrames = playbackMode switch
        {
            SoundResponsePlaybackMode.Once => sourceFrames,
            SoundResponsePlaybackMode.FixedLoopCount => sourceFrames * (fixedLoopCount ?? 1),
            SoundResponsePlaybackMode.FixedDuration when fixedDuration is { } duration => ToFrames(duration),
            _ => null
        };
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool IsCompleted => _completed;

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            if (_completed)
            {
                return 0;
            }

            // Samples past the last whole frame are ignored. With count 5 and 2 channels, 2 frames
            // are read.
            var framesRequested = count / _channels;
            var framesWritten = 0;
            var previousPassWasEmpty = false;
            while (framesWritten < framesRequested)
            {
                long limit = framesRequested - framesWritten;
                if (_totalFrames is { } total)
                {
                    limit = Math.Min(limit, total - _positionFrames);
                }

                if (_stopEndFrame is { } stopEnd)
                {
                    limit = Math.Min(limit, stopEnd - _positionFrames);
                }

                if (limit <= 0)
                {
                    break;
                }

                // The cast stays in range because limit never exceeds framesRequested, which came
                // from an int.
                var samplesRead = _source.Read(buffer, offset + framesWritten * _channels, (int)limit * _channels);
                var frames = samplesRead / _channels;
                if (frames == 0)
                {
                    // A source that yields nothing right after a rewind would loop forever.
                    if (previousPassWasEmpty || !TryStartNextPass())
                    {
                        _completed = true;
                        break;
                    }

                    previousPassWasEmpty = true;
                    continue;
                }

                previousPassWasEmpty = false;
                ApplyEnvelope(buffer, offset + framesWritten * _channels, frames);
                framesWritten += frames;
            }

            // Reaching an end marks completion in the same read that returned the last frames, so
            // that read still returns data.
            if ((_totalFrames is { } end && _positionFrames >= end)
                || (_stopEndFrame is { } stop && _positionFrames >= stop))
            {
                _completed = true;
            }

            return framesWritten * _channels;
        }
    }

    /// <summary>
    /// Ramps the user gain to the new volume over the smoothing period.
    /// </summary>
    public void SetUserGain(double volume, TimeSpan smoothing)
    {
        lock (_gate)
        {
            _gainTarget = volume;
            // Example: 35 ms at 48000 Hz ramps over 1680 frames.
            _gainRampFramesLeft = ToFrames(smoothing);
            if (_gainRampFramesLeft == 0)
            {
                _gain = volume;
                _gainStep = 0;
                return;
            }

            // The step starts from the current gain, so a change mid-ramp continues from wherever
            // the old ramp had reached.
            _gainStep = (_gainTarget - _gain) / _gainRampFramesLeft;
        }
    }

    /// <summary>
    /// Starts the fade-out, or ends at once when there is none. Repeated calls change nothing.
    /// </summary>
    public void RequestStop()
    {
        lock (_gate)
        {
            if (_completed || _stopEndFrame is not null)
            {
                return;
            }

            if (_fadeOutFrames == 0)
            {
                _completed = true;
                return;
            }

            // Example: at frame 1000 with a 4800-frame fade-out, output ends at frame 5800.
            _stopEndFrame = _positionFrames + _fadeOutFrames;
        }
    }

    private bool TryStartNextPass()
    {
        var another = _playbackMode switch
        {
            SoundResponsePlaybackMode.FixedLoopCount => _passesStarted < (_loopCount ?? 1),
            SoundResponsePlaybackMode.FixedDuration or SoundResponsePlaybackMode.UntilUserStops => true,
            _ => false
        };
        // Without a rewindable source, or when rewinding fails, looping modes end after the
        // current pass.
        if (!another || _source is not IRewindableSampleProvider rewindable || !rewindable.Rewind())
        {
            return false;
        }

        _passesStarted++;
        return true;
    }

    private void ApplyEnvelope(float[] buffer, int offset, int frames)
    {
        for (var frame = 0; frame < frames; frame++)
        {
            var envelope = Envelope(_positionFrames) * _gain;
            var start = offset + frame * _channels;
            for (var channel = 0; channel < _channels; channel++)
            {
                buffer[start + channel] = (float)(buffer[start + channel] * envelope);
            }

            _positionFrames++;
            if (_gainRampFramesLeft > 0)
            {
                // The last step sets the exact target, so rounding in the steps never leaves the
                // gain short.
                _gain = --_gainRampFramesLeft == 0 ? _gainTarget : _gain + _gainStep;
            }
        }
    }

    /// <summary>
    /// The lowest of the fade-in, the fade-out before a known end and the fade-out after a stop.
    /// </summary>
    private double Envelope(long frame)
    {
        var envelope = 1.0;
        if (frame < _fadeInFrames)
        {
            // Example: with a 480-frame fade-in, frame 240 plays at 0.5 and frame 0 is silent.
            envelope = (double)frame / _fadeInFrames;
        }

        if (_fadeOutFrames > 0 && _totalFrames is { } total)
        {
            // Example: a total of 48000 frames with a 4800-frame fade-out gives 0.5 at frame
            // 45600. The clamp holds 1 before the fade window and 0 past the end.
            envelope = Math.Min(envelope, Math.Clamp((double)(total - frame) / _fadeOutFrames, 0, 1));
        }

        if (_stopEndFrame is { } stopEnd)
        {
            // _fadeOutFrames is never zero here, because RequestStop sets _stopEndFrame only when
            // a fade-out exists.
            envelope = Math.Min(envelope, Math.Clamp((double)(stopEnd - frame) / _fadeOutFrames, 0, 1));
        }

        return envelope;
    }

    private long ToFrames(TimeSpan duration) =>
        duration <= TimeSpan.Zero ? 0 : (long)Math.Round(duration.TotalSeconds * _source.WaveFormat.SampleRate);
}
