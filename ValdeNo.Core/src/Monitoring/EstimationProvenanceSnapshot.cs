using ValdeNo.Core.Primitives;

namespace ValdeNo.Core.Monitoring;

/// <summary>
/// Versioned identity of the estimation rules used when a recording preserves an event.
/// </summary>
public sealed record EstimationProvenanceSnapshot
{
    /// <summary>
    /// Legacy representation indicating that estimation identity was not captured.
    /// </summary>
    public static EstimationProvenanceSnapshot LegacyNotProvided { get; } = new(
        estimationProfileId: null,
        estimationProfileVersion: null,
        measurementAlgorithmVersion: null,
        isLegacyNotProvided: true);

    /// <summary>
    /// Creates a fully captured estimation provenance snapshot.
    /// </summary>
    public EstimationProvenanceSnapshot(
        string estimationProfileId,
        string estimationProfileVersion,
        string measurementAlgorithmVersion)
        : this(
            DomainGuard.Required(estimationProfileId, nameof(estimationProfileId)),
            DomainGuard.Required(estimationProfileVersion, nameof(estimationProfileVersion)),
            DomainGuard.Required(measurementAlgorithmVersion, nameof(measurementAlgorithmVersion)),
            isLegacyNotProvided: false)
    {
    }

    /// <summary>
    /// Single gate for both paths, so a legacy snapshot never carries values and a captured one
    /// never lacks any; the public constructor has already rejected missing strings before reaching
    /// here.
    /// </summary>
    private EstimationProvenanceSnapshot(
        string? estimationProfileId,
        string? estimationProfileVersion,
        string? measurementAlgorithmVersion,
        bool isLegacyNotProvided)
    {
        if (isLegacyNotProvided)
        {
            // Legacy data must stay visibly incomplete: any supplied value would pass as captured
            // provenance, so all three must be null.
            if (estimationProfileId is not null || estimationProfileVersion is not null ||
                measurementAlgorithmVersion is not null)
            {
                throw new ArgumentException(
                    "Legacy estimation metadata must not invent provenance values.");
            }
        }
        else if (estimationProfileId is null || estimationProfileVersion is null ||
                 measurementAlgorithmVersion is null)
        {
            // Reached only through a caller that passes isLegacyNotProvided false with a null
            // value; a partial capture is rejected rather than stored.
            throw new ArgumentException(
                "Captured estimation metadata requires a profile identifier, profile version, and algorithm version.");
        }

        // Assigned only after validation, so every instance satisfies the all-null or all-present
        // rule.
        EstimationProfileId = estimationProfileId;
        EstimationProfileVersion = estimationProfileVersion;
        MeasurementAlgorithmVersion = measurementAlgorithmVersion;
        IsLegacyNotProvided = isLegacyNotProvided;
    }

    /// <summary>
    /// Stable identifier for the conservative estimation profile.
    /// </summary>
    public string? EstimationProfileId { get; }

    /// <summary>
    /// Version of the estimation policy values.
    /// </summary>
    public string? EstimationProfileVersion { get; }

    /// <summary>
    /// Version of the measurement and validation algorithms.
    /// </summary>
    public string? MeasurementAlgorithmVersion { get; }

    /// <summary>
    /// Whether this snapshot represents retired data that did not capture identity.
    /// </summary>
    public bool IsLegacyNotProvided { get; }
}
