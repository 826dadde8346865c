namespace ValdeNo.Application.Membership;

/// <summary>Default local gate: every feature is allowed. A build that grants features individually is
/// constructed with <see cref="MutableProductFeatureGate"/> instead.</summary>
public sealed class AllowAllProductFeatureGate : IProductFeatureGate
{
    /// <summary>
    /// One shared instance suffices because the gate holds no state; the private constructor below
    /// keeps it the only one.
    /// </summary>
    public static AllowAllProductFeatureGate Instance { get; } = new();

    private AllowAllProductFeatureGate()
    {
    }

    /// <summary>
    /// Blank codes still throw, so callers fail here the same way they would against a granting
    /// gate.
    /// </summary>
    public bool Allows(string featureCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(featureCode);

        return true;
    }
}
