/*
 * Lists admission outcomes for sound-response candidates and a sink contract: set an active
 * context under a capture token, clear it, and synchronously submit candidates for an admission
 * result.
 */
using ValdeNo.Application.SoundResponse;

namespace ValdeNo.Application.Classification;

public enum SoundResponseCandidateAdmissionStatus
{
    Accepted = 1,
    DroppedQueueFull,
    RejectedStaleContinuity,
    RejectedPolicyPaused,
    RejectedInvalidCandidate,
    RejectedClosed
}

/// <summary>
/// TrySubmit returns an admission result rather than throwing when a candidate is not accepted.
/// </summary>
public interface ILiveYamNetSoundResponseCandidateSink
{
    void SetActiveContext(
        LiveYamNetCaptureToken token,
        LiveYamNetSoundResponseContext context);

    void ClearActiveContext();

    SoundResponseCandidateAdmission TrySubmit(SemanticSoundResponseCandidate candidate);
}
