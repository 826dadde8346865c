/*
 * Connects a YAMNet worker's candidate sink to the shared SoundResponseCandidateIngress.
 * SetActiveContext merges the capture token's attempt generation and continuity epoch with the
 * worker's context into one admission context and registers it with the ingress.
 * ClearActiveContext unregisters it by the endpoint identity remembered at set time. TrySubmit
 * passes semantic candidates straight through and converts the ingress status into the sink's own
 * status type.
 */
using System.Threading;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Candidates;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Adapts one resilient YAMNet worker to the process-lifetime unified ingress.
/// Inference never observes arbitrators or retained history and never raises
/// evidentiary backpressure into the source worker.
/// </summary>
public sealed class UnifiedSoundResponseCandidateIngressAdapter : ILiveYamNetSoundResponseCandidateSink
{
    private readonly SoundResponseCandidateIngress _ingress;
    /// <summary>
    /// Endpoint identity of the context last registered here, or null once cleared; it is the only
    /// key ClearActiveContext has for removing the registration.
    /// </summary>
    private string? _activeEndpointIdentity;

    public UnifiedSoundResponseCandidateIngressAdapter(SoundResponseCandidateIngress ingress)
    {
        _ingress = ingress ?? throw new ArgumentNullException(nameof(ingress));
    }

    public void SetActiveContext(LiveYamNetCaptureToken token, LiveYamNetSoundResponseContext context)
    {
        // An uninitialized token is rejected before the context is checked, so a default token
        // throws ArgumentException even when the context is also null.
        if (!token.IsValid)
        {
            throw new ArgumentException("An active candidate context requires an initialized capture token.", nameof(token));
        }

        ArgumentNullException.ThrowIfNull(context);
        var admissionContext = new SoundResponseCandidateAdmissionContext(
            context.Epoch,
            token.CaptureAttemptGeneration,
            token.ContinuityEpoch,
            context.InputEndpointIdentity,
            context.InputFormatConfigurationHash,
            context.MonitoringMode,
            context.HomeActivityFact);

        Volatile.Write(ref _activeEndpointIdentity, context.InputEndpointIdentity);
        _ingress.SetActiveContext(admissionContext);
    }

    public void ClearActiveContext()
    {
        // The atomic exchange hands the stored identity to just one caller, so two racing clears
        // issue a single RemoveActiveContext, and a clear with nothing set does nothing.
        var endpointIdentity = Interlocked.Exchange(ref _activeEndpointIdentity, null);
        if (endpointIdentity is not null)
        {
            _ingress.RemoveActiveContext(endpointIdentity);
        }
    }

    public SoundResponseCandidateAdmission TrySubmit(SemanticSoundResponseCandidate candidate)
    {
        var admission = _ingress.TrySubmitSemantic(candidate);
        return new SoundResponseCandidateAdmission(Map(admission.Status));
    }

    /// <summary>
    /// Any status without a case here throws, so each new ingress status needs a matching mapping.
    /// </summary>
    private static SoundResponseCandidateAdmissionStatus Map(UnifiedSoundResponseCandidateAdmissionStatus status)
    {
        return status switch
        {
            UnifiedSoundResponseCandidateAdmissionStatus.Accepted => SoundResponseCandidateAdmissionStatus.Accepted,
            UnifiedSoundResponseCandidateAdmissionStatus.DroppedQueueFull => SoundResponseCandidateAdmissionStatus.DroppedQueueFull,
            UnifiedSoundResponseCandidateAdmissionStatus.RejectedStaleContinuity => SoundResponseCandidateAdmissionStatus.RejectedStaleContinuity,
            UnifiedSoundResponseCandidateAdmissionStatus.RejectedPolicyPaused => SoundResponseCandidateAdmissionStatus.RejectedPolicyPaused,
            UnifiedSoundResponseCandidateAdmissionStatus.RejectedInvalidCandidate => SoundResponseCandidateAdmissionStatus.RejectedInvalidCandidate,
            UnifiedSoundResponseCandidateAdmissionStatus.RejectedClosed => SoundResponseCandidateAdmissionStatus.RejectedClosed,
            _ => throw new ArgumentOutOfRangeException(nameof(status)),
        };
    }
}
