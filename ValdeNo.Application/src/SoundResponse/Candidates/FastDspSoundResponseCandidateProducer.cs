/*
 * Turns analysed audio level windows into fast sound-response candidates and submits them to a
 * shared candidate ingress. An admission context must be installed first, through SetActiveContext
 * or one of the Resume methods, or Process throws. Process feeds each available window to a
 * TriggerEngine and derives several events from the decision and the window's peak: peak
 * crossings, sustained level, event begin and end, and a per-window level. It publishes only the
 * kinds enabled in the options. When a batch marks a boundary, the trigger state is reset and the
 * context's continuity epoch advances. That restarts the per-context sequence that candidate IDs
 * are built from.
 */
using System.Collections.Immutable;
using System.Globalization;
using ValdeNo.Application.Detection;
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;
using ValdeNo.Dsp;

namespace ValdeNo.Application.SoundResponse.Candidates;

/// <summary>
/// Detector identity stamped on every published candidate, plus the set of event kinds that Publish
/// lets through.
/// </summary>
public sealed record FastDspSoundResponseCandidateProducerOptions(
    string DetectorKind,
    string DetectorVersion,
    IReadOnlySet<SoundResponseFastEventKind> EnabledEventKinds)
{
    /// <summary>
    /// Throws ArgumentNullException for a null rule set, and also when its AlgorithmVersion is
    /// null. When no set is given, it enables each enum value that SupportsFastEvent accepts. The
    /// result is copied into an immutable set.
    /// </summary>
    public static FastDspSoundResponseCandidateProducerOptions FromRules(
        TriggerRuleSet rules,
        IReadOnlySet<SoundResponseFastEventKind>? enabledEventKinds = null) => new(
            DetectorKind: "trigger-engine",
            DetectorVersion: rules?.AlgorithmVersion
                ?? throw new ArgumentNullException(nameof(rules)),
            EnabledEventKinds: (enabledEventKinds
                    ?? Enum.GetValues<SoundResponseFastEventKind>()
                        .Where(SoundResponseProductionTriggerCapabilities.SupportsFastEvent)
                        .ToHashSet())
                .ToImmutableHashSet());

    public void Validate()
    {
        // Values that are not defined in the enum, such as an integer cast to the enum type, fail
        // validation as well as blank strings and a null set.
        if (string.IsNullOrWhiteSpace(DetectorKind)
            || string.IsNullOrWhiteSpace(DetectorVersion)
            || EnabledEventKinds is null
            || EnabledEventKinds.Any(kind => !Enum.IsDefined(kind)))
        {
            throw new ArgumentException("Fast detector publication settings are invalid.");
        }
    }
}

public sealed class FastDspSoundResponseCandidateProducer
{
    private readonly TriggerRuleSet _rules;
    private readonly TriggerEngine _trigger;
    private readonly SoundResponseCandidateIngress _ingress;
    private readonly FastDspSoundResponseCandidateProducerOptions _options;
    /// <summary>
    /// Rule values captured once at construction and shared by every candidate this producer
    /// publishes.
    /// </summary>
    private readonly ImmutableDictionary<string, string> _parameters;
    private SoundResponseCandidateAdmissionContext? _context;
    /// <summary>
    /// Last sequence number issued in the current context. Every context change resets it to zero,
    /// so the first candidate after a change gets 1.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Latch that lets SustainedLevel be published once per event. CompleteEvent and every reset
    /// clear it.
    /// </summary>
    private bool _sustainedPublished;
    /// <summary>
    /// Edge-detector state, so peak-based events fire only on the window where the peak rises to or
    /// above the threshold.
    /// </summary>
    private bool _previousPeakWasAboveThreshold;

    public FastDspSoundResponseCandidateProducer(
        TriggerRuleSet rules,
        SoundResponseCandidateIngress ingress,
        FastDspSoundResponseCandidateProducerOptions? options = null)
    {
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        _ingress = ingress ?? throw new ArgumentNullException(nameof(ingress));
        FastDspSoundResponseCandidateProducerOptions selected =
            options ?? FastDspSoundResponseCandidateProducerOptions.FromRules(rules);
        // Validation runs before the copy, so an invalid option set fails construction and leaves
        // no half-built producer.
        selected.Validate();
        _options = selected with
        {
            EnabledEventKinds = selected.EnabledEventKinds.ToImmutableHashSet()
        };
        _trigger = new TriggerEngine(rules);
        _parameters = FreezeParameters(rules);
    }

    public SoundResponseCandidateAdmissionContext? ActiveContext => _context;

    /// <summary>
    /// Validates before assigning, so a rejected context leaves the current context, sequence and
    /// trigger state untouched.
    /// </summary>
    public void SetActiveContext(SoundResponseCandidateAdmissionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        _context = context;
        _sequence = 0;
        _sustainedPublished = false;
        _previousPeakWasAboveThreshold = false;
        _trigger.Reset();
        _ingress.SetActiveContext(context);
    }

    /// <summary>
    /// Unlike the clear and resume methods, this keeps the context and sequence, so numbering
    /// continues after admission resumes.
    /// </summary>
    public void PauseAdmission()
    {
        _trigger.Reset();
        _sustainedPublished = false;
        _previousPeakWasAboveThreshold = false;
        _ingress.PauseAdmission();
    }

    /// <summary>
    /// User-initiated monitor-stop tear-down. Clears all local detector
    /// state and drops the active admission context so a subsequent
    /// <see cref="Process"/> call throws rather than silently writing
    /// the next session under the previous session's identity. Sheds any
    /// still-queued candidates from the now-stale context (a session owns
    /// its ingress for its whole life, so <see cref="SoundResponseCandidateIngress.Clear"/>
    /// is a session-ownership reset, not a leak).
    /// </summary>
    public void Clear()
    {
        ClearLocalState();
        _ingress.Clear();
    }

    /// <summary>
    /// Device- or process-boundary clear: drops local detector state and
    /// removes the outgoing admission context from the ingress routing
    /// table, so only that endpoint's still-queued candidates stop being
    /// admitted. Any other endpoint's candidates in the shared ingress
    /// keep their own admission context and are unaffected. The shared
    /// channel is never cleared here, and a null current context leaves
    /// the routing table untouched. This is what a replacement session
    /// must use so it never relies on fallback admission or clears
    /// another session's candidates.
    /// </summary>
    public void ClearEndpointContext()
    {
        // Read before ClearLocalState, which nulls the context.
        string? endpointIdentity = _context?.InputEndpointIdentity;
        ClearLocalState();
        if (endpointIdentity is not null)
        {
            _ingress.RemoveActiveContext(endpointIdentity);
        }
    }

    /// <summary>
    /// Clears only this producer's local detector state and admission
    /// context; the shared ingress channel is left intact for other
    /// producers and for the owning session's <see cref="Clear"/>.
    /// </summary>
    public void ClearLocalState()
    {
        _trigger.Reset();
        _sustainedPublished = false;
        _previousPeakWasAboveThreshold = false;
        _context = null;
    }

    /// <summary>
    /// Continues an internal boundary whose visible result has already
    /// crossed a stop/device/format/mode transition. The caller supplies
    /// the complete new admission identity and must have stopped the old
    /// shared ingress and cleaned control state before invoking this.
    /// </summary>
    public void ResumeWithNewContext(SoundResponseCandidateAdmissionContext context)
    {
        // Same local reset as SetActiveContext; the two differ only in which ingress transition
        // they request.
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        _trigger.Reset();
        _sustainedPublished = false;
        _previousPeakWasAboveThreshold = false;
        _sequence = 0;
        _context = context;
        _ingress.ResumeWithNewContext(context);
    }

    /// <summary>
    /// Continues after a clean pure provisional-input-mute recovery. The
    /// boundary itself still increments the continuity epoch and resets the
    /// route, but the visible result remains the internal mute state.
    /// </summary>
    public void ResumeAfterContinuityBoundary(SoundResponseCandidateAdmissionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        _trigger.Reset();
        _sustainedPublished = false;
        _previousPeakWasAboveThreshold = false;
        _sequence = 0;
        _context = context;
        _ingress.ResumeAfterContinuityBoundary(context);
    }

    /// <summary>
    /// Publishes from inside the loop, so windows processed before a thrown validation error have
    /// already been submitted.
    /// </summary>
    public void Process(
        AudioAnalysisBatch batch,
        SoundResponseHomeActivityFact? homeActivityFact = null)
    {
        ArgumentNullException.ThrowIfNull(batch);
        homeActivityFact?.Validate();
        // The context is null after Clear, ClearLocalState, ClearEndpointContext, or an epoch
        // overflow in ResetForBoundary.
        SoundResponseCandidateAdmissionContext context = _context
            ?? throw new InvalidOperationException(
                "A fast candidate context must be installed before processing audio.");

        // A whole-batch boundary: no window in the batch is examined.
        if (batch.SourceBlock is null || batch.StartsNewContinuitySegment || batch.UnavailableReading is not null)
        {
            ResetForBoundary(context);
            return;
        }

        foreach (AnalyzedLevelWindow window in batch.Windows)
        {
            ArgumentNullException.ThrowIfNull(window);
            if (window.Duration <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(batch),
                    "Analysed windows must have a positive duration.");
            }
            // A provisional input mute is fed to the trigger as silence and keeps the current
            // event alive. Any other unavailable window is a boundary, and the batch's remaining
            // windows are dropped.
            if (!window.Reading.IsAvailable)
            {
                if (!window.IsProvisionalInputMute)
                {
                    ResetForBoundary(context);
                    return;
                }

                _trigger.ObserveProvisionalSilence(
                    window.Reading.ObservedAt.Elapsed,
                    window.Duration);
                // A mute breaks the peak edge, so the next peak at or above threshold counts as a
                // new crossing.
                _previousPeakWasAboveThreshold = false;
                continue;
            }

            MonotonicTimestamp end = window.Reading.ObservedAt;
            // The start is end minus duration and must not be negative. For example, an end at 0.5
            // s with a 1 s duration is rejected.
            if (end.Elapsed < window.Duration)
            {
                throw new ArgumentException(
                    "A window cannot start before monotonic zero.",
                    nameof(batch));
            }
            // IsInputValid can be true here because unavailable windows were handled above.
            TriggerDecision decision = _trigger.Process(new TriggerSample(
                MonotonicTime: end.Elapsed,
                WindowDuration: window.Duration,
                CenterDba: window.Reading.DecibelsA,
                UpperDba: window.Reading.UpperBoundDecibelsA,
                PeakDba: window.AWeightedPeakDba,
                IsUncalibrated: window.Reading.Calibration.Status == CalibrationStatus.Uncalibrated,
                IsClipped: window.Health.HasFlag(AudioHealth.ClippingDetected),
                IsInputValid: true));
            MonotonicTimestamp start = new(end.Elapsed - window.Duration);
            // Sets the order in which sequence numbers are consumed: UserDefined first, then the
            // reason events, then begin and end. If only UserDefined and BeginEvent publish, they
            // take n and n+1.
            PublishUserDefinedLevelWindow(window, start, end, homeActivityFact);
            PublishReasons(decision, window, start, end, homeActivityFact);

            if (decision.HasAction(TriggerAction.BeginEvent))
            {
                Publish(SoundResponseFastEventKind.LoudnessEventStarted, window, start, end, homeActivityFact, 1);
            }
            if (decision.HasAction(TriggerAction.CompleteEvent))
            {
                Publish(SoundResponseFastEventKind.LoudnessEventEnded, window, start, end, homeActivityFact, 1);
                // Clearing the latch lets the next event publish its own SustainedLevel.
                _sustainedPublished = false;
            }
        }
    }

    private void PublishReasons(
        TriggerDecision decision,
        AnalyzedLevelWindow window,
        MonotonicTimestamp start,
        MonotonicTimestamp end,
        SoundResponseHomeActivityFact? homeActivityFact)
    {
        // A missing peak counts as below the threshold.
        bool peakAboveNow = window.AWeightedPeakDba is { } peak && peak >= _rules.ThresholdDba;
        // Rising edge only. With threshold 70 and delta 15, peaks of 72 then 90 cross only on 72,
        // which is below 85. So no StrongImpact fires for the 90.
        bool peakThresholdCrossed = peakAboveNow && !_previousPeakWasAboveThreshold;
        _previousPeakWasAboveThreshold = peakAboveNow;
        // Clipped windows never yield StrongImpact, because their peak is not reliable.
        if (peakThresholdCrossed
            && !window.Health.HasFlag(AudioHealth.ClippingDetected)
            && window.AWeightedPeakDba is { } strongPeak
            && strongPeak >= _rules.ThresholdDba + _rules.StrongImpactDeltaDb)
        {
            Publish(
                SoundResponseFastEventKind.StrongImpact,
                window,
                start,
                end,
                homeActivityFact,
                1);
        }
        // Fires on a crossing once the trigger's recent impact count reaches the rule's count. The
        // candidate carries that count as its repeat count.
        if (peakThresholdCrossed
            && decision.RecentImpactCount >= _rules.RepeatedImpactCount)
        {
            Publish(
                SoundResponseFastEventKind.RepeatedImpacts,
                window,
                start,
                end,
                homeActivityFact,
                decision.RecentImpactCount);
        }
        // At most once per event, until CompleteEvent or a reset clears the latch.
        if (decision.Reasons.HasFlag(TriggerReason.SustainedLevel) && !_sustainedPublished)
        {
            _sustainedPublished = true;
            Publish(
                SoundResponseFastEventKind.SustainedLevel,
                window,
                start,
                end,
                homeActivityFact,
                1);
        }
    }

    private void PublishUserDefinedLevelWindow(
        AnalyzedLevelWindow window,
        MonotonicTimestamp start,
        MonotonicTimestamp end,
        SoundResponseHomeActivityFact? homeActivityFact)
    {
        // Each available window with a finite A-weighted centre estimate yields one UserDefined
        // candidate while that kind is enabled. NaN and infinite values are skipped.
        if (!_options.EnabledEventKinds.Contains(
                SoundResponseFastEventKind.UserDefined)
            || window.Reading.DecibelsA is not { } centerEstimateDba
            || !double.IsFinite(centerEstimateDba))
        {
            return;
        }

        Publish(
            SoundResponseFastEventKind.UserDefined,
            window,
            start,
            end,
            homeActivityFact,
            1,
            centerEstimateDba);
    }

    private void Publish(
        SoundResponseFastEventKind kind,
        AnalyzedLevelWindow window,
        MonotonicTimestamp start,
        MonotonicTimestamp end,
        SoundResponseHomeActivityFact? homeActivityFact,
        int repeatCount,
        double? centerEstimateDba = null)
    {
        // Dropped kinds do not consume a sequence number, so published candidates stay
        // contiguously numbered.
        if (!_options.EnabledEventKinds.Contains(kind) || _context is not { } context)
        {
            return;
        }

        // checked makes overflow throw OverflowException instead of wrapping to a negative number.
        long sequence = checked(++_sequence);
        // For example, capture attempt 3, continuity epoch 2 and sequence 5 give the ID
        // fast:3:2:5. The peak falls back to the centre estimate, then to 0. The repeat count is
        // at least 1.
        var candidate = new FastDspSoundResponseCandidate(
            candidateId: $"fast:{context.CaptureAttempt}:{context.ContinuityEpoch}:{sequence}",
            sequenceNumber: sequence,
            detectorVersion: _options.DetectorVersion,
            eventKind: kind.ToString(),
            peakDba: window.AWeightedPeakDba ?? window.Reading.DecibelsA.GetValueOrDefault(),
            repeatCount: Math.Max(1, repeatCount),
            ruleParameterSnapshot: _parameters,
            window: new SoundResponseCandidateWindow(
                context.Epoch,
                start,
                end,
                context.CaptureAttempt,
                context.ContinuityEpoch,
                context.InputEndpointIdentity,
                context.InputFormatConfigurationHash,
                context.MonitoringMode,
                SoundResponseContaminationAdmission.Unknown,
                homeActivityFact),
            eventKindCode: kind,
            detectorKind: _options.DetectorKind);
        if (centerEstimateDba is { } center)
        {
            // Only UserDefined candidates carry a centre estimate.
            candidate = candidate with { CenterEstimateDba = center };
        }
        _ingress.TrySubmitFast(candidate);
    }

    private void ResetForBoundary(SoundResponseCandidateAdmissionContext current)
    {
        _trigger.Reset();
        _sustainedPublished = false;
        _previousPeakWasAboveThreshold = false;
        // The epoch cannot advance past long.MaxValue. In that case the context is dropped and the
        // endpoint is removed from the ingress, so Process throws until a new context is
        // installed.
        if (current.ContinuityEpoch == long.MaxValue)
        {
            _context = null;
            _ingress.RemoveActiveContext(current.InputEndpointIdentity);
            return;
        }
        // Otherwise the epoch advances by one and numbering restarts. For example, epoch 4 becomes
        // 5 and the next ID is fast:attempt:5:1.
        var next = current with { ContinuityEpoch = current.ContinuityEpoch + 1 };
        _context = next;
        _sequence = 0;
        _ingress.SetActiveContext(next);
    }

    private static ImmutableDictionary<string, string> FreezeParameters(TriggerRuleSet rules)
    {
        // Doubles use the round-trip "R" format and invariant culture, so the values parse back
        // identically under any locale. TimeSpans are stored as ticks.
        return ImmutableDictionary.ToImmutableDictionary(
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["thresholdDba"] = rules.ThresholdDba
                    .ToString("R", CultureInfo.InvariantCulture),
                ["strongImpactDeltaDb"] = rules.StrongImpactDeltaDb
                    .ToString("R", CultureInfo.InvariantCulture),
                ["sustainedDurationTicks"] = rules.SustainedDuration.Ticks
                    .ToString(CultureInfo.InvariantCulture),
                ["repeatedImpactCount"] = rules.RepeatedImpactCount
                    .ToString(CultureInfo.InvariantCulture),
                ["repeatedImpactWindowTicks"] = rules.RepeatedImpactWindow.Ticks
                    .ToString(CultureInfo.InvariantCulture),
                ["releaseHysteresisDb"] = rules.ReleaseHysteresisDb
                    .ToString("R", CultureInfo.InvariantCulture),
                ["releaseDurationTicks"] = rules.ReleaseDuration.Ticks
                    .ToString(CultureInfo.InvariantCulture)
            },
            StringComparer.Ordinal);
    }
}
