/*
 * Tests of the feature gate. The test's clock lambda reads a local variable, so the test can move
 * time forward. They check that a grant covers only the features named, lapses on time, ignores
 * differently cased names and is cleared by revocation.
 */
using ValdeNo.Application.Membership;

namespace ValdeNo.Tests.Application;

public sealed class MutableProductFeatureGateTests
{
    [Fact]
    public void Denies_until_granted_and_lapses_at_valid_until()
    {
        var now = new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
        // The lambda captures the local now, so reassigning it later moves the gate's clock
        // without building a new gate.
        var gate = new MutableProductFeatureGate(() => now);
        Assert.False(gate.Allows(ProductFeatures.ExtendedStatistics));

        gate.Replace([ProductFeatures.ExtendedStatistics], now.AddHours(1));
        Assert.True(gate.Allows(ProductFeatures.ExtendedStatistics));
        // A grant covers only the features listed in Replace; other features stay denied.
        Assert.False(gate.Allows(ProductFeatures.SoundResponseAutomation));

        // Moving exactly to the valid-until instant already denies the feature, so the expiry
        // bound is exclusive.
        now = now.AddHours(1);
        Assert.False(gate.Allows(ProductFeatures.ExtendedStatistics));
    }

    [Fact]
    public void Revoke_and_case_variants_do_not_grant()
    {
        var now = new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
        var gate = new MutableProductFeatureGate(() => now);
        // An upper-cased copy of the feature name does not grant the real name, so feature names
        // are matched case-sensitively.
        gate.Replace([ProductFeatures.ExtendedStatistics.ToUpperInvariant()], now.AddDays(1));
        Assert.False(gate.Allows(ProductFeatures.ExtendedStatistics));

        gate.Replace([ProductFeatures.ExtendedStatistics], now.AddDays(1));
        // RevokeAll drops a grant that is still inside its validity window.
        gate.RevokeAll();
        Assert.False(gate.Allows(ProductFeatures.ExtendedStatistics));
    }
}
