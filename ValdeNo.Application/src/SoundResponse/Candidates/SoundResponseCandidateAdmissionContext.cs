using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse.Candidates;

/// <summary>
/// Capture identity already owned by the gate at the external sound
/// boundary. Fast and LAeq candidates must both copy this context; producers
/// never create a gate sequence or their own display ordering.
/// </summary>
public sealed record SoundResponseCandidateAdmissionContext(
    MonotonicEpochId Epoch,
    long CaptureAttempt,
    long ContinuityEpoch,
    string InputEndpointIdentity,
    string InputFormatConfigurationHash,
    string MonitoringMode,
    SoundResponseHomeActivityFact? HomeActivityFact = null)
{
    public void Validate()
    {
        // Counters start at 1, so zero or a negative value means no real capture identity was set.
        if (Epoch.IsUnknown || CaptureAttempt <= 0 || ContinuityEpoch <= 0
            || string.IsNullOrWhiteSpace(InputEndpointIdentity)
            || string.IsNullOrWhiteSpace(InputFormatConfigurationHash)
            || string.IsNullOrWhiteSpace(MonitoringMode))
        {
            throw new ArgumentException(
                "A candidate admission context requires a complete active capture identity.");
        }
        HomeActivityFact?.Validate();
    }

    /// <summary>
    /// Window and context must agree on every identity field, including the activity fact, so a
    /// candidate from an older epoch, attempt, endpoint, format or mode never matches.
    /// </summary>
    public bool Matches(SoundResponseCandidateWindow window) =>
        Epoch == window.Epoch
        && CaptureAttempt == window.CaptureAttempt
        && ContinuityEpoch == window.ContinuityEpoch
        && string.Equals(InputEndpointIdentity, window.InputEndpointIdentity, StringComparison.Ordinal)
        && string.Equals(
            InputFormatConfigurationHash,
            window.InputFormatConfigurationHash,
            StringComparison.Ordinal)
        && string.Equals(MonitoringMode, window.MonitoringMode, StringComparison.Ordinal)
        && Equals(HomeActivityFact, window.HomeActivityFact);
}
