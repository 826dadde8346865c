/*
 * Tracks which Windows render endpoints global output goes to. It either follows the current
 * Windows default with an empty identity list, or uses an explicit set of one to eight trimmed,
 * distinct, ordinal-sorted identities. The snapshot record checks the mode against the set, using
 * the shared Canonicalize helper, and exposes read-only views. The mutable provider keeps the
 * latest mode, array and generation under one lock and hands out a new snapshot from each
 * GetCurrent call. Setters canonicalize outside the lock, then swap state and bump the generation
 * only when the mode or the set really changes, so readers can compare generations to detect a
 * real transition.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// An immutable generation of backend-only WASAPI global delivery renderer selection.
/// </summary>
public sealed record WasapiGlobalRenderEndpointSelectionSnapshot
{
    /// <summary>
    /// Checked after trimming and before the duplicate check, so nine entries throw
    /// ArgumentOutOfRangeException even when some of them repeat.
    /// </summary>
    private const int MaxEndpointIdentities = 8;

    /// <summary>Creates a canonical selection generation from one or more endpoint identities.</summary>
    public WasapiGlobalRenderEndpointSelectionSnapshot(
        IEnumerable<string> endpointIdentities,
        long generation)
        : this(
              global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.ExplicitEndpointSet,
              endpointIdentities,
              generation)
    {
    }

    /// <summary>Intended Core/request selection mode without endpoint translation.</summary>
    public global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode SelectionMode { get; }

    /// <summary>Canonical ordinal-sorted Windows endpoint identities. Empty follows the current Windows default.</summary>
    public IReadOnlyList<string> EndpointIdentities { get; }

    /// <summary>Compatibility single-endpoint projection; follow mode has neither a primary nor an explicit identity.</summary>
    public string? EndpointIdentity => EndpointIdentities.Count == 0 ? null : EndpointIdentities[0];

    /// <summary>Monotonic selection generation independent of the restart/request generation.</summary>
    public long Generation { get; }

    /// <summary>True after an explicit transition back to the current Windows default endpoint.</summary>
    public bool FollowsWindowsDefault => SelectionMode is global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.WindowsDefault;

    /// <summary>True for either current default following or an explicit endpoint set.</summary>
    public bool IsConfigured => FollowsWindowsDefault || EndpointIdentities.Count != 0;

    public WasapiGlobalRenderEndpointSelectionSnapshot(
        global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode selectionMode,
        IEnumerable<string> endpointIdentities,
        long generation)
    {
        ArgumentNullException.ThrowIfNull(endpointIdentities);
        if (!Enum.IsDefined(selectionMode))
        {
            throw new ArgumentOutOfRangeException(nameof(selectionMode));
        }

        var canonical = Canonicalize(endpointIdentities);
        // WindowsDefault demands an empty set and ExplicitEndpointSet demands at least one
        // identity. For example, WindowsDefault with [" a "] canonicalizes to ["a"] and throws.
        if ((selectionMode is global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.WindowsDefault && canonical.Length != 0) ||
            (selectionMode is global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.ExplicitEndpointSet && canonical.Length == 0))
        {
            throw new ArgumentException(
                "Global output selection mode and endpoint set disagree.",
                nameof(endpointIdentities));
        }

        SelectionMode = selectionMode;
        // Canonicalize builds its array with ToArray, so later changes to the caller's enumerable
        // cannot reach this view.
        EndpointIdentities = Array.AsReadOnly(canonical);
        // The generation is taken as given; any long value is accepted, including negative ones.
        Generation = generation;
    }

    internal static string[] Canonicalize(IEnumerable<string> endpointIdentities)
    {
        // Trimming happens before sorting and the distinct check, so padded copies collide: ["b ",
        // "a", " b"] becomes "a", "b", "b" and throws. A null or whitespace entry throws when
        // ToArray runs the Select.
        var canonical = endpointIdentities
            .Select(identity =>
            {
                if (string.IsNullOrWhiteSpace(identity))
                {
                    throw new ArgumentException("A global render endpoint identity cannot be empty.", nameof(endpointIdentities));
                }

                return identity.Trim();
            })
            .OrderBy(static identity => identity, StringComparer.Ordinal)
            .ToArray();
        // An empty result is allowed here; each caller decides whether an empty set is valid for
        // its mode.
        if (canonical.Length > MaxEndpointIdentities)
        {
            throw new ArgumentOutOfRangeException(nameof(endpointIdentities));
        }

        if (canonical.Distinct(StringComparer.Ordinal).Count() != canonical.Length)
        {
            throw new ArgumentException("Global render endpoint identities must be distinct.", nameof(endpointIdentities));
        }

        return canonical;
    }
}

/// <summary>
/// Thread-safe latest-value provider. Generation advances only on an actual identity/follow-mode transition.
/// </summary>
public sealed class MutableWasapiGlobalRenderEndpointSelectionProvider : IWasapiGlobalRenderEndpointSelectionProvider
{
    /// <summary>
    /// One lock covers mode, array and generation together, so a snapshot never mixes state from
    /// two different updates.
    /// </summary>
    private readonly object _gate = new();
    private global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode _selectionMode;
    /// <summary>
    /// Replaced as a whole on each change and never edited in place.
    /// </summary>
    private string[] _endpointIdentities;
    /// <summary>
    /// Starts at zero in every constructor; the first real transition makes it 1.
    /// </summary>
    private long _generation;

    /// <summary>Initializes from an explicit compatibility identity, or follows the current Windows default for empty.</summary>
    public MutableWasapiGlobalRenderEndpointSelectionProvider(string? endpointIdentity = null)
    {
        // A null or whitespace identity means follow the Windows default with an empty set.
        // Otherwise the single trimmed identity forms the explicit set.
        _selectionMode = string.IsNullOrWhiteSpace(endpointIdentity)
            ? global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.WindowsDefault
            : global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.ExplicitEndpointSet;
        _endpointIdentities = string.IsNullOrWhiteSpace(endpointIdentity)
            ? Array.Empty<string>()
            : [endpointIdentity.Trim()];
    }

    /// <summary>Initializes from an explicit non-empty endpoint set.</summary>
    public MutableWasapiGlobalRenderEndpointSelectionProvider(IEnumerable<string> endpointIdentities)
    {
        ArgumentNullException.ThrowIfNull(endpointIdentities);
        // Canonicalized first, so invalid entries throw before the emptiness check.
        _endpointIdentities = WasapiGlobalRenderEndpointSelectionSnapshot.Canonicalize(endpointIdentities);
        if (_endpointIdentities.Length == 0)
        {
            throw new ArgumentException("An explicit global endpoint set cannot be empty.", nameof(endpointIdentities));
        }

        _selectionMode = global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.ExplicitEndpointSet;
    }

    /// <summary>Initializes from an intended selection mode and compatibility endpoint set.</summary>
    public MutableWasapiGlobalRenderEndpointSelectionProvider(
        global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode selectionMode,
        IEnumerable<string> endpointIdentities)
    {
        ArgumentNullException.ThrowIfNull(endpointIdentities);
        _endpointIdentities = WasapiGlobalRenderEndpointSelectionSnapshot.Canonicalize(endpointIdentities);
        // The same agreement rule as the snapshot constructor, except an undefined mode here
        // throws ArgumentException rather than ArgumentOutOfRangeException.
        if (!Enum.IsDefined(selectionMode) ||
            (selectionMode is global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.WindowsDefault &&
             _endpointIdentities.Length != 0) ||
            (selectionMode is global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.ExplicitEndpointSet &&
             _endpointIdentities.Length == 0))
        {
            throw new ArgumentException(
                "Global output selection mode and endpoint set disagree.",
                nameof(endpointIdentities));
        }

        _selectionMode = selectionMode;
    }

    public WasapiGlobalRenderEndpointSelectionSnapshot GetCurrent()
    {
        lock (_gate)
        {
            // Built inside the lock from a consistent state. The snapshot canonicalizes into its
            // own new array, so later setter swaps do not change snapshots already handed out.
            return new WasapiGlobalRenderEndpointSelectionSnapshot(_selectionMode, _endpointIdentities, _generation);
        }
    }

    public void SetSelectedEndpoint(string? endpointIdentity)
    {
        // Blank input is read as a request to follow the default rather than as an error.
        if (string.IsNullOrWhiteSpace(endpointIdentity))
        {
            SetFollowWindowsDefault();
            return;
        }

        SetSelectedEndpoints([endpointIdentity]);
    }

    public void SetSelectedEndpoints(IEnumerable<string> endpointIdentities)
    {
        ArgumentNullException.ThrowIfNull(endpointIdentities);
        // Validation runs outside the lock, so bad input throws without touching state and the
        // lock is held only for the compare and swap.
        var canonical = WasapiGlobalRenderEndpointSelectionSnapshot.Canonicalize(endpointIdentities);
        if (canonical.Length == 0)
        {
            throw new ArgumentException("An explicit global endpoint set cannot be empty.", nameof(endpointIdentities));
        }

        lock (_gate)
        {
            // Repeating the current explicit set changes nothing. For example, if the state is
            // ["a","b"], passing ["b","a "] canonicalizes to ["a","b"] and leaves the generation
            // as it was.
            if (_selectionMode is global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.ExplicitEndpointSet &&
                _endpointIdentities.AsSpan().SequenceEqual(canonical, StringComparer.Ordinal))
            {
                return;
            }

            _selectionMode = global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.ExplicitEndpointSet;
            _endpointIdentities = canonical;
            // checked makes the increment throw OverflowException at long.MaxValue instead of
            // wrapping to a negative generation.
            _generation = checked(_generation + 1L);
        }
    }

    public void SetFollowWindowsDefault()
    {
        lock (_gate)
        {
            // Already following the default, so a repeated call keeps the same generation.
            if (_selectionMode is global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.WindowsDefault)
            {
                return;
            }

            _selectionMode = global::ValdeNo.Core.SoundResponse.SoundResponseGlobalOutputSelectionMode.WindowsDefault;
            _endpointIdentities = Array.Empty<string>();
            _generation = checked(_generation + 1L);
        }
    }
}
