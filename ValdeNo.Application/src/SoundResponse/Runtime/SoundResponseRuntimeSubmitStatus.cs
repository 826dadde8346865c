/*
 * Outcome of submitting to the runtime; Accepted is 0, the default.
 */
namespace ValdeNo.Application.SoundResponse.Runtime;

public enum SoundResponseRuntimeSubmitStatus
{
    Accepted,
    RejectedDisarmed,
    RejectedInvalid,
    DroppedQueueFull,
    RejectedDisposed
}
