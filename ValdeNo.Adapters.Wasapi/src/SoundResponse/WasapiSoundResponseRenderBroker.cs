/*
 * Resolves which WASAPI render endpoint a sound-response action should play on, freezes that
 * choice as a SHA-256 snapshot, and later admits a render request only if re-resolving with the
 * same inputs reproduces the frozen values. Three counters invalidate older snapshots and
 * requests: the global stop generation, the Windows-default selection generation and the
 * app-global selection generation, together with a per-endpoint observation generation.
 * Notifications and every topology read can advance these counters. Accepted requests go to a
 * per-endpoint EndpointOwner, which opens one output feeding a float mixer and reports first data
 * and completion through a WasapiRenderHandle. Broker state sits behind one lock and each owner
 * has its own, always taken broker-then-owner from broker code.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ValdeNo.Application.SoundResponse.Rendering;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Wasapi.SoundResponse;

/// <summary>
/// Serves as the render broker, the runtime endpoint provider (resolve and currency checks) and an
/// async-disposable owner of every open endpoint output.
/// </summary>
public sealed class WasapiSoundResponseRenderBroker : ISoundResponseRenderBroker, IAsyncDisposable, ISoundResponseRuntimeEndpointProvider
{
    /// <summary>
    /// Ramp time handed to SetUserGain when the live volume changes, so a gain change glides over
    /// 35 ms instead of stepping in one buffer.
    /// </summary>
    private static readonly TimeSpan LiveGainSmoothing = TimeSpan.FromMilliseconds(35);

    /// <summary>
    /// Supplies the device list and the default render device on each topology read.
    /// </summary>
    private readonly IWasapiRenderBackend _backend;
    private readonly IWasapiSoundResponseOutputFactory _outputFactory;
    private readonly IClock _clock;
    /// <summary>
    /// App-wide selection source, read on every topology read and by
    /// NotifyDefaultEndpointChangedAsync.
    /// </summary>
    private readonly IWasapiGlobalRenderEndpointSelectionProvider _globalEndpointSelection;

    /// <summary>
    /// Convenience wiring with the NAudio backend, the NAudio output factory and the system clock.
    /// The global selection provider is omitted, so the main constructor substitutes a mutable
    /// provider seeded with null.
    /// </summary>
    public WasapiSoundResponseRenderBroker()
        : this(new NAudioWasapiRenderBackend(), new NAudioWasapiSoundResponseOutputFactory(), new SystemWasapiClock())
    {
    }

    /// <summary>
    /// Unlike the main constructor, this factory insists on a non-null global selection provider
    /// and always uses the NAudio output factory.
    /// </summary>
    public static WasapiSoundResponseRenderBroker CreateProduction(
        IWasapiRenderBackend backend,
        IClock clock,
        IWasapiGlobalRenderEndpointSelectionProvider globalEndpointSelection)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(globalEndpointSelection);

        return new WasapiSoundResponseRenderBroker(backend, new NAudioWasapiSoundResponseOutputFactory(), clock, globalEndpointSelection);
    }

    /// <summary>
    /// Guards every mutable broker field below; each method whose name ends in Locked assumes the
    /// caller already holds it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// At most one owner per endpoint id. An entry is removed when its owner is stopped, failed or
    /// left with no operations, so a later start for that endpoint opens a new output.
    /// </summary>
    private readonly Dictionary<string, EndpointOwner> _owners = new(StringComparer.Ordinal);

    /// <summary>
    /// Per endpoint id, the last observed device snapshot and an observation generation. The
    /// generation starts at 0 on first sight and rises by one on a configuration change or an
    /// endpoint-changed notification.
    /// </summary>
    private readonly Dictionary<string, EndpointObservation> _observations = new(StringComparer.Ordinal);
    /// <summary>
    /// Duplicate filter for render-leg ids, paired with the queue below so that only the most
    /// recent ids are remembered.
    /// </summary>
    private readonly HashSet<Guid> _acceptedRenderLegIds = [];

    /// <summary>
    /// Insertion order of accepted ids, used to evict the oldest id once the 4096 retention limit
    /// is passed.
    /// </summary>
    private readonly Queue<Guid> _acceptedRenderLegOrder = [];
    private const int OperationIdRetentionLimit = 4096;

    /// <summary>
    /// Null until SetLiveApplicationVolume is first called; until then StartAsync uses the
    /// request's own volume.
    /// </summary>
    private double? _liveApplicationVolume;

    /// <summary>
    /// Advanced by StopAllAsync and DisposeAsync; a request carrying an older value is rejected as
    /// Superseded.
    /// </summary>
    private long _globalStopGeneration;
    /// <summary>
    /// Selection generation for WindowsDefault-mode routes, advanced whenever the default endpoint
    /// is seen or reported to change.
    /// </summary>
    private long _windowsDefaultSelectionGeneration;
    /// <summary>
    /// Selection generation for AppGlobal-mode routes, advanced when the app-wide selection
    /// changes, or when the Windows default changes while that selection follows it.
    /// </summary>
    private long _globalSelectionGeneration;
    /// <summary>
    /// Last seen pair of app-wide selection and Windows default, compared on every topology read to
    /// detect route changes that arrived without a notification.
    /// </summary>
    private RouteSelectionObservation? _routeSelection;
    private bool _disposed;
    /// <summary>
    /// Non-null once disposal has begun; every later DisposeAsync call returns this same task.
    /// </summary>
    private TaskCompletionSource<object?>? _disposeCompletion;
    /// <summary>
    /// Backend, output factory and clock are required. A null global selection provider is replaced
    /// with a mutable provider seeded with null.
    /// </summary>
    public WasapiSoundResponseRenderBroker(
        IWasapiRenderBackend backend,
        IWasapiSoundResponseOutputFactory outputFactory,
        IClock clock,
        IWasapiGlobalRenderEndpointSelectionProvider? globalEndpointSelection = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(outputFactory);

        _backend = backend;
        _outputFactory = outputFactory;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _globalEndpointSelection = globalEndpointSelection
            ?? new MutableWasapiGlobalRenderEndpointSelectionProvider((string?)null);
    }

    /// <summary>
    /// Read with Interlocked because StopAllAsync advances the counter before taking the lock, so
    /// the 64-bit value can change outside it.
    /// </summary>
    public long GlobalStopGeneration => Interlocked.Read(ref _globalStopGeneration);
    public IWasapiRenderBackend Backend => _backend;
    /// <summary>
    /// Null when the supplied selection provider is a different implementation.
    /// </summary>
    public MutableWasapiGlobalRenderEndpointSelectionProvider? MutableGlobalEndpointSelection => _globalEndpointSelection as MutableWasapiGlobalRenderEndpointSelectionProvider;

    /// <summary>Stores the live application volume and applies it to active operations that follow it.</summary>
    public void SetLiveApplicationVolume(double volume)
    {
        // Validation runs before the lock, so an invalid volume throws ArgumentOutOfRangeException
        // even on a disposed broker.
        if (!SoundResponseApplicationVolume.IsValid(volume))
        {
            throw new ArgumentOutOfRangeException(nameof(volume));
        }

        lock (_gate)
        {
            ThrowIfDisposed();
            // The stored value also becomes the starting volume for later StartAsync requests that
            // ask for the live volume.
            _liveApplicationVolume = volume;
            foreach (var owner in _owners.Values)
            {
                // Only operations flagged to follow the live volume are changed; the others keep
                // the volume they started with.
                owner.SetLiveApplicationVolume(volume, LiveGainSmoothing);
            }
        }
    }

    /// <summary>
    /// Completes synchronously under the lock. Resolution reads the topology, which can itself
    /// advance generations and fail routes, so calling it has side effects.
    /// </summary>
    public ValueTask<SoundResponseRuntimeEndpointSnapshot> ResolveAsync(
        SoundResponseActionDefinition action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        action.Validate();
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            ThrowIfDisposed();
            return ValueTask.FromResult(
                ToRuntimeSnapshot(
                    ResolveSelectionLocked(
                        action.OutputEndpointSelectionMode,
                        action.RequestedOutputEndpoint,
                        action.AllowedEndpointFallback)));
        }
    }

    /// <summary>
    /// Returns one snapshot for SpecificEndpoint and WindowsDefault modes. AppGlobal mode returns
    /// one snapshot per configured member, or a single snapshot when the selection follows the
    /// Windows default.
    /// </summary>
    public ValueTask<SoundResponseRuntimeEndpointSetSnapshot> ResolveManyAsync(
        SoundResponseActionDefinition action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        action.Validate();
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            ThrowIfDisposed();
            if (action.OutputEndpointSelectionMode != SoundResponseOutputEndpointSelectionMode.AppGlobal)
            {
                return ValueTask.FromResult(
                    new SoundResponseRuntimeEndpointSetSnapshot(
                        [ToRuntimeSnapshot(
                            ResolveSelectionLocked(
                                action.OutputEndpointSelectionMode,
                                action.RequestedOutputEndpoint,
                                action.AllowedEndpointFallback))]));
            }

            // Read once so that every member below resolves against the same device list and the
            // same generations.
            var topology = ReadTopologyLocked();
            if (topology.GlobalSelection.FollowsWindowsDefault)
            {
                // The follow-default route yields a single member whose requested identity is the
                // literal "windows-default".
                return ValueTask.FromResult(
                    new SoundResponseRuntimeEndpointSetSnapshot([
                        ToRuntimeSnapshot(ResolveFollowWindowsGlobalLocked(topology))
                    ]));
            }

            // The action's fallback policy applies only when exactly one identity is configured;
            // with several members each gets None, so a missing member comes back unresolved
            // instead of being redirected. ToArray forces every member resolution, which touches
            // locked state, to run while the lock is still held.
            return ValueTask.FromResult(
                new SoundResponseRuntimeEndpointSetSnapshot(
                    topology.GlobalSelection.EndpointIdentities
                        .Select(endpointIdentity => ResolveGlobalMemberLocked(
                            topology,
                            endpointIdentity,
                            topology.GlobalSelection.EndpointIdentities.Count == 1
                                ? action.AllowedEndpointFallback
                                : SoundResponseEndpointFallbackPolicy.None))
                        .ToArray()
                        .Select(ToRuntimeSnapshot)));
        }
    }

    /// <summary>
    /// Answers false instead of throwing after disposal or for a malformed snapshot. Otherwise it
    /// re-resolves with the snapshot's own mode, requested identity and fallback policy, and
    /// compares every frozen field.
    /// </summary>
    public ValueTask<bool> IsCurrentAsync(
        SoundResponseRuntimeEndpointSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            if (_disposed || !IsWellFormed(snapshot))
            {
                return ValueTask.FromResult(false);
            }

            // Re-resolution may advance a generation or an observation counter, and that alone
            // makes the comparison fail.
            var current = ToRuntimeSnapshot(
                ResolveSelectionLocked(
                    snapshot.Resolution.SelectionMode,
                    snapshot.Resolution.RequestedEndpointIdentity,
                    snapshot.Resolution.FallbackPolicy));
            return ValueTask.FromResult(SameSnapshot(snapshot, current));
        }
    }

    /// <summary>
    /// Checks a whole set. Either every member is AppGlobal and the set must match the current
    /// app-wide selection, or the set holds one member that is checked like the single-snapshot
    /// overload.
    /// </summary>
    public ValueTask<bool> IsCurrentAsync(
        SoundResponseRuntimeEndpointSetSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            if (_disposed || snapshot.Count == 0)
            {
                return ValueTask.FromResult(false);
            }

            // The AppGlobal path applies only when every member is AppGlobal; a mix of modes falls
            // through to the single-member rule further down.
            if (snapshot.Endpoints.All(endpoint => endpoint.Resolution.SelectionMode == SoundResponseOutputEndpointSelectionMode.AppGlobal))
            {
                var topology = ReadTopologyLocked();
                if (topology.GlobalSelection.FollowsWindowsDefault)
                {
                    // A follow-default selection always resolves to exactly one member, so a
                    // larger set is stale.
                    if (snapshot.Count != 1)
                    {
                        return ValueTask.FromResult(false);
                    }

                    var followSelection = ResolveFollowWindowsGlobalLocked(topology);
                    return ValueTask.FromResult(SameSnapshot(snapshot.Endpoints[0], ToRuntimeSnapshot(followSelection)));
                }

                // Null requested identities count as empty strings. The identities are sorted
                // ordinally and compared element by element with EndpointIdentities, so the set
                // passes only if its members match that list in that order.
                if (!snapshot.Endpoints
                        .Select(endpoint => endpoint.Resolution.RequestedEndpointIdentity ?? string.Empty)
                        .OrderBy(identity => identity, StringComparer.Ordinal)
                        .ToArray()
                        .SequenceEqual(topology.GlobalSelection.EndpointIdentities, StringComparer.Ordinal))
                {
                    return ValueTask.FromResult(false);
                }

                // Current members are resolved without fallback and sorted by requested identity,
                // then paired by Zip with snapshot.Endpoints in their stored order.
                var current = topology.GlobalSelection.EndpointIdentities
                    .Select(identity => ToRuntimeSnapshot(ResolveGlobalMemberLocked(
                        topology,
                        identity,
                        SoundResponseEndpointFallbackPolicy.None)))
                    .OrderBy(endpoint => endpoint.Resolution.RequestedEndpointIdentity, StringComparer.Ordinal)
                    .ToArray();
                return ValueTask.FromResult(
                    current.Length == snapshot.Count
                    && current.Zip(snapshot.Endpoints, SameSnapshot).All(same => same));
            }

            // Sets that are not purely AppGlobal are valid only with a single member.
            if (snapshot.Count != 1)
            {
                return ValueTask.FromResult(false);
            }

            var expected = snapshot.Endpoints[0];
            var selection = ResolveSelectionLocked(
                expected.Resolution.SelectionMode,
                expected.Resolution.RequestedEndpointIdentity,
                expected.Resolution.FallbackPolicy);
            return ValueTask.FromResult(SameSnapshot(expected, ToRuntimeSnapshot(selection)));
        }
    }

    /// <summary>
    /// A lighter check than IsCurrentAsync. It compares only selection generations and member
    /// identities, not endpoint configuration fingerprints or observation generations.
    /// </summary>
    public ValueTask<bool> IsSelectionCurrentAsync(
        SoundResponseRuntimeEndpointSetSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            // Admission is refused outright if any member is malformed.
            if (_disposed || snapshot.Count == 0 || snapshot.Endpoints.Any(endpoint => !IsWellFormed(endpoint)))
            {
                return ValueTask.FromResult(false);
            }

            var mode = snapshot.Endpoints[0].Resolution.SelectionMode;
            // Members in more than one selection mode cannot describe a single current selection.
            if (snapshot.Endpoints.Any(endpoint => endpoint.Resolution.SelectionMode != mode))
            {
                return ValueTask.FromResult(false);
            }

            // The topology is read before the generation, so any route change this read detects
            // advances the generation first and makes older snapshots fail the check below.
            var topology = ReadTopologyLocked();
            var currentGeneration = GetSelectionGenerationLocked(mode);
            if (snapshot.Endpoints.Any(endpoint => endpoint.EndpointSelectionGeneration != currentGeneration))
            {
                return ValueTask.FromResult(false);
            }

            // SpecificEndpoint and WindowsDefault selections are current whenever their generation
            // matches, provided the set has exactly one member.
            if (mode != SoundResponseOutputEndpointSelectionMode.AppGlobal)
            {
                return ValueTask.FromResult(snapshot.Count == 1);
            }

            // Admission is all-or-nothing: every member must be current and the snapshot's
            // ordered member identities must match the current selection.
            if (topology.GlobalSelection.FollowsWindowsDefault)
            {
                // Matches the literal identity that ResolveFollowWindowsGlobalLocked stamps on the
                // follow-default member.
                return ValueTask.FromResult(
                    snapshot.Count == 1
                    && string.Equals(
                        snapshot.Endpoints[0].Resolution.RequestedEndpointIdentity,
                        "windows-default",
                        StringComparison.Ordinal));
            }

            return ValueTask.FromResult(
                snapshot.Endpoints
                    .Select(endpoint => endpoint.Resolution.RequestedEndpointIdentity ?? string.Empty)
                    .OrderBy(identity => identity, StringComparer.Ordinal)
                    .ToArray()
                    .SequenceEqual(topology.GlobalSelection.EndpointIdentities, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Ownership of request.Source: every rejection path disposes it here, and on acceptance it
    /// passes to the endpoint owner, which disposes it when the operation ends.
    /// </summary>
    public ValueTask<SoundResponseRenderStartResult> StartAsync(
        SoundResponseRenderRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        // A token already cancelled yields a cancelled ValueTask instead of a thrown exception,
        // after the source is released.
        if (cancellationToken.IsCancellationRequested)
        {
            request.Source.Dispose();
            return ValueTask.FromCanceled<SoundResponseRenderStartResult>(cancellationToken);
        }

        lock (_gate)
        {
            // The source is disposed before ThrowIfDisposed throws, so a caller racing disposal
            // does not leak it.
            if (_disposed)
            {
                request.Source.Dispose();
                ThrowIfDisposed();
            }

            var now = Now();
            // Monotonic times from different epochs cannot be compared, so an epoch mismatch
            // counts as expired. Expiry is inclusive: with QueueExpiresAt equal to now, the
            // request is rejected.
            if (request.QueueExpiryEpoch != now.Epoch || request.QueueExpiresAt <= now.Monotonic)
            {
                request.Source.Dispose();
                return ValueTask.FromResult(Rejected(request, SoundResponseRenderResultKind.RejectedExpired, now, "The frozen render request expired before opening an endpoint."));
            }

            // A stop or a disposal that happened after the request was frozen supersedes it.
            if (request.GlobalStopGeneration != GlobalStopGeneration)
            {
                request.Source.Dispose();
                return ValueTask.FromResult(Rejected(request, SoundResponseRenderResultKind.Superseded, now, "A global stop invalidated this render request."));
            }

            // A render leg is accepted at most once among the last 4096 accepted ids.
            if (_acceptedRenderLegIds.Contains(request.RenderLegId))
            {
                request.Source.Dispose();
                return ValueTask.FromResult(Rejected(request, SoundResponseRenderResultKind.Duplicate, now, "This render-leg ID has already been accepted and cannot be rendered again."));
            }

            // Re-resolves with the request's frozen inputs. The result must reproduce every frozen
            // value, or the request is stale.
            var selection = ResolveSelectionLocked(
                request.EndpointSelectionMode,
                request.RequestedEndpointId,
                request.EndpointFallbackPolicy);
            if (selection.ResolvedEndpoint is null)
            {
                request.Source.Dispose();
                return ValueTask.FromResult(Rejected(request, SoundResponseRenderResultKind.FailedToOpen, now, "The frozen resolved output endpoint is unavailable."));
            }

            // Any difference in generations, configuration fingerprint, fallback actually used or
            // frozen digest means the route moved after freezing.
            if (!MatchesFrozenRequest(request, selection))
            {
                request.Source.Dispose();
                return ValueTask.FromResult(Rejected(request, SoundResponseRenderResultKind.Superseded, now, "Output selection, endpoint configuration, or explicit fallback changed after this request was frozen."));
            }

            var endpoint = selection.ResolvedEndpoint;

            // Only WASAPI render sources carry an NAudio sample provider that the owner can mix.
            if (request.Source is not WasapiSoundResponseRenderSource wasapiSource)
            {
                request.Source.Dispose();
                return ValueTask.FromResult(Rejected(request, SoundResponseRenderResultKind.InternalFault, now, "The request source is not compatible with the WASAPI renderer."));
            }

            try
            {
                // Owners are created lazily, one per endpoint id; the output opens inside Add.
                if (!_owners.TryGetValue(endpoint.EndpointId, out var owner))
                {
                    owner = new EndpointOwner(endpoint, _outputFactory, Now);
                    _owners.Add(endpoint.EndpointId, owner);
                }

                // A live-volume request starts at the stored live volume if one has been set,
                // otherwise at its own volume.
                var initialVolume = request.UsesLiveApplicationVolume
                    ? _liveApplicationVolume ?? request.ApplicationVolume
                    : request.ApplicationVolume;
                // Add throws if opening the output fails or the leg is already present in this
                // owner; the catch below turns that into RouteChanged.
                var handle = owner.Add(request, wasapiSource, initialVolume);
                // Recorded only after Add succeeds, so a failed start does not use up the
                // render-leg id.
                RememberAcceptedRenderLeg(request.RenderLegId);
                // RenderAccepted here means only that the operation entered the owner. The first
                // non-empty buffer is reported later through the handle's FirstDataSubmitted task.
                return ValueTask.FromResult(new SoundResponseRenderStartResult(
                    CreateResult(
                        SoundResponseRenderResultKind.RenderAccepted,
                        request.OperationId,
                        endpoint.EndpointId,
                        now,
                        "The operation entered the endpoint owner; RenderAccepted awaits the first non-empty render buffer.",
                        renderLegId: request.RenderLegId),
                    handle));
            }
            catch (Exception exception)
            {
                // Reached mainly when the endpoint output cannot be created, initialised or
                // started.
                request.Source.Dispose();
                return ValueTask.FromResult(Rejected(request, SoundResponseRenderResultKind.RouteChanged, now, "The render endpoint did not accept the operation.", exception));
            }
        }
    }

    /// <summary>
    /// Hard stop of everything. Operations complete as Stopped without an exception, and every
    /// owner is dropped so its output is closed.
    /// </summary>
    public ValueTask StopAllAsync(CancellationToken cancellationToken = default)
    {
        // Advanced before the lock and even after disposal, so a request frozen earlier is
        // rejected as Superseded however the call interleaves with StartAsync.
        Interlocked.Increment(ref _globalStopGeneration);

        lock (_gate)
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }

            var now = Now();
            foreach (var owner in _owners.Values)
            {
                owner.StopAllImmediately(now, "Global stop requested.");
            }

            _owners.Clear();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Advances the endpoint's observation generation, or creates it at 1 if the endpoint was never
    /// seen, and clears the stored snapshot. The next observation then records the new
    /// configuration without a second increment.
    /// </summary>
    public ValueTask NotifyEndpointChangedAsync(string endpointId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }

            if (_observations.TryGetValue(endpointId, out var observation))
            {
                // checked makes an overflow throw instead of wrapping back to an older generation
                // value.
                _observations[endpointId] = observation with { Generation = checked(observation.Generation + 1), Snapshot = null };
            }
            else
            {
                _observations[endpointId] = new EndpointObservation(1, null);
            }

            if (_owners.Remove(endpointId, out var owner))
            {
                // Operations on the endpoint complete as RouteChanged, carrying a
                // WasapiRenderException.
                owner.FailImmediately(Now(), "The render endpoint changed or was removed.");
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Invalidates WindowsDefault routes, and AppGlobal routes too when the app-wide selection
    /// follows the default, failing only operations started in the affected mode.
    /// </summary>
    public ValueTask NotifyDefaultEndpointChangedAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }

            AdvanceWindowsDefaultSelectionGenerationLocked();
            var now = Now();
            FailSelectedRoutesLocked(
                SoundResponseOutputEndpointSelectionMode.WindowsDefault,
                now,
                "The Windows default render endpoint changed.");

            WasapiGlobalRenderEndpointSelectionSnapshot global;
            // A failing provider is treated like an unconfigured selection with generation -1, the
            // same substitution ReadTopologyLocked makes.
            try { global = _globalEndpointSelection.GetCurrent(); }
            catch { global = new WasapiGlobalRenderEndpointSelectionSnapshot(null, -1); }
            if (global.FollowsWindowsDefault)
            {
                AdvanceGlobalSelectionGenerationLocked();
                FailSelectedRoutesLocked(
                    SoundResponseOutputEndpointSelectionMode.AppGlobal,
                    now,
                    "The Windows default render endpoint used by the app-wide route changed.");
            }

            // Drops owners left with no operations after the failures above.
            foreach (var pair in _owners.Where(pair => pair.Value.IsEmpty).ToArray())
            {
                _owners.Remove(pair.Key);
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Invalidates app-wide routes only; operations started in the other two modes keep playing.
    /// </summary>
    public ValueTask NotifyGlobalEndpointSelectionChangedAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }

            AdvanceGlobalSelectionGenerationLocked();
            FailSelectedRoutesLocked(
                SoundResponseOutputEndpointSelectionMode.AppGlobal,
                Now(),
                "The app-wide selected render endpoint changed.");
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Idempotent: the first call marks the broker disposed, advances the stop generation and
    /// detaches the owners under the lock, then stops the owners after releasing it. Each owner
    /// takes its own lock.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        EndpointOwner[] owners;
        RenderTimestamp now;
        TaskCompletionSource<object?> completion;
        lock (_gate)
        {
            if (_disposeCompletion is not null)
            {
                // A second or concurrent caller shares the first call's task, including any
                // failure it carries.
                return new ValueTask(_disposeCompletion.Task);
            }

            now = Now();
            // RunContinuationsAsynchronously keeps awaiters from running inline on the thread that
            // completes disposal.
            completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeCompletion = completion;
            _disposed = true;
            Interlocked.Increment(ref _globalStopGeneration);
            owners = _owners.Values.ToArray();
            _owners.Clear();
        }

        List<Exception>? failures = null;
        foreach (var owner in owners)
        {
            try
            {
                owner.StopAllImmediately(now, "Render broker disposed.");
            }
            catch (Exception exception)
            {
                (failures ??= []).Add(exception);
            }
        }

        if (failures is null)
        {
            completion.TrySetResult(null);
        }
        else
        {
            // A single failure is surfaced as is; two or more are wrapped in an
            // AggregateException.
            completion.TrySetException(failures.Count == 1
                ? failures[0]
                : new AggregateException(failures));
        }

        return new ValueTask(completion.Task);
    }

    /// <summary>
    /// Central resolution for all modes: pick a primary identity, return it if the device exists,
    /// else try the permitted fallback, else return an unresolved result. Every result carries the
    /// selection generation and the observation generation of the chosen or primary endpoint.
    /// </summary>
    private EndpointSelection ResolveSelectionLocked(
        SoundResponseOutputEndpointSelectionMode mode,
        string? requestedEndpointIdentity,
        SoundResponseEndpointFallbackPolicy permittedFallback)
    {
        // Read up front only for the invalid-enum early return below.
        var generation = GetSelectionGenerationLocked(mode);
        if (!Enum.IsDefined(mode) || !Enum.IsDefined(permittedFallback))
        {
            return EndpointSelection.Unresolved(mode, requestedEndpointIdentity, generation, GetEndpointObservationGenerationLocked(requestedEndpointIdentity));
        }

        // Reading the topology can advance generations, so the generation is read again after it
        // and the result carries the refreshed value.
        var topology = ReadTopologyLocked();
        generation = GetSelectionGenerationLocked(mode);
        // For AppGlobal, the requested identity is kept only if it is a configured member;
        // otherwise EndpointIdentity is used. Example: members [A, B] with B requested gives B,
        // and C requested gives EndpointIdentity.
        var primaryIdentity = mode switch
        {
            SoundResponseOutputEndpointSelectionMode.SpecificEndpoint => requestedEndpointIdentity,
            SoundResponseOutputEndpointSelectionMode.WindowsDefault => topology.WindowsDefault?.EndpointId,
            SoundResponseOutputEndpointSelectionMode.AppGlobal => topology.GlobalSelection.FollowsWindowsDefault
                ? topology.WindowsDefault?.EndpointId
                : topology.GlobalSelection.EndpointIdentities.Contains(requestedEndpointIdentity ?? string.Empty, StringComparer.Ordinal)
                    ? requestedEndpointIdentity
                    : topology.GlobalSelection.EndpointIdentity,
            _ => null
        };

        if (mode == SoundResponseOutputEndpointSelectionMode.AppGlobal && !topology.GlobalSelection.IsConfigured)
        {
            return EndpointSelection.Unresolved(mode, requestedEndpointIdentity, generation, GetEndpointObservationGenerationLocked(primaryIdentity));
        }

        // Find returns null for blank identities and for devices missing from this read.
        var primary = Find(topology, primaryIdentity);
        if (primary is not null)
        {
            // Observing can advance the endpoint's generation and fail its owner if the
            // configuration changed, and this happens before the observation generation is read
            // for the result.
            ObserveEndpointLocked(primary);
            return EndpointSelection.Resolved(mode, requestedEndpointIdentity, primary, SoundResponseEndpointFallbackPolicy.None, null, generation, GetEndpointObservationGenerationLocked(primary.EndpointId));
        }

        RenderDeviceSnapshot? fallback = null;
        string? fallbackIdentity = null;
        // The fixed global endpoint is a valid fallback only while the app-wide selection is
        // configured.
        if (permittedFallback == SoundResponseEndpointFallbackPolicy.FixedGlobalEndpoint)
        {
            fallbackIdentity = topology.GlobalSelection.EndpointIdentity;
            fallback = topology.GlobalSelection.IsConfigured ? Find(topology, fallbackIdentity) : null;
        }
        else if (permittedFallback == SoundResponseEndpointFallbackPolicy.WindowsDefault)
        {
            fallbackIdentity = topology.WindowsDefault?.EndpointId;
            fallback = topology.WindowsDefault;
        }

        // A fixed fallback naming the exact primary that was just absent would be a ghost endpoint;
        // record no-route rather than claiming a fallback.
        if (fallback is null || string.Equals(fallback.EndpointId, primaryIdentity, StringComparison.Ordinal))
        {
            return EndpointSelection.Unresolved(mode, requestedEndpointIdentity, generation, GetEndpointObservationGenerationLocked(primaryIdentity));
        }

        ObserveEndpointLocked(fallback);
        // Example: primary X missing with the WindowsDefault policy gives
        // "PrimaryUnavailable:X;Fallback:WindowsDefault"; a null primary appears as "(none)". The
        // reason is part of the frozen digest.
        var reason = $"PrimaryUnavailable:{primaryIdentity ?? "(none)"};Fallback:{permittedFallback}";
        return EndpointSelection.Resolved(mode, requestedEndpointIdentity, fallback, permittedFallback, reason, generation, GetEndpointObservationGenerationLocked(fallback.EndpointId));
    }

    /// <summary>
    /// Follow-default member of an AppGlobal selection, tagged with the literal "windows-default".
    /// The caller must have just read the topology so that the global generation is current.
    /// </summary>
    private EndpointSelection ResolveFollowWindowsGlobalLocked(EndpointTopology topology)
    {
        var primary = topology.WindowsDefault;
        if (primary is null)
        {
            // No default device: unresolved, with observation generation 0.
            return EndpointSelection.Unresolved(
                SoundResponseOutputEndpointSelectionMode.AppGlobal,
                "windows-default",
                _globalSelectionGeneration,
                0);
        }

        ObserveEndpointLocked(primary);
        return EndpointSelection.Resolved(
            SoundResponseOutputEndpointSelectionMode.AppGlobal,
            "windows-default",
            primary,
            SoundResponseEndpointFallbackPolicy.None,
            null,
            _globalSelectionGeneration,
            GetEndpointObservationGenerationLocked(primary.EndpointId));
    }

    /// <summary>
    /// Resolves one configured member of an AppGlobal set. Only the WindowsDefault fallback is
    /// honoured here; any other policy leaves a missing member unresolved.
    /// </summary>
    private EndpointSelection ResolveGlobalMemberLocked(
        EndpointTopology topology,
        string endpointIdentity,
        SoundResponseEndpointFallbackPolicy permittedFallback)
    {
        var primary = Find(topology, endpointIdentity);
        if (primary is not null)
        {
            ObserveEndpointLocked(primary);
            return EndpointSelection.Resolved(
                SoundResponseOutputEndpointSelectionMode.AppGlobal,
                endpointIdentity,
                primary,
                SoundResponseEndpointFallbackPolicy.None,
                null,
                _globalSelectionGeneration,
                GetEndpointObservationGenerationLocked(primary.EndpointId));
        }

        // The default device is not used as a fallback when it is the very identity that was just
        // missing.
        if (permittedFallback == SoundResponseEndpointFallbackPolicy.WindowsDefault
            && topology.WindowsDefault is { } fallback
            && !string.Equals(fallback.EndpointId, endpointIdentity, StringComparison.Ordinal))
        {
            ObserveEndpointLocked(fallback);
            return EndpointSelection.Resolved(
                SoundResponseOutputEndpointSelectionMode.AppGlobal,
                endpointIdentity,
                fallback,
                permittedFallback,
                $"PrimaryUnavailable:{endpointIdentity};Fallback:{permittedFallback}",
                _globalSelectionGeneration,
                GetEndpointObservationGenerationLocked(fallback.EndpointId));
        }

        return EndpointSelection.Unresolved(
            SoundResponseOutputEndpointSelectionMode.AppGlobal,
            endpointIdentity,
            _globalSelectionGeneration,
            GetEndpointObservationGenerationLocked(endpointIdentity));
    }

    /// <summary>
    /// Builds a fresh view of the devices and the selection. Each source is queried in isolation:
    /// on failure, devices gathered so far are kept, the default becomes null, or the selection
    /// becomes unconfigured with generation -1.
    /// </summary>
    private EndpointTopology ReadTopologyLocked()
    {
        var devices = new Dictionary<string, RenderDeviceSnapshot>(StringComparer.Ordinal);
        try
        {
            foreach (var device in _backend.GetRenderDevices())
            {
                devices[device.EndpointId] = device;
            }
        }
        catch (Exception)
        {
        }

        RenderDeviceSnapshot? windowsDefault = null;
        try
        {
            windowsDefault = _backend.GetDefaultRenderDevice();
            // The default device is added even if enumeration missed it, so Find can always locate
            // it.
            devices[windowsDefault.EndpointId] = windowsDefault;
        }
        catch (Exception)
        {
        }

        WasapiGlobalRenderEndpointSelectionSnapshot globalSelection;
        try
        {
            globalSelection = _globalEndpointSelection.GetCurrent();
        }
        catch (Exception)
        {
            globalSelection = new WasapiGlobalRenderEndpointSelectionSnapshot(null, -1);
        }

        // Any negative generation reported by the provider is normalised to the same unconfigured
        // value.
        if (globalSelection.Generation < 0)
        {
            globalSelection = new WasapiGlobalRenderEndpointSelectionSnapshot(null, -1);
        }

        // Every topology read compares routes with the previous read, which can advance
        // generations and fail operations as a side effect of resolution.
        RefreshRouteSelectionLocked(globalSelection, windowsDefault?.EndpointId);
        return new EndpointTopology(devices, windowsDefault, globalSelection);
    }

    /// <summary>
    /// Detects route changes between topology reads. The key is the selection-mode number plus the
    /// identities joined by U+001F; mode 1 with members A and B gives "1:A", U+001F, "B".
    /// </summary>
    private void RefreshRouteSelectionLocked(WasapiGlobalRenderEndpointSelectionSnapshot global, string? windowsDefaultEndpointId)
    {
        var current = new RouteSelectionObservation(
            $"{(int)global.SelectionMode}:{string.Join("\u001F", global.EndpointIdentities)}",
            global.Generation,
            windowsDefaultEndpointId,
            global.FollowsWindowsDefault);
        // The first read only records a baseline and advances nothing.
        if (_routeSelection is null)
        {
            _routeSelection = current;
            return;
        }

        // Record equality: all four observed values are unchanged.
        if (_routeSelection == current)
        {
            return;
        }

        var previous = _routeSelection;
        _routeSelection = current;

        var windowsDefaultChanged = !string.Equals(previous.WindowsDefaultEndpointId, current.WindowsDefaultEndpointId, StringComparison.Ordinal);
        var globalChanged = !string.Equals(previous.GlobalEndpointSetKey, current.GlobalEndpointSetKey, StringComparison.Ordinal)
            || previous.GlobalGeneration != current.GlobalGeneration;
        // A default change also moves the app-wide route when the app-wide selection followed the
        // default before this read or follows it now.
        var followingGlobalChanged = windowsDefaultChanged
            && (previous.GlobalFollowsWindowsDefault || current.GlobalFollowsWindowsDefault);
        var now = Now();

        if (windowsDefaultChanged)
        {
            AdvanceWindowsDefaultSelectionGenerationLocked();
            FailSelectedRoutesLocked(
                SoundResponseOutputEndpointSelectionMode.WindowsDefault,
                now,
                "The Windows default render endpoint changed.");
        }

        if (globalChanged || followingGlobalChanged)
        {
            AdvanceGlobalSelectionGenerationLocked();
            FailSelectedRoutesLocked(
                SoundResponseOutputEndpointSelectionMode.AppGlobal,
                now,
                "The app-wide selected render endpoint changed.");
        }
    }

    /// <summary>
    /// Records the latest device snapshot. A changed configuration advances the observation
    /// generation and fails that endpoint's owner, so operations never continue on a stale format.
    /// </summary>
    private void ObserveEndpointLocked(RenderDeviceSnapshot endpoint)
    {
        if (!_observations.TryGetValue(endpoint.EndpointId, out var observation))
        {
            _observations.Add(endpoint.EndpointId, new EndpointObservation(0, endpoint));
            return;
        }

        // After an endpoint-changed notification the snapshot is null, so the new configuration is
        // stored without a second increment.
        if (observation.Snapshot is not null
            && !NAudioWasapiRenderBackend.HaveSameDeviceConfiguration(observation.Snapshot, endpoint))
        {
            var generation = checked(observation.Generation + 1);
            _observations[endpoint.EndpointId] = new EndpointObservation(generation, endpoint);
            if (_owners.Remove(endpoint.EndpointId, out var owner))
            {
                owner.FailImmediately(Now(), "The render endpoint configuration changed.");
            }
        }
        else
        {
            _observations[endpoint.EndpointId] = observation with { Snapshot = endpoint };
        }
    }

    /// <summary>
    /// SpecificEndpoint has no selection generation (always 0); its staleness shows up through the
    /// observation generation and the configuration fingerprint.
    /// </summary>
    private long GetSelectionGenerationLocked(SoundResponseOutputEndpointSelectionMode mode) => mode switch
    {
        SoundResponseOutputEndpointSelectionMode.SpecificEndpoint => 0,
        SoundResponseOutputEndpointSelectionMode.WindowsDefault => _windowsDefaultSelectionGeneration,
        SoundResponseOutputEndpointSelectionMode.AppGlobal => _globalSelectionGeneration,
        _ => 0
    };

    /// <summary>
    /// Unknown or blank identities report generation 0, the same value as a first-seen endpoint.
    /// </summary>
    private long GetEndpointObservationGenerationLocked(string? endpointIdentity)
    {
        return !string.IsNullOrWhiteSpace(endpointIdentity)
            && _observations.TryGetValue(endpointIdentity, out var observation)
                ? observation.Generation
                : 0;
    }

    private void AdvanceWindowsDefaultSelectionGenerationLocked()
    {
        // checked makes an overflow throw instead of wrapping to a value older snapshots might
        // match.
        _windowsDefaultSelectionGeneration = checked(_windowsDefaultSelectionGeneration + 1);
    }

    private void AdvanceGlobalSelectionGenerationLocked()
    {
        _globalSelectionGeneration = checked(_globalSelectionGeneration + 1);
    }

    /// <summary>
    /// Observation state per endpoint, route state compared by value, and one topology read's
    /// devices, default and selection.
    /// </summary>
    private sealed record EndpointObservation(long Generation, RenderDeviceSnapshot? Snapshot);
    private sealed record RouteSelectionObservation(string GlobalEndpointSetKey, long GlobalGeneration, string? WindowsDefaultEndpointId, bool GlobalFollowsWindowsDefault);
    private sealed record EndpointTopology(IReadOnlyDictionary<string, RenderDeviceSnapshot> Devices, RenderDeviceSnapshot? WindowsDefault, WasapiGlobalRenderEndpointSelectionSnapshot GlobalSelection);

    /// <summary>
    /// Blank identities never match, so an absent or empty identity resolves like a missing device.
    /// </summary>
    private static RenderDeviceSnapshot? Find(EndpointTopology topology, string? endpointId)
    {
        return !string.IsNullOrWhiteSpace(endpointId) && topology.Devices.TryGetValue(endpointId, out var device)
            ? device
            : null;
    }

    /// <summary>
    /// Turns a selection into the public snapshot. The configuration fingerprint is null when
    /// unresolved, and the digest covers resolution, both generations and the fallback reason.
    /// </summary>
    private static SoundResponseRuntimeEndpointSnapshot ToRuntimeSnapshot(EndpointSelection selection)
    {
        var resolution = new SoundResponseEndpointResolution(
            selection.Mode,
            selection.RequestedEndpointIdentity,
            selection.ResolvedEndpoint?.EndpointId,
            selection.ResolvedEndpoint is null ? null : ComputeEndpointConfigurationFingerprint(selection.ResolvedEndpoint),
            selection.ActualFallback);
        var frozen = ComputeFrozenEndpointSnapshot(
            resolution,
            selection.Generation,
            selection.FallbackReason,
            selection.EndpointObservationGeneration);
        return new SoundResponseRuntimeEndpointSnapshot(resolution, selection.Generation, frozen, selection.FallbackReason)
        {
            EndpointObservationGeneration = selection.EndpointObservationGeneration
        };
    }

    /// <summary>
    /// ActualFallback is None when the primary was used and the permitted policy when a fallback
    /// device was chosen.
    /// </summary>
    private sealed record EndpointSelection(
        SoundResponseOutputEndpointSelectionMode Mode,
        string? RequestedEndpointIdentity,
        RenderDeviceSnapshot? ResolvedEndpoint,
        SoundResponseEndpointFallbackPolicy ActualFallback,
        string? FallbackReason,
        long Generation,
        long EndpointObservationGeneration)
    {
        public static EndpointSelection Unresolved(SoundResponseOutputEndpointSelectionMode mode, string? requested, long generation, long endpointObservationGeneration)
            => new(mode, requested, null, SoundResponseEndpointFallbackPolicy.None, null, generation, endpointObservationGeneration);

        public static EndpointSelection Resolved(SoundResponseOutputEndpointSelectionMode mode, string? requested, RenderDeviceSnapshot resolved, SoundResponseEndpointFallbackPolicy fallback, string? reason, long generation, long endpointObservationGeneration)
            => new(mode, requested, resolved, fallback, reason, generation, endpointObservationGeneration);
    }

    /// <summary>
    /// Every frozen request field must equal its recomputed value. Example: a request frozen at
    /// WindowsDefault selection generation 3 fails once a default change has moved that generation
    /// to 4.
    /// </summary>
    private static bool MatchesFrozenRequest(SoundResponseRenderRequest request, EndpointSelection selection)
    {
        var frozen = ToRuntimeSnapshot(selection);
        return request.EndpointSelectionGeneration == selection.Generation
            && request.EndpointObservationGeneration == selection.EndpointObservationGeneration
            && request.EndpointFallbackPolicy == selection.ActualFallback
            && string.Equals(request.ResolvedEndpointId, selection.ResolvedEndpoint?.EndpointId, StringComparison.Ordinal)
            && string.Equals(request.ResolvedEndpointConfigurationFingerprint, frozen.Resolution.ResolvedConfigurationFingerprint, StringComparison.Ordinal)
            && string.Equals(request.FrozenEndpointSnapshot, frozen.FrozenEndpointSnapshot, StringComparison.Ordinal)
            && request.EndpointSelectionMode == selection.Mode;
    }

    /// <summary>
    /// Rejects negative generations, an empty digest and undefined enum values before any
    /// re-resolution is attempted.
    /// </summary>
    private static bool IsWellFormed(SoundResponseRuntimeEndpointSnapshot snapshot)
    {
        return snapshot.EndpointSelectionGeneration >= 0
            && snapshot.EndpointObservationGeneration >= 0
            && !string.IsNullOrWhiteSpace(snapshot.FrozenEndpointSnapshot)
            && Enum.IsDefined(snapshot.Resolution.SelectionMode)
            && Enum.IsDefined(snapshot.Resolution.FallbackPolicy);
    }

    /// <summary>
    /// Resolution is compared with its == operator; the other fields are compared ordinally or
    /// numerically.
    /// </summary>
    private static bool SameSnapshot(
        SoundResponseRuntimeEndpointSnapshot expected,
        SoundResponseRuntimeEndpointSnapshot actual)
    {
        return expected.EndpointSelectionGeneration == actual.EndpointSelectionGeneration
            && expected.EndpointObservationGeneration == actual.EndpointObservationGeneration
            && string.Equals(expected.FrozenEndpointSnapshot, actual.FrozenEndpointSnapshot, StringComparison.Ordinal)
            && string.Equals(expected.FallbackReason, actual.FallbackReason, StringComparison.Ordinal)
            && expected.Resolution == actual.Resolution;
    }

    /// <summary>
    /// A stable digest of every render-relevant endpoint field.
    /// </summary>
    public static string ComputeEndpointConfigurationFingerprint(RenderDeviceSnapshot endpoint)
    {
        // The fields are newline-joined, null optional ids become "<null>", and numbers use the
        // invariant culture so the digest does not vary with locale. SHA-256 over UTF-8 yields 64
        // uppercase hex characters.
        ArgumentNullException.ThrowIfNull(endpoint);
        const char Separator = '\n';
        string[] values =
        [
            endpoint.EndpointId,
            endpoint.ContainerId ?? "<null>",
            endpoint.HardwareId ?? "<null>",
            endpoint.DisplayName,
            ((int)endpoint.Kind).ToString(System.Globalization.CultureInfo.InvariantCulture),
            endpoint.MixFormat.SampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
            endpoint.MixFormat.Channels.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ((int)endpoint.MixFormat.SampleFormat).ToString(System.Globalization.CultureInfo.InvariantCulture)
        ];
        var material = string.Join(Separator, values);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Binds an enqueued item to its endpoint selection, endpoint configuration, and generations.
    /// The generation changed by endpoint/default events is therefore included in the digest.
    /// </summary>
    public static string ComputeFrozenEndpointSnapshot(
        SoundResponseEndpointResolution resolution,
        long generation,
        string? fallbackReason = null,
        long endpointObservationGeneration = 0)
    {
        // Same encoding as the configuration fingerprint. Any change in mode, identities,
        // fingerprint, fallback, either generation or the reason gives a different digest.
        const char Separator = '\n';
        string[] values =
        [
            ((int)resolution.SelectionMode).ToString(System.Globalization.CultureInfo.InvariantCulture),
            resolution.RequestedEndpointIdentity ?? "<null>",
            resolution.ResolvedEndpointIdentity ?? "<null>",
            resolution.ResolvedConfigurationFingerprint ?? "<null>",
            ((int)resolution.FallbackPolicy).ToString(System.Globalization.CultureInfo.InvariantCulture),
            generation.ToString(System.Globalization.CultureInfo.InvariantCulture),
            endpointObservationGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture),
            fallbackReason ?? "<null>"
        ];
        var material = string.Join(Separator, values);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Fails only operations started in the given mode on every owner, iterating a copy, then drops
    /// owners left empty.
    /// </summary>
    private void FailSelectedRoutesLocked(
        SoundResponseOutputEndpointSelectionMode mode,
        RenderTimestamp now,
        string detail)
    {
        foreach (var owner in _owners.Values.ToArray())
        {
            owner.FailFollowingSelection(mode, now, detail);
        }

        foreach (var pair in _owners.Where(pair => pair.Value.IsEmpty).ToArray())
        {
            _owners.Remove(pair.Key);
        }
    }

    /// <summary>
    /// Rejections carry no handle, and they report the endpoint id frozen in the request rather
    /// than a freshly resolved one.
    /// </summary>
    private static SoundResponseRenderStartResult Rejected(
        SoundResponseRenderRequest request,
        SoundResponseRenderResultKind kind,
        RenderTimestamp now,
        string detail,
        Exception? exception = null)
    {
        return new SoundResponseRenderStartResult(
            CreateResult(kind, request.OperationId, request.ResolvedEndpointId, now, detail, exception, request.RenderLegId),
            null);
    }

    /// <summary>
    /// Pairs the monotonic epoch and time with wall-clock UTC for each result.
    /// </summary>
    internal readonly record struct RenderTimestamp(MonotonicEpochId Epoch, MonotonicTimestamp Monotonic, DateTimeOffset Utc);

    /// <summary>
    /// A non-zero offset is converted, so Utc always carries a zero offset.
    /// </summary>
    private RenderTimestamp Now()
    {
        var utc = _clock.UtcNow;
        return new RenderTimestamp(
            _clock.MonotonicEpoch,
            _clock.MonotonicNow,
            utc.Offset == TimeSpan.Zero ? utc : utc.ToUniversalTime());
    }

    /// <summary>
    /// RenderLegId falls back to the operation id when none is given.
    /// </summary>
    private static SoundResponseRenderResult CreateResult(
        SoundResponseRenderResultKind kind,
        Guid operationId,
        string? endpointId,
        RenderTimestamp now,
        string detail,
        Exception? exception = null,
        Guid? renderLegId = null)
    {
        return new SoundResponseRenderResult(
            kind,
            operationId,
            endpointId,
            now.Epoch,
            now.Monotonic,
            now.Utc,
            detail,
            exception)
        {
            RenderLegId = renderLegId ?? operationId
        };
    }

    /// <summary>
    /// Bounded memory: with 4096 ids retained, the 4097th acceptance evicts the oldest id, which
    /// could then be accepted again.
    /// </summary>
    private void RememberAcceptedRenderLeg(Guid renderLegId)
    {
        _acceptedRenderLegIds.Add(renderLegId);
        _acceptedRenderLegOrder.Enqueue(renderLegId);
        if (_acceptedRenderLegOrder.Count > OperationIdRetentionLimit)
        {
            var expired = _acceptedRenderLegOrder.Dequeue();
            _acceptedRenderLegIds.Remove(expired);
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// One output and one mixer per endpoint. The output opens on the first Add and closes when the
    /// last operation leaves, or when everything is stopped or failed.
    /// </summary>
    private sealed class EndpointOwner
    {
        private readonly RenderDeviceSnapshot _endpoint;
        private readonly IWasapiSoundResponseOutputFactory _factory;
        private readonly Func<RenderTimestamp> _now;
        private IWasapiSoundResponseOutput? _output;
        private MixingSampleProvider? _mixer;
        /// <summary>
        /// Separate from the broker lock. Render-side callbacks such as natural completion or an
        /// unexpected stop take only this lock, while broker code takes it nested inside the broker
        /// lock.
        /// </summary>
        private readonly object _gate = new();
        private readonly Dictionary<Guid, ActiveOperation> _operations = [];

        public EndpointOwner(RenderDeviceSnapshot endpoint, IWasapiSoundResponseOutputFactory factory, Func<RenderTimestamp> now)
        {
            _endpoint = endpoint;
            _factory = factory;
            _now = now;
        }

        /// <summary>
        /// Builds the chain source, operation provider, format adapter, completion reporter, and
        /// adds it to the mixer; returns a handle whose stop delegate is this owner's Stop.
        /// </summary>
        public WasapiRenderHandle Add(SoundResponseRenderRequest request, WasapiSoundResponseRenderSource source, double initialApplicationVolume)
        {
            lock (_gate)
            {
                if (_operations.ContainsKey(request.RenderLegId))
                {
                    throw new InvalidOperationException("A render leg may be accepted only once per endpoint owner.");
                }

                // Opens the output on first use; if that throws, nothing is added and the
                // exception reaches StartAsync.
                EnsureOutput();
                var operation = new OperationSampleProvider(
                    source.Provider,
                    request.PlaybackMode,
                    initialApplicationVolume,
                    request.FixedLoopCount,
                    request.FixedDuration,
                    request.FadeIn,
                    request.FadeOut);
                // Adapted to the mixer's WaveFormat, since NAudio's MixingSampleProvider only
                // accepts inputs in its own format.
                var input = RenderFormatAdapter.Adapt(operation, _mixer!.WaveFormat);
                var handle = new WasapiRenderHandle(request.OperationId, request.RenderLegId, Stop);
                // The reporter marks first data, publishes the RenderAccepted result for the first
                // non-empty buffer, and calls FinishNaturally once the operation reports
                // completion.
                var reporting = new CompletionReportingSampleProvider(
                    input,
                    () => operation.IsCompleted,
                    handle.MarkFirstDataObserved,
                    Now,
                    time => handle.ReportFirstData(CreateResult(
                        SoundResponseRenderResultKind.RenderAccepted,
                        request.OperationId,
                        _endpoint.EndpointId,
                        time,
                        "The endpoint owner obtained the first non-empty render buffer. This does not establish AcousticStarted.",
                        renderLegId: request.RenderLegId)),
                    time => FinishNaturally(request.RenderLegId, time));
                var active = new ActiveOperation(source, operation, reporting, handle, request.EndpointSelectionMode, request.UsesLiveApplicationVolume);
                _operations.Add(request.RenderLegId, active);
                _mixer!.AddMixerInput(reporting);
                return handle;
            }
        }

        /// <summary>
        /// Applies the live volume with the given ramp, only to operations flagged to follow it.
        /// </summary>
        public void SetLiveApplicationVolume(double volume, TimeSpan smoothing)
        {
            lock (_gate)
            {
                foreach (var operation in _operations.Values)
                {
                    if (operation.UsesLiveApplicationVolume)
                    {
                        operation.Provider.SetUserGain(volume, smoothing);
                    }
                }
            }
        }

        /// <summary>
        /// Graceful stop: the provider is asked to stop, which allows any fade-out, and the
        /// operation stays in the mixer until FinishNaturally reports it as Stopped. Repeated calls
        /// and unknown ids do nothing.
        /// </summary>
        public void Stop(Guid operationId)
        {
            lock (_gate)
            {
                if (!_operations.TryGetValue(operationId, out var operation) || operation.StopRequested)
                {
                    return;
                }

                operation.Provider.RequestStop();
                operation.StopRequested = true;
            }
        }

        /// <summary>
        /// Completes every operation as Stopped without an exception and closes the output.
        /// </summary>
        public void StopAllImmediately(RenderTimestamp now, string detail)
        {
            lock (_gate)
            {
                CompleteAllLocked(now, detail, null);
            }
        }

        /// <summary>
        /// Completes every operation as RouteChanged, carrying a WasapiRenderException with the
        /// detail text.
        /// </summary>
        public void FailImmediately(RenderTimestamp now, string detail)
        {
            lock (_gate)
            {
                CompleteAllLocked(now, detail, new WasapiRenderException(detail));
            }
        }

        public bool IsEmpty
        {
            get
            {
                lock (_gate)
                {
                    return _operations.Count == 0;
                }
            }
        }

        /// <summary>
        /// Removes only operations started in the given selection mode, completes each as
        /// RouteChanged without an exception, and closes the output if none remain.
        /// </summary>
        public void FailFollowingSelection(
            SoundResponseOutputEndpointSelectionMode selectionMode,
            RenderTimestamp now,
            string detail)
        {
            lock (_gate)
            {
                foreach (var operationId in _operations
                    .Where(pair => pair.Value.SelectionMode == selectionMode)
                    .Select(pair => pair.Key)
                    .ToArray())
                {
                    var active = _operations[operationId];
                    _operations.Remove(operationId);
                    // Taken out of the mixer first, so the render side no longer reads from a
                    // source that is about to be disposed.
                    _mixer?.RemoveMixerInput(active.Input);
                    active.Provider.RequestStop();
                    active.Source.Dispose();
                    active.Handle.Complete(CreateResult(
                        SoundResponseRenderResultKind.RouteChanged,
                        active.Handle.OperationId,
                        _endpoint.EndpointId,
                        now,
                        detail,
                        renderLegId: active.Handle.RenderLegId));
                }

                DisposeOutputIfIdle();
            }
        }

        /// <summary>
        /// Creates a float mixer in the endpoint's rate and channel count. ReadFully makes the
        /// mixer keep returning full buffers of silence even with no inputs, so the output keeps
        /// running between operations.
        /// </summary>
        private void EnsureOutput()
        {
            if (_output is not null)
            {
                return;
            }

            var format = WaveFormat.CreateIeeeFloatWaveFormat(
                _endpoint.MixFormat.SampleRate,
                _endpoint.MixFormat.Channels);
            _mixer = new MixingSampleProvider(format) { ReadFully = true };
            var output = _factory.Create(_endpoint);
            try
            {
                output.PlaybackStopped += Output_OnPlaybackStopped;
                output.Initialize(_mixer);
                output.Play();
                _output = output;
            }
            catch
            {
                output.PlaybackStopped -= Output_OnPlaybackStopped;
                output.Dispose();
                _mixer = null;
                throw;
            }
        }

        /// <summary>
        /// Only unexpected stops reach here, since deliberate paths detach the handler before
        /// stopping. A missing exception is replaced so operations still complete as RouteChanged,
        /// and the next Add reopens the output.
        /// </summary>
        private void Output_OnPlaybackStopped(object? sender, WasapiRenderOutputStoppedEventArgs e)
        {
            var failure = e.Exception ?? new WasapiRenderException("The render endpoint stopped unexpectedly without a requested stop.");
            lock (_gate)
            {
                CompleteAllLocked(Now(), "Render endpoint stopped unexpectedly.", failure);
            }
        }

        /// <summary>
        /// Fields are cleared before the operations complete, so a later Add opens a fresh output.
        /// Each operation completes as Stopped when no failure is given and as RouteChanged
        /// otherwise.
        /// </summary>
        private void CompleteAllLocked(RenderTimestamp now, string detail, Exception? failure)
        {
            var output = _output;
            _output = null;
            _mixer = null;

            foreach (var active in _operations.Values)
            {
                active.Provider.RequestStop();
                active.Source.Dispose();
                active.Handle.Complete(CreateResult(
                    failure is null ? SoundResponseRenderResultKind.Stopped : SoundResponseRenderResultKind.RouteChanged,
                    active.Handle.OperationId,
                    _endpoint.EndpointId,
                    now,
                    detail,
                    failure,
                    active.Handle.RenderLegId));
            }

            _operations.Clear();
            if (output is not null)
            {
                try
                {
                    // Detached before RequestStop, so this deliberate stop is not reported back as
                    // an unexpected one.
                    output.PlaybackStopped -= Output_OnPlaybackStopped;
                    output.RequestStop();
                }
                finally
                {
                    output.Dispose();
                }
            }
        }

        /// <summary>
        /// Called by the reporting provider once the operation reports completion. It does nothing
        /// if a stop-all or a route failure already removed the leg.
        /// </summary>
        private void FinishNaturally(Guid operationId, RenderTimestamp time)
        {
            lock (_gate)
            {
                if (!_operations.Remove(operationId, out var active))
                {
                    return;
                }

                _mixer?.RemoveMixerInput(active.Input);
                active.Source.Dispose();
                // A leg that had a graceful stop requested ends as Stopped after its fade-out;
                // otherwise it ends as Completed.
                active.Handle.Complete(CreateResult(
                    active.StopRequested ? SoundResponseRenderResultKind.Stopped : SoundResponseRenderResultKind.Completed,
                    active.Handle.OperationId,
                    _endpoint.EndpointId,
                    time,
                    active.StopRequested ? "Operation stopped after its requested fade-out." : "Operation source completed.",
                    renderLegId: active.Handle.RenderLegId));
                DisposeOutputIfIdle();
            }
        }

        /// <summary>
        /// Closes the output only when no operations remain and an output exists, detaching the
        /// stop handler first for the same reason as in CompleteAllLocked.
        /// </summary>
        private void DisposeOutputIfIdle()
        {
            if (_operations.Count != 0 || _output is null)
            {
                return;
            }

            var output = _output;
            _output = null;
            _mixer = null;
            try
            {
                output.PlaybackStopped -= Output_OnPlaybackStopped;
                output.RequestStop();
            }
            finally
            {
                output.Dispose();
            }
        }

        private RenderTimestamp Now()
        {
            return _now();
        }

        /// <summary>
        /// Per-leg state. StopRequested is read and written only under the owner's lock.
        /// </summary>
        private sealed class ActiveOperation
        {
            public ActiveOperation(
                WasapiSoundResponseRenderSource source,
                OperationSampleProvider provider,
                ISampleProvider input,
                WasapiRenderHandle handle,
                SoundResponseOutputEndpointSelectionMode selectionMode,
                bool usesLiveApplicationVolume)
            {
                Source = source;
                Provider = provider;
                Input = input;
                Handle = handle;
                SelectionMode = selectionMode;
                UsesLiveApplicationVolume = usesLiveApplicationVolume;
            }

            public WasapiSoundResponseRenderSource Source { get; }
            public OperationSampleProvider Provider { get; }
            public ISampleProvider Input { get; }
            public WasapiRenderHandle Handle { get; }
            public SoundResponseOutputEndpointSelectionMode SelectionMode { get; }
            public bool UsesLiveApplicationVolume { get; }

            public bool StopRequested { get; set; }
        }
    }

    /// <summary>
    /// Exposes two tasks. FirstDataSubmitted resolves with the RenderAccepted result for the first
    /// non-empty buffer, or with the terminal result if the leg ends before any data was observed.
    /// </summary>
    private sealed class WasapiRenderHandle : ISoundResponseRenderHandle
    {
        private readonly Action<Guid> _stop;
        private int _stopRequested;
        private int _firstDataObserved;
        private readonly TaskCompletionSource<SoundResponseRenderResult> _firstData = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<SoundResponseRenderResult> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public WasapiRenderHandle(Guid operationId, Guid renderLegId, Action<Guid> stop)
        {
            OperationId = operationId;
            RenderLegId = renderLegId;
            _stop = stop;
        }

        public Guid OperationId { get; }

        public Guid RenderLegId { get; }

        public Task<SoundResponseRenderResult> FirstDataSubmitted => _firstData.Task;

        public Task<SoundResponseRenderResult> Completion => _completion.Task;

        public ValueTask StopAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The exchange lets only the first StopAsync call reach the owner, even under
            // concurrent calls.
            if (Interlocked.Exchange(ref _stopRequested, 1) == 0)
            {
                _stop(RenderLegId);
            }

            return ValueTask.CompletedTask;
        }

        public void ReportFirstData(SoundResponseRenderResult result)
        {
            _firstData.TrySetResult(result);
        }

        /// <summary>
        /// Set before ReportFirstData runs. Complete checks the flag, so an observed first buffer
        /// is never replaced by the terminal result.
        /// </summary>
        public void MarkFirstDataObserved()
        {
            Interlocked.Exchange(ref _firstDataObserved, 1);
        }

        public void Complete(SoundResponseRenderResult result)
        {
            // Without observed data the first-data task would never resolve, so it receives the
            // terminal result; TrySetResult makes repeated completions harmless.
            if (Volatile.Read(ref _firstDataObserved) == 0)
            {
                _firstData.TrySetResult(result);
            }

            _completion.TrySetResult(result);
        }
    }
}
