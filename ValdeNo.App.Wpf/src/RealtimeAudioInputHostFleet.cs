/*
 * Keeps one capture lane per route expanded from the current endpoint selection set, keyed by
 * route identity, and forwards each lane host's snapshot, configuration and failure callbacks to
 * the owner's delegates. Two locks cooperate: _gate guards the lane dictionary and the selection
 * fields for short synchronous sections, while _selectionSerial serialises the long async
 * operations, which are selection replacement, configuration replacement, fleet-wide fences and
 * disposal. A selection replacement fences and drains every lane, builds lanes for new routes,
 * swaps the dictionary and selection together under the gate, bumps a generation counter, releases
 * the fences, publishes, and then disposes obsolete hosts and starts new ones. Publications for
 * the primary and live routes carry a route identity and a generation, and they are dropped once
 * either has moved on. A separate live-projection route picks which lane feeds the live gauge when
 * the primary has no usable level.
 */
using System.Collections.Immutable;
using ValdeNo.App.Wpf.SoundResponse;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Time;
using ValdeNo.Presentation.Models;

namespace ValdeNo.App.Wpf;

/// <summary>
/// One supervised raw realtime lane per explicit selected endpoint.
/// </summary>
internal sealed class RealtimeAudioInputHostFleet : IAsyncDisposable
{
    /// <summary>
    /// After construction, this dictionary is read and written only under _gate. Its keys must
    /// match the routes the current selection expands to, because the ordered helpers index it
    /// directly.
    /// </summary>
    private readonly Dictionary<string, LaneEntry> _lanes =
        new(StringComparer.Ordinal);
    private readonly RealtimeAudioInputLaneHostFactory _hostFactory;
    private readonly Action<string, long, MonitoringSnapshot> _applyPrimarySnapshot;
    private readonly Action<string, CaptureConfigurationPublication> _applyLaneCaptureConfiguration;
    private readonly Action<string, long, CaptureConfigurationPublication> _applyPrimaryCaptureConfiguration;
    private readonly Action<string, long>? _clearPrimaryProjection;
    private readonly Action<CaptureEndpointLaneSnapshot> _applyLaneSnapshot;
    private readonly Action<string, Exception>? _reportLaneFailure;
    /// <summary>
    /// Guards the dictionary, the selection and the projection fields. The primary snapshot,
    /// configuration and clear delegates are invoked while this lock is held, so those delegates
    /// run inside it. Lane publication runs outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Single-slot semaphore shared by replacement, configuration replacement, fencing and
    /// disposal. A fence returned by FenceRuntimeBatchAdmissionAndDrainAsync keeps the slot until
    /// it is disposed, so those other operations wait for it.
    /// </summary>
    private readonly SemaphoreSlim _selectionSerial = new(1, 1);

    private CaptureEndpointSelectionSet _selection;
    /// <summary>
    /// Route whose monitoring snapshots reach the primary snapshot delegate. It starts as the
    /// primary route and moves to another lane only when the primary lacks a usable live level.
    /// </summary>
    private string _liveProjectionRouteIdentity;
    /// <summary>
    /// Incremented once for each accepted selection replacement. Callbacks capture it and compare
    /// it later, so publications prepared under an older selection are dropped.
    /// </summary>
    private long _selectionGeneration;
    /// <summary>
    /// Set together with _soundResponseSinkRouteIdentity only after installation succeeds. While it
    /// is set, replacing the selection with a different configuration throws.
    /// </summary>
    private IRealtimeSoundResponseCaptureSink? _installedSoundResponseSink;
    private string? _soundResponseSinkRouteIdentity;
    /// <summary>
    /// Owner's request for a live display. Only the lane on the live projection route is told it is
    /// wanted.
    /// </summary>
    private bool _liveMonitoringDisplayRequested;
    /// <summary>
    /// Lanes created by later replacements are started only once Start has run. Before that, Start
    /// itself starts them.
    /// </summary>
    private bool _started;
    private bool _disposed;

    public RealtimeAudioInputHostFleet(
        CaptureEndpointSelectionSet initialSelection,
        RealtimeAudioInputLaneHostFactory createLaneHost,
        Action<string, long, MonitoringSnapshot> applyPrimaryLiveSnapshot,
        Action<string, CaptureConfigurationPublication> applyLaneCaptureConfiguration,
        Action<string, long, CaptureConfigurationPublication> applyPrimaryCaptureConfiguration,
        Action<CaptureEndpointLaneSnapshot> applyCaptureLaneSnapshot,
        Action<string, Exception>? reportCaptureLaneFailure = null,
        Action<string, long>? clearPrimaryProjectionForPromotion = null)
    {
        _selection = initialSelection ?? throw new ArgumentNullException(nameof(initialSelection));
        _liveProjectionRouteIdentity = GetPrimaryRouteIdentity(initialSelection);
        _hostFactory = createLaneHost ?? throw new ArgumentNullException(nameof(createLaneHost));
        _applyPrimarySnapshot = applyPrimaryLiveSnapshot ?? throw new ArgumentNullException(nameof(applyPrimaryLiveSnapshot));
        _applyLaneCaptureConfiguration = applyLaneCaptureConfiguration ?? throw new ArgumentNullException(nameof(applyLaneCaptureConfiguration));
        _applyPrimaryCaptureConfiguration = applyPrimaryCaptureConfiguration ?? throw new ArgumentNullException(nameof(applyPrimaryCaptureConfiguration));
        _applyLaneSnapshot = applyCaptureLaneSnapshot ?? throw new ArgumentNullException(nameof(applyCaptureLaneSnapshot));
        _reportLaneFailure = reportCaptureLaneFailure;
        _clearPrimaryProjection = clearPrimaryProjectionForPromotion;

        // Lanes are created in the Starting state but not started until Start. Dictionary.Add
        // throws if two routes share an identity.
        foreach (var route in initialSelection.ExpandRoutes())
        {
            var lane = CreateLane(route, IsPrimaryRoute(initialSelection, route));
            _lanes.Add(lane.RouteIdentity, lane);
        }
    }

    public CaptureEndpointSelectionSet Selection
    {
        get
        {
            lock (_gate)
            {
                return _selection;
            }
        }
    }

    public long SelectionGeneration
    {
        get
        {
            lock (_gate)
            {
                return _selectionGeneration;
            }
        }
    }

    /// <summary>
    /// Lets a holder of a primary publication check that its route is still primary and its
    /// generation is still current. It returns false after disposal instead of throwing.
    /// </summary>
    public bool IsCurrentPrimaryProjection(string routeIdentity, long selectionGeneration)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);

        lock (_gate)
        {
            return !_disposed &&
                _selectionGeneration == selectionGeneration &&
                string.Equals(GetPrimaryRouteIdentity(_selection), routeIdentity, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Same check as above, against the live projection route instead of the primary.
    /// </summary>
    public bool IsCurrentLiveProjection(string routeIdentity, long selectionGeneration)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);

        lock (_gate)
        {
            return !_disposed &&
                _selectionGeneration == selectionGeneration &&
                string.Equals(_liveProjectionRouteIdentity, routeIdentity, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Proposes a selection that makes the current live projection route primary. It requires
    /// explicit endpoints, a live route different from the primary, a lane with a usable level and
    /// a lane that has published a capture configuration. For example, with primary A silent and B
    /// detecting a finite level with a configuration, it returns ForEndpoints(devices, B). It only
    /// builds the proposal and changes no state.
    /// </summary>
    public bool TryCreateHealthyLiveProjectionPromotion(
        out CaptureEndpointSelectionSet? promotedSelection)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            promotedSelection = null;
            if (_selection.FollowsSystemDefault)
            {
                return false;
            }

            var primaryRouteIdentity = GetPrimaryRouteIdentity(_selection);
            if (string.Equals(primaryRouteIdentity, _liveProjectionRouteIdentity, StringComparison.Ordinal) ||
                !_lanes.TryGetValue(_liveProjectionRouteIdentity, out var candidate) ||
                !HasUsableLiveLevel(candidate.LatestSnapshot) ||
                candidate.LatestCaptureConfiguration is null)
            {
                return false;
            }

            promotedSelection = CaptureEndpointSelectionSet.ForEndpoints(
                _selection.SelectedDevices,
                _liveProjectionRouteIdentity);
            return true;
        }
    }

    /// <summary>
    /// Snapshots come back in the selection's route order, not dictionary order.
    /// </summary>
    public ImmutableArray<CaptureEndpointLaneSnapshot> LaneSnapshots
    {
        get
        {
            lock (_gate)
            {
                return CreateOrderedSnapshotsLocked();
            }
        }
    }

    /// <summary>
    /// Looks the lane up by the selection's primary route identity. After disposal the dictionary
    /// is empty, so this indexer throws.
    /// </summary>
    public CaptureEndpointLaneSnapshot PrimaryLane
    {
        get
        {
            lock (_gate)
            {
                var primaryRoute = GetPrimaryRouteIdentity(_selection);
                return _lanes[primaryRoute].CreateSnapshot();
            }
        }
    }

    public bool IsPrimaryRoute(string routeIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);

        lock (_gate)
        {
            return string.Equals(GetPrimaryRouteIdentity(_selection), routeIdentity, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Throws when the factory produced a host of another implementation for the primary route.
    /// </summary>
    internal RealtimeAudioInputHost PrimaryRealtimeHost
    {
        get
        {
            lock (_gate)
            {
                var primaryRoute = GetPrimaryRouteIdentity(_selection);
                return _lanes[primaryRoute].Host as RealtimeAudioInputHost ??
                    throw new InvalidOperationException("The production fleet primary lane is not a realtime audio-input host.");
            }
        }
    }

    /// <summary>
    /// A second call returns at once. The flag and lane list are taken under the gate, and each
    /// lane's Starting snapshot is published and its host started outside it. A start failure is
    /// recorded on that lane and does not stop the later ones.
    /// </summary>
    public void Start()
    {
        LaneEntry[] lanes;
        lock (_gate)
        {
            ThrowIfDisposed();
            if (_started)
            {
                return;
            }

            _started = true;
            lanes = CreateOrderedLanesLocked();
        }

        foreach (var lane in lanes)
        {
            PublishLane(lane.CreateSnapshot());
            TryStartLane(lane);
        }
    }

    public async Task ReplaceCaptureEndpointSelectionsAsync(
        CaptureEndpointSelectionSet selection,
        CancellationToken cancellationToken = default)
    {
        await ReplaceCaptureEndpointSelectionsCoreAsync(selection, prepareRuntimeOwnershipWhileFenced: null, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the caller's step while every lane is fenced, after new lanes are built and before the
    /// swap. The step receives the previous and new selections.
    /// </summary>
    internal async Task ReplaceCaptureEndpointSelectionsWithRuntimeTransitionAsync(
        CaptureEndpointSelectionSet selection,
        Func<CaptureEndpointSelectionSet, CaptureEndpointSelectionSet, CancellationToken, ValueTask> prepareRuntimeOwnershipWhileFenced,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prepareRuntimeOwnershipWhileFenced);
        await ReplaceCaptureEndpointSelectionsCoreAsync(
            selection,
            prepareRuntimeOwnershipWhileFenced,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task ReplaceCaptureEndpointSelectionsCoreAsync(
        CaptureEndpointSelectionSet selection,
        Func<CaptureEndpointSelectionSet, CaptureEndpointSelectionSet, CancellationToken, ValueTask>? prepareRuntimeOwnershipWhileFenced,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // WaitAsync runs before the try, so a cancelled wait throws without a matching Release.
        await _selectionSerial.WaitAsync(cancellationToken).ConfigureAwait(false);
        // These lists are declared outside the try so the finally block can release fences and
        // dispose lanes that were never installed.
        var runtimeFences = new List<IAsyncDisposable>();
        var created = new List<LaneEntry>();
        try
        {
            ThrowIfDisposed();
            CaptureEndpointSelectionSet previousSelection;
            LaneEntry[] fencedLanes;
            lock (_gate)
            {
                // An installed sound-response sink blocks changes of configuration. This check
                // runs before the no-op check, so an unchanged selection never throws here.
                if (_installedSoundResponseSink is not null &&
                    !_selection.TargetsSameConfigurationAs(selection))
                {
                    throw new InvalidOperationException(
                        "声音响应开启期间不能更改收音设备；请先关闭声音响应。");
                }

                previousSelection = _selection;
                // Nothing changes for the same configuration. The finally block then finds both
                // lists empty and only releases the semaphore.
                if (previousSelection.TargetsSameConfigurationAs(selection))
                {
                    return;
                }

                fencedLanes = CreateOrderedLanesLocked();
            }

            // Fences are taken one lane at a time in selection order. If one throws, the finally
            // block disposes the fences already taken, in reverse order.
            foreach (var lane in fencedLanes)
            {
                runtimeFences.Add(await lane.Host.FenceRuntimeBatchAdmissionAndDrainAsync(cancellationToken)
                    .ConfigureAwait(false));
            }

            var routes = selection.ExpandRoutes().ToArray();
            var desiredRouteIdentities = routes
                .Select(GetRouteIdentity)
                .ToHashSet(StringComparer.Ordinal);
            string[] currentRouteIdentities;
            lock (_gate)
            {
                ThrowIfDisposed();
                // Copies the keys so new lane hosts can be built without holding the gate.
                currentRouteIdentities = _lanes.Keys.ToArray();
            }

            // New lanes are built outside the lock and are not in the dictionary yet. Any callback
            // from them fails the route lookup and is ignored until they are added below.
            foreach (var route in routes)
            {
                var routeIdentity = GetRouteIdentity(route);
                if (!currentRouteIdentities.Contains(routeIdentity, StringComparer.Ordinal))
                {
                    created.Add(CreateLane(route, IsPrimaryRoute(selection, route)));
                }
            }

            // This is the last cancellation check. Once the swap below begins, the token is no
            // longer consulted.
            cancellationToken.ThrowIfCancellationRequested();
            if (prepareRuntimeOwnershipWhileFenced is not null)
            {
                await prepareRuntimeOwnershipWhileFenced(previousSelection, selection, cancellationToken)
                    .ConfigureAwait(false);
            }

            LaneEntry[] obsolete;
            ImmutableArray<CaptureEndpointLaneSnapshot> signalSnapshots;
            MonitoringSnapshot? pendingPrimarySnapshot;
            CaptureConfigurationPublication? pendingPrimaryConfiguration;
            string primaryRouteIdentity;
            string liveProjectionRouteIdentity;
            long publicationGeneration;
            bool primaryClearRequired;
            bool shouldStart;
            // Example: previous {A primary, B}, new {B primary, C}. A is removed and marked
            // Stopped, B stays and becomes primary, C is added, the generation goes from n to n+1,
            // and primaryClearRequired is true because A differs from B.
            lock (_gate)
            {
                ThrowIfDisposed();
                var previousPrimaryRouteIdentity = GetPrimaryRouteIdentity(previousSelection);
                obsolete = _lanes.Values.Where(
                    lane => !desiredRouteIdentities.Contains(lane.RouteIdentity)).ToArray();
                foreach (var lane in obsolete)
                {
                    _lanes.Remove(lane.RouteIdentity);
                    lane.State = CaptureEndpointLaneState.Stopped;
                }

                _selection = selection;
                // checked makes overflow throw instead of wrapping around to a generation an older
                // publication could still match.
                _selectionGeneration = checked(_selectionGeneration + 1);
                publicationGeneration = _selectionGeneration;
                primaryRouteIdentity = GetPrimaryRouteIdentity(selection);
                foreach (var lane in _lanes.Values)
                {
                    lane.IsPrimary = string.Equals(
                        lane.RouteIdentity,
                        primaryRouteIdentity,
                        StringComparison.Ordinal);
                }

                foreach (var lane in created)
                {
                    lane.IsPrimary = string.Equals(
                        lane.RouteIdentity,
                        primaryRouteIdentity,
                        StringComparison.Ordinal);
                    _lanes.Add(lane.RouteIdentity, lane);
                }

                shouldStart = _started;
                signalSnapshots = CreateOrderedSnapshotsLocked();
                primaryClearRequired = !string.Equals(
                    previousPrimaryRouteIdentity,
                    primaryRouteIdentity,
                    StringComparison.Ordinal);
                var primaryLane = _lanes[primaryRouteIdentity];
                // The live route is re-chosen against the new selection, and display demand is
                // reapplied to match it.
                _liveProjectionRouteIdentity = ChooseLiveProjectionRouteIdentityLocked();
                liveProjectionRouteIdentity = _liveProjectionRouteIdentity;
                ApplyLiveMonitoringDisplayDemandLocked();
                var projectedLaneThenPrimary = _lanes[liveProjectionRouteIdentity];
                // May be null when the chosen lane has not reported yet; then nothing is
                // forwarded.
                pendingPrimarySnapshot = projectedLaneThenPrimary.LatestSnapshot;
                // The configuration is republished only when the primary route changed. If the new
                // primary has none yet, the projection is cleared below instead.
                pendingPrimaryConfiguration = primaryClearRequired
                    ? primaryLane.LatestCaptureConfiguration
                    : null;
            }

            // Fences are released before anything is published, so lanes resume runtime batches
            // first. The helper clears the list before rethrowing, so the finally block cannot
            // dispose a fence twice.
            await ReleaseRuntimeFencesAsync(runtimeFences).ConfigureAwait(false);

            // Obsolete lanes are announced as Stopped before the current lanes are republished in
            // their new order.
            foreach (var lane in obsolete)
            {
                PublishLane(lane.CreateSnapshot());
            }

            foreach (var lane in signalSnapshots)
            {
                PublishLane(lane);
            }

            // These go through the generation-checked helpers, so they are silently dropped if a
            // newer replacement or a projection change has already happened.
            if (pendingPrimarySnapshot is not null)
            {
                ApplyLiveSnapshotIfCurrent(
                    liveProjectionRouteIdentity,
                    publicationGeneration,
                    pendingPrimarySnapshot);
            }

            if (pendingPrimaryConfiguration is not null)
            {
                ApplyPrimaryCaptureConfigurationIfCurrent(
                    primaryRouteIdentity,
                    publicationGeneration,
                    pendingPrimaryConfiguration);
            }
            else if (primaryClearRequired)
            {
                ClearPrimaryProjectionIfCurrent(primaryRouteIdentity, publicationGeneration);
            }

            // Obsolete hosts are disposed only after publication. Failures are reported, not
            // thrown, and every such lane ends Disposed and is published once more.
            foreach (var lane in obsolete)
            {
                try
                {
                    await lane.Host.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    ReportLaneFailure(lane.RouteIdentity, exception);
                }
                finally
                {
                    lane.State = CaptureEndpointLaneState.Disposed;
                    PublishLane(lane.CreateSnapshot());
                }
            }

            // Lanes created before Start are left for Start to start.
            if (shouldStart)
            {
                foreach (var lane in created)
                {
                    TryStartLane(lane);
                }
            }
        }
        finally
        {
            // Disposing the fences is a no-op after a successful release. Created lanes that never
            // reached the dictionary, because of a failure before the swap, are disposed, and the
            // semaphore is released last.
            await DisposeFencesAsync(runtimeFences).ConfigureAwait(false);

            LaneEntry[] unpublishedCreated;
            lock (_gate)
            {
                // ReferenceEquals keeps a created lane from counting as installed when another
                // entry holds the same route identity.
                unpublishedCreated = created.Where(lane =>
                    !_lanes.TryGetValue(lane.RouteIdentity, out var current) || !ReferenceEquals(current, lane)).ToArray();
            }

            await DisposeCreatedAfterFailedReplacementAsync(unpublishedCreated).ConfigureAwait(false);
            _selectionSerial.Release();
        }
    }

    /// <summary>
    /// Takes the host list under the gate and drains the hosts concurrently. It does not take the
    /// semaphore.
    /// </summary>
    public Task DrainRuntimeBatchesAsync(CancellationToken cancellationToken = default)
    {
        IRealtimeAudioInputLaneHost[] hosts;
        lock (_gate)
        {
            ThrowIfDisposed();
            hosts = CreateOrderedLanesLocked().Select(lane => lane.Host).ToArray();
        }

        return Task.WhenAll(hosts.Select(host => host.DrainRuntimeBatchesAsync(cancellationToken)));
    }

    public Task RetryCurrentSelectionsAsync(CancellationToken cancellationToken = default)
    {
        return Task.WhenAll(GetOrderedHosts().Select(host => host.RetryCurrentSelectionAsync(cancellationToken)));
    }

    public void LatchDetectionFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        foreach (var host in GetOrderedHosts())
        {
            host.LatchDetectionFailure(exception);
        }
    }

    /// <summary>
    /// GetHost throws KeyNotFoundException for a route identity with no lane.
    /// </summary>
    public void LatchDetectionFailure(string routeIdentity, Exception exception)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        ArgumentNullException.ThrowIfNull(exception);

        GetHost(routeIdentity).LatchDetectionFailure(exception);
    }

    public void ResetDetectionFailureAfterStop()
    {
        foreach (var host in GetOrderedHosts())
        {
            host.ResetDetectionFailureAfterStop();
        }
    }

    public void ResetRuntimeContinuityAtOrAfter(MonotonicTimestamp boundary)
    {
        foreach (var host in GetOrderedHosts())
        {
            host.ResetRuntimeContinuityAtOrAfter(boundary);
        }
    }

    public void ResetRuntimeContinuityAtOrAfter(string routeIdentity, MonotonicTimestamp boundary)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);

        GetHost(routeIdentity).ResetRuntimeContinuityAtOrAfter(boundary);
    }

    /// <summary>
    /// The primary host is captured under the gate, the sink is installed on it outside the gate,
    /// and the primary route is then checked again. If the route changed meanwhile, or any later
    /// step throws, the catch removes the sink from that host and rethrows the original exception.
    /// </summary>
    public void InstallSoundResponseCaptureSink(
        IRealtimeSoundResponseCaptureSink sink,
        Action<Exception>? reportFailure = null)
    {
        ArgumentNullException.ThrowIfNull(sink);

        IRealtimeAudioInputLaneHost primaryHost;
        string primaryRouteIdentity;
        lock (_gate)
        {
            ThrowIfDisposed();
            // Only one sink can be installed at a time; a second install throws before touching
            // any host.
            if (_installedSoundResponseSink is not null)
            {
                throw new InvalidOperationException(
                    "A sound-response capture sink is already installed on the primary capture lane.");
            }

            primaryRouteIdentity = GetPrimaryRouteIdentity(_selection);
            primaryHost = _lanes[primaryRouteIdentity].Host;
        }

        try
        {
            primaryHost.InstallSoundResponseCaptureSink(sink, reportFailure);
            LaneEntry[] lanes;
            lock (_gate)
            {
                ThrowIfDisposed();
                if (!string.Equals(
                    GetPrimaryRouteIdentity(_selection),
                    primaryRouteIdentity,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "The primary capture lane changed while sound response was being installed.");
                }

                _installedSoundResponseSink = sink;
                _soundResponseSinkRouteIdentity = primaryRouteIdentity;
                lanes = CreateOrderedLanesLocked();
            }

            // The primary lane gets the sink itself. Secondary lanes get a wrapper that strips the
            // SoundResponse demand, so only the primary performs sound-response analysis.
            foreach (var lane in lanes)
            {
                IRealtimeAudioAnalysisDemandSource source = lane.IsPrimary
                    ? sink
                    : new LaneAnalysisDemandSource(sink, allowSoundResponse: false);
                lane.Host.SetAnalysisDemandSource(source);
            }
        }
        catch
        {
            try
            {
                primaryHost.RemoveSoundResponseCaptureSink(sink);
            }
            catch (InvalidOperationException cleanupFailure)
            {
                reportFailure?.Invoke(cleanupFailure);
            }
            throw;
        }
    }

    /// <summary>
    /// Throws unless this exact instance is installed and its lane still exists. The fields are
    /// cleared under the gate, demand sources are cleared on every current lane, and the sink is
    /// then removed from the host it was installed on.
    /// </summary>
    public void RemoveSoundResponseCaptureSink(IRealtimeSoundResponseCaptureSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        IRealtimeAudioInputLaneHost primaryHost;
        IRealtimeAudioInputLaneHost[] hosts;
        lock (_gate)
        {
            if (!ReferenceEquals(_installedSoundResponseSink, sink) ||
                _soundResponseSinkRouteIdentity is null ||
                !_lanes.TryGetValue(_soundResponseSinkRouteIdentity, out var primaryLane))
            {
                throw new InvalidOperationException(
                    "The supplied sound-response sink is not installed on this fleet's primary lane.");
            }

            primaryHost = primaryLane.Host;
            hosts = CreateOrderedLanesLocked().Select(lane => lane.Host).ToArray();
            _installedSoundResponseSink = null;
            _soundResponseSinkRouteIdentity = null;
        }

        foreach (var host in hosts)
        {
            host.SetAnalysisDemandSource(null);
        }

        primaryHost.RemoveSoundResponseCaptureSink(sink);
    }

    /// <summary>
    /// Holds the fleet fence, meaning the semaphore plus every lane drained, for the whole restart.
    /// It restarts only non-primary lanes and returns just their attempts.
    /// </summary>
    public async ValueTask<ImmutableArray<ResponseMonitoringCaptureAttempt>> RestartSecondaryInputsForSoundResponseAsync(
        CancellationToken cancellationToken = default)
    {
        await using var _ = await FenceRuntimeBatchAdmissionAndDrainAsync(cancellationToken).ConfigureAwait(false);
        var attempts = await RestartInputsForSoundResponseWhileFencedAsync(
            includePrimary: false,
            cancellationToken).ConfigureAwait(false);
        return ImmutableArray.ToImmutableArray(attempts.Select(lane => lane.Attempt));
    }

    /// <summary>
    /// Takes no fence or semaphore itself; the public wrapper above calls it inside one. Restarts
    /// run one after another in selection order, and the results keep that order.
    /// </summary>
    internal async ValueTask<ImmutableArray<CaptureLaneResponseMonitoringAttempt>>
        RestartInputsForSoundResponseWhileFencedAsync(
            bool includePrimary,
            CancellationToken cancellationToken = default)
    {
        (string RouteIdentity, bool IsPrimary, IRealtimeAudioInputLaneHost Host)[] restartTargets;
        lock (_gate)
        {
            ThrowIfDisposed();
            restartTargets = CreateOrderedLanesLocked()
                .Where(lane => includePrimary || !lane.IsPrimary)
                .Select(lane => (lane.RouteIdentity, lane.IsPrimary, lane.Host))
                .ToArray();
        }
        // Restart every selected real lane one at a time.
        var attempts = ImmutableArray.CreateBuilder<CaptureLaneResponseMonitoringAttempt>(restartTargets.Length);
        foreach (var restart in restartTargets)
        {
            var attempt = await restart.Host.RestartForResponseMonitoringAsync(cancellationToken).ConfigureAwait(false);
            attempts.Add(new CaptureLaneResponseMonitoringAttempt(restart.RouteIdentity, restart.IsPrimary, attempt));
        }

        return attempts.ToImmutable();
    }

    internal void SetLiveClassificationAdmission(bool isOpen)
    {
        foreach (var host in GetOrderedHosts())
        {
            host.SetLiveClassificationAdmission(isOpen);
        }
    }

    /// <summary>
    /// Does nothing when the value is unchanged. Otherwise it recomputes per-lane display demand
    /// under the gate.
    /// </summary>
    internal void SetLiveMonitoringDisplayRequested(bool isRequested)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            if (_liveMonitoringDisplayRequested == isRequested)
            {
                return;
            }

            _liveMonitoringDisplayRequested = isRequested;
            ApplyLiveMonitoringDisplayDemandLocked();
        }
    }

    internal void AdvanceSoundResponseContinuity()
    {
        foreach (var host in GetOrderedHosts())
        {
            host.AdvanceSoundResponseContinuity();
        }
    }

    /// <summary>
    /// Only lanes that have published a configuration take part, and the method throws when none
    /// has. Replacements run concurrently while the semaphore is held, and WhenAll surfaces a
    /// failure only after every lane task has finished.
    /// </summary>
    public async Task ReplaceCaptureConfigurationsAsync(
        Func<MonitoringCaptureConfiguration, MonitoringCaptureConfiguration> replacementFactory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(replacementFactory);

        await _selectionSerial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            (LaneEntry Lane, CaptureConfigurationPublication Current)[] lanes;
            lock (_gate)
            {
                ThrowIfDisposed();
                lanes = CreateOrderedLanesLocked()
                    .Where(lane => lane.LatestCaptureConfiguration is not null)
                    .Select(lane => (lane, lane.LatestCaptureConfiguration!))
                    .ToArray();
            }

            if (lanes.Length == 0)
            {
                throw new InvalidOperationException("No selected capture lane has published a real PCM configuration yet.");
            }

            await Task.WhenAll(lanes.Select(item => ReplaceLaneConfigurationAsync(
                item.Lane,
                item.Current,
                replacementFactory,
                cancellationToken))).ConfigureAwait(false);
        }
        finally
        {
            _selectionSerial.Release();
        }
    }

    /// <summary>
    /// Returns a fence that owns both the semaphore slot and each lane's fence until it is
    /// disposed. If acquisition fails partway, the fences already taken are disposed in reverse
    /// order and the slot is released.
    /// </summary>
    public async ValueTask<IAsyncDisposable> FenceRuntimeBatchAdmissionAndDrainAsync(
        CancellationToken cancellationToken = default)
    {
        await _selectionSerial.WaitAsync(cancellationToken).ConfigureAwait(false);
        var fences = new List<IAsyncDisposable>();
        try
        {
            IRealtimeAudioInputLaneHost[] hosts;
            lock (_gate)
            {
                ThrowIfDisposed();
                hosts = CreateOrderedLanesLocked().Select(lane => lane.Host).ToArray();
            }

            foreach (var host in hosts)
            {
                fences.Add(await host.FenceRuntimeBatchAdmissionAndDrainAsync(cancellationToken)
                    .ConfigureAwait(false));
            }

            return new FleetRuntimeAdmissionFence(fences, _selectionSerial);
        }
        catch
        {
            await DisposeFencesAsync(fences).ConfigureAwait(false);
            _selectionSerial.Release();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits without a cancellation token, so disposal waits until every outstanding fleet
        // fence is disposed.
        await _selectionSerial.WaitAsync().ConfigureAwait(false);
        try
        {
            LaneEntry[] disposed;
            lock (_gate)
            {
                // A second disposal returns here, and the finally block still releases the
                // semaphore.
                if (_disposed)
                {
                    return;
                }

                // The dictionary is emptied inside the lock, so later host callbacks fail the
                // route lookup and are ignored.
                _disposed = true;
                disposed = _lanes.Values.ToArray();
                _lanes.Clear();
                foreach (var lane in disposed)
                {
                    lane.State = CaptureEndpointLaneState.Stopped;
                }
            }

            foreach (var lane in disposed)
            {
                PublishLane(lane.CreateSnapshot());
            }

            // Every host is disposed even if earlier ones fail. One failure is rethrown as itself
            // and several as an AggregateException.
            List<Exception>? failures = null;
            foreach (var lane in disposed)
            {
                try
                {
                    await lane.Host.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    (failures ??= []).Add(exception);
                    ReportLaneFailure(lane.RouteIdentity, exception);
                }
                finally
                {
                    lane.State = CaptureEndpointLaneState.Disposed;
                    PublishLane(lane.CreateSnapshot());
                }
            }

            ThrowCollectedFailures(failures);
        }
        finally
        {
            _selectionSerial.Release();
        }
    }

    /// <summary>
    /// The callbacks capture the route identity, not the lane object. Each one is resolved through
    /// the dictionary when it fires, so it is dropped once the route has no lane.
    /// </summary>
    private LaneEntry CreateLane(CaptureEndpointSelection route, bool isPrimary)
    {
        var routeIdentity = GetRouteIdentity(route);
        return new LaneEntry(routeIdentity, route.SelectedDevice?.EndpointId, isPrimary, CaptureEndpointLaneState.Starting)
        {
            Host = _hostFactory(
                routeIdentity,
                route,
                snapshot => ApplyMonitoringSnapshot(routeIdentity, snapshot),
                publication => ApplyCaptureConfiguration(routeIdentity, publication),
                exception => ReportLaneFailure(routeIdentity, exception))
                ?? throw new InvalidOperationException("The realtime input lane factory returned null."),
        };
    }

    /// <summary>
    /// The replacement must keep the lane's endpoint identity. The attempt generation and device
    /// fingerprint come from the publication the replacement was derived from.
    /// </summary>
    private static async Task ReplaceLaneConfigurationAsync(
        LaneEntry lane,
        CaptureConfigurationPublication current,
        Func<MonitoringCaptureConfiguration, MonitoringCaptureConfiguration> replacementFactory,
        CancellationToken cancellationToken)
    {
        var replacement = replacementFactory(current.Configuration)
            ?? throw new InvalidOperationException("The capture-configuration factory returned null.");
        if (!string.Equals(replacement.Device.EndpointId, current.Configuration.Device.EndpointId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("A lane configuration replacement must retain that lane's physical endpoint identity.");
        }

        await lane.Host.ReplaceCaptureConfigurationAsync(
            replacement,
            current.AttemptGeneration,
            current.Configuration.Device.Fingerprint,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps input state to lane state: Detecting becomes Streaming, Unavailable becomes Starting,
    /// and anything else becomes Failed. Failure text is kept only for Failed, taking the quality
    /// text first and the connection text second.
    /// </summary>
    private void ApplyMonitoringSnapshot(string routeIdentity, MonitoringSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var presentedSnapshot = CaptureInputFailurePresentation.ProjectUnavailableSnapshot(snapshot);

        CaptureEndpointLaneSnapshot laneSnapshot;
        MonitoringSnapshot? pendingPrimarySnapshot;
        string liveProjectionRouteIdentity;
        long publicationGeneration;
        lock (_gate)
        {
            // Snapshots arriving after disposal, or for a route with no lane, are ignored.
            if (_disposed || !_lanes.TryGetValue(routeIdentity, out var lane))
            {
                return;
            }

            lane.LatestSnapshot = presentedSnapshot;
            lane.State = presentedSnapshot.InputState switch
            {
                AudioInputState.Detecting => CaptureEndpointLaneState.Streaming,
                AudioInputState.Unavailable => CaptureEndpointLaneState.Starting,
                _ => CaptureEndpointLaneState.Failed,
            };
            lane.FailureText = lane.State is CaptureEndpointLaneState.Starting or CaptureEndpointLaneState.Streaming
                ? null
                : presentedSnapshot.InputQualityText ?? presentedSnapshot.DeviceConnectionText;
            laneSnapshot = lane.CreateSnapshot();

            // A silent or unhealthy selected primary must not monopolise the browser gauge while a
            // live selected route is current. This display selection is intentionally separate
            // from explicit persistence, sound response, and calibration authority.
            var primaryRouteIdentity = _liveProjectionRouteIdentity;
            publicationGeneration = _selectionGeneration;
            _liveProjectionRouteIdentity = ChooseLiveProjectionRouteIdentityLocked();
            liveProjectionRouteIdentity = _liveProjectionRouteIdentity;
            if (!string.Equals(primaryRouteIdentity, liveProjectionRouteIdentity, StringComparison.Ordinal))
            {
                ApplyLiveMonitoringDisplayDemandLocked();
            }

            // primaryRouteIdentity here holds the live route from before the re-choice. If this
            // lane is the live route, its own snapshot is forwarded. If the live route just moved,
            // the new live lane's latest snapshot is forwarded so the gauge switches at once.
            // Otherwise nothing is forwarded.
            pendingPrimarySnapshot = string.Equals(routeIdentity, liveProjectionRouteIdentity, StringComparison.Ordinal)
                ? presentedSnapshot
                : !string.Equals(primaryRouteIdentity, liveProjectionRouteIdentity, StringComparison.Ordinal)
                    ? _lanes[liveProjectionRouteIdentity].LatestSnapshot
                    : null;
        }

        PublishLane(laneSnapshot);
        if (pendingPrimarySnapshot is not null)
        {
            ApplyLiveSnapshotIfCurrent(liveProjectionRouteIdentity!, publicationGeneration, pendingPrimarySnapshot);
        }
    }

    /// <summary>
    /// Forwards only when the generation matches, the lane still exists and the route is still the
    /// live projection. The delegate is called while the gate is held.
    /// </summary>
    private void ApplyLiveSnapshotIfCurrent(
        string routeIdentity,
        long selectionGeneration,
        MonitoringSnapshot snapshot)
    {
        lock (_gate)
        {
            if (_disposed ||
                _selectionGeneration != selectionGeneration ||
                !_lanes.ContainsKey(routeIdentity) ||
                !string.Equals(_liveProjectionRouteIdentity, routeIdentity, StringComparison.Ordinal))
            {
                return;
            }

            _applyPrimarySnapshot(routeIdentity, selectionGeneration, snapshot);
        }
    }

    /// <summary>
    /// A published configuration marks the lane Streaming and clears its failure text. The
    /// generation is captured under the same lock as the store, so a replacement in between makes
    /// the primary forward below drop.
    /// </summary>
    private void ApplyCaptureConfiguration(string routeIdentity, CaptureConfigurationPublication publication)
    {
        ArgumentNullException.ThrowIfNull(publication);
        CaptureEndpointLaneSnapshot laneSnapshot;
        long selectionGeneration;
        lock (_gate)
        {
            if (_disposed || !_lanes.TryGetValue(routeIdentity, out var lane))
            {
                return;
            }

            lane.ActiveDevice = publication.Configuration.Device;
            lane.LatestCaptureConfiguration = publication;
            lane.State = CaptureEndpointLaneState.Streaming;
            lane.FailureText = null;
            laneSnapshot = lane.CreateSnapshot();
            selectionGeneration = _selectionGeneration;
        }

        PublishLane(laneSnapshot);
        // The per-lane delegate receives every configuration. Only the primary forward is
        // generation-checked.
        _applyLaneCaptureConfiguration(routeIdentity, publication);
        ApplyPrimaryCaptureConfigurationIfCurrent(routeIdentity, selectionGeneration, publication);
    }

    private void ApplyPrimaryCaptureConfigurationIfCurrent(
        string routeIdentity,
        long selectionGeneration,
        CaptureConfigurationPublication publication)
    {
        lock (_gate)
        {
            if (_disposed ||
                _selectionGeneration != selectionGeneration ||
                !_lanes.TryGetValue(routeIdentity, out var lane) ||
                !lane.IsPrimary)
            {
                return;
            }

            _applyPrimaryCaptureConfiguration(routeIdentity, selectionGeneration, publication);
        }
    }

    /// <summary>
    /// Does nothing when no clear delegate was supplied, or when the route is no longer the current
    /// primary.
    /// </summary>
    private void ClearPrimaryProjectionIfCurrent(string routeIdentity, long selectionGeneration)
    {
        lock (_gate)
        {
            if (_disposed ||
                _selectionGeneration != selectionGeneration ||
                !_lanes.TryGetValue(routeIdentity, out var lane) ||
                !lane.IsPrimary)
            {
                return;
            }

            _clearPrimaryProjection?.Invoke(routeIdentity, selectionGeneration);
        }
    }

    /// <summary>
    /// A start failure marks the lane Failed only while that exact lane object is still registered.
    /// The snapshot is published and the failure reported either way.
    /// </summary>
    private void TryStartLane(LaneEntry lane)
    {
        try
        {
            lane.Host.Start();
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                if (_lanes.TryGetValue(lane.RouteIdentity, out var current) && ReferenceEquals(current, lane))
                {
                    lane.State = CaptureEndpointLaneState.Failed;
                    lane.FailureText = CaptureInputFailurePresentation.DescribeLaneStartFailure(exception);
                }
            }

            PublishLane(lane.CreateSnapshot());
            ReportLaneFailure(lane.RouteIdentity, exception);
        }
    }

    /// <summary>
    /// Failures are projected before reporting. An InvalidOperationException from the report
    /// delegate is swallowed, and any other exception propagates.
    /// </summary>
    private void ReportLaneFailure(string routeIdentity, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        try
        {
            _reportLaneFailure?.Invoke(routeIdentity, CaptureInputFailurePresentation.ProjectLaneFailure(exception));
        }
        catch (InvalidOperationException)
        {
        }
    }

    private ImmutableArray<CaptureEndpointLaneSnapshot> CreateOrderedSnapshotsLocked()
    {
        return CreateOrderedLanesLocked()
            .Select(lane => lane.CreateSnapshot())
            .ToImmutableArray();
    }

    /// <summary>
    /// The order follows the selection's route expansion. The indexer throws if a route has no
    /// lane, which is why the selection and dictionary are swapped together under the gate.
    /// </summary>
    private LaneEntry[] CreateOrderedLanesLocked()
    {
        return _selection.ExpandRoutes()
            .Select(route => _lanes[GetRouteIdentity(route)])
            .ToArray();
    }

    /// <summary>
    /// Route identities are unique keys, so at most one lane is told the live display is wanted.
    /// </summary>
    private void ApplyLiveMonitoringDisplayDemandLocked()
    {
        foreach (var lane in _lanes.Values)
        {
            lane.Host.SetLiveMonitoringDisplayRequested(
                _liveMonitoringDisplayRequested &&
                string.Equals(lane.RouteIdentity, _liveProjectionRouteIdentity, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Priority: the primary if its level is usable, then the previous non-primary live route if it
    /// is still usable, then the first usable lane in selection order, and finally the primary. For
    /// example, with primary A silent and live route C still detecting, C is kept even if B,
    /// earlier in order, also detects. Keeping C stops the gauge jumping between lanes that are
    /// both live.
    /// </summary>
    private string ChooseLiveProjectionRouteIdentityLocked()
    {
        var primaryRouteIdentity = GetPrimaryRouteIdentity(_selection);
        if (HasUsableLiveLevel(_lanes[primaryRouteIdentity].LatestSnapshot))
        {
            return primaryRouteIdentity;
        }

        if (!string.Equals(_liveProjectionRouteIdentity, primaryRouteIdentity, StringComparison.Ordinal) &&
            _lanes.TryGetValue(_liveProjectionRouteIdentity, out var previous) &&
            HasUsableLiveLevel(previous.LatestSnapshot))
        {
            return _liveProjectionRouteIdentity;
        }

        foreach (var lane in CreateOrderedLanesLocked())
        {
            if (HasUsableLiveLevel(lane.LatestSnapshot))
            {
                return lane.RouteIdentity;
            }
        }

        return primaryRouteIdentity;
    }

    /// <summary>
    /// A level is usable only when the state is Detecting and CurrentDba has a finite value; null,
    /// NaN and infinities are rejected.
    /// </summary>
    private static bool HasUsableLiveLevel(MonitoringSnapshot? snapshot)
    {
        return snapshot is not null &&
            snapshot.InputState == AudioInputState.Detecting &&
            snapshot.CurrentDba is { } currentDba &&
            double.IsFinite(currentDba);
    }

    private IRealtimeAudioInputLaneHost[] GetOrderedHosts()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return CreateOrderedLanesLocked().Select(lane => lane.Host).ToArray();
        }
    }

    private RealtimeAudioInputHost[] GetOrderedRealtimeHosts()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return CreateOrderedLanesLocked()
                .Select(lane => lane.Host as RealtimeAudioInputHost ??
                    throw new InvalidOperationException("The production fleet lane is not a realtime audio-input host."))
                .ToArray();
        }
    }

    private IRealtimeAudioInputLaneHost GetHost(string routeIdentity)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!_lanes.TryGetValue(routeIdentity, out var lane))
            {
                throw new KeyNotFoundException($"No realtime input lane is registered for route '{routeIdentity}'.");
            }

            return lane.Host;
        }
    }

    /// <summary>
    /// Uses the same fixed identity for the system-default route as GetPrimaryRouteIdentity, so
    /// primary lookups find the default lane.
    /// </summary>
    private static string GetRouteIdentity(CaptureEndpointSelection route)
    {
        return route.FollowsSystemDefault
            ? "windows-default-capture"
            : route.SelectedDevice!.EndpointId;
    }

    private static string GetPrimaryRouteIdentity(CaptureEndpointSelectionSet selection)
    {
        return selection.FollowsSystemDefault
            ? "windows-default-capture"
            : selection.PrimaryEndpointIdentity!;
    }

    private static bool IsPrimaryRoute(CaptureEndpointSelectionSet selection, CaptureEndpointSelection route)
    {
        return string.Equals(
            GetPrimaryRouteIdentity(selection),
            GetRouteIdentity(route),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// These lanes were never published, so disposal errors are swallowed.
    /// </summary>
    private static async ValueTask DisposeCreatedAfterFailedReplacementAsync(IEnumerable<LaneEntry> created)
    {
        foreach (var lane in created)
        {
            try
            {
                await lane.Host.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Disposes in reverse order of acquisition and swallows each failure so the remaining fences
    /// are still released.
    /// </summary>
    private static async ValueTask DisposeFencesAsync(List<IAsyncDisposable> fences)
    {
        for (var index = fences.Count - 1; index >= 0; index--)
        {
            try
            {
                await fences[index].DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Replacement cleanup failure must not deny another lane's already-restored gate.
            }
        }
    }

    /// <summary>
    /// Disposes in reverse order and collects the failures. The list is cleared before anything is
    /// rethrown.
    /// </summary>
    private static async ValueTask ReleaseRuntimeFencesAsync(List<IAsyncDisposable> fences)
    {
        List<Exception>? failures = null;
        for (var index = fences.Count - 1; index >= 0; index--)
        {
            try
            {
                await fences[index].DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                (failures ??= []).Add(exception);
            }
        }

        fences.Clear();
        ThrowCollectedFailures(failures);
    }

    /// <summary>
    /// A null or empty list returns without throwing.
    /// </summary>
    private static void ThrowCollectedFailures(List<Exception>? failures)
    {
        if (failures is { Count: 1 })
        {
            throw failures[0];
        }

        if (failures is { Count: > 1 })
        {
            throw new AggregateException(failures);
        }
    }

    /// <summary>
    /// An InvalidOperationException from the snapshot delegate is reported as a failure of that
    /// lane, and any other exception propagates.
    /// </summary>
    private void PublishLane(CaptureEndpointLaneSnapshot snapshot)
    {
        try
        {
            _applyLaneSnapshot(snapshot);
        }
        catch (InvalidOperationException exception)
        {
            ReportLaneFailure(snapshot.RouteIdentity, exception);
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Mutable per-lane record. After the lane is added, the fleet changes it under _gate, except
    /// for the State and snapshot updates made on obsolete or disposed lanes after removal. Host is
    /// assigned by the initializer in CreateLane right after construction.
    /// </summary>
    private sealed class LaneEntry(
        string routeIdentity,
        string? requestedEndpointIdentity,
        bool isPrimary,
        CaptureEndpointLaneState state)
    {
        public string RouteIdentity { get; } = routeIdentity;

        public string? RequestedEndpointIdentity { get; } = requestedEndpointIdentity;

        public bool IsPrimary { get; set; } = isPrimary;

        public CaptureEndpointLaneState State { get; set; } = state;

        public AudioDeviceSnapshot? ActiveDevice { get; set; }

        public MonitoringSnapshot? LatestSnapshot { get; set; }

        public CaptureConfigurationPublication? LatestCaptureConfiguration { get; set; }

        public string? FailureText { get; set; }

        public IRealtimeAudioInputLaneHost Host { get; set; } = null!;

        public CaptureEndpointLaneSnapshot CreateSnapshot()
        {
            return new CaptureEndpointLaneSnapshot(
                RouteIdentity,
                RequestedEndpointIdentity,
                IsPrimary,
                State,
                ActiveDevice,
                LatestSnapshot,
                FailureText);
        }
    }

    /// <summary>
    /// Reads the wrapped demand on every access, so changes in the sink's demand reach secondary
    /// lanes. With allowSoundResponse false, only the SoundResponse flag is cleared and any other
    /// flags pass through.
    /// </summary>
    private sealed class LaneAnalysisDemandSource(
        IRealtimeAudioAnalysisDemandSource source,
        bool allowSoundResponse) : IRealtimeAudioAnalysisDemandSource
    {
        public RealtimeAudioAnalysisDemand AnalysisDemand
        {
            get
            {
                var demand = source.AnalysisDemand;
                return allowSoundResponse
                    ? demand
                    : demand & ~RealtimeAudioAnalysisDemand.SoundResponse;
            }
        }
    }

    /// <summary>
    /// Interlocked.Exchange makes disposal one-shot, so a second call finds nulls and returns. The
    /// semaphore is released in finally even when a lane fence throws, and the collected failures
    /// are thrown after that release.
    /// </summary>
    private sealed class FleetRuntimeAdmissionFence(
        IReadOnlyList<IAsyncDisposable> fences,
        SemaphoreSlim selectionSerial) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            var activeFences = Interlocked.Exchange(ref fences, null);
            var activeGate = Interlocked.Exchange(ref selectionSerial, null);
            if (activeFences is null || activeGate is null)
            {
                return;
            }

            List<Exception>? failures = null;
            try
            {
                for (var index = activeFences.Count - 1; index >= 0; index--)
                {
                    try
                    {
                        await activeFences[index].DisposeAsync().ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        (failures ??= []).Add(exception);
                    }
                }
            }
            finally
            {
                activeGate.Release();
            }

            ThrowCollectedFailures(failures);
        }
    }
}
