using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse;

/// <summary>Exact capture-attempt, epoch, route, and format identity for staged sound-response state.</summary>
public readonly record struct SoundResponseStageKey(
    Guid RuleId,
    int Revision,
    MonotonicEpochId Epoch,
    long CaptureAttempt,
    long ContinuityEpoch,
    string InputEndpointIdentity,
    string InputFormatConfigurationHash,
    string MonitoringMode)
{
    /// <summary>Creates the exact stage key for a rule revision and candidate window.</summary>
    public static SoundResponseStageKey From(SoundResponseRuleRevision rule, SoundResponseCandidateWindow window)
        => new(
            rule.RuleId,
            rule.Revision,
            window.Epoch,
            window.CaptureAttempt,
            window.ContinuityEpoch,
            window.InputEndpointIdentity,
            window.InputFormatConfigurationHash,
            window.MonitoringMode);
}

/// <summary>Nondestructive staged execution result.</summary>
public sealed record SoundResponseStageResult(
    SoundResponseStageDisposition Disposition,
    string? FastCandidateId = null,
    MonotonicTimestamp? Deadline = null);

/// <summary>Observable timeout of already visible degraded output.</summary>
public sealed record SoundResponseStageTimeout(
    SoundResponseStageKey Key,
    string FastCandidateId,
    MonotonicTimestamp Deadline);

/// <summary>Pure staged coordinator that creates no tasks, timers, files, streams, or synchronization.</summary>
public sealed class SoundResponseStagedExecutionCoordinator
{
    /// <summary>
    /// StartedOutput records whether output was visible before confirmation, which decides if
    /// expiry is reported.
    /// </summary>
    private sealed record PendingSemantic(
        string FastCandidateId,
        MonotonicTimestamp Deadline,
        bool StartedOutput);

    /// <summary>
    /// At most one pending confirmation per exact stage key; a semantic leg from another capture
    /// attempt, epoch, endpoint, format or mode never matches it.
    /// </summary>
    private readonly Dictionary<SoundResponseStageKey, PendingSemantic> _pending = new();

    /// <summary>Record one detector leg for the exact rule revision/window and expire due work.</summary>
    public SoundResponseStageResult Observe(
        SoundResponseRuleRevision rule,
        SoundResponseCandidate candidate,
        bool fastLegMatches,
        bool semanticLegMatches,
        bool isClean,
        MonotonicTimestamp now)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(candidate);

        var trigger = rule.Trigger;
        var key = SoundResponseStageKey.From(rule, candidate.Window);
        var isFast = candidate is FastDspSoundResponseCandidate;
        var isSemantic = candidate is SemanticSoundResponseCandidate;
        // Candidate-only entries for this key at or past their deadline are dropped first, so a
        // semantic leg arriving too late finds nothing and gets SemanticConfirmationLate with no
        // candidate id; started-output entries stay for Expire to report.
        ExpireKey(key, now);

        // An undefined execution mode throws, after this key's expiry has already run.
        return trigger.ExecutionMode switch
        {
            SoundResponseExecutionMode.SingleOnly => isFast && fastLegMatches && isClean
                ? new(SoundResponseStageDisposition.StartImmediately)
                : new(SoundResponseStageDisposition.Ignored),

            SoundResponseExecutionMode.SemanticOnly => isSemantic && semanticLegMatches && isClean
                ? new(SoundResponseStageDisposition.StartImmediately)
                : new(SoundResponseStageDisposition.Ignored),

            SoundResponseExecutionMode.FastStartThenSemanticConfirm => ObserveFastStartHold(
                trigger, key, candidate, isFast, isSemantic, fastLegMatches, semanticLegMatches, isClean, now),

            SoundResponseExecutionMode.FastCandidateThenSemanticConfirm => ObserveFastCandidateConfirm(
                trigger, key, candidate, isFast, isSemantic, fastLegMatches, semanticLegMatches, isClean, now),

            _ => throw new ArgumentOutOfRangeException(nameof(rule))
        };
    }

    /// <summary>Expire due work and return timeout facts only for already started output work.</summary>
    public IReadOnlyList<SoundResponseStageTimeout> Expire(MonotonicTimestamp now)
    {
        var timeouts = new List<SoundResponseStageTimeout>();
        // Iterates a snapshot so entries can be removed from the dictionary inside the loop.
        foreach (var (key, pending) in _pending.ToArray())
        {
            // A deadline is inclusive of expiry: at now == Deadline the entry is removed, matching
            // the strict "now < Deadline" test used for confirmation.
            if (now < pending.Deadline) continue;

            _pending.Remove(key);
            // Only fast-start entries produce a timeout, because only they already made output
            // visible; candidate-only entries vanish silently.
            if (pending.StartedOutput)
                timeouts.Add(new SoundResponseStageTimeout(key, pending.FastCandidateId, pending.Deadline));
        }

        return timeouts;
    }

    /// <summary>Clear outstanding staged work.</summary>
    public void ResetContinuity() => _pending.Clear();

    private SoundResponseStageResult ObserveFastStartHold(
        SoundResponseTriggerDefinition trigger,
        SoundResponseStageKey key,
        SoundResponseCandidate candidate,
        bool isFast,
        bool isSemantic,
        bool fastLegMatches,
        bool semanticLegMatches,
        bool isClean,
        MonotonicTimestamp now)
    {
        if (isFast && fastLegMatches && isClean)
        {
            // Throws InvalidOperationException when the trigger has no confirmation window; this
            // mode requires one.
            var deadline = now.Add(trigger.SemanticConfirmationWindow!.Value);
            // The indexer overwrites any pending entry for the key, so a newer fast match replaces
            // the candidate id and restarts the deadline.
            _pending[key] = new(candidate.CandidateId, deadline, StartedOutput: true);
            return new(
                SoundResponseStageDisposition.StartAwaitingSemantic,
                candidate.CandidateId,
                deadline);
        }

        // A failed or unclean semantic leg leaves any pending entry in place until it is confirmed
        // or expires.
        if (!isSemantic || !semanticLegMatches || !isClean)
            return new(SoundResponseStageDisposition.Ignored);

        if (!_pending.TryGetValue(key, out var pending))
            return new(SoundResponseStageDisposition.SemanticConfirmationLate);

        // A late leg leaves the started entry for Expire to report as a timeout. Removing a
        // confirmed entry consumes it, so a second semantic match for the same key is reported
        // late without a candidate id.
        if (now >= pending.Deadline)
            return new(SoundResponseStageDisposition.SemanticConfirmationLate, pending.FastCandidateId, pending.Deadline);

        _pending.Remove(key);
        return new(SoundResponseStageDisposition.SemanticConfirmed, pending.FastCandidateId, pending.Deadline);
    }

    private SoundResponseStageResult ObserveFastCandidateConfirm(
        SoundResponseTriggerDefinition trigger,
        SoundResponseStageKey key,
        SoundResponseCandidate candidate,
        bool isFast,
        bool isSemantic,
        bool fastLegMatches,
        bool semanticLegMatches,
        bool isClean,
        MonotonicTimestamp now)
    {
        if (isFast && fastLegMatches && isClean)
        {
            var deadline = now.Add(trigger.SemanticConfirmationWindow!.Value);
            // StartedOutput false keeps Expire from reporting this candidate as a timeout.
            _pending[key] = new(candidate.CandidateId, deadline, StartedOutput: false);
            return new(
                SoundResponseStageDisposition.FastCandidateRecorded,
                candidate.CandidateId,
                deadline);
        }

        if (!isSemantic || !semanticLegMatches || !isClean)
            return new(SoundResponseStageDisposition.Ignored);

        if (!_pending.Remove(key, out var pending))
            return new(SoundResponseStageDisposition.SemanticConfirmationLate);

        return now < pending.Deadline
            ? new(SoundResponseStageDisposition.SemanticConfirmed, pending.FastCandidateId, pending.Deadline)
            : new(SoundResponseStageDisposition.SemanticConfirmationLate, pending.FastCandidateId, pending.Deadline);
    }

    private void ExpireKey(SoundResponseStageKey key, MonotonicTimestamp now)
    {
        if (_pending.TryGetValue(key, out var pending) && now >= pending.Deadline && !pending.StartedOutput)
            _pending.Remove(key);
    }
}
