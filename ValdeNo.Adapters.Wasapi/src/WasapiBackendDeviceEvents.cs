using System.Collections.Immutable;
using System.Runtime.InteropServices;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Wasapi;

/// <summary>
/// A copied, replayable WASAPI callback payload. Backends must not retain audio buffers directly.
/// </summary>
public sealed record WasapiCaptureData
{
    /// <summary>
    /// The public path copies the caller's memory, so the record never aliases a buffer the caller
    /// may reuse. Empty memory becomes an empty array and is then rejected.
    /// </summary>
    public WasapiCaptureData(ReadOnlyMemory<byte> pcm)
        : this(CopyToImmutable(pcm))
    {
    }

    private WasapiCaptureData(ImmutableArray<byte> pcm)
    {
        // Rejects both a default array and a zero-length payload, so Pcm always holds at least one
        // byte.
        if (pcm.IsDefaultOrEmpty)
        {
            throw new ArgumentException("A capture callback payload must not be empty.", nameof(pcm));
        }

        Pcm = pcm;
    }

    public ImmutableArray<byte> Pcm { get; }

    // Internal callers transfer ownership of a freshly allocated callback array. Do not expose
    // this to code that may reuse the array; ImmutableArray has no reusable-buffer overload.
    internal static WasapiCaptureData TakeOwnership(byte[] pcm)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        // Wraps the array without copying; the caller must not write to it afterwards or the
        // "immutable" payload changes.
        return new WasapiCaptureData(ImmutableCollectionsMarshal.AsImmutableArray(pcm));
    }

    private static ImmutableArray<byte> CopyToImmutable(ReadOnlyMemory<byte> pcm)
    {
        if (pcm.IsEmpty)
        {
            return ImmutableArray<byte>.Empty;
        }

        return ImmutableCollectionsMarshal.AsImmutableArray(pcm.ToArray());
    }
}

/// <summary>
/// Terminal failure for an active WASAPI capture session. Source/detector work continues after this event.
/// </summary>
public sealed record WasapiCaptureStopped(Exception Exception);

/// <summary>
/// A replayable WASAPI device lifecycle or selection event.
/// </summary>
public sealed record WasapiBackendDeviceChange
{
    public WasapiBackendDeviceChange(
        AudioDeviceChangeKind kind,
        AudioDeviceSnapshot? previous,
        AudioDeviceSnapshot? current)
    {
        // Rejects integer values cast to the enum that match no named member.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown device change kind.");
        }

        // At least one side must be present; either may be null, for example on an add or a
        // removal.
        if (previous is null && current is null)
        {
            throw new ArgumentException("A device change needs a previous or current snapshot.");
        }

        Kind = kind;
        Previous = previous;
        Current = current;
    }

    public AudioDeviceChangeKind Kind { get; }

    public AudioDeviceSnapshot? Previous { get; }

    public AudioDeviceSnapshot? Current { get; }
}
