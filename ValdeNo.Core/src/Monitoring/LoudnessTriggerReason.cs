namespace ValdeNo.Core.Monitoring;

/// <summary>
/// Regular loudness-start explanation for a finalized event.
/// </summary>
[Flags]
public enum LoudnessTriggerReason
{
    None = 0,
    SustainedLoudness = 1 << 0,
    RepeatingImpulses = 1 << 1,
    StrongImpulse = 1 << 2,
    SemanticRetention = 1 << 3
}
