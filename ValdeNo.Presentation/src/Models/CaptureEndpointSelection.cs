using System.Collections.Immutable;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;

namespace ValdeNo.Presentation.Models;

/// <summary>
/// Immutable endpoint choice for one capture route. A null device means the
/// route follows the Windows default recording device.
/// </summary>
public sealed record CaptureEndpointSelection
{
    /// <summary>
    /// The constructor is private so that every value comes from the two factories, which keeps a
    /// named route from ever holding a null device.
    /// </summary>
    private CaptureEndpointSelection(AudioDeviceSnapshot? selectedDevice)
    {
        SelectedDevice = selectedDevice;
    }

    public AudioDeviceSnapshot? SelectedDevice { get; }
    public bool FollowsSystemDefault => SelectedDevice is null;

    public string RequestedDeviceText => FollowsSystemDefault
        ? "跟随 Windows 默认录音设备"
        : SelectedDevice!.DisplayName;

    public static CaptureEndpointSelection FollowSystemDefault() => new((AudioDeviceSnapshot?)null);

    public static CaptureEndpointSelection ForEndpoint(AudioDeviceSnapshot selectedDevice)
    {
        ArgumentNullException.ThrowIfNull(selectedDevice);
        return new CaptureEndpointSelection(selectedDevice);
    }

    public CaptureEndpointSelectionSet ToSelectionSet() => CaptureEndpointSelectionSet.FromLegacy(this);

    /// <summary>
    /// Route identity is the endpoint id, not the friendly display name. The
    /// default marker is a permanent target, even when it currently resolves
    /// to the same physical endpoint as one of the named selections.
    /// </summary>
    public bool TargetsSameRouteAs(CaptureEndpointSelection other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (FollowsSystemDefault || other.FollowsSystemDefault)
            return FollowsSystemDefault == other.FollowsSystemDefault;

        // Ordinal comparison of endpoint ids: two devices that share a display name but have
        // different ids are different routes.
        return string.Equals(
            SelectedDevice!.EndpointId,
            other.SelectedDevice!.EndpointId,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// A named route rejects data from any other device; the default route
    /// accepts whichever device Windows currently supplies.
    /// </summary>
    public bool TargetsOpenedDevice(AudioDeviceSnapshot openedDevice)
    {
        ArgumentNullException.ThrowIfNull(openedDevice);
        return FollowsSystemDefault ||
               string.Equals(SelectedDevice!.EndpointId, openedDevice.EndpointId,
                   StringComparison.Ordinal);
    }
}

/// <summary>
/// Immutable set of capture routes: either the Windows default recording
/// device or up to <see cref="MaxExplicitEndpoints"/> distinct endpoints, one
/// of which is primary.
/// </summary>
public sealed class CaptureEndpointSelectionSet : IEquatable<CaptureEndpointSelectionSet>
{
    public const int MaxExplicitEndpoints = 8;
    private static readonly ImmutableArray<AudioDeviceSnapshot> EmptyDevices =
        ImmutableArray<AudioDeviceSnapshot>.Empty;

    private CaptureEndpointSelectionSet(
        bool followsSystemDefault,
        ImmutableArray<AudioDeviceSnapshot> selectedDevices,
        string? primaryEndpointIdentity)
    {
        FollowsSystemDefault = followsSystemDefault;
        SelectedDevices = selectedDevices;
        PrimaryEndpointIdentity = primaryEndpointIdentity;
    }

    public bool FollowsSystemDefault { get; }
    public ImmutableArray<AudioDeviceSnapshot> SelectedDevices { get; }
    public string? PrimaryEndpointIdentity { get; }

    /// <summary>
    /// First never throws here, because ForEndpoints only accepts a primary that is one of the
    /// selected endpoint ids.
    /// </summary>
    public AudioDeviceSnapshot? PrimaryDevice => PrimaryEndpointIdentity is null
        ? null
        : SelectedDevices.First(device => string.Equals(device.EndpointId,
            PrimaryEndpointIdentity, StringComparison.Ordinal));

    /// <summary>
    /// The default marker counts as one route even though SelectedDevices is empty.
    /// </summary>
    public int Count => FollowsSystemDefault ? 1 : SelectedDevices.Length;

    /// <summary>
    /// With several devices the text names the primary and the total, e.g. three devices with
    /// primary "A" give "A 等 3 个录音设备".
    /// </summary>
    public string RequestedDeviceText => FollowsSystemDefault
        ? "跟随 Windows 默认录音设备"
        : SelectedDevices.Length == 1
            ? SelectedDevices[0].DisplayName
            : $"{PrimaryDevice!.DisplayName} 等 {SelectedDevices.Length} 个录音设备";

    public static CaptureEndpointSelectionSet FollowSystemDefault() =>
        new(true, EmptyDevices, null);

    public static CaptureEndpointSelectionSet ForEndpoints(
        IEnumerable<AudioDeviceSnapshot> devices,
        string? primaryEndpointIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var identities = new HashSet<string>(StringComparer.Ordinal);
        ImmutableArray<AudioDeviceSnapshot>.Builder builder =
            ImmutableArray.CreateBuilder<AudioDeviceSnapshot>();
        foreach (AudioDeviceSnapshot device in devices)
        {
            ArgumentNullException.ThrowIfNull(device, nameof(devices));
            // Duplicate endpoint ids are dropped silently and the first occurrence is kept, so its
            // position and display name win.
            if (!identities.Add(device.EndpointId))
                continue;
            builder.Add(device);
            // The cap is checked after de-duplication, so a list with repeats only fails when it
            // holds more than eight distinct ids.
            if (builder.Count > MaxExplicitEndpoints)
                throw new ArgumentOutOfRangeException(nameof(devices),
                    $"At most {MaxExplicitEndpoints} capture endpoints may be selected.");
        }

        // An empty explicit set is rejected; callers must use FollowSystemDefault for the default
        // route.
        if (builder.Count == 0)
            throw new ArgumentException(
                "Explicit capture routing requires at least one endpoint.", nameof(devices));
        // A blank or whitespace primary falls back to the first distinct device; any other value
        // is trimmed before the membership check, so " id " matches "id".
        string primary = string.IsNullOrWhiteSpace(primaryEndpointIdentity)
            ? builder[0].EndpointId
            : primaryEndpointIdentity.Trim();
        if (!identities.Contains(primary))
            throw new ArgumentException(
                "The primary capture endpoint must belong to the explicit selection.",
                nameof(primaryEndpointIdentity));
        return new CaptureEndpointSelectionSet(false, builder.ToImmutable(), primary);
    }

    public static CaptureEndpointSelectionSet FromLegacy(CaptureEndpointSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // A single named route becomes a one-device set whose primary is that device.
        return selection.FollowsSystemDefault
            ? FollowSystemDefault()
            : ForEndpoints([selection.SelectedDevice!], selection.SelectedDevice!.EndpointId);
    }

    public bool ContainsEndpoint(string endpointIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        // The default set contains no explicit endpoint, even when Windows currently resolves to
        // the id being asked about.
        return !FollowsSystemDefault &&
               SelectedDevices.Any(device => string.Equals(device.EndpointId,
                   endpointIdentity, StringComparison.Ordinal));
    }

    public bool TargetsOpenedDevice(AudioDeviceSnapshot openedDevice)
    {
        ArgumentNullException.ThrowIfNull(openedDevice);
        return FollowsSystemDefault || ContainsEndpoint(openedDevice.EndpointId);
    }

    /// <summary>Duplicate-route detection intentionally ignores the current
    /// primary endpoint choice.</summary>
    public bool TargetsSameRoutesAs(CaptureEndpointSelectionSet other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (FollowsSystemDefault || other.FollowsSystemDefault)
            return FollowsSystemDefault == other.FollowsSystemDefault;
        // Both sets hold distinct ids, so equal length plus one-way containment means the same ids
        // in any order.
        return SelectedDevices.Length == other.SelectedDevices.Length &&
               SelectedDevices.All(device => other.ContainsEndpoint(device.EndpointId));
    }

    /// <summary>Primary affects reporting, not the opened route set. Keeping
    /// route identity and primary together makes the public value immutable:
    /// a different primary is a new selection value.</summary>
    public bool TargetsSameConfigurationAs(CaptureEndpointSelectionSet other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return TargetsSameRoutesAs(other) &&
               string.Equals(PrimaryEndpointIdentity, other.PrimaryEndpointIdentity,
                   StringComparison.Ordinal);
    }

    /// <summary>Expands the set into one route per selected endpoint. The
    /// default marker expands to its single default route.</summary>
    public ImmutableArray<CaptureEndpointSelection> ExpandRoutes() => FollowsSystemDefault
        ? [CaptureEndpointSelection.FollowSystemDefault()]
        : SelectedDevices.Select(CaptureEndpointSelection.ForEndpoint).ToImmutableArray();

    /// <summary>
    /// Equality covers routes and primary but not order or display names, so sets listing the same
    /// ids in a different order are equal.
    /// </summary>
    public bool Equals(CaptureEndpointSelectionSet? other) =>
        other is not null && TargetsSameConfigurationAs(other);

    public override bool Equals(object? obj) => Equals(obj as CaptureEndpointSelectionSet);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(FollowsSystemDefault);
        // The primary is hashed along with the ids, matching Equals, which also compares the
        // primary.
        hash.Add(PrimaryEndpointIdentity, StringComparer.Ordinal);
        if (!FollowsSystemDefault)
        {
            // Ids are sorted before hashing so the hash ignores selection order, as Equals does.
            foreach (string identity in SelectedDevices.Select(device => device.EndpointId)
                         .OrderBy(identity => identity, StringComparer.Ordinal))
                hash.Add(identity, StringComparer.Ordinal);
        }
        return hash.ToHashCode();
    }
}
