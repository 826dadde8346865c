/*
 * Both enums start at 1, leaving 0 as no named drop layer or reason.
 */
namespace ValdeNo.Application.SoundResponse.Runtime;

public enum ResponseDecisionDropLayer
{
    CandidateIngress = 1,
    RuntimeQueue
}

public enum ResponseDecisionDropReason
{
    CandidateIngressQueueFull = 1,
    RuntimeQueueFull
}
