using System.Text.Json;
using ValdeNo.Core.Devices;
using ValdeNo.Presentation.Settings;

namespace ValdeNo.Presentation.Models;

/// <summary>
/// Only Loaded can carry an explicit selection. Every other status comes with FollowsSystemDefault
/// true and no ids.
/// </summary>
public enum CaptureEndpointSettingsLoadStatus
{
    NotFound,
    Loaded,
    /// <summary>The file is corrupt or of an unsupported version.</summary>
    Invalid,
    /// <summary>The file exists but could not be read.</summary>
    Unavailable
}

/// <summary>
/// The saved endpoint choice as endpoint ids; <see cref="Resolve"/> maps it onto the devices
/// present now.
/// </summary>
public sealed record CaptureEndpointSettingsLoadResult(
    CaptureEndpointSettingsLoadStatus Status,
    bool FollowsSystemDefault,
    IReadOnlyList<string> EndpointIds,
    string? PrimaryEndpointId,
    string? Detail)
{
    /// <summary>
    /// Keeps the saved endpoints that are available, in saved order, with the saved primary when it
    /// is among them; falls back to the system default when nothing saved applies.
    /// </summary>
    public CaptureEndpointSelectionSet Resolve(IEnumerable<AudioDeviceSnapshot> availableDevices)
    {
        ArgumentNullException.ThrowIfNull(availableDevices);
        // A failed or missing load, or a saved choice of the default, resolves to following the
        // system default.
        if (Status != CaptureEndpointSettingsLoadStatus.Loaded || FollowsSystemDefault)
        {
            return CaptureEndpointSelectionSet.FollowSystemDefault();
        }

        var available = availableDevices.ToArray();
        // Each saved id is looked up among present devices, ids with no present device drop out,
        // and the cap applies after that. For example, saved [A, B, C] with B absent gives [A, C].
        var matched = EndpointIds
            .Select(id => available.FirstOrDefault(device => string.Equals(device.EndpointId, id, StringComparison.Ordinal)))
            .OfType<AudioDeviceSnapshot>()
            .Take(CaptureEndpointSelectionSet.MaxExplicitEndpoints)
            .ToArray();
        // When none of the saved devices is present, fall back to the default rather than return
        // an empty explicit set.
        if (matched.Length == 0)
        {
            return CaptureEndpointSelectionSet.FollowSystemDefault();
        }

        // The saved primary is kept only if it is among the matched devices. Otherwise null is
        // passed on.
        var primary = matched.Any(device => string.Equals(device.EndpointId, PrimaryEndpointId, StringComparison.Ordinal))
            ? PrimaryEndpointId
            : null;
        return CaptureEndpointSelectionSet.ForEndpoints(matched, primary);
    }
}

/// <summary>Keeps the applied capture endpoint selection in a JSON file in the data folder.</summary>
public sealed class CaptureEndpointSettingsStore
{
    public const int SettingsSchemaVersion = 1;
    /// <summary>
    /// Serializes Load and Save within this instance only. Another instance on the same path is not
    /// covered.
    /// </summary>
    private readonly object _gate = new();

    public CaptureEndpointSettingsStore(string settingsPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsPath);
        // Stored as a full path, so later changes to the current directory do not move the file.
        SettingsPath = Path.GetFullPath(settingsPath);
    }

    public string SettingsPath { get; }

    public CaptureEndpointSettingsLoadResult Load()
    {
        lock (_gate)
        {
            string? text;
            try
            {
                text = JsonSettingsFile.TryReadText(SettingsPath);
            }
            catch (Exception exception) when (JsonSettingsFile.IsFileSystemFailure(exception))
            {
                // Only exceptions that IsFileSystemFailure accepts become Unavailable. Any other
                // exception propagates to the caller.
                return Failed(
                    CaptureEndpointSettingsLoadStatus.Unavailable,
                    "无法读取已保存的收音设备选择（" + exception.Message + "）。");
            }

            if (text is null)
            {
                return new CaptureEndpointSettingsLoadResult(CaptureEndpointSettingsLoadStatus.NotFound, true, [], null, null);
            }

            try
            {
                var document = JsonSerializer.Deserialize<CaptureEndpointSettingsDocument>(text, JsonSettingsFile.Options);
                // A different schema version is reported as Invalid, not migrated. A null id list
                // is Invalid even when the document follows the default.
                if (document is null || document.SchemaVersion != SettingsSchemaVersion || document.EndpointIds is null)
                {
                    return Failed(CaptureEndpointSettingsLoadStatus.Invalid, "已保存的收音设备选择已损坏或版本不受支持。");
                }

                var ids = document.EndpointIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
                // For an explicit choice, any blank or duplicate id makes the whole file Invalid,
                // because the cleaned count then differs from the stored count. For example, [A,
                // A] gives one id against two stored.
                if (!document.FollowsSystemDefault &&
                    (ids.Length == 0 || ids.Length != document.EndpointIds.Count || ids.Length > CaptureEndpointSelectionSet.MaxExplicitEndpoints))
                {
                    return Failed(CaptureEndpointSettingsLoadStatus.Invalid, "已保存的收音设备选择无效。");
                }

                // A document that follows the default drops any stored ids and primary. The
                // primary is not checked against the id list here. Resolve does that.
                return new CaptureEndpointSettingsLoadResult(
                    CaptureEndpointSettingsLoadStatus.Loaded,
                    document.FollowsSystemDefault,
                    document.FollowsSystemDefault ? [] : ids,
                    document.FollowsSystemDefault ? null : document.PrimaryEndpointId,
                    null);
            }
            catch (JsonException)
            {
                return Failed(CaptureEndpointSettingsLoadStatus.Invalid, "已保存的收音设备选择已损坏。");
            }
        }
    }

    public void Save(CaptureEndpointSelectionSet selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        lock (_gate)
        {
            // Load accepts an explicit selection only with 1 to MaxExplicitEndpoints distinct,
            // non-blank ids, so an explicit selection written here must meet that to read back as
            // Loaded.
            JsonSettingsFile.Write(
                SettingsPath,
                new CaptureEndpointSettingsDocument(
                    SettingsSchemaVersion,
                    selection.FollowsSystemDefault,
                    selection.SelectedDevices.Select(device => device.EndpointId).ToArray(),
                    selection.PrimaryEndpointIdentity));
        }
    }

    /// <summary>
    /// Failures carry FollowsSystemDefault true and no ids, so Resolve on a failed load falls back
    /// to the default.
    /// </summary>
    private static CaptureEndpointSettingsLoadResult Failed(CaptureEndpointSettingsLoadStatus status, string detail) =>
        new(status, true, [], null, detail);

    /// <summary>
    /// Property names are the JSON keys, subject to JsonSettingsFile.Options, so renaming a
    /// property changes which keys are written and read.
    /// </summary>
    private sealed record CaptureEndpointSettingsDocument(
        int SchemaVersion,
        bool FollowsSystemDefault,
        IReadOnlyList<string> EndpointIds,
        string? PrimaryEndpointId);
}
