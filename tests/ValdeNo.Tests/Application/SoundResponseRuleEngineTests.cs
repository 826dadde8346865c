/*
 * Runs the sound-response rule engine against a settable test clock, using one helper-built rule
 * that listens on the FastDsp path with a 70 dBA minimum and loud candidates whose windows lie in
 * the clock's current epoch. Most tests first call Arm, which arms the engine at 10 s and moves
 * the clock to 12 s, and then evaluate a candidate and check the operations or suppression reasons
 * that come back. Engine state built up by earlier calls in a test carries into later ones: seen
 * sequence numbers, cooldowns and daily-limit preparations. The last test drives the staged
 * execution coordinator on its own, without the engine.
 */
using ValdeNo.Application.SoundResponse;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Tests.Application;

public sealed class SoundResponseRuleEngineTests
{
    /// <summary>
    /// Every value has a setter, so tests can move monotonic time forward or swap in a new input
    /// epoch between engine calls.
    /// </summary>
    private sealed class TestClock : ISoundResponseClock
    {
        /// <summary>
        /// Loud stamps this epoch on every candidate window, so candidates belong to whatever epoch
        /// the engine was last armed with.
        /// </summary>
        public MonotonicEpochId Epoch { get; set; } = new(Guid.NewGuid());
        /// <summary>
        /// Arm runs at this default of 10 s, which is the arming point that later candidate windows
        /// are compared against.
        /// </summary>
        public MonotonicTimestamp Now { get; set; } = new(TimeSpan.FromSeconds(10));
        public DateTimeOffset UtcNow { get; set; } = new(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);
    }

    private readonly TestClock _clock = new();
    private readonly SoundResponseRuleEngine _engine;

    public SoundResponseRuleEngineTests()
    {
        // xUnit builds a new class instance for each test, so each test starts with an unarmed
        // engine and its own clock.
        _engine = new SoundResponseRuleEngine(new ResponseIsolationController(), _clock, new GuidSoundResponseIdGenerator());
    }

    /// <summary>
    /// Trigger needs the FastDsp path and at least 70 dBA. Cooldown defaults to zero, and the UTC
    /// time zone is set only when a daily limit is given, so the limit and its zone always appear
    /// together.
    /// </summary>
    private static SoundResponseRuleRevision Rule(
        TimeSpan? cooldown = null,
        int? dailyLimit = null,
        SoundResponseHomeActivityPolicy homePolicy = SoundResponseHomeActivityPolicy.DoNotParticipate) =>
        new(Guid.Parse("11111111-1111-1111-1111-111111111111"), 1, "loud", true, 1, "v2",
            new SoundResponseTriggerDefinition(
                new HashSet<SoundResponseTriggerPath> { SoundResponseTriggerPath.FastDsp },
                MinimumLoudnessDba: 70) { HomeActivityPolicy = homePolicy },
            new SoundResponseActionDefinition(
                "asset", "endpoint", 0.5, SoundResponsePlaybackMode.Once, null, null,
                cooldown ?? TimeSpan.Zero, TimeSpan.FromSeconds(5),
                SoundResponseMonitoringPolicy.ContinueAndMark, SoundResponseConcurrencyPolicy.SingleByPriority)
            {
                DailyActivationLimit = dailyLimit,
                DailyLimitWindowsTimeZoneId = dailyLimit is null ? null : "UTC"
            },
            new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero), new string('a', 64));

    /// <summary>
    /// The window runs from startSeconds to startSeconds + seconds, so the default is 11 s to 11.1
    /// s at 75 dBA, which is above the rule's 70 dBA. The candidate id is built from the sequence,
    /// so reusing a sequence repeats the id.
    /// </summary>
    private FastDspSoundResponseCandidate Loud(long sequence, double peakDba = 75, double startSeconds = 11, double seconds = 0.1) =>
        new($"fast:{sequence}", sequence, "v1", "Onset", peakDba, 1, new Dictionary<string, string>(),
            new SoundResponseCandidateWindow(
                _clock.Epoch,
                new MonotonicTimestamp(TimeSpan.FromSeconds(startSeconds)),
                new MonotonicTimestamp(TimeSpan.FromSeconds(startSeconds + seconds)),
                1, 1, "mic", "48k", "Standard"),
            SoundResponseFastEventKind.LoudnessEventStarted, "level");

    /// <summary>
    /// Moving the clock after arming puts evaluations at 12 s, later than both the 10 s arming
    /// point and the default window start of 11 s.
    /// </summary>
    private void Arm()
    {
        _engine.Arm(_clock.Epoch);
        _clock.Now = new MonotonicTimestamp(TimeSpan.FromSeconds(12));
    }

    [Fact]
    public void Loud_candidate_on_armed_engine_creates_one_operation()
    {
        Arm();
        var evaluation = _engine.Evaluate(Loud(1), [Rule()]);
        var operation = Assert.Single(evaluation.Operations);
        Assert.Equal(SoundResponseTriggerPath.FastDsp, operation.TriggerPath);
        Assert.NotNull(evaluation.RootDecisionId);
    }

    [Fact]
    public void Disarmed_engine_suppresses_every_candidate()
    {
        // Arm is never called, so the engine rejects the candidate before any rule condition is
        // checked.
        var evaluation = _engine.Evaluate(Loud(1), [Rule()]);
        Assert.Empty(evaluation.Operations);
        Assert.Equal([SoundResponseSuppressionReason.Disarmed], evaluation.Suppressions);
    }

    [Fact]
    public void Quiet_candidate_does_not_match_the_rule()
    {
        Arm();
        // 65 dBA is below the rule's 70 dBA minimum.
        var evaluation = _engine.Evaluate(Loud(1, peakDba: 65), [Rule()]);
        Assert.Empty(evaluation.Operations);
        Assert.Equal([SoundResponseSuppressionReason.ConditionNotMatched], evaluation.Suppressions);
    }

    [Fact]
    public void Window_that_started_before_arming_is_rejected()
    {
        // Arming happens at 20 s, so a window starting at 15 s began before the engine was armed.
        _clock.Now = new MonotonicTimestamp(TimeSpan.FromSeconds(20));
        _engine.Arm(_clock.Epoch);
        var evaluation = _engine.Evaluate(Loud(1, startSeconds: 15), [Rule()]);
        Assert.Equal([SoundResponseSuppressionReason.StaleContinuity], evaluation.Suppressions);
    }

    [Fact]
    public void Replayed_sequence_number_is_suppressed_as_duplicate()
    {
        Arm();
        Assert.Single(_engine.Evaluate(Loud(1), [Rule()]).Operations);
        // Sequence 1 was already turned into an operation, so evaluating it again yields nothing
        // new.
        var replay = _engine.Evaluate(Loud(1), [Rule()]);
        Assert.Empty(replay.Operations);
        Assert.Equal([SoundResponseSuppressionReason.DuplicateOperation], replay.Suppressions);
    }

    [Fact]
    public void Rule_in_cooldown_is_suppressed_until_cooldown_ends()
    {
        Arm();
        var rule = Rule(cooldown: TimeSpan.FromSeconds(30));
        var operation = Assert.Single(_engine.Evaluate(Loud(1), [rule]).Operations);
        // The end is recorded at 12 s, so with a 30 s cooldown the evaluation at 12 s is
        // suppressed, while the one at 43 s (12 + 31) falls outside the cooldown.
        _engine.RecordOperationEnded(operation, _clock.Now);

        var during = _engine.Evaluate(Loud(2), [rule]);
        Assert.Equal([SoundResponseSuppressionReason.Cooldown], during.Suppressions);

        _clock.Now = _clock.Now.Add(TimeSpan.FromSeconds(31));
        Assert.Single(_engine.Evaluate(Loud(3), [rule]).Operations);
    }

    [Fact]
    public void Rule_requiring_home_activity_is_suppressed_without_a_home_activity_fact()
    {
        Arm();
        // Evaluate gets no home activity fact here, and a rule that requires one cannot be
        // confirmed.
        var evaluation = _engine.Evaluate(
            Loud(1), [Rule(homePolicy: SoundResponseHomeActivityPolicy.RequireHomeActivity)]);
        Assert.Empty(evaluation.Operations);
        Assert.Equal([SoundResponseSuppressionReason.HomeActivityUnverified], evaluation.Suppressions);
    }

    [Fact]
    public void Daily_limit_counts_pending_preparations_and_releases_on_cancel()
    {
        Arm();
        var rule = Rule(dailyLimit: 1);
        // Evaluate does not enforce the limit of 1, so both operations come back. The limit is
        // applied only by TryPrepareDailyLimit, where a pending preparation counts against it
        // until it is cancelled.
        var first = Assert.Single(_engine.Evaluate(Loud(1), [rule]).Operations);
        var second = Assert.Single(_engine.Evaluate(Loud(2), [rule]).Operations);

        Assert.True(_engine.TryPrepareDailyLimit(first, out _));
        Assert.False(_engine.TryPrepareDailyLimit(second, out var suppression));
        Assert.Equal(SoundResponseSuppressionReason.DailyActivationLimitReached, suppression);

        _engine.CancelDailyLimitPreparation(first);
        Assert.True(_engine.TryPrepareDailyLimit(second, out _));
    }

    [Fact]
    public void Rearming_under_a_new_input_epoch_after_disarm_accepts_the_new_inputs_candidates()
    {
        Arm();
        Assert.Single(_engine.Evaluate(Loud(1), [Rule()]).Operations);
        // Disarm followed by a new epoch means the second Arm records 12 s in an input stream the
        // engine has not seen before.
        _engine.Disarm();

        _clock.Epoch = new MonotonicEpochId(Guid.NewGuid());
        Arm();
        // The window starts at 13 s, after the new arming point of 12 s; the default 11 s would be
        // stale. Sequence 1 is accepted again because it belongs to the new epoch.
        Assert.Single(_engine.Evaluate(Loud(1, startSeconds: 13), [Rule()]).Operations);
    }

    [Fact]
    public void Sequence_matches_a_second_window_that_starts_inside_the_window_and_ends_after_it()
    {
        Arm();
        // The first fast window at 11 s only starts the sequence and creates no operation. The
        // second starts at 15 s, inside the 5 s span, and ends at 17 s, past it, yet still
        // completes the match.
        var rule = Rule() with
        {
            Trigger = Rule().Trigger with { Sequence = new SoundResponseSequenceCondition("fast", "fast", TimeSpan.FromSeconds(5)) }
        };
        Assert.Empty(_engine.Evaluate(Loud(1), [rule]).Operations);

        Assert.Single(_engine.Evaluate(Loud(2, startSeconds: 15, seconds: 2), [rule]).Operations);
    }

    [Fact]
    public void Semantic_leg_after_the_deadline_leaves_the_started_fast_output_for_expiry_to_stop()
    {
        // Semantic confirmation must arrive within 2 s of the fast start.
        var rule = Rule() with
        {
            Trigger = Rule().Trigger with
            {
                ExecutionMode = SoundResponseExecutionMode.FastStartThenSemanticConfirm,
                SemanticConfirmationWindow = TimeSpan.FromSeconds(2)
            }
        };
        var fast = Loud(1);
        // The semantic candidate reuses the fast candidate's window, so both legs describe the
        // same audio.
        var semantic = new SemanticSoundResponseCandidate(
            "semantic:1", 1, SoundResponseTriggerPath.ProductCategory, 0, "dog", "dog", 0.9, [0.9],
            "model", "map", "catalog", "policy", fast.Window);
        var stages = new SoundResponseStagedExecutionCoordinator();
        var startedAt = new MonotonicTimestamp(TimeSpan.FromSeconds(12));
        Assert.Equal(
            SoundResponseStageDisposition.StartAwaitingSemantic,
            stages.Observe(rule, fast, true, false, true, startedAt).Disposition);

        var late = startedAt.Add(TimeSpan.FromSeconds(3));
        // 15 s is 3 s after the fast start at 12 s, which is past the 2 s confirmation window.
        var result = stages.Observe(rule, semantic, false, true, true, late);

        Assert.Equal(SoundResponseStageDisposition.SemanticConfirmationLate, result.Disposition);
        // The late semantic leg does not stop the fast output itself; Expire at the same moment
        // returns the started fast candidate so that it can be stopped.
        Assert.Equal(fast.CandidateId, Assert.Single(stages.Expire(late)).FastCandidateId);
    }
}
