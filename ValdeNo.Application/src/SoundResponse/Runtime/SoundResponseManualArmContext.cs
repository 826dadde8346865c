/*
 * Holds the capture continuity identifiers needed to arm manual capture, and checks that they are
 * complete before they are used.
 */
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>
/// Production host's current manual-capture continuity, including the
/// explicitly consented bounded calendar fact at the arming boundary.
/// </summary>
public sealed record SoundResponseManualArmContext(
    MonotonicEpochId Epoch,
    long CaptureAttempt,
    long ContinuityEpoch,
    string InputEndpointIdentity,
    string InputFormatConfigurationHash,
    string MonitoringMode,
    string InputSessionId,
    long IsolationGeneration,
    SoundResponseHomeActivityFact? HomeActivityFact = null)
{
    public void Validate()
    {
        // The attempt and continuity counters must be at least 1, while the isolation generation
        // may be 0; blank strings count as missing.
        if (
            Epoch.IsUnknown ||
            CaptureAttempt <= 0 ||
            ContinuityEpoch <= 0 ||
            IsolationGeneration < 0 ||
            string.IsNullOrWhiteSpace(InputEndpointIdentity) ||
            string.IsNullOrWhiteSpace(InputFormatConfigurationHash) ||
            string.IsNullOrWhiteSpace(MonitoringMode) ||
            string.IsNullOrWhiteSpace(InputSessionId))
        {
            throw new ArgumentException("Manual arming requires a known, complete capture continuity context.");
        }

        // The activity fact is optional and is checked by its own rules only when it is supplied.
        HomeActivityFact?.Validate();
    }
}
