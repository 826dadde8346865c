using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Defines the playback-device configuration boundary used by the SoundResponse Home ViewModel.
/// </summary>
public interface ISoundResponseOutputDeviceConfigurationPort
{
    /// <summary>Occurs when the saved output target or recovery state may have changed.</summary>
    event EventHandler? TopologyChanged;

    /// <summary>Captures the current complete physical endpoint topology without changing runtime routing.</summary>
    ValueTask<SoundResponseOutputDeviceCatalogResult> RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>Confirms and saves a stable endpoint identity as the long-lived global playback target.</summary>
    ValueTask<SoundResponseConfirmedEndpoint> SelectGlobalEndpointAsync(
        string endpointIdentity,
        CancellationToken cancellationToken = default);

    /// <summary>Clears the long-lived target and returns future playback to Windows default endpoint tracking.</summary>
    ValueTask ClearGlobalEndpointAsync(CancellationToken cancellationToken = default);

    /// <summary>Confirms a complete non-empty set of stable endpoint identities as the global playback target.</summary>
    async ValueTask<SoundResponseConfirmedEndpointSet> SelectGlobalEndpointsAsync(
        IReadOnlyCollection<string> endpointIdentities,
        CancellationToken cancellationToken = default)
    {
        // A null collection fails here, before any endpoint is confirmed or saved.
        ArgumentNullException.ThrowIfNull(endpointIdentities);
        // This default body only handles exactly one identity; an empty set and a set of two or
        // more both throw, so implementations that support several endpoints must override it.
        if (endpointIdentities.Count != 1)
        {
            throw new NotSupportedException("The output configuration port does not support multiple playback endpoints.");
        }

        // Single cannot throw here because the count check above guarantees exactly one element;
        // the identity is confirmed through the single-endpoint method, so it is also saved as the
        // global target.
        var endpoint = await SelectGlobalEndpointAsync(endpointIdentities.Single(), cancellationToken).ConfigureAwait(false);
        // The single confirmed endpoint is wrapped so callers always receive a set, whether or not
        // the port supports multiple endpoints.
        return SoundResponseConfirmedEndpointSet.FromSingle(endpoint);
    }

    /// <summary>Saves the default application volume and returns the confirmed value.</summary>
    ValueTask<double> SaveDefaultApplicationVolumeAsync(
        double volume,
        CancellationToken cancellationToken = default);

    /// <summary>Confirms a rule action against the current complete topology before a caller saves it.</summary>
    ValueTask<SoundResponseOutputConfirmationResult> ConfirmRuleOutputAsync(
        SoundResponseActionDefinition action,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies an already saved volume selected by another workflow to live playback without
    /// saving any additional configuration again.
    /// </summary>
    /// <param name="volume">The saved normalized volume, which can differ between default and rule sources.</param>
    void ApplyLiveApplicationVolume(double volume)
    {
    }
}

/// <summary>Exposes one source-specific sound class without rereading settings from the detector.</summary>
/// <param name="SourceClassIndex">The zero-based trained class index.</param>
/// <param name="SourceLabel">The stable English source label.</param>
/// <param name="ChineseLabel">The built-in Chinese display label for the source.</param>
public sealed record SoundResponseRawClassOption(
    int SourceClassIndex,
    string SourceLabel,
    string ChineseLabel)
{
    /// <summary>Gets the localized primary text shown in the dedicated popup.</summary>
    public string DisplayText => $"#{SourceClassIndex}  {ChineseLabel} ({SourceLabel})";
}
