/*
 * Holds a fixed ring of byte slots between one real-time producer and one consumer. Ever-growing
 * write and read sequences pick slots modulo Capacity. The producer publishes a slot by writing
 * its length and then advancing the write sequence. The consumer advances the read sequence only
 * after copying out, so a slot is not overwritten mid-copy. One terminal kind (Completed, Overflow
 * or Shutdown) ends writing, and it is reported only after every retained packet has been read.
 */
using ValdeNo.Core.Audio;

namespace ValdeNo.Adapters.Wasapi;

/// <summary>
/// Preallocates one bounded PCM batch area and copies native capture packets into
/// available slots for ordered post-callback publication. It preserves real-time
/// capture work without applying backpressure to the native callback.
/// </summary>
internal sealed class PreallocatedPcmIngress : IDisposable
{
    private const int DefaultSlotCapacity = 8;
    /// <summary>
    /// Slots above 16 MiB are rejected as an unsupported format. Because a slot is at most 16 MiB,
    /// Capacity × slot size stays at or below 32 MiB.
    /// </summary>
    private const int MaximumSlotBytes = 16 * 1024 * 1024;
    private const int MaximumTotalBytes = 32 * 1024 * 1024;

    private readonly byte[][] _slots;
    private readonly int[] _lengths;
    private readonly AutoResetEvent _signal = new(initialState: false);
    private long _writeSequence;
    private long _readSequence;
    private Exception? _terminalException;
    /// <summary>
    /// Nonzero while a TryWrite sits between its guard and its finally. A second concurrent
    /// producer counts as overflow, and the consumer defers the terminal report while this flag is
    /// set.
    /// </summary>
    private int _producerActive;
    private int _terminalKind;
    private int _disposed;

    internal PreallocatedPcmIngress(int maximumPacketBytes, int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumPacketBytes, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 2);
        MaximumPacketBytes = maximumPacketBytes;
        Capacity = capacity;
        _slots = new byte[capacity][];
        _lengths = new int[capacity];

        for (var index = 0; index < capacity; index++)
        {
            // Every slot is sized to the largest accepted packet up front, so writes on the
            // capture callback never allocate.
            _slots[index] = GC.AllocateUninitializedArray<byte>(maximumPacketBytes);
        }
    }

    internal int MaximumPacketBytes { get; }
    internal int Capacity { get; }

    internal static PreallocatedPcmIngress CreateForFormat(AudioFormat format, int bufferMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentOutOfRangeException.ThrowIfLessThan(bufferMilliseconds, 1);

        // Ceiling of rate × frame bytes × milliseconds / 1000, then doubled: 48000 Hz, 8-byte
        // frames and 10 ms give (3840000 + 999) / 1000 = 3840 bytes, so each slot is 7680 bytes.
        var bufferBytes = checked(
            (long)format.SampleRate * format.BytesPerFrame * bufferMilliseconds + 999L) / 1000L;
        var packetBytes = Math.Max(
            format.BytesPerFrame,
            checked(bufferBytes * 2L));
        if (packetBytes > MaximumSlotBytes)
        {
            throw new WasapiCaptureException(WasapiFailureMapper.UnsupportedFormat(new NotSupportedException(
                $"The negotiated capture packet requires a {packetBytes}-byte real-time ingress slot, " +
                $"which exceeds the bounded {MaximumSlotBytes}-byte limit.")));
        }

        var maximumPacketBytes = checked((int)packetBytes);
        // With 7680-byte slots, 33554432 / 7680 = 4369 clamps to 8 slots, while a 16 MiB slot
        // yields 2.
        var capacity = Math.Clamp(
            MaximumTotalBytes / maximumPacketBytes,
            2,
            DefaultSlotCapacity);
        return new PreallocatedPcmIngress(maximumPacketBytes, capacity);
    }

    internal bool TryWrite(ReadOnlySpan<byte> pcm)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (pcm.IsEmpty)
        {
            throw new ArgumentException("A capture packet must not be empty.", nameof(pcm));
        }

        if (Volatile.Read(ref _terminalKind) != 0)
        {
            return false;
        }

        if (Interlocked.Exchange(ref _producerActive, 1) != 0)
        {
            // Completion owns the single terminal operation range during a producer race.
            CompleteOverflow();
            return false;
        }

        try
        {
            // This is rechecked inside the guard because a terminal state may be set after the
            // first check. A packet larger than a slot ends the stream as overflow instead of
            // being truncated.
            if (Volatile.Read(ref _terminalKind) != 0 || pcm.Length > MaximumPacketBytes)
            {
                if (pcm.Length > MaximumPacketBytes)
                {
                    CompleteOverflow();
                }

                return false;
            }

            var write = Volatile.Read(ref _writeSequence);
            var read = Volatile.Read(ref _readSequence);
            // A full ring ends the stream as overflow rather than blocking or dropping the packet,
            // so the callback never waits on the consumer.
            if (write - read >= Capacity)
            {
                CompleteOverflow();
                return false;
            }

            var slotIndex = (int)(write % Capacity);
            pcm.CopyTo(_slots[slotIndex]);
            // The length is written before the sequence, so a consumer that sees the new sequence
            // also sees this slot's length and bytes.
            Volatile.Write(ref _lengths[slotIndex], pcm.Length);
            Volatile.Write(ref _writeSequence, write + 1);
            _signal.Set();
            return true;
        }
        finally
        {
            Volatile.Write(ref _producerActive, 0);
            // This re-signals after clearing the guard because the consumer may have checked for a
            // drained terminal while the guard was set and gone back to waiting.
            if (Volatile.Read(ref _terminalKind) != 0)
            {
                _signal.Set();
            }
        }
    }

    internal bool TryRead(Span<byte> destination, out int bytesWritten)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var read = Volatile.Read(ref _readSequence);
        if (read >= Volatile.Read(ref _writeSequence))
        {
            bytesWritten = 0;
            return false;
        }

        var slotIndex = (int)(read % Capacity);
        var length = Volatile.Read(ref _lengths[slotIndex]);
        if (destination.Length < length)
        {
            throw new ArgumentException(
                "The destination is too small for the next retained packet.",
                nameof(destination));
        }

        _slots[slotIndex].AsSpan(0, length).CopyTo(destination);
        Volatile.Write(ref _readSequence, read + 1);
        bytesWritten = length;
        return true;
    }

    internal bool TryTakeOwned(out byte[]? pcm)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var read = Volatile.Read(ref _readSequence);
        if (read >= Volatile.Read(ref _writeSequence))
        {
            pcm = null;
            return false;
        }

        var slotIndex = (int)(read % Capacity);
        var length = Volatile.Read(ref _lengths[slotIndex]);
        // A fresh array per packet gives the caller exclusive bytes, so the slot is free for reuse
        // once the read sequence advances.
        var packet = GC.AllocateUninitializedArray<byte>(length);
        _slots[slotIndex].AsSpan(0, length).CopyTo(packet);
        Volatile.Write(ref _readSequence, read + 1);
        pcm = packet;
        return true;
    }

    internal void Complete(Exception? exception)
    {
        _terminalException = exception;
        // Compare-exchange from None keeps the first of Completed and Overflow, while Shutdown
        // overrides either unconditionally.
        Interlocked.CompareExchange(
            ref _terminalKind,
            (int)PcmIngressTerminalKind.Completed,
            (int)PcmIngressTerminalKind.None);
        _signal.Set();
    }

    internal void Shutdown()
    {
        Interlocked.Exchange(ref _terminalKind, (int)PcmIngressTerminalKind.Shutdown);
        _signal.Set();
    }

    internal bool TryGetDrainedTerminal(
        out PcmIngressTerminalKind terminalKind,
        out Exception? terminalException)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var observedKind = Volatile.Read(ref _terminalKind);
        // This needs a terminal kind, no write in progress and no unread packet, so a caller
        // drains every packet before acting on the terminal state.
        if (observedKind == (int)PcmIngressTerminalKind.None ||
            Volatile.Read(ref _producerActive) != 0 ||
            Volatile.Read(ref _readSequence) < Volatile.Read(ref _writeSequence))
        {
            terminalKind = PcmIngressTerminalKind.None;
            terminalException = null;
            return false;
        }

        terminalKind = (PcmIngressTerminalKind)observedKind;
        terminalException = _terminalException;
        return true;
    }

    internal void WaitForSignal()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        _signal.WaitOne();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Only the signal is released. Later Set calls from Complete, Shutdown or overflow then
        // throw ObjectDisposedException.
        _signal.Dispose();
    }

    private void CompleteOverflow()
    {
        Interlocked.CompareExchange(
            ref _terminalKind,
            (int)PcmIngressTerminalKind.Overflow,
            (int)PcmIngressTerminalKind.None);
        _signal.Set();
    }
}
