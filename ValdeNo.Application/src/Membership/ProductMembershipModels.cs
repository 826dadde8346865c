/*
 * Feature control is split into three small interfaces: allow a feature, describe a denial, and
 * record a use. All of them are keyed by string codes such as those in ProductFeatures.
 */
using System.Collections.Immutable;

namespace ValdeNo.Application.Membership;

public interface IProductFeatureGate
{
    bool Allows(string featureCode);
}

public interface IProductFeatureDenialReason
{
    string DescribeDenial(string featureCode);
}

public interface IProductFeatureUsage
{
    void OnUsed(string featureCode);
}

/// <summary>
/// These are constants, so callers copy the code strings in at compile time.
/// </summary>
public static class ProductFeatures
{
    public const string AutomaticRecording = "recording.auto";
    public const string SoundResponseAutomation = "response.automation";
    public const string ExtendedStatistics = "stats.extended";
}
