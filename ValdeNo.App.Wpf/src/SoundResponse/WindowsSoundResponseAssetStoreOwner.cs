using System.IO;
using ValdeNo.Adapters.Wasapi.SoundResponse;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// Single WPF composition owner for the bounded managed sound-response asset
/// store. Both the persisted resolver and the private playback owner must use
/// <see cref="Store"/> rather than constructing independent store instances.
/// </summary>
public sealed class WindowsSoundResponseAssetStoreOwner
{
    public const string ManagedAssetDirectoryName = "sound-response-assets";

    /// <summary>
    /// The store is built from the raw combined path while the exposed roots are normalized to full
    /// paths; both point at the same folder under the data root.
    /// </summary>
    public WindowsSoundResponseAssetStoreOwner(string dataRoot)
    {
        // A null, empty or whitespace data root would place the store relative to the working
        // directory, so it is rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        var managedRoot = Path.Combine(dataRoot, ManagedAssetDirectoryName);
        Store = new WindowsSoundResponseAssetStore(managedRoot);
        DataRoot = Path.GetFullPath(dataRoot);
        ManagedRoot = Path.GetFullPath(managedRoot);
    }

    public string DataRoot { get; }
    public string ManagedRoot { get; }
    public WindowsSoundResponseAssetStore Store { get; }
}
