/*
 * Describes a captured playback device: its identity, kind, mix format and whether it is the
 * Windows default. The constructor rejects an undefined kind or a null mix format before storing
 * anything. Identifiers, name and observation time are set through the same DomainGuard calls that
 * the capture-side snapshot uses. Unlike that snapshot, it has no gain, processing settings or
 * fingerprint.
 */
using ValdeNo.Core.Audio;
using ValdeNo.Core.Primitives;

namespace ValdeNo.Core.Devices;

public sealed record RenderDeviceSnapshot
{
    public RenderDeviceSnapshot(
        string endpointId,
        string? containerId,
        string? hardwareId,
        string displayName,
        AudioDeviceKind kind,
        AudioFormat mixFormat,
        bool isWindowsDefault,
        DateTimeOffset observedAtUtc)
    {
        // Enum.IsDefined rejects a kind cast from an integer that names no member.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown render-device kind.");
        }
        ArgumentNullException.ThrowIfNull(mixFormat);

        EndpointId = DomainGuard.Required(endpointId, nameof(endpointId));
        ContainerId = DomainGuard.Optional(containerId);
        HardwareId = DomainGuard.Optional(hardwareId);
        DisplayName = DomainGuard.Required(displayName, nameof(displayName));
        Kind = kind;
        MixFormat = mixFormat;
        IsWindowsDefault = isWindowsDefault;
        ObservedAtUtc = DomainGuard.Utc(observedAtUtc, nameof(observedAtUtc));
    }

    public string EndpointId { get; }

    public string? ContainerId { get; }

    public string? HardwareId { get; }

    public string DisplayName { get; }

    public AudioDeviceKind Kind { get; }

    public AudioFormat MixFormat { get; }

    public bool IsWindowsDefault { get; }

    public DateTimeOffset ObservedAtUtc { get; }
}
