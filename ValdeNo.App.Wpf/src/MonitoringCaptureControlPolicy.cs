/*
 * Carries capture configurations stamped with positive attempt generations and decides whether a
 * configuration or candidate belongs to the current attempt. MatchesCurrentAttempt requires the
 * live generation and device chain to match, while CanSelectAuthorizedSuccessor admits only the
 * next generation, once, when authorized. Lane records pair a route identity with one monitoring
 * attempt.
 */
using ValdeNo.Core.Devices;
using ValdeNo.Core.Time;
using ValdeNo.Presentation.Models;

namespace ValdeNo.App.Wpf;

internal sealed record CaptureConfigurationPublication
{
    public CaptureConfigurationPublication(
        MonitoringCaptureConfiguration configuration,
        long attemptGeneration)
    {
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        // Zero and negative generations are rejected, so generation 0 can never pose as a real
        // attempt.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(attemptGeneration);
        AttemptGeneration = attemptGeneration;
    }

    public MonitoringCaptureConfiguration Configuration { get; }

    public long AttemptGeneration { get; }
}

/// <summary>
/// Adds a continuity generation, also required to be positive, and a monotonic control boundary to
/// the configuration and attempt generation.
/// </summary>
internal sealed record ResponseMonitoringCaptureAttempt
{
    public ResponseMonitoringCaptureAttempt(
        MonitoringCaptureConfiguration configuration,
        long attemptGeneration,
        long continuityGeneration,
        MonotonicTimestamp controlBoundary)
    {
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(attemptGeneration);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(continuityGeneration);
        AttemptGeneration = attemptGeneration;
        ContinuityGeneration = continuityGeneration;
        ControlBoundary = controlBoundary;
    }

    public MonitoringCaptureConfiguration Configuration { get; }

    public long AttemptGeneration { get; }

    public long ContinuityGeneration { get; }

    public MonotonicTimestamp ControlBoundary { get; }
}

/// <summary>
/// Separates publication freshness from continuous ownership.
/// </summary>
internal static class CaptureConfigurationAttemptPolicy
{
    public static bool MatchesCurrentAttempt(
        long activeAttemptGeneration,
        DeviceChainFingerprint activeDeviceChainFingerprint,
        long expectedAttemptGeneration,
        DeviceChainFingerprint expectedDeviceChainFingerprint)
    {
        ArgumentNullException.ThrowIfNull(activeDeviceChainFingerprint);
        ArgumentNullException.ThrowIfNull(expectedDeviceChainFingerprint);
        // Equality alone is not enough: (0, fp, 0, fp) is false because both generations must be
        // positive, while (3, fp, 3, fp) is true when the fingerprints compare equal with ==.
        return activeAttemptGeneration > 0
            && expectedAttemptGeneration > 0
            && activeAttemptGeneration == expectedAttemptGeneration
            && activeDeviceChainFingerprint == expectedDeviceChainFingerprint;
    }

    public static bool CanSelectAuthorizedSuccessor(
        long sourceAttemptGeneration,
        bool isAuthorizedForSuccessor,
        long? selectedAttemptGeneration,
        DeviceChainFingerprint pendingDeviceChainFingerprint,
        long candidateAttemptGeneration,
        DeviceChainFingerprint candidateDeviceChainFingerprint)
    {
        ArgumentNullException.ThrowIfNull(pendingDeviceChainFingerprint);
        ArgumentNullException.ThrowIfNull(candidateDeviceChainFingerprint);
        // Source 4 admits only candidate 5, and only when authorized, with no generation selected
        // yet and matching fingerprints; any non-null selection blocks a second pick.
        return sourceAttemptGeneration > 0
            && candidateAttemptGeneration == sourceAttemptGeneration + 1
            && isAuthorizedForSuccessor
            && selectedAttemptGeneration is null
            && pendingDeviceChainFingerprint == candidateDeviceChainFingerprint;
    }
}

/// <summary>
/// Ties a lane's route identity and primary flag to one attempt, whose generations the policy above
/// checks.
/// </summary>
internal sealed record CaptureLaneResponseMonitoringAttempt(
    string RouteIdentity,
    bool IsPrimary,
    ResponseMonitoringCaptureAttempt Attempt);
