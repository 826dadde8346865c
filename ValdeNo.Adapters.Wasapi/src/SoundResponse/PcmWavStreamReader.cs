/*
 * Opens an NAudio WaveFileReader over the caller's stream and hands out its audio as float samples
 * through ToSampleProvider. Frame counts are taken from the reader's byte position and length in
 * the source format. Rewind moves the reader back to byte zero of its data, and Dispose releases
 * the reader and, when owned, the stream.
 */
using NAudio.Wave;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// Reads a WAV stream (PCM 8/16/24/32-bit or 32-bit float) as 32-bit float samples and can restart
/// from the first frame.
/// </summary>
public sealed class PcmWavStreamReader : IRewindableSampleProvider, IDisposable
{
    private readonly Stream _stream;
    /// <summary>
    /// When true, every path that gives up the reader also disposes the stream: a failed
    /// constructor and Dispose.
    /// </summary>
    private readonly bool _ownsStream;
    private readonly WaveFileReader _reader;
    private readonly ISampleProvider _samples;
    private bool _disposed;

    public PcmWavStreamReader(Stream stream, bool ownsStream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _stream = stream;
        _ownsStream = ownsStream;
        try
        {
            _reader = new WaveFileReader(stream);
            _samples = _reader.ToSampleProvider();
        }
        catch
        {
            // The reader is null here if its own constructor threw; if ToSampleProvider threw, the
            // open reader is released so nothing stays tied to the stream.
            _reader?.Dispose();
            if (ownsStream)
            {
                stream.Dispose();
            }

            throw;
        }
    }

    public WaveFormat WaveFormat => _samples.WaveFormat;

    /// <summary>
    /// Counts source-format frames, not float samples: a 16-bit stereo file has a block align of 4,
    /// so 4000 data bytes give 1000 frames.
    /// </summary>
    public long TotalFrames => _reader.Length / _reader.WaveFormat.BlockAlign;

    public long PositionFrames => _reader.Position / _reader.WaveFormat.BlockAlign;

    public int Read(float[] buffer, int offset, int count)
    {
        // Read throws after disposal, while Rewind reports the same state by returning false.
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _samples.Read(buffer, offset, count);
    }

    public bool Rewind()
    {
        // A stream that cannot seek cannot restart, so the caller gets false instead of an
        // exception.
        if (_disposed || !_stream.CanSeek)
        {
            return false;
        }

        _reader.Position = 0;
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before anything is released, so a second Dispose returns at once and
        // never disposes twice.
        _disposed = true;
        _reader.Dispose();
        if (_ownsStream)
        {
            _stream.Dispose();
        }
    }
}
