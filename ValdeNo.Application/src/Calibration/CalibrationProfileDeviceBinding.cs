/*
 * Records which audio endpoint a calibration profile was measured on, built from an
 * AudioDeviceSnapshot, and later tests whether another snapshot is the same device. Required
 * identifiers must be non-blank and are trimmed. Optional identifiers become null when they are
 * blank.
 */
using ValdeNo.Core.Devices;

namespace ValdeNo.Application.Calibration;

public sealed record CalibrationProfileDeviceBinding
{
    public CalibrationProfileDeviceBinding(
        DeviceChainFingerprint deviceChainFingerprint,
        string endpointId,
        string? containerId,
        string? hardwareId,
        string displayName)
    {
        ArgumentNullException.ThrowIfNull(deviceChainFingerprint);
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

        DeviceChainFingerprint = deviceChainFingerprint;
        EndpointId = endpointId.Trim();
        ContainerId = TrimOptional(containerId);
        HardwareId = TrimOptional(hardwareId);
        DisplayName = displayName.Trim();
    }

    public DeviceChainFingerprint DeviceChainFingerprint { get; }

    public string EndpointId { get; }

    public string? ContainerId { get; }

    public string? HardwareId { get; }

    public string DisplayName { get; }

    public static CalibrationProfileDeviceBinding From(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);

        return new CalibrationProfileDeviceBinding(
            device.Fingerprint,
            device.EndpointId,
            device.ContainerId,
            device.HardwareId,
            device.DisplayName);
    }

    public bool RefersToSameDevice(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // A match on any one identifier is enough: the endpoint, or the container if this binding
        // has one, or the hardware if it has one, because && binds tighter than ||. For example, a
        // new endpoint id with the same container id still returns true. The fingerprint is never
        // compared.
        return string.Equals(EndpointId, device.EndpointId, StringComparison.Ordinal) ||
            ContainerId is not null &&
            string.Equals(ContainerId, device.ContainerId, StringComparison.Ordinal) ||
            HardwareId is not null &&
            string.Equals(HardwareId, device.HardwareId, StringComparison.Ordinal);
    }

    private static string? TrimOptional(string? value) => string.IsNullOrWhiteSpace(value)
        ? null
        : value.Trim();
}
