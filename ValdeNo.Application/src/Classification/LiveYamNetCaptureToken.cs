namespace ValdeNo.Application.Classification;

/// <summary>
/// Identifies one continuous run of admitted audio: the capture attempt and the continuity epoch
/// the live worker issued for it. The default value is uninitialized and never valid.
/// </summary>
public readonly record struct LiveYamNetCaptureToken(long CaptureAttemptGeneration, long ContinuityEpoch)
{
    public bool IsValid => CaptureAttemptGeneration > 0 && ContinuityEpoch > 0;
}
