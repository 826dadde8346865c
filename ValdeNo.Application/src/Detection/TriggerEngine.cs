/*
 * Turns a stream of timestamped level samples into an event state machine that moves from Idle or
 * Candidate to Recording, then PostRoll, then back to Idle. Each Process call first validates the
 * sample. It then updates the impact-crossing history and the sustained-level timer, switches on
 * the current phase to choose actions, and returns a TriggerDecision that joins the event's
 * accumulated reasons with this update's. Invalid input or a missing center level ends any active
 * event. ObserveProvisionalSilence advances time without a level, which breaks impact streaks and
 * delays post-roll completion. Every accepted timestamp, including provisional silence, must be
 * strictly later than the previous one, as tracked by _lastSampleTime.
 */
namespace ValdeNo.Application.Detection;

public sealed class TriggerEngine
{
    private readonly TriggerRuleSet _rules;
    /// <summary>
    /// Timestamps of rising peak crossings, oldest first; UpdateImpactWindow drops entries older
    /// than RepeatedImpactWindow, and the remaining count drives RepeatedImpact.
    /// </summary>
    private readonly Queue<TimeSpan> _impactTimes = new();
    private TriggerPhase _phase;
    /// <summary>
    /// Reasons gathered since BeginEvent; they are reported on every decision and cleared only by
    /// ResetEventState.
    /// </summary>
    private TriggerReason _activeReasons;
    /// <summary>
    /// Consecutive time with the center at or above threshold, summed from window durations; any
    /// quieter, invalid or missing-level sample resets it to zero.
    /// </summary>
    private TimeSpan _aboveThresholdDuration;
    /// <summary>
    /// Consecutive Recording time below threshold minus hysteresis; reaching ReleaseDuration moves
    /// the event to PostRoll.
    /// </summary>
    private TimeSpan _belowReleaseDuration;
    /// <summary>
    /// PostRollDuration is measured from this value, which is set when post-roll begins.
    /// </summary>
    private TimeSpan? _postRollStartedAt;
    /// <summary>
    /// Start of the current evidence segment; moved to the sample time on each split, or set by
    /// RestartEvidenceSegment.
    /// </summary>
    private TimeSpan? _segmentStartedAt;
    /// <summary>
    /// Last accepted timestamp; ValidateSample rejects any sample that is not strictly after it.
    /// </summary>
    private TimeSpan? _lastSampleTime;
    /// <summary>
    /// Edge-detector state, so that only a rising peak crossing counts as an impact, not every loud
    /// window.
    /// </summary>
    private bool _previousPeakWasAboveThreshold;

    public TriggerEngine(TriggerRuleSet rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        _rules = rules;
    }

    public TriggerPhase Phase => _phase;

    public TriggerDecision Process(in TriggerSample sample)
    {
        // Validation runs before any mutation, so a rejected sample leaves all state unchanged.
        ValidateSample(sample);
        TriggerPhase previousPhase = _phase;
        TriggerAction actions = TriggerAction.None;
        TriggerReason reasons = TriggerReason.None;

        // A missing center level is handled like invalid input: timers, impact history and edge
        // state are cleared, and an active Recording or PostRoll event is completed.
        if (!sample.IsInputValid || sample.CenterDba is null)
        {
            ResetLevelCandidates();
            _impactTimes.Clear();
            _previousPeakWasAboveThreshold = false;
            actions |= TriggerAction.RegisterInputGap;
            if (_phase is TriggerPhase.Recording or TriggerPhase.PostRoll)
            {
                actions |= TriggerAction.CompleteEvent;
            }

            // ResetEventState runs before CreateDecision, so this decision reports Idle and no
            // reasons even when it carries CompleteEvent.
            ResetEventState();
            _lastSampleTime = sample.MonotonicTime;
            return CreateDecision(previousPhase, actions, TriggerReason.None, false);
        }

        double centerDba = sample.CenterDba.Value;
        bool centerAboveThreshold = centerDba >= _rules.ThresholdDba;
        // A center equal to ThresholdDba counts as above. Near-threshold applies only to
        // uncalibrated samples: with threshold 70, center 68 and upper 71, it is true. It is
        // reported but never starts an event by itself.
        bool nearThreshold = sample.IsUncalibrated &&
                             !centerAboveThreshold &&
                             sample.UpperDba is { } upperDba &&
                             upperDba >= _rules.ThresholdDba;

        if (nearThreshold)
        {
            actions |= TriggerAction.ShowNearThreshold;
        }

        // Runs before the phase switch, so StrongImpact or RepeatedImpact from this same sample
        // can begin or resume an event.
        UpdateImpactWindow(sample, ref reasons);

        if (centerAboveThreshold)
        {
            // Example: with 100 ms windows and a SustainedDuration of 1 s, the tenth consecutive
            // loud window adds SustainedLevel, and every later loud window adds it again. A loud
            // window also cancels any release countdown.
            _aboveThresholdDuration += sample.WindowDuration;
            _belowReleaseDuration = TimeSpan.Zero;

            if (_aboveThresholdDuration >= _rules.SustainedDuration)
            {
                reasons |= TriggerReason.SustainedLevel;
            }
        }
        else
        {
            _aboveThresholdDuration = TimeSpan.Zero;
        }

        bool hasTriggerReason = reasons != TriggerReason.None;

        switch (_phase)
        {
            // Idle and Candidate share handling. Any reason starts recording; otherwise, Candidate
            // marks a loud center or pending impacts that have not triggered yet.
            case TriggerPhase.Idle:
            case TriggerPhase.Candidate:
                if (hasTriggerReason)
                {
                    _phase = TriggerPhase.Recording;
                    _activeReasons = reasons;
                    _segmentStartedAt = sample.MonotonicTime;
                    actions |= TriggerAction.BeginEvent;
                    // The impacts that started the event are discarded, so the repeated-impact
                    // count starts again within the event.
                    _impactTimes.Clear();
                }
                else
                {
                    _phase = centerAboveThreshold || _impactTimes.Count > 0
                        ? TriggerPhase.Candidate
                        : TriggerPhase.Idle;
                }

                break;

            case TriggerPhase.Recording:
                _activeReasons |= reasons;
                // Release uses hysteresis. With threshold 70 and hysteresis 3, the center must
                // stay below 67 for ReleaseDuration; a window at 68 resets the countdown to zero.
                if (centerDba < _rules.ThresholdDba - _rules.ReleaseHysteresisDb)
                {
                    _belowReleaseDuration += sample.WindowDuration;
                    if (_belowReleaseDuration >= _rules.ReleaseDuration)
                    {
                        _phase = TriggerPhase.PostRoll;
                        _postRollStartedAt = sample.MonotonicTime;
                        actions |= TriggerAction.BeginPostRoll;
                    }
                }
                else
                {
                    _belowReleaseDuration = TimeSpan.Zero;
                }

                break;

            case TriggerPhase.PostRoll:
                // A new reason or a center back at threshold resumes the same event and keeps its
                // accumulated reasons, rather than beginning a new one.
                if (hasTriggerReason || centerAboveThreshold)
                {
                    _phase = TriggerPhase.Recording;
                    _postRollStartedAt = null;
                    _belowReleaseDuration = TimeSpan.Zero;
                    _activeReasons |= reasons;
                    actions |= TriggerAction.ResumeEvent;
                }
                else if (_postRollStartedAt is { } postRollStartedAt &&
                         sample.MonotonicTime - postRollStartedAt >= _rules.PostRollDuration)
                {
                    actions |= TriggerAction.CompleteEvent;
                    // The phase becomes Idle here, so the decision's CurrentPhase is Idle while
                    // its actions include CompleteEvent.
                    ResetEventState();
                }

                break;

            default:
                throw new InvalidOperationException(
                    $"Unsupported trigger phase {_phase}.");
        }

        // Checked after the transition, so a sample that completes an event never splits. Example:
        // with a limit of 30 s and a segment started at 10 s, a sample at 40 s adds
        // SplitEvidenceSegment and the next segment starts at 40 s.
        if (_phase is TriggerPhase.Recording or TriggerPhase.PostRoll &&
            _segmentStartedAt is { } segmentStartedAt &&
            sample.MonotonicTime - segmentStartedAt >= _rules.EvidenceSegmentLimit)
        {
            actions |= TriggerAction.SplitEvidenceSegment;
            _segmentStartedAt = sample.MonotonicTime;
        }

        _lastSampleTime = sample.MonotonicTime;
        return CreateDecision(previousPhase, actions, reasons, nearThreshold);
    }

    /// <summary>
    /// Returns to Idle and also forgets _lastSampleTime, so the next sample may carry any
    /// non-negative timestamp; no CompleteEvent is produced for an event in progress.
    /// </summary>
    public void Reset()
    {
        _impactTimes.Clear();
        _lastSampleTime = null;
        _previousPeakWasAboveThreshold = false;
        ResetEventState();
    }

    public void ObserveProvisionalSilence(TimeSpan monotonicTime, TimeSpan windowDuration)
    {
        // A level-less sample is built only to reuse ValidateSample's time checks; it is never
        // passed through Process.
        TriggerSample gap = new(
            monotonicTime,
            windowDuration,
            CenterDba: null,
            UpperDba: null,
            PeakDba: null,
            IsInputValid: true,
            IsUncalibrated: false,
            IsClipped: false);
        ValidateSample(gap);

        // Provisional silence breaks the impact streak; a later impact
        // cannot extend an old, unverified candidate.
        _impactTimes.Clear();
        _previousPeakWasAboveThreshold = false;

        // Unverified candidates are dropped, while a Recording event keeps its timers as they are.
        if (_phase is TriggerPhase.Idle or TriggerPhase.Candidate)
        {
            ResetEventState();
        }
        else if (_phase == TriggerPhase.PostRoll && _postRollStartedAt is { } started)
        {
            // Moving the post-roll start later by the window length keeps this silent window from
            // counting toward PostRollDuration.
            _postRollStartedAt = started + windowDuration;
        }

        _lastSampleTime = monotonicTime;
    }

    public void RestartEvidenceSegment(TimeSpan startedAt)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(startedAt, TimeSpan.Zero);
        if (_phase is not (TriggerPhase.Recording or TriggerPhase.PostRoll))
        {
            throw new InvalidOperationException(
                "An evidence segment can be restarted only while an event is active.");
        }

        // The new start may equal the latest sample time but not follow it; later split checks
        // measure from this value.
        if (_lastSampleTime is { } lastSampleTime && startedAt > lastSampleTime)
        {
            throw new ArgumentOutOfRangeException(
                nameof(startedAt),
                "A segment cannot start after the latest trigger sample.");
        }

        _segmentStartedAt = startedAt;
    }

    private void UpdateImpactWindow(in TriggerSample sample, ref TriggerReason reasons)
    {
        // Entries exactly at the cutoff are kept: with a 2 s window at 10 s, an impact at 8 s
        // stays and one at 7.9 s is dropped.
        TimeSpan cutoff = sample.MonotonicTime - _rules.RepeatedImpactWindow;
        while (_impactTimes.TryPeek(out TimeSpan oldest) && oldest < cutoff)
        {
            _impactTimes.Dequeue();
        }

        // A null peak counts as below threshold, which also re-arms the edge detector.
        bool peakIsAboveThreshold = sample.PeakDba is { } peak &&
                                    peak >= _rules.ThresholdDba;
        bool crossedThreshold = peakIsAboveThreshold &&
                                !_previousPeakWasAboveThreshold;
        _previousPeakWasAboveThreshold = peakIsAboveThreshold;

        // Only a rising edge is recorded; the PeakDba pattern only unwraps a value already known
        // to be present.
        if (!crossedThreshold || sample.PeakDba is not { } impactPeak)
        {
            return;
        }

        _impactTimes.Enqueue(sample.MonotonicTime);
        // Clipped samples are still queued but never give StrongImpact. With threshold 70 and
        // delta 15, an unclipped peak of 85 or more is needed.
        if (!sample.IsClipped &&
            impactPeak >= _rules.ThresholdDba + _rules.StrongImpactDeltaDb)
        {
            reasons |= TriggerReason.StrongImpact;
        }

        // The count includes this impact, so a RepeatedImpactCount of 3 fires on the third
        // crossing inside the window.
        if (_impactTimes.Count >= _rules.RepeatedImpactCount)
        {
            reasons |= TriggerReason.RepeatedImpact;
        }
    }

    private TriggerDecision CreateDecision(
        TriggerPhase previousPhase,
        TriggerAction actions,
        TriggerReason reasonsThisUpdate,
        bool isNearThreshold)
    {
        // RecentImpactCount is read after any clearing done during this update, so it is 0 right
        // after BeginEvent.
        return new TriggerDecision(
            previousPhase,
            _phase,
            actions,
            _activeReasons | reasonsThisUpdate,
            isNearThreshold,
            _impactTimes.Count);
    }

    /// <summary>
    /// Clears only the two duration counters; phase, reasons and impacts are untouched.
    /// </summary>
    private void ResetLevelCandidates()
    {
        _aboveThresholdDuration = TimeSpan.Zero;
        _belowReleaseDuration = TimeSpan.Zero;
    }

    private void ResetEventState()
    {
        _phase = TriggerPhase.Idle;
        _activeReasons = TriggerReason.None;
        _postRollStartedAt = null;
        _segmentStartedAt = null;
        ResetLevelCandidates();
    }

    private void ValidateSample(in TriggerSample sample)
    {
        if (sample.MonotonicTime < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sample),
                "Monotonic time cannot be negative.");
        }

        if (sample.WindowDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sample),
                "Window duration must be positive.");
        }

        // A repeated timestamp is rejected as well as an earlier one. This throws
        // InvalidOperationException rather than an argument exception.
        if (_lastSampleTime is { } lastSampleTime && sample.MonotonicTime <= lastSampleTime)
        {
            throw new InvalidOperationException(
                "Trigger samples must have strictly increasing monotonic timestamps.");
        }

        // Null levels pass; NaN or infinity throws.
        ValidateFinite(sample.CenterDba, nameof(sample.CenterDba));
        ValidateFinite(sample.UpperDba, nameof(sample.UpperDba));
        ValidateFinite(sample.PeakDba, nameof(sample.PeakDba));
    }

    private static void ValidateFinite(double? value, string fieldName)
    {
        if (value is not null && !double.IsFinite(value.Value))
        {
            throw new ArgumentOutOfRangeException(
                fieldName,
                "Level values must be finite when present.");
        }
    }
}
