/*
 * Tracks one sound response rule through its lifecycle, and describes intervals of contamination
 * tied to an operation and a monotonic epoch. Each named transition goes through Move, which
 * throws unless the current state is one of the states listed for that transition. Disable and
 * Fault skip that check and overwrite the state from any state.
 */
using ValdeNo.Core.Time;

namespace ValdeNo.Core.SoundResponse;

public sealed class SoundResponseRuleStateMachine
{
    public SoundResponseRuleState State { get; private set; }

    public void Enable() => Move(SoundResponseRuleState.EnabledDisarmed, SoundResponseRuleState.Disabled, SoundResponseRuleState.Faulted);

    public void Arm() => Move(
        SoundResponseRuleState.Armed,
        SoundResponseRuleState.EnabledDisarmed,
        SoundResponseRuleState.Cooldown);

    public void ObserveCandidate() => Move(
        SoundResponseRuleState.Candidate,
        SoundResponseRuleState.Armed);

    public void Trigger() => Move(SoundResponseRuleState.Triggered, SoundResponseRuleState.Candidate);

    public void Start() => Move(SoundResponseRuleState.Starting, SoundResponseRuleState.Triggered);

    public void Play() => Move(SoundResponseRuleState.Playing, SoundResponseRuleState.Starting);

    public void Stop() => Move(SoundResponseRuleState.Stopping, SoundResponseRuleState.Starting, SoundResponseRuleState.Playing);

    /// <summary>
    /// Cooldown can be entered from Starting or Playing as well as Stopping, so a response can cool
    /// down without an explicit Stop.
    /// </summary>
    public void Cooldown() => Move(
        SoundResponseRuleState.Cooldown,
        SoundResponseRuleState.Stopping,
        SoundResponseRuleState.Playing,
        SoundResponseRuleState.Starting);

    public void Disable() => State = SoundResponseRuleState.Disabled;

    public void Fault() => State = SoundResponseRuleState.Faulted;

    /// <summary>
    /// For example, calling Play while State is Triggered throws because only Starting is listed,
    /// and State stays Triggered.
    /// </summary>
    private void Move(SoundResponseRuleState next, params SoundResponseRuleState[] allowed)
    {
        if (!allowed.Contains(State))
        {
            throw new InvalidOperationException($"Cannot move rule from {State} to {next}.");
        }

        State = next;
    }
}

public readonly record struct SoundResponseContaminationInterval(
    Guid OperationId,
    MonotonicEpochId Epoch,
    MonotonicTimestamp StartsAt,
    MonotonicTimestamp EndsAt)
{
    public bool IsOpen => EndsAt.Elapsed == TimeSpan.MaxValue;

    /// <summary>
    /// Intervals in different epochs never intersect. Within one epoch both bounds are inclusive,
    /// so a range that ends exactly at StartsAt still counts as overlapping.
    /// </summary>
    public bool Intersects(
        MonotonicEpochId epoch,
        MonotonicTimestamp start,
        MonotonicTimestamp end) => Epoch == epoch && start <= EndsAt && end >= StartsAt;
}
