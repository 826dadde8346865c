/*
 * Turns a stream of analysed audio batches into finished event drafts. Process checks each batch's
 * timing, format and calibration, cuts its PCM into one piece per analysed window, and passes each
 * window's levels to a trigger engine that decides when an event begins, splits or completes.
 * While no event is active, a rolling pre-roll of recent contiguous PCM pieces and the windows
 * they fully cover is kept, so that a starting event can include audio from before its
 * confirmation. An active event collects blocks and windows until the engine completes it, the
 * evidence segment limit forces a continuation in the same group, an input gap ends it, or Stop
 * closes it. FinalizeActive then packs the samples, integrity flags, timeline and evidence
 * segments into a draft. Frame-accurate continuity is tracked as an origin timestamp plus a
 * consumed frame count, and any gap resets that state together with pre-roll, merge memory and the
 * engine, so calls must arrive in time order on one logical stream.
 */
using System.Collections.Immutable;
using ValdeNo.Application.Detection;
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Rules;
using ValdeNo.Core.Time;
using ValdeNo.Dsp;

namespace ValdeNo.Application.Events;

/// <summary>
/// Converts a continuous monitoring stream into self-contained event drafts. It contains no
/// capture, database, window, or clock side effects: every timestamp and identifier is supplied.
/// </summary>
public sealed class EventRecordingCoordinator
{
    /// <summary>
    /// Frozen device snapshot: its Format is compared with every source block, and its Fingerprint
    /// with every available reading.
    /// </summary>
    private readonly AudioDeviceSnapshot _device;
    /// <summary>
    /// The constructor checks that this state is valid for the device, and every window or
    /// unavailable reading must carry an equal calibration.
    /// </summary>
    private readonly CalibrationState _calibration;
    private readonly NoiseRuleSnapshot _rules;
    /// <summary>
    /// Copied unchanged into each draft. The constructor rejects legacy "not provided" snapshots.
    /// </summary>
    private readonly EstimationProvenanceSnapshot _estimation;
    /// <summary>
    /// Supplies event and group identifiers and time projections. It may also implement
    /// IClockAnomalySource, which BuildSamples consults.
    /// </summary>
    private readonly IEventRecordingContext _context;
    /// <summary>
    /// Built once from the rules snapshot. Its threshold, pre-roll duration, merge window and
    /// evidence segment limit drive every decision below.
    /// </summary>
    private readonly TriggerRuleSet _triggerRules;
    private readonly TriggerEngine _triggerEngine;
    /// <summary>
    /// Contiguous PCM pieces kept for the pre-roll duration, or for the current window's duration
    /// if that is longer. The list is emptied when a non-contiguous piece arrives.
    /// </summary>
    private readonly List<AudioBlock> _preRollBlocks = [];
    /// <summary>
    /// Windows fully covered by the retained pre-roll PCM. They are pruned each time pre-roll is
    /// trimmed and become the starting curve of a new event.
    /// </summary>
    private readonly List<RecordedWindow> _preRollWindows = [];
    /// <summary>
    /// Group and end time of the last event finalized with rememberForMerge; SelectEventGroup uses
    /// them to place a new confirmation that falls within MergeWindow into the same group.
    /// </summary>
    private EventGroupId? _recentCompletedGroupId;
    private MonotonicTimestamp? _recentCompletedEndedAt;
    /// <summary>
    /// Null while idle; set by StartEvent or StartContinuation and cleared by FinalizeActive.
    /// </summary>
    private ActiveEvent? _active;
    /// <summary>
    /// Earliest window that met the threshold while idle and was covered by pre-roll; it becomes
    /// the FirstThreshold mark of the next event.
    /// </summary>
    private RecordedWindow? _firstThresholdCandidate;
    /// <summary>
    /// End of the last processed source block. It enforces arrival order, detects undeclared gaps,
    /// and bounds Stop and gap timestamps; it is null after a continuity reset.
    /// </summary>
    private MonotonicTimestamp? _expectedBlockStart;
    /// <summary>
    /// Origin of the current continuity segment: each block must start exactly at origin plus
    /// consumed frames at the sample rate.
    /// </summary>
    private MonotonicTimestamp? _continuityFrameOrigin;
    private long _consumedFramesInContinuity;
    /// <summary>
    /// PCM frames received after the last window boundary, because a window can span blocks. At
    /// 48,000 Hz, if a 480-frame window follows 200 trailing frames, only 280 frames of it are
    /// taken from the next block.
    /// </summary>
    private int _framesSinceAnalyzedWindow;
    /// <summary>
    /// Piece that ended at the most recent window boundary; StartEvent uses it as the sole block
    /// when pre-roll holds none.
    /// </summary>
    private AudioBlock? _currentPcmPiece;

    /// <summary>
    /// Rejects null arguments, a calibration not valid for the device, and legacy estimation
    /// provenance, then builds the trigger rule set and engine from the rules snapshot.
    /// </summary>
    public EventRecordingCoordinator(
        AudioDeviceSnapshot device,
        CalibrationState calibration,
        NoiseRuleSnapshot rules,
        EstimationProvenanceSnapshot estimation,
        IEventRecordingContext context)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(calibration);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(estimation);
        ArgumentNullException.ThrowIfNull(context);
        if (!calibration.IsValidFor(device))
        {
            throw new ArgumentException(
                "The recording calibration must belong to the frozen device snapshot.",
                nameof(calibration));
        }

        if (estimation.IsLegacyNotProvided)
        {
            // Legacy rows retain their explicit absence. New inference paths must give a complete
            // provenance snapshot instead of letting omitted evidence become an empty model state.
            throw new ArgumentException(
                "New recordings require captured estimation provenance.",
                nameof(estimation));
        }

        _device = device;
        _calibration = calibration;
        _rules = rules;
        _estimation = estimation;
        _context = context;
        _triggerRules = TriggerRuleSet.FromSnapshot(rules);
        _triggerEngine = new TriggerEngine(_triggerRules);
    }

    public AudioDeviceSnapshot Device => _device;

    public CalibrationState Calibration => _calibration;

    public bool IsEventRecording => _active is not null;

    /// <summary>
    /// Null while idle; for a continuation this is the split boundary, because all three marks are
    /// set there.
    /// </summary>
    public MonotonicTimestamp? ActiveEventConfirmedAt => _active?.Confirmed.Point.OccurredAt;

    /// <summary>
    /// Handles three cases: a batch without PCM that reports only unavailability, a format change
    /// that ends this coordinator, and a normal block, which may be preceded by an undeclared or
    /// declared gap. The result lists the drafts completed during this call.
    /// </summary>
    public EventRecordingResult Process(AudioAnalysisBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var completed = ImmutableArray.CreateBuilder<EventRecordingDraft>();
        // A default array becomes empty; a null element throws.
        var windows = NormalizeWindows(batch.Windows);
        // Guid.Empty is rejected; null means no correlation for this batch.
        var monitoredHighNoiseOccurrenceId = ValidateOccurrenceCorrelation(
            batch.MonitoredHighNoiseOccurrenceId);

        // A PCM-less batch carries only an unavailability reading: it ends any active event and
        // resets continuity, but leaves the coordinator usable.
        if (batch.SourceBlock is null)
        {
            if (!windows.IsEmpty)
            {
                throw new ArgumentException(
                    "A batch without PCM cannot contain analysed windows.",
                    nameof(batch));
            }

            var unavailable = batch.UnavailableReading
                ?? throw new ArgumentException(
                    "A batch without PCM must explicitly state why input is unavailable.",
                    nameof(batch));
            ValidateUnavailable(unavailable);
            // The gap may not be dated before PCM already consumed or retained by the active
            // event.
            EnsureGapFollowsConsumedPcm(unavailable.ObservedAt);
            // Correlating before the event is ended lets the gap-terminated draft carry the
            // occurrence id.
            CorrelateActiveEvent(monitoredHighNoiseOccurrenceId);
            var end = CaptureTime(unavailable.ObservedAt);
            var reason = unavailable.UnavailableReason!.Value;
            EndForInputGap(end, reason, completed, null);
            return CreateResult(completed, false);
        }

        var source = batch.SourceBlock
            ?? throw new InvalidOperationException(
                "The source block became unavailable while processing its analysis batch.");
        // Only a start earlier than the previous block's end is rejected here; a later start is
        // treated below as a gap.
        if (_expectedBlockStart is { } lastStarted && source.StartedAt < lastStarted)
        {
            throw new ArgumentException("Audio blocks must arrive in monotonic order.", nameof(batch));
        }

        // A format change ends any active event as dropped frames at the block start, leaves the
        // block unconsumed, and marks the result terminal, so the caller must build a new
        // coordinator for the new format.
        if (source.Format != _device.Format)
        {
            EnsureGapFollowsConsumedPcm(source.StartedAt);
            EndForInputGap(
                CaptureTime(source.StartedAt),
                InputUnavailableReason.DroppedFrames,
                completed,
                null);
            return CreateResult(completed, requiresNewCoordinator: true);
        }

        // An unavailable reading alone also declares a break; the flag without a reading throws
        // just below.
        var declaredBreak = batch.StartsNewContinuitySegment || batch.UnavailableReading is not null;
        if (batch.StartsNewContinuitySegment && batch.UnavailableReading is null)
        {
            throw new ArgumentException(
                "A declared continuity break must carry an unavailable input reading.",
                nameof(batch));
        }

        // Undeclared gap: the block does not start where the previous one ended. For example,
        // previous end 1.000 s and new start 1.020 s ends any event as dropped frames at 1.020 s.
        var missingBeforeSource = _expectedBlockStart is { } expected
            && source.StartedAt != expected
            && !declaredBreak;
        if (missingBeforeSource)
        {
            // This also resets continuity, so ProcessSourceBlock re-anchors its frame origin at
            // this block's start.
            EndForInputGap(
                CaptureTime(source.StartedAt),
                InputUnavailableReason.DroppedFrames,
                completed,
                null);
        }

        if (declaredBreak)
        {
            var gap = batch.UnavailableReading
                ?? throw new ArgumentException(
                    "A declared continuity break must carry an unavailable input reading.",
                    nameof(batch));
            ValidateUnavailable(gap);
            // The break must be observed at or before the replacement block's start, so the gap
            // and the new PCM cannot overlap.
            if (gap.ObservedAt > source.StartedAt)
            {
                throw new ArgumentException(
                    "A continuity break must be observed no later than the replacement PCM block.",
                    nameof(batch));
            }
            EnsureGapFollowsConsumedPcm(gap.ObservedAt);
            var end = CaptureTime(gap.ObservedAt);
            var reason = gap.UnavailableReason!.Value;
            EndForInputGap(end, reason, completed, null);
        }

        // Correlation is applied before the windows run, so a draft finalized inside this block
        // carries the occurrence id.
        CorrelateActiveEvent(monitoredHighNoiseOccurrenceId);
        ProcessSourceBlock(source, windows, monitoredHighNoiseOccurrenceId, completed);
        // The next block is expected to start here; this also becomes the lower bound for later
        // gap and Stop timestamps.
        _expectedBlockStart = source.EndedAt;
        return CreateResult(completed, requiresNewCoordinator: false);
    }

    /// <summary>Closes an active monitoring stream at its terminal timestamp, at most once.</summary>
    public EventRecordingResult Stop(MonotonicTimestamp observedAt)
    {
        // The projection is validated even when idle, so a faulty context is reported on every
        // stop.
        _ = CaptureTime(observedAt);
        if (_expectedBlockStart is { } lastKnown && observedAt < lastKnown)
        {
            throw new ArgumentOutOfRangeException(
                nameof(observedAt),
                "A stop instant cannot predate PCM that this coordinator has already consumed.");
        }

        var completed = ImmutableArray.CreateBuilder<EventRecordingDraft>();
        if (_active is { } active)
        {
            // The event ends at the end of its last retained PCM rather than at observedAt; with
            // no blocks it ends at its start.
            var terminalPcmEnd = active.Blocks.Count > 0
                ? active.Blocks[^1].EndedAt
                : active.Started.Point.OccurredAt;
            // A stop counts as an input interruption in the draft's integrity.
            active.BaseIntegrity |= EventIntegrityState.ContainsInputInterruption;
            FinalizeActive(CaptureTime(terminalPcmEnd), completed, rememberForMerge: true);
        }

        // This reset runs after finalizing and also forgets merge memory, so audio after a stop
        // starts a new group.
        ClearContinuityState();
        return CreateResult(completed, false);
    }

    /// <summary>
    /// Freezes the builder. The reason is DroppedFrames only for a terminal result and null
    /// otherwise.
    /// </summary>
    private static EventRecordingResult CreateResult(
        ImmutableArray<EventRecordingDraft>.Builder completed,
        bool requiresNewCoordinator)
    {
        // A terminal coordinator owes callers nothing after a discontinuity; its active buffer has
        // already been closed as unknown rather than padded or silently abandoned.
        return new EventRecordingResult(
            completed.ToImmutable(),
            requiresNewCoordinator,
            requiresNewCoordinator ? InputUnavailableReason.DroppedFrames : null);
    }

    /// <summary>
    /// Walks the block window by window, slicing PCM up to each window's end, then handles trailing
    /// frames. Cursor values live in locals and are written back to the fields only at the end,
    /// except when ProcessWindow resets continuity partway through.
    /// </summary>
    private void ProcessSourceBlock(
        AudioBlock source,
        ImmutableArray<AnalyzedLevelWindow> windows,
        Guid? monitoredHighNoiseOccurrenceId,
        ImmutableArray<EventRecordingDraft>.Builder completed)
    {
        var pcmOffset = 0;
        var observedCursor = source.StartedAt;
        // The first block after a reset anchors the continuity origin at its own start.
        var continuityOrigin = _continuityFrameOrigin ??= source.StartedAt;
        var consumedFrames = _consumedFramesInContinuity;
        var framesSinceAnalyzedWindow = _framesSinceAnalyzedWindow;
        // For example, origin 0 s with 96,000 frames consumed at 48,000 Hz gives an expected start
        // of 2 s.
        var expectedStart = AudioFrameTimeline.AtFrameOffset(
            continuityOrigin,
            consumedFrames,
            source.Format.SampleRate);
        if (source.StartedAt != expectedStart)
        {
            throw new ArgumentException(
                "A PCM block must start at its cumulative frame position in the current continuity segment. "
                + $"Actual={source.StartedAt.Elapsed.Ticks}, expected={expectedStart.Elapsed.Ticks}, "
                + $"origin={continuityOrigin.Elapsed.Ticks}, consumedFrames={consumedFrames}, "
                + $"sampleRate={source.Format.SampleRate}, blockFrames={source.FrameCount}.",
                nameof(source));
        }

        foreach (var window in windows)
        {
            ValidateWindow(window);
            // Frames owed from this block: the window's length minus the frames it already took
            // from earlier blocks.
            var windowFrames = GetWindowFrameCount(source.Format, window) - framesSinceAnalyzedWindow;
            // Zero or less means earlier trailing frames already exceed the window; too many means
            // the window would run past this block.
            if (windowFrames <= 0 || windowFrames > source.FrameCount - pcmOffset)
            {
                throw new ArgumentException(
                    "Analysed windows must partition the supplied PCM in cumulative frame order.",
                    nameof(windows));
            }

            // checked arithmetic makes an overflow throw instead of wrapping the cursors.
            var offsetAfterWindow = checked(pcmOffset + windowFrames);
            var consumedAfterWindow = checked(consumedFrames + windowFrames);
            var boundaryAfterWindow = AudioFrameTimeline.AtFrameOffset(
                continuityOrigin,
                consumedAfterWindow,
                source.Format.SampleRate);
            // A window's ObservedAt is its end boundary, and it must equal the frame-exact
            // position after its frames.
            if (window.Reading.ObservedAt != boundaryAfterWindow)
            {
                throw new ArgumentException(
                    "An analysed window must start at the previous window boundary and end at its declared duration.",
                    nameof(windows));
            }

            // Each piece runs from the cursor to the window end, so timestamps stay seamless
            // between pieces.
            var pcmPiece = Slice(
                source,
                pcmOffset,
                windowFrames,
                observedCursor,
                window.Reading.ObservedAt);
            AddPcm(pcmPiece);
            observedCursor = window.Reading.ObservedAt;
            pcmOffset = offsetAfterWindow;
            consumedFrames = consumedAfterWindow;
            framesSinceAnalyzedWindow = 0;
            // Remembered so StartEvent has a block to fall back on when pre-roll is empty.
            _currentPcmPiece = pcmPiece;
            // Trimming with the window duration as minimum retention keeps the whole current
            // window inside pre-roll, so AddWindow can find it covered.
            TrimPreRoll(pcmPiece.EndedAt, window.Duration);
            ProcessWindow(window, monitoredHighNoiseOccurrenceId, completed);
            if (_continuityFrameOrigin is null)
            {
                // An input gap inside the block cleared the continuity state. Re-anchor the
                // remaining live cursors at this window boundary.
                continuityOrigin = window.Reading.ObservedAt;
                consumedFrames = 0;
                framesSinceAnalyzedWindow = 0;
            }
        }

        // Frames after the last window boundary still join pre-roll and any active event, and they
        // count toward the next window.
        if (pcmOffset < source.FrameCount)
        {
            var remainingFrames = source.FrameCount - pcmOffset;
            var pcmPiece = Slice(source, pcmOffset, remainingFrames, observedCursor, source.EndedAt);
            AddPcm(pcmPiece);
            observedCursor = pcmPiece.EndedAt;
            consumedFrames = checked(consumedFrames + remainingFrames);
            framesSinceAnalyzedWindow = checked(framesSinceAnalyzedWindow + remainingFrames);
            TrimPreRoll(pcmPiece.EndedAt);
        }

        // The pieces must end exactly at the block's end, otherwise their timestamps would imply a
        // gap.
        if (observedCursor != source.EndedAt)
        {
            throw new InvalidOperationException(
                "The supplied PCM block cannot be partitioned at these timestamps without inventing a discontinuity.");
        }

        // Persist the cursors, which may have been re-anchored inside the loop.
        _continuityFrameOrigin = continuityOrigin;
        _consumedFramesInContinuity = consumedFrames;
        _framesSinceAnalyzedWindow = framesSinceAnalyzedWindow;
    }

    /// <summary>
    /// Unavailable windows either update the engine as provisional silence or end the event as an
    /// input gap. Available windows are recorded, may mark a threshold candidate, and drive the
    /// engine's begin, complete or split decision.
    /// </summary>
    private void ProcessWindow(
        AnalyzedLevelWindow window,
        Guid? monitoredHighNoiseOccurrenceId,
        ImmutableArray<EventRecordingDraft>.Builder completed)
    {
        var point = CaptureTime(window.Reading.ObservedAt);
        // Carries the analysis and no synthetic gap reason; its point is the window's end.
        var trigger = new RecordedWindow(point, window, null);
        if (!window.Reading.IsAvailable)
        {
            if (window.IsProvisionalInputMute)
            {
                // Provisional mute only informs the engine; it neither ends the event nor joins
                // its curve.
                _triggerEngine.ObserveProvisionalSilence(point.OccurredAt.Elapsed, window.Duration);
                return;
            }
            // The engine sees the gap before EndForInputGap resets it; this decision is discarded.
            _ = _triggerEngine.Process(TriggerSample.InputGap(point.OccurredAt.Elapsed, window.Duration));
            // The real unavailable window becomes the event's final curve point instead of a
            // synthetic one.
            EndForInputGap(
                point,
                window.Reading.UnavailableReason!.Value,
                completed,
                trigger);
            return;
        }

        // True only when the window is fully covered by pre-roll PCM; only such windows can become
        // the threshold candidate.
        var includedWindow = AddWindow(trigger);
        // Either RMS level or peak suffices. With a threshold of 70 dBA, a level of 68 and a peak
        // of 74 qualify.
        var meetsThreshold = (window.Reading.DecibelsA is { } adjusted
                && adjusted >= _triggerRules.ThresholdDba)
            || (window.AWeightedPeakDba is { } peak && peak >= _triggerRules.ThresholdDba);
        if (_active is null && includedWindow && meetsThreshold)
        {
            // ??= keeps the earliest qualifying window until an event starts or the candidate is
            // dropped.
            _firstThresholdCandidate ??= trigger;
        }

        // The sample also tells the engine whether calibration is missing and whether clipping was
        // detected.
        var sample = new TriggerSample(
            point.OccurredAt.Elapsed,
            window.Duration,
            window.Reading.DecibelsA,
            window.Reading.UpperBoundDecibelsA,
            window.AWeightedPeakDba,
            _calibration.Status == CalibrationStatus.Uncalibrated,
            window.Health.HasFlag(AudioHealth.ClippingDetected),
            IsInputValid: true);
        var decision = _triggerEngine.Process(sample);

        // Begin is honoured only while idle; a begin during an active event is ignored here.
        if (_active is null && decision.HasAction(TriggerAction.BeginEvent))
        {
            StartEvent(trigger, decision, monitoredHighNoiseOccurrenceId);
        }

        if (_active is not null)
        {
            // Reasons accumulate over every window of the event.
            _active.Reasons |= ToLoudnessReasons(decision.Reasons);
            if (decision.HasAction(TriggerAction.CompleteEvent))
            {
                // Completion ends the event at this window's end and remembers its group for
                // merging.
                FinalizeActive(point, completed);
            }
            else if (decision.HasAction(TriggerAction.SplitEvidenceSegment)
                || HasReachedEvidenceSegmentLimit(_active))
            {
                // A capped segment preserves ordinary timestamp intervals at NoiseEvents but makes
                // the chunk recorder's non-overlapping evidence segmentation exact and bounded.
                var groupId = _active.EventGroupId;
                // Group and correlation are read before FinalizeActive clears _active, so the
                // continuation inherits both.
                var occurrenceId = _active.MonitoredHighNoiseOccurrenceId;
                // The continuation reuses the group directly, so merge memory is not updated.
                FinalizeActive(point, completed, rememberForMerge: false);
                // A continuation is a peak-confirmation boundary, not the original first-threshold
                // assessment nor PCM pre-roll; those evidence producers start afresh from here.
                ClearPreRoll();
                _firstThresholdCandidate = null;
                // The continuation starts with no blocks or windows; if it ends before any
                // included window arrives, FinalizeActive discards it.
                StartContinuation(point, decision, groupId, occurrenceId);
            }
        }

        // Once the engine is idle without an active event, a retained threshold candidate is
        // stale and must not be combined with a later confirmation.
        if (_active is null && decision.CurrentPhase == TriggerPhase.Idle)
        {
            _firstThresholdCandidate = null;
        }
    }

    /// <summary>
    /// Builds the active event from pre-roll. FirstThreshold is the stored candidate, or the
    /// confirming window itself when none is stored.
    /// </summary>
    private void StartEvent(
        RecordedWindow confirmation,
        TriggerDecision decision,
        Guid? monitoredHighNoiseOccurrenceId)
    {
        var firstThreshold = _firstThresholdCandidate ?? confirmation;
        // Copy of the pre-roll windows; the threshold window must be among them by its end
        // timestamp.
        var retainedWindows = new List<RecordedWindow>(_preRollWindows);
        if (!retainedWindows.Any(candidate =>
                candidate.Point.OccurredAt == firstThreshold.Point.OccurredAt))
        {
            // Losing the marked threshold window after event start would silently truncate the
            // clips in capture-timestamp order, because Started is the fallback capture origin.
            throw new InvalidOperationException(
                "The trigger window must remain fully covered by retained PCM before an event can start.");
        }

        // Preserve finalized pre-roll blocks when the threshold is known, but keep event identity
        // independent of clock proximity. The capture origin may be the first complete pre-roll
        // block; it never changes the separately marked first-threshold timestamp.
        var started = firstThreshold.Point;
        // The start is the earliest of the first pre-roll block's start, the first retained
        // window's point, and the threshold point. For example, pre-roll starting at 4.0 s with
        // the threshold window ending at 5.5 s gives a start of 4.0 s.
        if (_preRollBlocks.Count > 0 && _preRollBlocks[0].StartedAt < started.OccurredAt)
        {
            started = CaptureTime(_preRollBlocks[0].StartedAt);
        }
        if (retainedWindows.Count > 0 && retainedWindows[0].Point.OccurredAt < started.OccurredAt)
        {
            started = retainedWindows[0].Point;
        }

        var eventId = _context.CreateEventId();
        EnsureId(eventId);
        // The confirmation may join the group of a recently finished event; see SelectEventGroup.
        var (eventGroupId, continuesExistingGroup) = SelectEventGroup(confirmation.Point);
        // A separate list, so later pre-roll trimming cannot remove the event's audio.
        var blocks = new List<AudioBlock>(_preRollBlocks);
        // Falls back to the current window's piece so the event holds at least some PCM.
        if (blocks.Count == 0 && _currentPcmPiece is not null)
        {
            blocks.Add(_currentPcmPiece);
        }

        _active = new ActiveEvent(
            eventId,
            eventGroupId,
            started,
            firstThreshold.Point,
            confirmation.Point,
            ToLoudnessReasons(decision.Reasons),
            continuesExistingGroup,
            blocks,
            retainedWindows,
            monitoredHighNoiseOccurrenceId);
        // The engine counts evidence segments from the capture start.
        _triggerEngine.RestartEvidenceSegment(started.OccurredAt.Elapsed);
        // The candidate has been used and must not mark a later event.
        _firstThresholdCandidate = null;
    }

    /// <summary>
    /// Ends any active event at the gap, appending either the reported window or a synthetic gap
    /// window, flagging an interruption, and finalizing. It then resets all continuity state, so
    /// the next block starts a new segment.
    /// </summary>
    private void EndForInputGap(
        EventTimePoint endedAt,
        InputUnavailableReason reason,
        ImmutableArray<EventRecordingDraft>.Builder completed,
        RecordedWindow? reportedWindow)
    {
        EnsureGapFollowsConsumedPcm(endedAt.OccurredAt);
        if (_active is not null)
        {
            // A synthetic window has no analysis: the level accumulator skips it, but BuildSamples
            // turns it into an unavailable sample.
            _active.AddWindow(reportedWindow
                ?? new RecordedWindow(endedAt, null, reason));
            _active.BaseIntegrity |= EventIntegrityState.ContainsInputInterruption;
            FinalizeActive(endedAt, completed, rememberForMerge: true);
        }
        ClearContinuityState();
    }

    /// <summary>
    /// The lower bound is the later of the expected next block start and the active event's last
    /// block end. For example, with both at 10.0 s, a gap at 9.9 s throws and one at 10.0 s passes.
    /// </summary>
    private void EnsureGapFollowsConsumedPcm(MonotonicTimestamp observedAt)
    {
        var terminalPcmEnd = _expectedBlockStart;
        if (_active is { Blocks.Count: > 0 } active)
        {
            var activeEnd = active.Blocks[^1].EndedAt;
            if (terminalPcmEnd is null || activeEnd > terminalPcmEnd.Value)
            {
                terminalPcmEnd = activeEnd;
            }
        }

        if (terminalPcmEnd is { } requiredTimeline)
        {
            // One clock must describe both a loss and the active event that it terminates. A caller
            // cannot backdate the gap before retained PCM or before interruptions already folded
            // into the event; equal timestamps are valid because their synthetic interval is zero.
            if (observedAt < requiredTimeline)
            {
                throw new ArgumentException(
                    "An input interruption cannot predate PCM that this coordinator has already retained.",
                    nameof(observedAt));
            }
        }
    }

    /// <summary>
    /// Opens a new event in the same group after a split. All three marks are the split boundary,
    /// and the event starts with empty block and window lists.
    /// </summary>
    private void StartContinuation(
        EventTimePoint boundary,
        TriggerDecision decision,
        EventGroupId eventGroupId,
        Guid? monitoredHighNoiseOccurrenceId)
    {
        var eventId = _context.CreateEventId();
        EnsureId(eventId);
        _active = new ActiveEvent(
            eventId,
            eventGroupId,
            boundary,
            boundary,
            boundary,
            ToLoudnessReasons(decision.Reasons),
            continuesExistingGroup: true,
            blocks: [],
            windows: [],
            monitoredHighNoiseOccurrenceId);
        _triggerEngine.RestartEvidenceSegment(boundary.OccurredAt.Elapsed);
    }

    /// <summary>
    /// Turns the active event into a draft and clears _active. An end earlier than the event's
    /// start throws.
    /// </summary>
    private void FinalizeActive(
        EventTimePoint endedAt,
        ImmutableArray<EventRecordingDraft>.Builder completed,
        bool rememberForMerge = true)
    {
        var active = _active
            ?? throw new InvalidOperationException("No active event exists to finalize.");
        if (endedAt.OccurredAt < active.Started.Point.OccurredAt)
        {
            throw new ArgumentOutOfRangeException(nameof(endedAt));
        }

        if (active.Blocks.Count == 0 || active.Levels.IncludedWindowCount == 0)
        {
            // Basic threshold semantics ignore this excluded span: it can neither confirm
            // nor extend a loud occurrence. An explicit loss is delivered earlier by its caller.
            _active = null;
            return;
        }

        // Each window becomes a LevelSample; the flags these samples raise are returned
        // separately.
        var samples = BuildSamples(active, endedAt, out var sampleIntegrity);
        var integrity = active.BaseIntegrity | sampleIntegrity;
        var timeline = new EventTimelineSnapshot(
            active.FirstThreshold.Point,
            active.Confirmed.Point,
            active.Started.Point,
            endedAt);
        // PCM is split into evidence segments no longer than the rule's limit before conversion to
        // storage form.
        var segments = EvidenceSegmentPlanner.Split(
            active.Blocks.ToImmutableArray(),
            _triggerRules.EvidenceSegmentLimit);
        // The draft bundles the event's identity, levels and curve with every frozen snapshot, so
        // it needs no further coordinator state.
        var draft = new EventRecordingDraft(
            active.EventId,
            active.EventGroupId,
            active.ContinuesExistingGroup,
            active.Levels.Build(),
            _device,
            _calibration,
            _rules,
            timeline,
            new EventTriggerSnapshot(active.Reasons, _triggerRules.ThresholdDba),
            integrity,
            _estimation,
            samples,
            EvidenceSegmentPlanner.ToStorageFormat(segments),
            active.MonitoredHighNoiseOccurrenceId);
        completed.Add(draft);
        _active = null;
        if (rememberForMerge)
        {
            // The threshold rule also detects continuation peaks. A continuation is still one
            // physical occurrence; drafts without marked pre-roll cannot merge later activations.
            _recentCompletedGroupId = active.EventGroupId;
            _recentCompletedEndedAt = endedAt.OccurredAt;
        }
    }

    /// <summary>
    /// Measures from the first block's start to the last block's end. With a 60 s limit, blocks
    /// spanning 0 to 60 s trigger a split.
    /// </summary>
    private bool HasReachedEvidenceSegmentLimit(ActiveEvent active) =>
        active.Blocks.Count > 0
        && active.Blocks[^1].EndedAt.Elapsed - active.Blocks[0].StartedAt.Elapsed
            >= _triggerRules.EvidenceSegmentLimit;

    /// <summary>
    /// Reuses the remembered group when the confirmation is at or after the last remembered end and
    /// no more than MergeWindow later. With an end at 12.0 s and a 5 s window, a confirmation at
    /// 16.5 s reuses the group, and one at 17.5 s forgets it and asks the context for a new id.
    /// </summary>
    private (EventGroupId GroupId, bool ContinuesExistingGroup) SelectEventGroup(
        EventTimePoint confirmation)
    {
        if (_recentCompletedGroupId is { } groupId
            && _recentCompletedEndedAt is { } endedAt
            && confirmation.OccurredAt >= endedAt
            && confirmation.OccurredAt.Elapsed - endedAt.Elapsed <= _triggerRules.MergeWindow)
        {
            return (groupId, true);
        }

        _recentCompletedGroupId = null;
        _recentCompletedEndedAt = null;
        var newGroupId = _context.CreateEventGroupId();
        EnsureId(newGroupId);
        return (newGroupId, false);
    }

    /// <summary>
    /// Converts each recorded window into a LevelSample and ORs the matching integrity flags. A
    /// clock anomaly found anywhere in the event marks every sample.
    /// </summary>
    private ImmutableArray<LevelSample> BuildSamples(
        ActiveEvent active,
        EventTimePoint endedAt,
        out EventIntegrityState integrity)
    {
        var builder = ImmutableArray.CreateBuilder<LevelSample>(active.Windows.Count);
        integrity = EventIntegrityState.None;
        // The context may also report an anomaly it detected on its own.
        var hasUtcRegression = ContainsUtcRegression(active, endedAt)
            || (_context is IClockAnomalySource detectedAnomalies
                && detectedAnomalies.HasDetectedClockAnomaly);
        foreach (var window in active.Windows)
        {
            var clockHealth = hasUtcRegression
                ? LevelSampleHealth.ClockAnomaly
                : LevelSampleHealth.None;
            LevelSample sample;
            // Synthetic gap windows become unavailable samples with their recorded reason.
            if (window.SyntheticGapReason is { } reason)
            {
                sample = LevelSample.Unavailable(
                    window.Point.OccurredAtUtc,
                    window.Point.OccurredAt,
                    _calibration.Status,
                    reason,
                    clockHealth);
            }
            else
            {
                var included = window.Window
                    ?? throw new InvalidOperationException("A recorded window is missing its analysis.");
                // An analysed but unavailable window, such as one reported at a gap, keeps its own
                // reason and health.
                if (!included.Reading.IsAvailable)
                {
                    sample = LevelSample.Unavailable(
                        window.Point.OccurredAtUtc,
                        window.Point.OccurredAt,
                        _calibration.Status,
                        included.Reading.UnavailableReason!.Value,
                        ToSampleHealth(included.Health) | clockHealth);
                }
                else
                {
                    // Available windows must carry both the A-weighted RMS and peak metrics.
                    if (included.AWeightedDbfs is not { } adjustedLevel
                        || included.AWeightedPeakDba is not { } peak)
                    {
                        throw new InvalidOperationException(
                            "Persisted available windows require A-weighted RMS and peak metrics.");
                    }

                    sample = new LevelSample(
                        window.Point.OccurredAtUtc,
                        window.Point.OccurredAt,
                        included.Reading.RawDbfs!.Value,
                        adjustedLevel,
                        included.Reading.DecibelsA!.Value,
                        peak,
                        _calibration.Status,
                        included.Reading.LowerBoundDecibelsA,
                        included.Reading.UpperBoundDecibelsA,
                        ToSampleHealth(included.Health) | clockHealth);
                }
            }

            builder.Add(sample);
            // The event's integrity mirrors its samples' clipping, unavailability and clock flags.
            if (sample.Health.HasFlag(LevelSampleHealth.ClippingDetected))
            {
                integrity |= EventIntegrityState.ContainsClipping;
            }
            if (sample.Health.HasFlag(LevelSampleHealth.ClippingDetected))
            {
                integrity |= EventIntegrityState.ContainsClipping;
            }
            if (sample.UnavailableReason is not null)
            {
                integrity |= EventIntegrityState.ContainsInputInterruption;
            }
            if (sample.Health.HasFlag(LevelSampleHealth.ClockAnomaly))
            {
                integrity |= EventIntegrityState.ContainsClockAnomaly;
            }
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// A draft is chronologically invalid whenever any ordered wall-clock timestamp—the four
    /// aggregate bounds or an analysed window—is earlier than the preceding one.
    /// </summary>
    private static bool ContainsUtcRegression(
        ActiveEvent active,
        EventTimePoint endedAt)
    {
        // The four marks and every window point are sorted by monotonic time, then their UTC
        // values are walked in that order. UTC values of 1, 3 and 2 seconds in monotonic order
        // count as a regression.
        var ordered = new List<EventTimePoint>(active.Windows.Count + 4)
        {
            active.Started.Point,
            active.FirstThreshold.Point,
            active.Confirmed.Point,
            endedAt
        };
        foreach (var window in active.Windows)
        {
            ordered.Add(window.Point);
        }

        ordered.Sort((left, right) => left.OccurredAt.CompareTo(right.OccurredAt));
        var previousUtc = ordered[0].OccurredAtUtc;
        for (var index = 1; index < ordered.Count; index++)
        {
            var currentUtc = ordered[index].OccurredAtUtc;
            if (currentUtc < previousUtc)
            {
                return true;
            }

            // previousUtc holds the largest UTC seen so far, so each value is compared with that
            // maximum.
            if (currentUtc > previousUtc)
            {
                previousUtc = currentUtc;
            }
        }

        return false;
    }

    /// <summary>
    /// Appends a piece to pre-roll and to any active event. The active event must stay contiguous,
    /// while a break in pre-roll simply restarts it.
    /// </summary>
    private void AddPcm(AudioBlock block)
    {
        if (_active is { Blocks.Count: > 0 } activeBlocks
            && activeBlocks.Blocks[^1].EndedAt != block.StartedAt)
        {
            throw new InvalidOperationException(
                "An active event cannot join PCM across an input discontinuity.");
        }

        // Non-contiguous PCM invalidates the pre-roll span, so it is discarded rather than
        // rejected.
        if (_preRollBlocks.Count > 0 && _preRollBlocks[^1].EndedAt != block.StartedAt)
        {
            ClearPreRoll();
        }

        _preRollBlocks.Add(block);
        _active?.Blocks.Add(block);
    }

    /// <summary>
    /// Records the window in pre-roll when pre-roll PCM covers it, and always in the active event,
    /// which must cover it. The return value tells whether pre-roll covered it.
    /// </summary>
    private bool AddWindow(RecordedWindow recorded)
    {
        var includedInPreRoll = IsFullyCoveredByBlocks(recorded, _preRollBlocks);
        if (includedInPreRoll)
        {
            _preRollWindows.Add(recorded);
        }

        if (_active is not null)
        {
            if (!IsFullyCoveredByBlocks(recorded, _active.Blocks))
            {
                throw new InvalidOperationException(
                    "An active event cannot retain a curve window outside its PCM evidence.");
            }

            _active.AddWindow(recorded);
        }

        return includedInPreRoll;
    }

    /// <summary>
    /// Drops pre-roll older than now minus the longer of PreRollDuration and minimumRetention, with
    /// the cutoff clamped at zero. With 2 s retention at 10 s the cutoff is 8 s, and a 48,000 Hz
    /// block from 7.5 s to 8.5 s keeps its last 24,000 frames, starting at 8.0 s.
    /// </summary>
    private void TrimPreRoll(MonotonicTimestamp now, TimeSpan minimumRetention = default)
    {
        var retention = _triggerRules.PreRollDuration >= minimumRetention
            ? _triggerRules.PreRollDuration
            : minimumRetention;
        var elapsed = now.Elapsed > retention ? now.Elapsed - retention : TimeSpan.Zero;
        var cutoff = new MonotonicTimestamp(elapsed);
        // Blocks ending at or before the cutoff are removed whole.
        while (_preRollBlocks.Count > 0 && _preRollBlocks[0].EndedAt <= cutoff)
        {
            _preRollBlocks.RemoveAt(0);
        }

        if (_preRollBlocks.Count > 0 && _preRollBlocks[0].StartedAt < cutoff)
        {
            // Partial-block trimming is PCM-only; windows are filtered against the retained span below.
            var first = _preRollBlocks[0];
            // Rounding up means no retained frame starts before the cutoff.
            var dropFrames = FrameIndexAtOrAfter(first, cutoff);
            if (dropFrames >= first.FrameCount)
            {
                _preRollBlocks.RemoveAt(0);
            }
            else if (dropFrames > 0)
            {
                var retainedFrames = first.FrameCount - dropFrames;
                // The start is derived back from the unchanged end, so the trimmed piece keeps its
                // contiguity with the next block.
                var retainedStart = new MonotonicTimestamp(first.EndedAt.Elapsed
                    - AudioFrameTimeline.DurationForFrames(retainedFrames, first.Format.SampleRate));
                var trimmed = Slice(first, dropFrames, retainedFrames, retainedStart, first.EndedAt);
                // The trimmed piece is kept only while it still meets the next block; otherwise
                // the whole first block is removed.
                if (_preRollBlocks.Count == 1 || trimmed.EndedAt == _preRollBlocks[1].StartedAt)
                {
                    _preRollBlocks[0] = trimmed;
                }
                else
                {
                    _preRollBlocks.RemoveAt(0);
                }
            }
        }

        // With no PCM left, no window can be covered.
        if (_preRollBlocks.Count == 0)
        {
            _preRollWindows.Clear();
            return;
        }

        var firstRetainedAt = _preRollBlocks[0].StartedAt;
        var lastRetainedAt = _preRollBlocks[^1].EndedAt;
        // Windows and the threshold candidate that fall outside the retained span are dropped, so
        // StartEvent never sees a window without its audio.
        _preRollWindows.RemoveAll(window => !IsFullyCoveredByRetainedPcm(
            window,
            firstRetainedAt,
            lastRetainedAt));
        if (_firstThresholdCandidate is not null
            && !IsFullyCoveredByRetainedPcm(_firstThresholdCandidate, firstRetainedAt, lastRetainedAt))
        {
            _firstThresholdCandidate = null;
        }
    }

    /// <summary>
    /// Resets everything tied to one continuity segment, including merge memory and the engine. The
    /// active event is not touched, so callers finalize it first.
    /// </summary>
    private void ClearContinuityState()
    {
        ClearPreRoll();
        _firstThresholdCandidate = null;
        _expectedBlockStart = null;
        _continuityFrameOrigin = null;
        _consumedFramesInContinuity = 0;
        _framesSinceAnalyzedWindow = 0;
        _currentPcmPiece = null;
        _recentCompletedGroupId = null;
        _recentCompletedEndedAt = null;
        _triggerEngine.Reset();
    }

    private void ClearPreRoll()
    {
        _preRollBlocks.Clear();
        _preRollWindows.Clear();
    }

    /// <summary>
    /// Requires a positive duration and the coordinator's calibration. The device fingerprint is
    /// compared only for available readings.
    /// </summary>
    private void ValidateWindow(AnalyzedLevelWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(window.Reading);
        if (window.Duration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(window), "Analysed windows must have a positive duration.");
        }

        if (window.Reading.Calibration != _calibration)
        {
            throw new ArgumentException(
                "A coordinator cannot mix calibration snapshots.",
                nameof(window));
        }

        if (window.Reading.IsAvailable
            && !Equals(window.Reading.DeviceChainFingerprint, _device.Fingerprint))
        {
            throw new ArgumentException(
                "An analysed level window belongs to a different input device.",
                nameof(window));
        }
    }

    /// <summary>
    /// The window covers the span from its point minus its duration up to its point. Synthetic
    /// windows, and windows longer than the elapsed time, count as uncovered.
    /// </summary>
    private static bool IsFullyCoveredByRetainedPcm(
        RecordedWindow window,
        MonotonicTimestamp firstRetainedAt,
        MonotonicTimestamp lastRetainedAt)
    {
        if (window.Window is null || window.Point.OccurredAt.Elapsed < window.Window.Duration)
        {
            return false;
        }

        var windowStart = new MonotonicTimestamp(
            window.Point.OccurredAt.Elapsed - window.Window.Duration);
        return windowStart >= firstRetainedAt && window.Point.OccurredAt <= lastRetainedAt;
    }

    private static bool IsFullyCoveredByBlocks(RecordedWindow window, List<AudioBlock> blocks) =>
        blocks.Count > 0 && IsFullyCoveredByRetainedPcm(
            window, blocks[0].StartedAt, blocks[^1].EndedAt);

    /// <summary>
    /// Decimal arithmetic avoids floating-point rounding. 10 ms (100,000 ticks) is 480 frames at
    /// 48,000 Hz or 441 at 44,100 Hz, while 1 ms at 44,100 Hz gives 44.1 and throws.
    /// </summary>
    private static int GetWindowFrameCount(AudioFormat format, AnalyzedLevelWindow window)
    {
        var frames = (decimal)window.Duration.Ticks * format.SampleRate / TimeSpan.TicksPerSecond;
        if (frames < 1 || frames != decimal.Truncate(frames))
        {
            throw new ArgumentException(
                "An analysed-window duration must contain an exact positive number of frames for the PCM format.",
                nameof(window));
        }

        return decimal.ToInt32(frames);
    }

    /// <summary>
    /// A break must be truly unavailable, state a reason, and use the coordinator's calibration.
    /// </summary>
    private void ValidateUnavailable(LevelReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);
        if (reading.IsAvailable || reading.UnavailableReason is null)
        {
            throw new ArgumentException(
                "A continuity break must use an explicit unavailable reading.",
                nameof(reading));
        }

        if (reading.Calibration != _calibration)
        {
            throw new ArgumentException(
                "A coordinator cannot mix calibration snapshots.",
                nameof(reading));
        }
    }

    /// <summary>
    /// Asks the context for the UTC projection of a timestamp. The returned monotonic value must
    /// equal the input, so drafts stay on the stream's own clock.
    /// </summary>
    private EventTimePoint CaptureTime(MonotonicTimestamp observedAt)
    {
        var point = _context.CaptureTime(observedAt)
            ?? throw new InvalidOperationException(
                "The event recording context returned no time projection.");
        if (point.OccurredAt != observedAt)
        {
            throw new InvalidOperationException(
                "The event recording context must project the supplied input timestamp instead of using another monotonic clock.");
        }

        return point;
    }

    /// <summary>
    /// Treats a default array as empty and rejects null elements up front, before any state
    /// changes.
    /// </summary>
    private static ImmutableArray<AnalyzedLevelWindow> NormalizeWindows(
        ImmutableArray<AnalyzedLevelWindow> windows)
    {
        var normalized = windows.IsDefault ? ImmutableArray<AnalyzedLevelWindow>.Empty : windows;
        foreach (var window in normalized)
        {
            ArgumentNullException.ThrowIfNull(window, nameof(windows));
        }

        return normalized;
    }

    /// <summary>
    /// Null passes through as no correlation; only an empty Guid is rejected.
    /// </summary>
    private static Guid? ValidateOccurrenceCorrelation(Guid? occurrenceId)
    {
        if (occurrenceId == Guid.Empty)
        {
            throw new ArgumentException(
                "A monitored high-noise occurrence correlation requires a non-empty identifier.",
                nameof(occurrenceId));
        }

        return occurrenceId;
    }

    /// <summary>
    /// Has no effect while idle; an active event keeps its first id, and a different id throws.
    /// </summary>
    private void CorrelateActiveEvent(Guid? occurrenceId)
    {
        if (occurrenceId is { } value)
        {
            _active?.Correlate(value);
        }
    }

    /// <summary>
    /// Counts the frames starting before the cutoff, rounded up. A cutoff 0.5 s into a 48,000 Hz
    /// block gives 24,000, and one tick in gives 1.
    /// </summary>
    private static int FrameIndexAtOrAfter(AudioBlock block, MonotonicTimestamp cutoff)
    {
        if (cutoff <= block.StartedAt)
        {
            return 0;
        }

        if (cutoff >= block.EndedAt)
        {
            return block.FrameCount;
        }

        return decimal.ToInt32(decimal.Ceiling(
            (decimal)(cutoff.Elapsed - block.StartedAt.Elapsed).Ticks
            * block.Format.SampleRate / TimeSpan.TicksPerSecond));
    }

    private static AudioBlock Slice(
        AudioBlock source,
        int offsetFrames,
        int frameCount,
        MonotonicTimestamp startedAt,
        MonotonicTimestamp endedAt) =>
        source.Slice(offsetFrames, frameCount, startedAt, endedAt);

    /// <summary>
    /// Maps the three engine reasons to stored loudness reasons; any other engine flag is not
    /// carried over.
    /// </summary>
    private static LoudnessTriggerReason ToLoudnessReasons(TriggerReason reasons)
    {
        var output = LoudnessTriggerReason.None;
        if (reasons.HasFlag(TriggerReason.SustainedLevel))
        {
            output |= LoudnessTriggerReason.SustainedLoudness;
        }

        if (reasons.HasFlag(TriggerReason.RepeatedImpact))
        {
            output |= LoudnessTriggerReason.RepeatingImpulses;
        }

        if (reasons.HasFlag(TriggerReason.StrongImpact))
        {
            output |= LoudnessTriggerReason.StrongImpulse;
        }

        return output;
    }

    /// <summary>
    /// Only clipping is carried from audio health into sample health.
    /// </summary>
    private static LevelSampleHealth ToSampleHealth(AudioHealth health)
    {
        var output = LevelSampleHealth.None;
        if (health.HasFlag(AudioHealth.ClippingDetected))
        {
            output |= LevelSampleHealth.ClippingDetected;
        }

        if (health.HasFlag(AudioHealth.ClippingDetected))
        {
            output |= LevelSampleHealth.ClippingDetected;
        }

        return output;
    }

    /// <summary>
    /// Identifiers from the context must be non-empty.
    /// </summary>
    private static void EnsureId(NoiseEventId id)
    {
        if (id.Value == Guid.Empty)
        {
            throw new InvalidOperationException("The recording context returned an empty event identifier.");
        }
    }

    private static void EnsureId(EventGroupId id)
    {
        if (id.Value == Guid.Empty)
        {
            throw new InvalidOperationException("The recording context returned an empty event-group identifier.");
        }
    }

    /// <summary>One marked chronological measurement; synthetic windows have no DSP payload.</summary>
    private sealed record RecordedWindow(
        EventTimePoint Point,
        AnalyzedLevelWindow? Window,
        InputUnavailableReason? SyntheticGapReason);

    /// <summary>Mutable only inside the coordinator's single logical stream.</summary>
    private sealed class ActiveEvent
    {
        /// <summary>
        /// Wraps each mark as a window with no analysis. It adopts the supplied lists as its own,
        /// so callers pass fresh copies, and it feeds the initial windows into the level
        /// accumulator.
        /// </summary>
        public ActiveEvent(
            NoiseEventId eventId,
            EventGroupId eventGroupId,
            EventTimePoint started,
            EventTimePoint firstThreshold,
            EventTimePoint confirmed,
            LoudnessTriggerReason reasons,
            bool continuesExistingGroup,
            List<AudioBlock> blocks,
            List<RecordedWindow> windows,
            Guid? monitoredHighNoiseOccurrenceId)
        {
            EventId = eventId;
            EventGroupId = eventGroupId;
            Started = new RecordedWindow(started, null, null);
            FirstThreshold = new RecordedWindow(firstThreshold, null, null);
            Confirmed = new RecordedWindow(confirmed, null, null);
            Reasons = reasons;
            ContinuesExistingGroup = continuesExistingGroup;
            Blocks = blocks;
            Windows = windows;
            MonitoredHighNoiseOccurrenceId = monitoredHighNoiseOccurrenceId;
            foreach (var window in windows)
            {
                AddToAccumulator(window);
            }
        }

        public NoiseEventId EventId { get; }

        public EventGroupId EventGroupId { get; }

        public RecordedWindow Started { get; }

        public RecordedWindow FirstThreshold { get; }

        /// <summary>Marked peak-confirmation timestamp; retained separately from first_threshold.</summary>
        public RecordedWindow Confirmed { get; }

        public LoudnessTriggerReason Reasons { get; set; }

        public bool ContinuesExistingGroup { get; }

        public List<AudioBlock> Blocks { get; }

        public List<RecordedWindow> Windows { get; }

        /// <summary>
        /// Fed only by windows that carry an analysis; FinalizeActive discards events whose count
        /// stays zero.
        /// </summary>
        public EventLevelAccumulator Levels { get; } = new();

        public Guid? MonitoredHighNoiseOccurrenceId { get; private set; }

        /// <summary>
        /// Holds interruption flags set by gaps and Stop; FinalizeActive ORs them with the flags
        /// derived from samples.
        /// </summary>
        public EventIntegrityState BaseIntegrity { get; set; }

        /// <summary>
        /// Equal timestamps are allowed; only a point earlier than the last one throws.
        /// </summary>
        public void AddWindow(RecordedWindow window)
        {
            if (Windows.Count > 0 && window.Point.OccurredAt < Windows[^1].Point.OccurredAt)
            {
                throw new ArgumentException(
                    "Event curve windows must be monotonic.",
                    nameof(window));
            }

            Windows.Add(window);
            AddToAccumulator(window);
        }

        /// <summary>
        /// Repeating the same id is allowed; a different id on an already correlated event throws.
        /// </summary>
        public void Correlate(Guid occurrenceId)
        {
            if (occurrenceId == Guid.Empty)
            {
                throw new ArgumentException(
                    "A monitored high-noise occurrence correlation requires a non-empty identifier.",
                    nameof(occurrenceId));
            }
            if (MonitoredHighNoiseOccurrenceId is { } existing && existing != occurrenceId)
            {
                throw new InvalidOperationException(
                    "An active recording cannot be reassigned to a different monitored high-noise occurrence.");
            }

            MonitoredHighNoiseOccurrenceId = occurrenceId;
        }

        private void AddToAccumulator(RecordedWindow window)
        {
            if (window.Window is { } included)
            {
                Levels.Add(included);
            }
        }
    }
}
