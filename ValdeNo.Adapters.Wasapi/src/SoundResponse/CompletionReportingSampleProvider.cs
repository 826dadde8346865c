/*
 * Passes samples through from its source unchanged and turns the first non-empty read and the end
 * of playback into one-time callbacks with timestamps. First-data callbacks run synchronously on
 * the thread that calls Read. Completion is detected in Read, but its callback is queued to the
 * thread pool with a timestamp taken in the read. Two interlocked flags make each notification
 * fire at most once, even if Read is called on more than one thread.
 */
using NAudio.Wave;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

internal sealed class CompletionReportingSampleProvider : ISampleProvider {
    private readonly ISampleProvider _source;
    private readonly Func<bool> _isCompleted;
    private readonly Action _onFirstDataObserved;
    private readonly Func<WasapiSoundResponseRenderBroker.RenderTimestamp> _now;
    private readonly Action<WasapiSoundResponseRenderBroker.RenderTimestamp> _onFirstData;
    private readonly Action<WasapiSoundResponseRenderBroker.RenderTimestamp> _onCompleted;
    private int _firstDataReported;
    private int _reported;

    public CompletionReportingSampleProvider(
        ISampleProvider source,
        Func<bool> isCompleted,
        Action onFirstDataObserved,
        Func<WasapiSoundResponseRenderBroker.RenderTimestamp> now,
        Action<WasapiSoundResponseRenderBroker.RenderTimestamp> onFirstData,
        Action<WasapiSoundResponseRenderBroker.RenderTimestamp> onCompleted) {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(isCompleted);
        ArgumentNullException.ThrowIfNull(onFirstDataObserved);
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(onFirstData);
        ArgumentNullException.ThrowIfNull(onCompleted);
        _source = source;
        _isCompleted = isCompleted;
        _onFirstDataObserved = onFirstDataObserved;
        _now = now;
        _onFirstData = onFirstData;
        _onCompleted = onCompleted;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count) {
        int samplesRead = _source.Read(buffer, offset, count);
        // Runs _onFirstDataObserved before sampling the clock, so the reported time comes after
        // that hook returns.
        if (samplesRead > 0 && Interlocked.Exchange(ref _firstDataReported, 1) == 0) {
            _onFirstDataObserved();
            WasapiSoundResponseRenderBroker.RenderTimestamp firstDataTime = _now();
            _onFirstData(firstDataTime);
        }

        // Completion fires on the first read that returns zero samples or sees _isCompleted true,
        // possibly in the same call that reported first data. A source that is empty from the
        // start reports completion without ever reporting first data.
        if ((samplesRead == 0 || _isCompleted()) && Interlocked.Exchange(ref _reported, 1) == 0) {
            // The time is captured here rather than in the queued work item, so thread-pool
            // dispatch delay does not shift it.
            WasapiSoundResponseRenderBroker.RenderTimestamp callbackTime = _now();
            // Defer listener/state work until every provider and the device callback have returned.
            ThreadPool.UnsafeQueueUserWorkItem(
                static state => state.Invoke(),
                new CallbackState(_onCompleted, callbackTime),
                preferLocal: false);
        }

        return samplesRead;
    }

    /// <summary>
    /// Bundles the callback and its time so the static lambda above captures nothing.
    /// </summary>
    private sealed record CallbackState(
        Action<WasapiSoundResponseRenderBroker.RenderTimestamp> Callback,
        WasapiSoundResponseRenderBroker.RenderTimestamp Time) {
        public void Invoke() => Callback(Time);
    }
}
