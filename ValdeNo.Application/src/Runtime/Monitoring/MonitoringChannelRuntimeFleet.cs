/*
 * Keeps one monitoring runtime per capture endpoint, created on demand by an injected factory and
 * guarded by a single lock. Single-endpoint calls find or create the runtime under the lock and
 * then await it outside the lock. Fleet-wide calls copy the current entries, run the operation on
 * each concurrently and collect per-endpoint outcomes instead of throwing. Each runtime's three
 * events are re-raised as fleet events tagged with the endpoint identity, and are unsubscribed
 * when the runtime is removed or the fleet is disposed.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using ValdeNo.Application.Runtime;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Runtime.Monitoring;

/// <summary>
/// Wraps a runtime's persistence-failure arguments with the endpoint that raised them, so that one
/// fleet-level handler can tell channels apart; a blank identity or null inner arguments throw.
/// </summary>
public sealed class MonitoringChannelEventPersistenceFailedEventArgs : EventArgs
{
    public MonitoringChannelEventPersistenceFailedEventArgs(string endpointIdentity, MonitoringEventPersistenceFailedEventArgs eventArgs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        EndpointIdentity = endpointIdentity;
        EventArgs = eventArgs ?? throw new ArgumentNullException(nameof(eventArgs));
    }
    public string EndpointIdentity { get; }
    public MonitoringEventPersistenceFailedEventArgs EventArgs { get; }
}
/// <summary>
/// Audit-failure counterpart of the class above, with the same identity and null checks.
/// </summary>
public sealed class MonitoringChannelEventRecordedAuditFailedEventArgs : EventArgs
{
    public MonitoringChannelEventRecordedAuditFailedEventArgs(string endpointIdentity, MonitoringEventRecordedAuditFailedEventArgs eventArgs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        EndpointIdentity = endpointIdentity;
        EventArgs = eventArgs ?? throw new ArgumentNullException(nameof(eventArgs));
    }
    public string EndpointIdentity { get; }
    public MonitoringEventRecordedAuditFailedEventArgs EventArgs { get; }
}


/// <summary>Manages a set of per-endpoint alert actors.</summary>
public sealed class MonitoringChannelRuntimeFleet : IAsyncDisposable
{
    /// <summary>
    /// Guards _channels and _disposed; runtime calls are never awaited while it is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal keys, so "Mic1" and "mic1" are separate channels.
    /// </summary>
    private readonly Dictionary<string, ChannelEntry> _channels = new(StringComparer.Ordinal);
    private readonly Func<string, IMonitoringChannelRuntime> _runtimeFactory;
    private bool _disposed;

    public MonitoringChannelRuntimeFleet(Func<string, IMonitoringChannelRuntime> runtimeFactory)
        => _runtimeFactory = runtimeFactory ?? throw new ArgumentNullException(nameof(runtimeFactory));

    /// <summary>Raised after any endpoint actor commits an alert and its audit record.</summary>
    public event EventHandler<MonitoringChannelEventPersistedEventArgs>? EventPersisted;

    /// <summary>Raised when an endpoint actor fails to persist to its shared alert/audit storage.</summary>
    public event EventHandler<MonitoringChannelEventPersistenceFailedEventArgs>? EventPersistenceFailed;

    /// <summary>Raised when an endpoint actor fails to record the audit state of a recorded event.</summary>
    public event EventHandler<MonitoringChannelEventRecordedAuditFailedEventArgs>? EventRecordedAuditFailed;

    /// <summary>
    /// The entries are copied under the lock, but the snapshots are built after it is released, so
    /// each snapshot reads its runtime's live state at that moment, sorted ordinally by identity.
    /// </summary>
    public ImmutableArray<MonitoringChannelRuntimeSnapshot> Snapshots
    {
        get
        {
            ChannelEntry[] entries;
            lock (_gate)
            {
                entries = [.. _channels.Values];
            }
            return [.. entries
                .OrderBy(static entry => entry.EndpointIdentity, StringComparer.Ordinal)
                .Select(static entry => entry.CreateSnapshot())];
        }
    }

    public bool IsAnyChannelMonitoring
    {
        get
        {
            // Reads every runtime's State while holding the gate, so the set of channels cannot
            // change during the scan; an empty fleet yields false.
            lock (_gate) return _channels.Values.Any(static entry => entry.Runtime.State == MonitoringRuntimeState.Monitoring);
        }
    }

    /// <summary>Creates a lazily started runtime for an enabled endpoint without changing its monitoring state.</summary>
    public MonitoringChannelRuntimeSnapshot EnsureChannel(string endpointIdentity) => GetOrAdd(endpointIdentity).CreateSnapshot();

    /// <summary>
    /// Returns true exactly when an entry exists for this exact, untrimmed key, because
    /// CreateSnapshot always builds a new object.
    /// </summary>
    public bool TryGetSnapshot(string endpointIdentity, out MonitoringChannelRuntimeSnapshot? snapshot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        ChannelEntry? entry;
        lock (_gate) entry = _channels.GetValueOrDefault(endpointIdentity);
        snapshot = entry?.CreateSnapshot();
        return snapshot is not null;
    }

    /// <summary>
    /// Creates the runtime if it is missing; the request's device must carry the same identity,
    /// otherwise ArgumentException is thrown before anything is created.
    /// </summary>
    public ValueTask<MonitoringRuntimeResult> StartAsync(string endpointIdentity, MonitoringSessionStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateEndpoint(endpointIdentity, request.Device.EndpointId);
        return GetOrAdd(endpointIdentity).Runtime.StartAsync(request, cancellationToken);
    }

    /// <summary>
    /// Unlike start, resume never creates a channel, so an unknown endpoint throws
    /// KeyNotFoundException.
    /// </summary>
    public ValueTask<MonitoringRuntimeResult> ResumeAsync(string endpointIdentity, MonitoringSessionStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateEndpoint(endpointIdentity, request.Device.EndpointId);
        return GetExisting(endpointIdentity).Runtime.ResumeAsync(request, cancellationToken);
    }

    /// <summary>
    /// Like start, processing a request for an unknown endpoint creates its runtime first.
    /// </summary>
    public ValueTask<MonitoringRuntimeResult> ProcessAsync(string endpointIdentity, MonitoringProcessRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateEndpoint(endpointIdentity, request.Device.EndpointId);
        return GetOrAdd(endpointIdentity).Runtime.ProcessAsync(request, cancellationToken);
    }

    public ValueTask<MonitoringRuntimeResult> PauseAsync(string endpointIdentity, CancellationToken cancellationToken = default)
        => GetExisting(endpointIdentity).Runtime.PauseAsync(cancellationToken);

    public ValueTask<MonitoringRuntimeResult> StopAsync(string endpointIdentity, CancellationToken cancellationToken = default)
        => GetExisting(endpointIdentity).Runtime.StopAsync(cancellationToken);

    /// <summary>Starts several explicit endpoint sessions concurrently while returning exact per-endpoint outcomes.</summary>
    public async ValueTask<MonitoringChannelFleetOperationResult> StartAsync(IEnumerable<KeyValuePair<string, MonitoringSessionStartRequest>> requests, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requests);
        // Materialized once, so the duplicate check and the start calls walk the same sequence.
        var material = requests.ToArray();
        // Every key is checked before any session starts, so a duplicate or blank key fails the
        // whole batch with nothing started.
        EnsureUniqueEndpoints(material.Select(static pair => pair.Key));
        cancellationToken.ThrowIfCancellationRequested();
        // Validation errors from the per-endpoint StartAsync are thrown inside the wrapped lambda,
        // so they become failed outcomes instead of aborting the batch. Task.WhenAll keeps input
        // order, so the outcomes line up with the requests.
        return new([.. await Task.WhenAll(material.Select(pair => CaptureOutcomeAsync(pair.Key, () => StartAsync(pair.Key, pair.Value, cancellationToken))))
            .ConfigureAwait(false)]);
    }

    /// <summary>Pauses all currently managed endpoint sessions concurrently.</summary>
    public ValueTask<MonitoringChannelFleetOperationResult> PauseAllAsync(CancellationToken cancellationToken = default)
        => ExecuteAllAsync(static (entry, token) => entry.Runtime.PauseAsync(token), cancellationToken);

    /// <summary>Applies a single global hold/release to new event admission across all endpoint actors.</summary>
    public ValueTask<MonitoringChannelFleetOperationResult> SetNewEventAdmissionAllAsync(bool isOpen, CancellationToken cancellationToken = default)
        => ExecuteAllAsync((entry, token) => entry.Runtime.SetNewEventAdmissionAsync(isOpen, token), cancellationToken);

    /// <summary>Stops all currently managed endpoint sessions concurrently.</summary>
    public ValueTask<MonitoringChannelFleetOperationResult> StopAllAsync(CancellationToken cancellationToken = default)
        => ExecuteAllAsync(static (entry, token) => entry.Runtime.StopAsync(token), cancellationToken);

    /// <summary>
    /// Returns false for an unknown key; a second concurrent removal of the same key gets false
    /// because only one Remove succeeds under the lock.
    /// </summary>
    public async ValueTask<bool> RemoveChannelAsync(string endpointIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        ChannelEntry entry;
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!_channels.Remove(endpointIdentity, out entry!)) return false;
        }

        // Disposal happens outside the lock; the finally still unhooks the handlers if
        // DisposeAsync throws, and that exception then propagates after the channel has already
        // left the dictionary.
        try { await entry.Runtime.DisposeAsync().ConfigureAwait(false); }
        finally { Detach(entry); }
        return true;
    }

    /// <summary>
    /// Marking the fleet disposed and clearing the dictionary under the lock makes later calls
    /// throw ObjectDisposedException and makes a repeated dispose return at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        ChannelEntry[] entries;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            entries = [.. _channels.Values];
            _channels.Clear();
        }

        // Runtimes are disposed one after another, and a failure does not stop the rest; one
        // failure is rethrown as is, and several are wrapped in an AggregateException.
        var failures = new List<Exception>();
        foreach (var entry in entries)
        {
            try { await entry.Runtime.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { failures.Add(exception); }
            finally { Detach(entry); }
        }

        if (failures.Count == 1) throw failures[0];
        if (failures.Count > 1) throw new AggregateException(failures);
    }

    /// <summary>
    /// Lookup and creation share one lock, so two concurrent first calls for the same endpoint get
    /// a single runtime. The key is the trimmed identity, so " a " is stored as "a", while the
    /// other lookups use the string as given.
    /// </summary>
    private ChannelEntry GetOrAdd(string endpointIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        var key = endpointIdentity.Trim();
        lock (_gate)
        {
            ThrowIfDisposed();
            if (_channels.TryGetValue(key, out var existing)) return existing;
            // The factory runs while the lock is held, so it must not call back into the fleet.
            var runtime = _runtimeFactory(key) ?? throw new InvalidOperationException("The monitoring channel runtime factory returned null.");
            var entry = Attach(key, runtime);
            _channels.Add(key, entry);
            return entry;
        }
    }

    /// <summary>
    /// Used by operations that make sense only on a live channel (resume, pause, stop), so a
    /// missing endpoint is an error, not an implicit creation.
    /// </summary>
    private ChannelEntry GetExisting(string endpointIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        lock (_gate)
        {
            ThrowIfDisposed();
            return _channels.TryGetValue(endpointIdentity, out var entry)
                ? entry
                : throw new KeyNotFoundException($"No monitoring runtime is registered for capture endpoint '{endpointIdentity}'.");
        }
    }

    /// <summary>
    /// The forwarding lambdas capture the identity and read the fleet's event fields only when they
    /// fire, so subscribers added later still receive events. The exact delegate instances are kept
    /// in the entry, because unsubscribing needs the same references.
    /// </summary>
    private ChannelEntry Attach(string endpointIdentity, IMonitoringChannelRuntime runtime)
    {
        EventHandler<MonitoringEventPersistedEventArgs> persisted = (_, args) => EventPersisted?.Invoke(this,
            new MonitoringChannelEventPersistedEventArgs(endpointIdentity, args));
        EventHandler<MonitoringEventPersistenceFailedEventArgs> persistenceFailed = (_, args) => EventPersistenceFailed?.Invoke(this,
            new MonitoringChannelEventPersistenceFailedEventArgs(endpointIdentity, args));
        EventHandler<MonitoringEventRecordedAuditFailedEventArgs> auditFailed = (_, args) => EventRecordedAuditFailed?.Invoke(this,
            new MonitoringChannelEventRecordedAuditFailedEventArgs(endpointIdentity, args));
        runtime.EventPersisted += persisted;
        runtime.EventPersistenceFailed += persistenceFailed;
        runtime.EventRecordedAuditFailed += auditFailed;
        return new(endpointIdentity, runtime, persisted, persistenceFailed, auditFailed);
    }

    /// <summary>
    /// Static and lock-free; it touches only the runtime's own events.
    /// </summary>
    private static void Detach(ChannelEntry entry)
    {
        entry.Runtime.EventPersisted -= entry.Persisted;
        entry.Runtime.EventPersistenceFailed -= entry.PersistenceFailed;
        entry.Runtime.EventRecordedAuditFailed -= entry.AuditFailed;
    }

    /// <summary>Applies one operation to every endpoint and returns each exact outcome once all complete or fault.</summary>
    private async ValueTask<MonitoringChannelFleetOperationResult> ExecuteAllAsync(
        Func<ChannelEntry, CancellationToken, ValueTask<MonitoringRuntimeResult>> operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        cancellationToken.ThrowIfCancellationRequested();
        ChannelEntry[] entries;
        lock (_gate)
        {
            ThrowIfDisposed();
            // The ordinal ordering fixes the order of the returned outcomes. Operations run on
            // this copy after the lock is released, so a channel removed or added meanwhile is
            // still included or left out for this call.
            entries = [.. _channels.Values.OrderBy(static entry => entry.EndpointIdentity, StringComparer.Ordinal)];
        }
        return new([.. await Task.WhenAll(entries.Select(entry => CaptureOutcomeAsync(entry.EndpointIdentity, () => operation(entry, cancellationToken))))
            .ConfigureAwait(false)]);
    }

    /// <summary>
    /// Any exception, including one thrown synchronously by operation() before it yields, becomes
    /// an outcome holding the exception and a null result. A successful call gives a result and a
    /// null exception.
    /// </summary>
    private static async Task<MonitoringChannelOperationOutcome> CaptureOutcomeAsync(string endpointIdentity, Func<ValueTask<MonitoringRuntimeResult>> operation)
    {
        try { return new(endpointIdentity, await operation().ConfigureAwait(false), null); }
        catch (Exception exception) { return new(endpointIdentity, null, exception); }
    }

    /// <summary>
    /// A null or whitespace key throws the argument check before the duplicate test.
    /// </summary>
    private static void EnsureUniqueEndpoints(IEnumerable<string> endpointIdentities)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var endpointIdentity in endpointIdentities)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
            if (!seen.Add(endpointIdentity))
                throw new ArgumentException("A multi-channel lifecycle request cannot contain duplicate endpoint identities.", nameof(endpointIdentities));
        }
    }

    /// <summary>
    /// The comparison is ordinal and exact, so "Mic-1" against "mic-1" or against "Mic-1 " throws.
    /// </summary>
    private static void ValidateEndpoint(string expectedEndpointIdentity, string actualEndpointIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedEndpointIdentity);
        if (!string.Equals(expectedEndpointIdentity, actualEndpointIdentity, StringComparison.Ordinal))
            throw new ArgumentException("The monitoring request device must match its independent capture-channel identity.", nameof(actualEndpointIdentity));
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Holds the runtime together with the handler delegates attached to it, so Detach can remove
    /// exactly those.
    /// </summary>
    private sealed record ChannelEntry(
        string EndpointIdentity,
        IMonitoringChannelRuntime Runtime,
        EventHandler<MonitoringEventPersistedEventArgs> Persisted,
        EventHandler<MonitoringEventPersistenceFailedEventArgs> PersistenceFailed,
        EventHandler<MonitoringEventRecordedAuditFailedEventArgs> AuditFailed)
    {
        /// <summary>
        /// Reads State, CurrentSession and OpenGap as three separate calls without a lock, so a
        /// runtime changing state between the reads can produce a mixed snapshot.
        /// </summary>
        public MonitoringChannelRuntimeSnapshot CreateSnapshot()
            => new(EndpointIdentity, Runtime.State, Runtime.CurrentSession, Runtime.OpenGap);
    }
}
