/*
 * Turns per-route streams of analysed level windows into high-noise occurrence records. Each route
 * identity gets its own TriggerEngine built from its rule snapshot, and ProcessWithCorrelation
 * feeds windows through it under one lock. A new occurrence is created only when a route begins an
 * event while no route is active, so overlapping episodes on several routes share one occurrence
 * id. When a route's rules change while it is active, the rebuilt engine can carry that activity
 * over, so its next BeginEvent continues the episode rather than opening another. Confirmation
 * times are projected from monotonic timestamps to UTC and stamped with the local zone's id and
 * offset.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using ValdeNo.Application.Detection;
using ValdeNo.Application.Events;
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;
using ValdeNo.Dsp;

namespace ValdeNo.Application.Statistics;

/// <summary>
/// Tracks explicit calibrated high-noise episodes across the route A->B->A
/// boundary. The deterministic contact/clear state machine is authoritative.
/// </summary>
public sealed class MonitoredHighNoiseEpisodeTracker
{
    /// <summary>
    /// Guards _routes, _activeRoutes and _activeOccurrenceId together; every public entry point
    /// takes it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, RouteState> _routes = new(
        StringComparer.Ordinal);
    /// <summary>
    /// Routes currently inside an episode; _activeOccurrenceId stays set while this is non-empty
    /// and is cleared once it empties.
    /// </summary>
    private readonly HashSet<string> _activeRoutes = new(
        StringComparer.Ordinal);
    private readonly AnchoredEventRecordingContext _timeAnchor;
    private readonly Func<TimeZoneInfo> _localTimeZoneProvider;
    private Guid? _activeOccurrenceId;

    /// <summary>
    /// Without an explicit zone, the provider re-resolves the system zone for every occurrence, so
    /// later changes to the system setting are picked up.
    /// </summary>
    public MonitoredHighNoiseEpisodeTracker(
        IClock clock,
        TimeZoneInfo? localTimeZone = null)
        : this(
            clock,
            localTimeZone is null
                ? ResolveCurrentLocalTimeZone
                : () => localTimeZone)
    {
    }

    internal MonitoredHighNoiseEpisodeTracker(
        IClock clock,
        Func<TimeZoneInfo> localTimeZoneProvider)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(localTimeZoneProvider);
        _timeAnchor = new AnchoredEventRecordingContext(clock);
        _localTimeZoneProvider = localTimeZoneProvider;
    }

    public ImmutableArray<MonitoredHighNoiseOccurrenceRecord> Process(
        string routeIdentity,
        NoiseRuleSnapshot rules,
        AudioAnalysisBatch batch)
    {
        return ProcessWithCorrelation(routeIdentity, rules, batch).NewOccurrences;
    }

    public MonitoredHighNoiseTrackingBatchResult ProcessWithCorrelation(
        string routeIdentity,
        NoiseRuleSnapshot rules,
        AudioAnalysisBatch batch)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(batch);

        lock (_gate)
        {
            // Any of these three conditions resets an existing engine and drops carried continuity
            // in EnsureRoute.
            var startsNewContinuitySegment = batch.StartsNewContinuitySegment
                || batch.UnavailableReading is not null
                || batch.SourceBlock is null;
            var state = EnsureRoute(routeIdentity, rules, startsNewContinuitySegment);
            ImmutableArray<MonitoredHighNoiseOccurrenceRecord>.Builder? occurrences
                = null;
            // Starts as the occurrence already active before the batch; the loop narrows it to one
            // id or marks it ambiguous.
            var previousCorrelationId = _activeOccurrenceId;
            var hasAmbiguousCorrelation = false;
            // A default ImmutableArray throws on enumeration, so it is treated as empty.
            var windows = batch.Windows.IsDefault
                ? ImmutableArray<AnalyzedLevelWindow>.Empty
                : batch.Windows;
            foreach (var window in windows)
            {
                // Mute windows only inform the engine of silence; they yield no decision, so they
                // cannot begin or end an episode here.
                if (window.IsProvisionalInputMute)
                {
                    state.Trigger.ObserveProvisionalSilence(
                        window.Reading.ObservedAt.Elapsed,
                        window.Duration);
                    continue;
                }

                var decision = state.Trigger.Process(CreateSample(window));
                // For a route rebuilt while active, the new engine's first BeginEvent continues
                // the carried episode: no new record is made and the route stays active.
                var continuedAcrossBatch = state.CarriesActiveContinuity
                    && decision.HasAction(TriggerAction.BeginEvent);
                // Until that first BeginEvent arrives, an input gap or a Disabled phase ends the
                // carried episode and removes the route from the active set.
                if (state.CarriesActiveContinuity)
                {
                    if (continuedAcrossBatch)
                    {
                        state.CarriesActiveContinuity = false;
                    }
                    else if (decision.HasAction(TriggerAction.RegisterInputGap)
                        || decision.CurrentPhase == TriggerPhase.Disabled)
                    {
                        RemoveActiveRoute(routeIdentity);
                        state.CarriesActiveContinuity = false;
                    }
                }
                if (decision.HasAction(TriggerAction.BeginEvent)
                    && !continuedAcrossBatch)
                {
                    // Only the first route to become active creates a record. For example, if
                    // route A begins an episode, occurrence X is created; if route B then begins
                    // while A is still active, B joins the set without a new record and the id
                    // stays X.
                    var wasIdle = _activeRoutes.Count == 0;
                    _activeRoutes.Add(routeIdentity);
                    if (wasIdle)
                    {
                        occurrences ??= ImmutableArray.CreateBuilder<
                            MonitoredHighNoiseOccurrenceRecord>();
                        var occurrence = CreateOccurrence(window, rules);
                        _activeOccurrenceId = occurrence.OccurrenceId;
                        // Example: a batch enters with X active, X's only route completes, and
                        // then a route begins again, creating Y. Because X differs from Y, the
                        // correlation becomes null and ambiguous.
                        if (previousCorrelationId is null)
                        {
                            previousCorrelationId = occurrence.OccurrenceId;
                        }
                        else if (previousCorrelationId != occurrence.OccurrenceId)
                        {
                            previousCorrelationId = null;
                            hasAmbiguousCorrelation = true;
                        }
                        occurrences.Add(occurrence);
                    }
                }

                // Both actions end this route's activity; when it was the last active route, the
                // shared occurrence id is cleared.
                if (decision.HasAction(TriggerAction.CompleteEvent)
                    || decision.HasAction(TriggerAction.RegisterInputGap))
                {
                    RemoveActiveRoute(routeIdentity);
                }
            }

            return new MonitoredHighNoiseTrackingBatchResult(
                occurrences?.ToImmutable()
                    ?? ImmutableArray<MonitoredHighNoiseOccurrenceRecord>.Empty,
                _activeOccurrenceId,
                previousCorrelationId,
                hasAmbiguousCorrelation);
        }
    }

    /// <summary>
    /// With the state removed, the next batch for this route builds a fresh engine and cannot carry
    /// continuity.
    /// </summary>
    public void EndRoute(string routeIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        lock (_gate)
        {
            RemoveActiveRoute(routeIdentity);
            _routes.Remove(routeIdentity);
        }
    }

    private RouteState EnsureRoute(
        string routeIdentity,
        NoiseRuleSnapshot rules,
        bool startsNewContinuitySegment)
    {
        // Rebuilds when the route is unknown or its rule snapshot compares unequal by !=.
        if (!_routes.TryGetValue(routeIdentity, out var state)
            || state.Rules != rules)
        {
            // Continuity carries only when replacing an existing state, when the batch does not
            // start a new segment, and when the route is currently active.
            var carriesActiveContinuity = !startsNewContinuitySegment
                && state is not null
                && _activeRoutes.Contains(routeIdentity);
            if (!carriesActiveContinuity)
            {
                RemoveActiveRoute(routeIdentity);
            }

            state = new RouteState(
                rules,
                new TriggerEngine(TriggerRuleSet.FromSnapshot(rules)),
                carriesActiveContinuity);
            _routes[routeIdentity] = state;
            return state;
        }

        // With unchanged rules, a new segment resets the engine in place instead of rebuilding it.
        if (startsNewContinuitySegment)
        {
            RemoveActiveRoute(routeIdentity);
            state.Trigger.Reset();
            state.CarriesActiveContinuity = false;
        }

        return state;
    }

    private void RemoveActiveRoute(string routeIdentity)
    {
        _activeRoutes.Remove(routeIdentity);
        if (_activeRoutes.Count == 0) _activeOccurrenceId = null;
    }

    private static TriggerSample CreateSample(AnalyzedLevelWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Unavailable readings become input-gap samples that carry only time and duration.
        if (!window.Reading.IsAvailable)
        {
            return TriggerSample.InputGap(
                window.Reading.ObservedAt.Elapsed,
                window.Duration);
        }

        return new TriggerSample(
            window.Reading.ObservedAt.Elapsed,
            window.Duration,
            window.Reading.DecibelsA,
            window.Reading.UpperBoundDecibelsA,
            window.AWeightedPeakDba,
            window.Reading.Calibration.Status == CalibrationStatus.Uncalibrated,
            window.Health.HasFlag(AudioHealth.ClippingDetected),
            IsInputValid: true);
    }

    private DateTimeOffset ConvertToUtc(MonotonicTimestamp observedAt) =>
        _timeAnchor.ProjectUtc(observedAt);

    /// <summary>
    /// ClearCachedData discards cached zone data, so TimeZoneInfo.Local reflects the current system
    /// setting.
    /// </summary>
    internal static TimeZoneInfo ResolveCurrentLocalTimeZone()
    {
        // Keep local display independent of pinned/mutable process state.
        TimeZoneInfo.ClearCachedData();
        return TimeZoneInfo.Local;
    }

    private MonitoredHighNoiseOccurrenceRecord CreateOccurrence(
        AnalyzedLevelWindow confirmationWindow,
        NoiseRuleSnapshot rules)
    {
        var confirmedAtUtc = ConvertToUtc(confirmationWindow.Reading.ObservedAt);
        var localTimeZone = _localTimeZoneProvider()
            ?? throw new InvalidOperationException(
                "The local time-zone provider returned no time zone.");
        var confirmedLocal = TimeZoneInfo.ConvertTime(confirmedAtUtc, localTimeZone);
        // Levels and the threshold are recorded only when both the average and the peak are
        // present; otherwise all three are null.
        if (confirmationWindow.Reading.DecibelsA is { } decibelsA &&
            confirmationWindow.AWeightedPeakDba is { } peakA)
        {
            return new MonitoredHighNoiseOccurrenceRecord(
                Guid.NewGuid(),
                confirmedAtUtc,
                decibelsA,
                peakA,
                rules.TriggerThresholdDecibelsA,
                confirmedLocal.Offset,
                localTimeZone.Id,
                true,
                MonitoredHighNoiseSavedNoiseStatus.Unknown,
                null);
        }

        return new MonitoredHighNoiseOccurrenceRecord(
            Guid.NewGuid(),
            confirmedAtUtc,
            null,
            null,
            null,
            confirmedLocal.Offset,
            localTimeZone.Id,
            true,
            MonitoredHighNoiseSavedNoiseStatus.Unknown,
            null);
    }

    /// <summary>
    /// Per-route state; Rules is kept so that EnsureRoute can detect a rule change and rebuild
    /// Trigger.
    /// </summary>
    private sealed class RouteState
    {
        public RouteState(
            NoiseRuleSnapshot rules,
            TriggerEngine trigger,
            bool carriesActiveContinuity = false)
        {
            Rules = rules;
            Trigger = trigger;
            CarriesActiveContinuity = carriesActiveContinuity;
        }

        public NoiseRuleSnapshot Rules { get; }

        public TriggerEngine Trigger { get; }

        public bool CarriesActiveContinuity { get; set; }
    }
}

/// <summary>
/// RecordingCorrelationOccurrenceId is null when the batch was ambiguous, in which case
/// HasAmbiguousRecordingCorrelation is true.
/// </summary>
public sealed record MonitoredHighNoiseTrackingBatchResult(
    ImmutableArray<MonitoredHighNoiseOccurrenceRecord> NewOccurrences,
    Guid? ActiveOccurrenceId,
    Guid? RecordingCorrelationOccurrenceId,
    bool HasAmbiguousRecordingCorrelation);
