using System.Collections.ObjectModel;
using ValdeNo.Application.SoundResponse.Rendering;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>
/// Point-in-time concrete endpoint identity frozen before a response gesture enters the runtime.
/// Settings remain unconfirmed intent until the backend proves selection of this exact endpoint.
/// </summary>
public sealed record SoundResponseRuntimeEndpointSnapshot(
    // The full resolver outcome remains bit-for-bit identifiable in observability; execution
    // may use only its separate actual-endpoint projection below.
    SoundResponseEndpointResolution Resolution,
    long EndpointSelectionGeneration,
    string FrozenEndpointSnapshot,
    string? FallbackReason = null)
{
    // Expected endpoint-list/metadata observations advance independently of selection generation.
    public long EndpointObservationGeneration { get; init; }

    public void Validate(SoundResponseActionDefinition action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Generations start at zero; a negative value or a blank frozen snapshot string means the
        // snapshot was never fully captured.
        if (EndpointSelectionGeneration < 0 || EndpointObservationGeneration < 0 || string.IsNullOrWhiteSpace(FrozenEndpointSnapshot))
        {
            throw new ArgumentException("Endpoint snapshot is incomplete.");
        }

        // The resolver outcome is checked against the same action this snapshot will run for, so a
        // snapshot taken for another action is rejected.
        Resolution.ValidateFor(action);
    }
}

/// <summary>Complete endpoint snapshot for all output legs of one trigger gesture.</summary>
public sealed class SoundResponseRuntimeEndpointSetSnapshot
{
    private const int MaximumOutputCount = 8;

    private readonly ReadOnlyCollection<SoundResponseRuntimeEndpointSnapshot> _endpoints;

    public SoundResponseRuntimeEndpointSetSnapshot(
        IEnumerable<SoundResponseRuntimeEndpointSnapshot> endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        // Sorting by requested then resolved identity makes the order canonical, so two sets
        // frozen from the same legs in any input order are built identically.
        var materialized = endpoints
            .Select(endpoint => endpoint ?? throw new ArgumentException("An endpoint set cannot contain null.", nameof(endpoints)))
            .OrderBy(endpoint => endpoint.Resolution.RequestedEndpointIdentity, StringComparer.Ordinal)
            .ThenBy(endpoint => endpoint.Resolution.ResolvedEndpointIdentity, StringComparer.Ordinal)
            .ToArray();
        // The count is checked after materializing, so a lazy sequence is enumerated only once
        // before it is rejected.
        if (materialized.Length > MaximumOutputCount)
        {
            throw new ArgumentOutOfRangeException(nameof(endpoints));
        }

        _endpoints = Array.AsReadOnly(materialized);
    }

    public IReadOnlyList<SoundResponseRuntimeEndpointSnapshot> Endpoints => _endpoints;
    public int Count => _endpoints.Count;
    /// <summary>
    /// An empty set is never resolved, so ToConfirmedSet cannot produce an empty confirmation.
    /// </summary>
    public bool IsResolved => Count > 0 && _endpoints.All(endpoint => endpoint.Resolution.IsResolved);
    /// <summary>True when any output preflight snapshot has a concrete endpoint.</summary>
    public bool HasResolvedEndpoints => _endpoints.Any(endpoint => endpoint.Resolution.IsResolved);

    public void Validate(SoundResponseActionDefinition action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // The constructor already enforces this bound; the check is repeated here so Validate also
        // guards the contract on its own.
        if (Count > MaximumOutputCount)
        {
            throw new InvalidOperationException("The frozen endpoint set exceeded its bounded contract.");
        }

        foreach (var endpoint in _endpoints)
        {
            endpoint.Validate(action);
        }

        var resolved = _endpoints.Select(endpoint => endpoint.Resolution.ResolvedEndpointIdentity).ToArray();
        // Unresolved legs have a null actual identity and are left out, so any number of them may
        // coexist; two resolved legs sharing one device are rejected.
        if (resolved.Where(identity => identity is not null).Distinct(StringComparer.Ordinal).Count() !=
            resolved.Count(identity => identity is not null))
        {
            throw new ArgumentException("A runtime endpoint set cannot resolve two legs to the same actual endpoint.");
        }

        // Multi-output refusal selection and later output leases both identify requested legs
        // by their conservative intent. Distinct requests are therefore mandatory.
        if (Count > 1)
        {
            var requests = _endpoints.Select(endpoint => endpoint.Resolution.RequestedEndpointIdentity).ToArray();
            // A blank request would make two legs look alike once they are compared by intent, so
            // it is rejected as well as duplicates.
            if (requests.Any(string.IsNullOrWhiteSpace) ||
                requests.Distinct(StringComparer.Ordinal).Count() != requests.Length)
            {
                throw new ArgumentException("A multi-output runtime set requires distinct requested endpoint identities.");
            }
        }
    }

    /// <summary>
    /// True only when the action's complete confirmed output set is absent or does not match
    /// these frozen physical leases. The action exposes the typed set also for placeholder
    /// pending actions, so this deliberately checks the delegate payload explicitly.
    /// </summary>
    public bool RequiresPendingConfirmation(SoundResponseActionDefinition action)
    {
        ArgumentNullException.ThrowIfNull(action);
        var confirmed = action.EffectiveConfirmedOutputEndpoints;
        // A missing set or a different leg count means the user never confirmed this exact set, so
        // confirmation is required without comparing entries.
        if (confirmed is null || confirmed.Count != Count)
        {
            return true;
        }

        var matched = new HashSet<string>(StringComparer.Ordinal);
        foreach (var endpoint in _endpoints)
        {
            // Compare the actual resolved endpoint when the frozen snapshot is resolved. Compare
            // the requested identity when the frozen leg is unresolved (for example, a
            // missing/refusal multi-output placeholder). NULL versus NULL fingerprints are valid.
            SoundResponseConfirmedEndpoint? match;
            if (endpoint.Resolution.IsResolved)
            {
                match = confirmed.Endpoints.FirstOrDefault(candidate =>
                    string.Equals(candidate.EndpointIdentity, endpoint.Resolution.ResolvedEndpointIdentity, StringComparison.Ordinal));
                // A resolved leg matches only when both the actual identity and the configuration
                // fingerprint agree ordinally, and a null fingerprint on both sides counts as
                // equal.
                if (match is not null &&
                    string.Equals(match.ConfigurationFingerprint, endpoint.Resolution.ResolvedConfigurationFingerprint, StringComparison.Ordinal) &&
                    matched.Add(match.EndpointIdentity))
                {
                    continue;
                }

                return true;
            }

            match = confirmed.Endpoints.FirstOrDefault(candidate =>
                string.Equals(candidate.EndpointIdentity, endpoint.Resolution.RequestedEndpointIdentity, StringComparison.Ordinal));
            // Unresolved legs match the confirmed entry by requested identity and ignore the
            // fingerprint; adding to matched rejects two legs that claim the same confirmed entry.
            if (match is null || !matched.Add(match.EndpointIdentity))
            {
                return true;
            }
        }

        // Every confirmed entry must be matched exactly once, so an identity confirmed twice
        // leaves a matched count below confirmed.Count and keeps confirmation pending.
        return matched.Count != confirmed.Count;
    }

    public SoundResponseConfirmedEndpointSet ToConfirmedSet()
    {
        // Every leg must have a concrete actual identity, which is what makes the null-forgiving
        // dereference below hold.
        if (!IsResolved)
        {
            throw new InvalidOperationException("An unresolved output set cannot be confirmed.");
        }

        return new SoundResponseConfirmedEndpointSet(_endpoints.Select(endpoint =>
            new SoundResponseConfirmedEndpoint(
                endpoint.Resolution.ResolvedEndpointIdentity!,
                endpoint.Resolution.ResolvedConfigurationFingerprint)));
    }
}

/// <summary>
/// Observes the complete frozen copied source at encoded-sample indices. This is still only
/// a source snapshot model: speaker and GUI readback are supplied by later backend contracts.
/// </summary>
public interface ISoundResponseRuntimeAssetSnapshotProvider
{
    ValueTask<ISoundResponseFrozenAsset> FreezeAsync(
        string assetIdentity,
        CancellationToken cancellationToken = default);

    ValueTask<SoundResponseRandomAssetFreezeResult> FreezeRandomFromLibraryAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Freezes exactly one uniformly random asset from a rule's complete ordered physical candidate
    /// identities. A rule-specific selection remains a subset of its own stable library snapshot.
    /// </summary>
    ValueTask<SoundResponseRandomAssetFreezeResult> FreezeRandomFromCandidatesAsync(
        IReadOnlyList<string> candidateAssetIdentities,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This runtime asset provider does not support per-rule playback libraries.");
}

public sealed record SoundResponseRandomAssetFreezeResult
{
    private SoundResponseRandomAssetFreezeResult(
        SoundResponseRandomAssetFreezeStatus status,
        ISoundResponseFrozenAsset? frozenAsset,
        string? selectedAssetIdentity)
    {
        // An undefined enum value cast from an integer would otherwise fall to the false arm below
        // and give a less specific error.
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        // Frozen requires an asset whose identity equals the selected one; Empty carries nothing;
        // SelectedUnavailable carries only a non-blank identity, and never an asset.
        var isConsistent = status switch
        {
            SoundResponseRandomAssetFreezeStatus.Frozen =>
                frozenAsset is not null &&
                !string.IsNullOrWhiteSpace(frozenAsset.AssetIdentity) &&
                string.Equals(selectedAssetIdentity, frozenAsset.AssetIdentity, StringComparison.Ordinal),
            SoundResponseRandomAssetFreezeStatus.Empty => frozenAsset is null && selectedAssetIdentity is null,
            SoundResponseRandomAssetFreezeStatus.SelectedUnavailable =>
                frozenAsset is null && !string.IsNullOrWhiteSpace(selectedAssetIdentity),
            _ => false
        };
        if (!isConsistent)
        {
            throw new ArgumentException("The random playback-library freeze result is inconsistent.");
        }

        Status = status;
        FrozenAsset = frozenAsset;
        SelectedAssetIdentity = selectedAssetIdentity;
    }

    public SoundResponseRandomAssetFreezeStatus Status { get; }
    public ISoundResponseFrozenAsset? FrozenAsset { get; }
    /// <summary>
    /// Intended random asset when rendering fails. It is never a playable fallback.
    /// </summary>
    public string? SelectedAssetIdentity { get; }

    public static SoundResponseRandomAssetFreezeResult FromFrozen(ISoundResponseFrozenAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // The selected identity is taken from the asset itself, so the identity check in the
        // constructor only rejects a blank asset identity.
        return new(SoundResponseRandomAssetFreezeStatus.Frozen, asset, asset.AssetIdentity);
    }

    public static SoundResponseRandomAssetFreezeResult Empty() =>
        new(SoundResponseRandomAssetFreezeStatus.Empty, null, null);

    /// <summary>Random selection won, but its identity was no longer executable.</summary>
    public static SoundResponseRandomAssetFreezeResult SelectedUnavailable(
        string selectedAssetIdentity) =>
        new(SoundResponseRandomAssetFreezeStatus.SelectedUnavailable, null, selectedAssetIdentity);
}

/// <summary>
/// Resolves the pinned output endpoint while the owner still has a concrete runtime request.
/// Implementations may freeze preferred/default/name semantics; every submission revalidates it.
/// </summary>
public interface ISoundResponseRuntimeEndpointProvider
{
    ValueTask<SoundResponseRuntimeEndpointSnapshot> ResolveAsync(
        SoundResponseActionDefinition action,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns false after default/endpoint/hardware/metadata/configuration/availability drift,
    /// including a missing resolved id. Submission/completion remain separate readiness gates.
    /// </summary>
    ValueTask<bool> IsCurrentAsync(
        SoundResponseRuntimeEndpointSnapshot snapshot,
        CancellationToken cancellationToken = default);

    /// <summary>Freezes one complete gesture output tuple on a shared endpoint observation.</summary>
    async ValueTask<SoundResponseRuntimeEndpointSetSnapshot> ResolveManyAsync(
        SoundResponseActionDefinition action,
        CancellationToken cancellationToken = default) =>
        new([await ResolveAsync(action, cancellationToken).ConfigureAwait(false)]);

    /// <summary>
    /// Complete-set selection freshness. Per-output expected metadata may be omitted
    /// independently under its declared observation policy, but selection cannot be omitted.
    /// </summary>
    async ValueTask<bool> IsCurrentAsync(
        SoundResponseRuntimeEndpointSetSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Each observation is an independent, non-retried queue step. Do not synthesize a
        // direct multi-leg observation: if an adapter lacks a true shared one, fail closed.
        foreach (var endpoint in snapshot.Endpoints)
        {
            // Stops at the first stale leg; later legs are not observed once the set is already
            // known to be stale.
            if (!await IsCurrentAsync(endpoint, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }
        }

        // With no legs the loop proves nothing, so an empty set reports stale rather than current.
        return snapshot.Count != 0;
    }

    /// <summary>
    /// Revalidates selection for a still-current gesture without advancing its user-visible
    /// output-readiness budget. Defaults to ordinary selection freshness for compatibility.
    /// </summary>
    ValueTask<bool> IsSelectionCurrentAsync(
        SoundResponseRuntimeEndpointSetSnapshot snapshot,
        CancellationToken cancellationToken = default) =>
        IsCurrentAsync(snapshot, cancellationToken);
}

public readonly record struct SoundResponseRuntimeSubmitResult(
    // Queue-full handling here is an immediate admission result and deliberately separate
    // from an endpoint-readiness timeout/disappearance/change.
    SoundResponseRuntimeSubmitStatus Status)
{
    /// <summary>
    /// Every status other than Accepted, including a full queue, counts as not accepted.
    /// </summary>
    public bool WasAccepted => Status == SoundResponseRuntimeSubmitStatus.Accepted;
}
