using System.Threading;
using ValdeNo.Adapters.Wasapi.SoundResponse;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Rendering;
using ValdeNo.Application.SoundResponse.Runtime;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>
/// Composition-owned parent argument for the autonomous endpoint runtime and
/// private playback endpoint boundary.
///
/// <para>This object deliberately exists below application orchestration and
/// above the concrete Windows adapters. It is the seam through which the
/// application collaborator can wire resolver, predictable asset store routing,
/// render-source factory, one shared render broker and explicit one-way endpoint
/// authority without reaching into adapters from the automatic runtime.</para>
/// </summary>
public sealed partial class WasapiSoundResponseRuntimeAdapterBundle : IAsyncDisposable
{
    private readonly WasapiSoundResponseRenderBroker _broker;
    /// <summary>
    /// Held as an int so ownership can be cleared atomically with Interlocked; 1 means this bundle
    /// disposes the broker, 0 means it does not.
    /// </summary>
    private int _ownsBroker;
    private Task? _disposeTask;
    private readonly object _disposeGate = new();

    public WasapiSoundResponseRuntimeAdapterBundle(
        ISoundResponseAssetRevisionSnapshotProvider assetRevisions,
        ValdeNo.Application.SoundResponseAssets.ISoundResponseAssetStore assetStore,
        WasapiSoundResponseRenderBroker broker,
        bool ownsBroker = true)
    {
        ArgumentNullException.ThrowIfNull(assetRevisions);
        ArgumentNullException.ThrowIfNull(assetStore);
        _broker = broker ?? throw new ArgumentNullException(nameof(broker));
        _ownsBroker = ownsBroker ? 1 : 0;

        // The resolver, asset snapshots, endpoint authority and render broker all share the one
        // broker and resolver created here, so every consumer sees the same audio output.
        AssetResolver = new(assetRevisions);
        Assets = new WasapiSoundResponseRuntimeAssetSnapshotProvider(AssetResolver, assetStore);
        RenderSources = new WasapiSoundResponseRenderSourceFactory();
        // The same broker instance serves as both endpoint authority and render broker.
        EndpointAuthority = _broker;
        RenderBroker = _broker;
    }

    public PersistedWasapiSoundResponseAssetResolver AssetResolver { get; }
    public ISoundResponseRuntimeAssetSnapshotProvider Assets { get; }
    public ISoundResponseRenderSourceFactory RenderSources { get; }
    public ISoundResponseRuntimeEndpointProvider EndpointAuthority { get; }
    public ISoundResponseRenderBroker RenderBroker { get; }
    public WasapiSoundResponseRenderBroker SharedRenderBroker => _broker;

    /// <summary>
    /// Transfers broker lifetime ownership to the autonomous runtime host while
    /// the composition root retains a typed diagnostic/proof reference. This
    /// deliberately makes bundle disposal a no-op so ordered broker shutdown
    /// cannot be challenged by a second owner.
    /// </summary>
    public void RelinquishRenderBrokerOwnership()
        => Interlocked.Exchange(ref _ownsBroker, 0);

    public long GlobalStopGeneration => _broker.GlobalStopGeneration;

    /// <summary>
    /// Never assigned by the constructor shown, so it stays null even for bundles made through
    /// CreateForDataRoot.
    /// </summary>
    public WindowsSoundResponseAssetStoreOwner? AssetStoreOwner { get; }

    public static WasapiSoundResponseRuntimeAdapterBundle CreateForDataRoot(
        ISoundResponseAssetRevisionSnapshotProvider assetRevisions,
        string dataRoot)
        => CreateForDataRoot(assetRevisions, dataRoot, new WasapiSoundResponseRenderBroker());

    public static WasapiSoundResponseRuntimeAdapterBundle CreateForDataRoot(
        ISoundResponseAssetRevisionSnapshotProvider assetRevisions,
        string dataRoot,
        WasapiSoundResponseRenderBroker broker)
        => CreateForDataRoot(assetRevisions, dataRoot, broker, ownsBroker: true);

    public static WasapiSoundResponseRuntimeAdapterBundle CreateForDataRoot(
        ISoundResponseAssetRevisionSnapshotProvider assetRevisions,
        string dataRoot,
        WasapiSoundResponseRenderBroker broker,
        bool ownsBroker)
    {
        ArgumentNullException.ThrowIfNull(assetRevisions);
        ArgumentNullException.ThrowIfNull(broker);
        var store = new WindowsSoundResponseAssetStoreOwner(dataRoot);
        return new(assetRevisions, store.Store, broker, ownsBroker);
    }

    /// <summary>
    /// Every call returns the same task, so repeated or concurrent disposal waits on one shutdown
    /// instead of starting another.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_disposeGate)
            return new(_disposeTask ??= DisposeBrokerAsync());
    }

    private async Task DisposeBrokerAsync()
    {
        // Exchanging to 0 means the broker is disposed at most once, and not at all once ownership
        // was relinquished or never held.
        if (Interlocked.Exchange(ref _ownsBroker, 0) == 0)
            return;
        await _broker.DisposeAsync().ConfigureAwait(false);
    }
}
