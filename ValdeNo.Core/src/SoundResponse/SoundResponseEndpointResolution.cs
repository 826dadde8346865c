/*
 * Describes the output endpoints confirmed for a sound response action and how an endpoint choice
 * is resolved for playback auditing. Each confirmed endpoint must carry a non-blank identity and
 * configuration fingerprint. The set sorts endpoints by identity with ordinal comparison, rejects
 * nulls and duplicates, and holds one to eight entries, so equal members give equal sets. A
 * resolution records the selection mode, the requested and resolved endpoint, and the fallback
 * policy, and it is checked against an action's allowed fallbacks.
 */
namespace ValdeNo.Core.SoundResponse;

/// <summary>Represents one concrete endpoint already confirmed for an action. Proposal-time resolutions are excluded.</summary>
public sealed record SoundResponseConfirmedEndpoint(string EndpointIdentity, string ConfigurationFingerprint)
{
    public void Validate()
    {
        // Whitespace-only values count as missing, so a fingerprint of "  " is rejected just like
        // null.
        if (string.IsNullOrWhiteSpace(EndpointIdentity) || string.IsNullOrWhiteSpace(ConfigurationFingerprint))
            throw new ArgumentException("A confirmed endpoint requires both the actual endpoint identity and configuration fingerprint.");
    }
}

public sealed class SoundResponseConfirmedEndpointSet : IEquatable<SoundResponseConfirmedEndpointSet>
{
    public const int MaximumEndpoints = 8;
    private readonly IReadOnlyList<SoundResponseConfirmedEndpoint> _endpoints;

    public SoundResponseConfirmedEndpointSet(IEnumerable<SoundResponseConfirmedEndpoint> endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        // The null check runs lazily inside the sort, so a null entry throws before the count
        // check is reached.
        var ordered = endpoints.Select(endpoint => endpoint ?? throw new ArgumentException("A confirmed endpoint set cannot contain null.", nameof(endpoints)))
            .OrderBy(endpoint => endpoint.EndpointIdentity, StringComparer.Ordinal)
            .ToArray();
        // An empty input throws here, and so does a ninth endpoint, since MaximumEndpoints is 8.
        if (ordered.Length is < 1 or > MaximumEndpoints)
            throw new ArgumentOutOfRangeException(nameof(endpoints), $"A confirmed endpoint set requires 1 to {MaximumEndpoints} endpoints.");
        foreach (var endpoint in ordered) endpoint.Validate();
        // Ordinal distinctness is case-sensitive: "A" and "a" are both allowed, but two "A"
        // entries give one distinct value against a length of 2 and throw.
        if (ordered.Select(endpoint => endpoint.EndpointIdentity).Distinct(StringComparer.Ordinal).Count() != ordered.Length)
            throw new ArgumentException("A confirmed endpoint set cannot contain duplicate endpoint identities.", nameof(endpoints));
        // The sorted array is wrapped read-only, so the order and uniqueness set up above cannot
        // be changed through Endpoints.
        _endpoints = Array.AsReadOnly(ordered);
    }

    public IReadOnlyList<SoundResponseConfirmedEndpoint> Endpoints => _endpoints;
    public int Count => _endpoints.Count;

    public void Validate()
    {
        // Re-checks the same size, per-endpoint, ordering and uniqueness rules that the
        // constructor enforces, without changing the list.
        if (_endpoints.Count is < 1 or > MaximumEndpoints) throw new ArgumentOutOfRangeException(nameof(Endpoints));
        foreach (var endpoint in _endpoints) endpoint.Validate();
        // The list must match its own ordinal sort by identity exactly, so any other order fails
        // even when there are no duplicates.
        if (!_endpoints.SequenceEqual(_endpoints.OrderBy(endpoint => endpoint.EndpointIdentity, StringComparer.Ordinal))
            || _endpoints.Select(endpoint => endpoint.EndpointIdentity).Distinct(StringComparer.Ordinal).Count() != _endpoints.Count)
            throw new ArgumentException("Confirmed endpoints must remain distinct and canonically ordered.");
    }

    /// <summary>Sequence equality is intentional; the constructor canonicalizes both sides.</summary>
    public bool Equals(SoundResponseConfirmedEndpointSet? other) => other is not null && _endpoints.SequenceEqual(other._endpoints);
    public override bool Equals(object? obj) => obj is SoundResponseConfirmedEndpointSet other && Equals(other);
    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Endpoints are added in canonical order and compared by record value, so sets that are
        // equal by Equals also get the same hash.
        foreach (var endpoint in _endpoints) hash.Add(endpoint);
        return hash.ToHashCode();
    }

    /// <summary>Creates the single-endpoint case.</summary>
    public static SoundResponseConfirmedEndpointSet FromSingle(SoundResponseConfirmedEndpoint endpoint)
        => new([endpoint]);
}

/// <summary>Captures the output-selection policy and frozen concrete endpoint for playback auditing.</summary>
public sealed record SoundResponseEndpointResolution(
    SoundResponseOutputEndpointSelectionMode SelectionMode,
    string? RequestedEndpointIdentity,
    string? ResolvedEndpointIdentity,
    string? ResolvedConfigurationFingerprint,
    SoundResponseEndpointFallbackPolicy FallbackPolicy = SoundResponseEndpointFallbackPolicy.None)
{
    /// <summary>
    /// Indicates whether this resolution contains a frozen concrete endpoint.
    /// </summary>
    public bool IsResolved =>
        !string.IsNullOrWhiteSpace(ResolvedEndpointIdentity) &&
        !string.IsNullOrWhiteSpace(ResolvedConfigurationFingerprint);

    /// <summary>
    /// Determines whether this proposal-time resolution still requires user confirmation.
    /// </summary>
    public bool RequiresPendingConfirmation(SoundResponseConfirmedEndpoint? previousConfirmation)
        => !IsResolved || previousConfirmation is null ||
           !string.Equals(previousConfirmation.EndpointIdentity, ResolvedEndpointIdentity, StringComparison.Ordinal) ||
           !string.Equals(previousConfirmation.ConfigurationFingerprint, ResolvedConfigurationFingerprint, StringComparison.Ordinal);

    /// <summary>
    /// Validates the resolution fields against the given action.
    /// </summary>
    public void ValidateFor(SoundResponseActionDefinition action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Enum.IsDefined rejects integers cast to either enum that match no declared member.
        if (!Enum.IsDefined(SelectionMode) || !Enum.IsDefined(FallbackPolicy))
            throw new InvalidOperationException("Endpoint resolution contains an unknown selection or fallback mode.");
        // Only SpecificEndpoint needs a requested identity, and the resolved fields are not
        // checked here.
        if (SelectionMode == SoundResponseOutputEndpointSelectionMode.SpecificEndpoint && string.IsNullOrWhiteSpace(RequestedEndpointIdentity))
            throw new ArgumentException("Specific endpoint resolution requires the frozen requested endpoint.");
        // A fallback of None always passes, and any other policy needs the action's AllowsFallback
        // to accept it.
        if (FallbackPolicy != SoundResponseEndpointFallbackPolicy.None && !action.AllowsFallback(FallbackPolicy))
            throw new ArgumentException("An endpoint fallback must be explicitly enabled by the frozen action.");
    }
}
