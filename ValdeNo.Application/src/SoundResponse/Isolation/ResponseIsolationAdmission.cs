using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.SoundResponse.Isolation;

/// <summary>
/// Result of checking whether an observation contamination overlay may enter monitoring state.
/// </summary>
/// <param name="Kind">Admission kind.</param>
/// <param name="Overlay">Recomputed raw overlay for observability.</param>
public sealed record ResponseIsolationAdmission(
    ResponseIsolationAdmissionKind Kind,
    MonitoringContaminationOverlay Overlay)
{
    /// <summary>
    /// Gets a value indicating whether the overlay may be admitted by monitoring.
    /// </summary>
    public bool IsAllowed => Kind == ResponseIsolationAdmissionKind.Allowed;
}
