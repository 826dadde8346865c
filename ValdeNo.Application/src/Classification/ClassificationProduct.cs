/*
 * Declares enums for event classification outcomes, revision availability, and product sound
 * categories with fixed numbers, where 99 marks unknown high noise.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Classification;

public enum ClassificationAvailability
{
    Classified = 1,
    Unknown,
    Unavailable
}

public enum ClassificationRevisionAvailability
{
    Available = 1,
    Unknown,
    Unavailable,
    /// <summary>
    /// Alias of Unknown, so the two compare equal.
    /// </summary>
    InsufficientEvidence = Unknown
}

/// <summary>
/// Explicit values keep each category's number independent of member order.
/// </summary>
public enum ProductSoundCategory
{
    VoiceActivity = 1,
    Pet = 2,
    MusicOrTelevision = 3,
    AlarmOrHorn = 4,
    ToolsOrConstruction = 5,
    TrafficOrMachinery = 6,
    HouseholdAppliance = 7,
    ImpactOrContact = 8,
    FootstepsOrMovement = 9,
    LowFrequencyContinuous = 10,
    UnknownHighNoise = 99
}
