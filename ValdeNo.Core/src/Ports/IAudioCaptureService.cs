/*
 * Immutable messages passed between audio capture and the rest of the core: device changes,
 * per-block input signals and evidence-write requests, plus a clock abstraction. Each constructor
 * checks its invariants and throws before assigning anything, so a built instance always satisfies
 * them. AudioInputSignal can only be created through its two factories and holds either audio or
 * an unavailable reason. EvidenceWriteRequest replaces a default block array with an empty one and
 * checks every block against the requested format. IClock supplies both UTC wall time and
 * monotonic time.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Time;

namespace ValdeNo.Core.Ports;

public sealed record AudioDeviceChange
{
    public AudioDeviceChange(
        AudioDeviceChangeKind kind,
        AudioDeviceSnapshot? previous,
        AudioDeviceSnapshot? current,
        MonotonicTimestamp observedAt)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no named member, such as
        // (AudioDeviceChangeKind)99.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown device change kind.");
        }

        // Either snapshot may be null by itself, but not both.
        if (previous is null && current is null)
        {
            throw new ArgumentException("A device change needs a previous or current snapshot.");
        }

        Kind = kind;
        Previous = previous;
        Current = current;
        ObservedAt = observedAt;
    }

    public AudioDeviceChangeKind Kind { get; }

    public AudioDeviceSnapshot? Previous { get; }

    public AudioDeviceSnapshot? Current { get; }

    public MonotonicTimestamp ObservedAt { get; }
}

public sealed record AudioInputSignal
{
    private AudioInputSignal(
        AudioBlock? block,
        InputUnavailableReason? unavailableReason,
        MonotonicTimestamp observedAt)
    {
        // This is true when both are missing (true == true) or both are present (false == false),
        // so only exactly one of block or reason gets through.
        if ((block is null) == !unavailableReason.HasValue)
        {
            throw new ArgumentException(
                "An input signal must contain either an audio block or an unavailable reason.");
        }

        Block = block;
        UnavailableReason = unavailableReason;
        ObservedAt = observedAt;
    }

    public AudioBlock? Block { get; }

    public InputUnavailableReason? UnavailableReason { get; }

    public MonotonicTimestamp ObservedAt { get; }

    public bool HasAudio => Block is not null;

    public static AudioInputSignal FromBlock(AudioBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // Audio signals take their timestamp from the block's start rather than from when the
        // signal was built.
        return new AudioInputSignal(block, null, block.StartedAt);
    }

    public static AudioInputSignal Unavailable(
        MonotonicTimestamp observedAt,
        InputUnavailableReason reason)
        => new(null, reason, observedAt);
}

public sealed record EvidenceWriteRequest
{
    public EvidenceWriteRequest(
        Monitoring.MonitoringSessionId sessionId,
        Monitoring.NoiseEventId eventId,
        AudioFormat format,
        ImmutableArray<AudioBlock> blocks,
        string fileNameHint)
    {
        ArgumentNullException.ThrowIfNull(format);
        // A default ImmutableArray throws when enumerated, so it is mapped to Empty and then
        // rejected by the empty check below.
        var normalizedBlocks = blocks.IsDefault ? ImmutableArray<AudioBlock>.Empty : blocks;
        if (normalizedBlocks.IsEmpty)
        {
            throw new ArgumentException("Evidence requires at least one PCM block.", nameof(blocks));
        }

        // The first null or mismatched block aborts construction, so a request never mixes
        // formats.
        foreach (var block in normalizedBlocks)
        {
            ArgumentNullException.ThrowIfNull(block, nameof(blocks));
            if (block.Format != format)
            {
                throw new ArgumentException(
                    "Every evidence block must use the requested evidence format.",
                    nameof(blocks));
            }
        }

        SessionId = sessionId;
        EventId = eventId;
        Format = format;
        Blocks = normalizedBlocks;
        // The hint is stored trimmed, and a blank hint throws.
        FileNameHint = Primitives.DomainGuard.Required(fileNameHint, nameof(fileNameHint));
    }

    public Monitoring.MonitoringSessionId SessionId { get; }

    public Monitoring.NoiseEventId EventId { get; }

    public AudioFormat Format { get; }

    public ImmutableArray<AudioBlock> Blocks { get; }

    public string FileNameHint { get; }
}

public interface IClock
{
    DateTimeOffset UtcNow { get; }

    MonotonicTimestamp MonotonicNow { get; }

    /// <summary>
    /// Default interface member: implementations that do not override it report the Unknown epoch.
    /// </summary>
    MonotonicEpochId MonotonicEpoch => MonotonicEpochId.Unknown;
}
