/*
 * Drives the trigger engine with 0.5 s level samples under one rule set. It checks the three ways
 * an event begins (sustained level, strong impact and repeated impacts), how release hysteresis
 * and post-roll end an event, resuming during post-roll, input gaps, and near-threshold flagging.
 * Engine phase carries across Process calls, so each test builds the history it needs sample by
 * sample. Timestamps must strictly increase.
 */
using ValdeNo.Application.Detection;

namespace ValdeNo.Tests.Application;

public class TriggerEngineTests
{
    /// <summary>
    /// This 500 ms window matches the 0.5 s step that Feed advances time by.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromMilliseconds(500);

    // Threshold 60 dBA, strong impact at +15 dB, 1 s sustain, 3 impacts in 10 s,
    // release 4 dB below threshold for 2 s, post-roll 3 s.
    private static TriggerEngine CreateEngine() => new(new TriggerRuleSet(
        thresholdDba: 60,
        strongImpactDeltaDb: 15,
        sustainedDuration: TimeSpan.FromSeconds(1),
        repeatedImpactCount: 3,
        repeatedImpactWindow: TimeSpan.FromSeconds(10),
        releaseHysteresisDb: 4,
        releaseDuration: TimeSpan.FromSeconds(2),
        preRollDuration: TimeSpan.Zero,
        postRollDuration: TimeSpan.FromSeconds(3),
        mergeWindow: TimeSpan.FromSeconds(3),
        evidenceSegmentLimit: TimeSpan.FromMinutes(15)));

    /// <summary>
    /// The peak defaults to the center level, so a sample has no separate impact unless a peak is
    /// passed.
    /// </summary>
    private static TriggerSample Sample(
        double seconds,
        double center,
        double? peak = null,
        double? upper = null,
        bool uncalibrated = false,
        bool clipped = false) =>
        new(TimeSpan.FromSeconds(seconds), Window, center, upper, peak ?? center, uncalibrated, clipped, true);

    /// <summary>
    /// Feed sends count samples 0.5 s apart, advances the caller's time through ref so later feeds
    /// continue the timeline, and returns only the last decision.
    /// </summary>
    private static TriggerDecision Feed(TriggerEngine engine, ref double t, int count, double center, double? peak = null)
    {
        TriggerDecision last = default;
        for (var i = 0; i < count; i++)
        {
            last = engine.Process(Sample(t, center, peak));
            t += 0.5;
        }

        return last;
    }

    [Theory]
    [InlineData(59.9, false)]
    [InlineData(60.0, true)]
    [InlineData(72.0, true)]
    public void SustainedLevel_BeginsAnEventOnlyAtOrAboveThresholdAfterTheSustainDuration(double level, bool begins)
    {
        var engine = CreateEngine();

        var first = engine.Process(Sample(0, level));
        // The samples cover 0–0.5 s and 0.5–1 s, so only the second can complete the 1 s sustain;
        // 59.9 dBA never reaches the 60 dBA threshold.
        var second = engine.Process(Sample(0.5, level));

        Assert.False(first.HasAction(TriggerAction.BeginEvent));
        Assert.Equal(begins, second.HasAction(TriggerAction.BeginEvent));
        Assert.Equal(begins ? TriggerPhase.Recording : TriggerPhase.Idle, engine.Phase);
        Assert.Equal(begins, second.Reasons.HasFlag(TriggerReason.SustainedLevel));
    }

    [Theory]
    [InlineData(75.0, false, true)]
    [InlineData(74.9, false, false)]
    [InlineData(90.0, true, false)]
    public void StrongImpact_NeedsAnUnclippedPeakAtThresholdPlusDelta(double peak, bool clipped, bool begins)
    {
        var engine = CreateEngine();

        // With the center at 40 dBA only the peak can trigger. The bar is 60 + 15 = 75 dBA, so
        // 74.9 misses, and a clipped 90 dBA peak is not accepted.
        var decision = engine.Process(Sample(0, 40, peak, clipped: clipped));

        Assert.Equal(begins, decision.HasAction(TriggerAction.BeginEvent));
        Assert.Equal(begins, decision.Reasons.HasFlag(TriggerReason.StrongImpact));
        Assert.Equal(begins ? TriggerPhase.Recording : TriggerPhase.Candidate, engine.Phase);
    }

    [Theory]
    [InlineData(2.0, true)]
    [InlineData(5.5, false)]
    public void RepeatedImpacts_CountRisingEdgesInsideTheWindow(double spacingSeconds, bool begins)
    {
        var engine = CreateEngine();
        TriggerDecision last = default;

        // Each 65 dBA peak is followed by a 40 dBA sample so that the next peak is a new rising
        // edge. With 2 s spacing the edges fall at 0, 2 and 4 s, inside 10 s; with 5.5 s spacing
        // they fall at 0, 5.5 and 11 s, spanning more than 10 s.
        for (var i = 0; i < 3; i++)
        {
            var t = i * spacingSeconds;
            last = engine.Process(Sample(t, 40, peak: 65));
            engine.Process(Sample(t + 0.5, 40, peak: 40));
        }

        Assert.Equal(begins, engine.Phase == TriggerPhase.Recording);
        Assert.Equal(begins, last.Reasons.HasFlag(TriggerReason.RepeatedImpact));
    }

    [Fact]
    public void Release_HoldsWithinHysteresis_ThenPostRollCompletesTheEvent()
    {
        var engine = CreateEngine();
        var t = 0.0;
        Feed(engine, ref t, 2, 70);
        Assert.Equal(TriggerPhase.Recording, engine.Phase);

        // 57 dBA is below threshold but above threshold minus hysteresis, so release never starts.
        Feed(engine, ref t, 10, 57);
        Assert.Equal(TriggerPhase.Recording, engine.Phase);

        // 50 dBA is below 60 − 4 = 56, and four samples make the 2 s release duration.
        var released = Feed(engine, ref t, 4, 50);
        Assert.True(released.HasAction(TriggerAction.BeginPostRoll));
        Assert.Equal(TriggerPhase.PostRoll, engine.Phase);

        // Six more samples make the 3 s post-roll, after which the event completes.
        var completed = Feed(engine, ref t, 6, 50);
        Assert.True(completed.HasAction(TriggerAction.CompleteEvent));
        Assert.Equal(TriggerPhase.Idle, engine.Phase);
    }

    [Fact]
    public void LoudSampleDuringPostRoll_ResumesTheSameEvent()
    {
        var engine = CreateEngine();
        var t = 0.0;
        Feed(engine, ref t, 2, 70);
        Feed(engine, ref t, 4, 50);
        Assert.Equal(TriggerPhase.PostRoll, engine.Phase);

        // 61 dBA is above the 60 dBA threshold, so post-roll goes back to recording the same event
        // instead of starting a new one.
        var resumed = engine.Process(Sample(t, 61));

        Assert.True(resumed.HasAction(TriggerAction.ResumeEvent));
        Assert.False(resumed.HasAction(TriggerAction.BeginEvent));
        Assert.Equal(TriggerPhase.Recording, engine.Phase);
    }

    [Fact]
    public void InputGap_CompletesAnOpenEventAtOnce()
    {
        var engine = CreateEngine();
        var t = 0.0;
        Feed(engine, ref t, 2, 70);

        // The gap arrives while recording, so the open event is closed straight away without
        // release or post-roll.
        var gap = engine.Process(TriggerSample.InputGap(TimeSpan.FromSeconds(t), Window));

        Assert.True(gap.HasAction(TriggerAction.RegisterInputGap));
        Assert.True(gap.HasAction(TriggerAction.CompleteEvent));
        Assert.Equal(TriggerPhase.Idle, engine.Phase);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void UncalibratedUpperBoundAboveThreshold_OnlyFlagsNearThreshold(bool uncalibrated, bool near)
    {
        var engine = CreateEngine();

        // A center of 58 dBA is below threshold while the upper bound of 63 dBA is above it. This
        // only raises a near-threshold flag, and only when the sample is uncalibrated.
        var decision = engine.Process(Sample(0, 58, upper: 63, uncalibrated: uncalibrated));

        Assert.Equal(near, decision.IsNearThreshold);
        Assert.Equal(near, decision.HasAction(TriggerAction.ShowNearThreshold));
        Assert.False(decision.HasAction(TriggerAction.BeginEvent));
    }

    [Fact]
    public void SamplesMustMoveForwardInTime()
    {
        var engine = CreateEngine();
        engine.Process(Sample(1, 50));

        // A sample at the same 1 s timestamp as the previous one is rejected, so equal times count
        // as not moving forward.
        Assert.Throws<InvalidOperationException>(() => engine.Process(Sample(1, 50)));
    }
}
