namespace ValdeNo.Application.Detection;

/// <summary>
/// Flag values, so one decision can give several reasons together.
/// </summary>
[Flags]
public enum TriggerReason
{
    None = 0,
    SustainedLevel = 1 << 0,
    RepeatedImpact = 1 << 1,
    StrongImpact = 1 << 2,
    Semantic = 1 << 3
}

/// <summary>
/// Flag values, so one step can request several actions, such as completing an event while
/// registering an input gap.
/// </summary>
[Flags]
public enum TriggerAction
{
    None = 0,
    ShowNearThreshold = 1 << 0,
    BeginEvent = 1 << 1,
    ResumeEvent = 1 << 2,
    BeginPostRoll = 1 << 3,
    CompleteEvent = 1 << 4,
    SplitEvidenceSegment = 1 << 5,
    RegisterInputGap = 1 << 6
}

public enum TriggerPhase
{
    Idle,
    Candidate,
    Recording,
    PostRoll,
    // Never entered by TriggerEngine; callers may still compare a decision against it.
    Disabled
}
