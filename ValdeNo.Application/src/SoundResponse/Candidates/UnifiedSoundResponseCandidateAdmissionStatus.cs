/*
 * Numbering starts at 1, so an unset status of 0 matches no named outcome.
 */
namespace ValdeNo.Application.SoundResponse.Candidates;

public enum UnifiedSoundResponseCandidateAdmissionStatus
{
    Accepted = 1,
    DroppedQueueFull,
    RejectedStaleContinuity,
    RejectedPolicyPaused,
    RejectedInvalidCandidate,
    RejectedClosed
}
