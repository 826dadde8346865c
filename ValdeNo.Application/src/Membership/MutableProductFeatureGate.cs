/*
 * Answers feature checks from one immutable snapshot of granted codes plus an expiry instant.
 * Replace and RevokeAll publish new snapshots, and Allows reads whichever is current, so grants
 * also lapse on their own once the clock reaches the expiry.
 */
namespace ValdeNo.Application.Membership;

/// <summary>Thread-safe and lock-free: readers see a complete immutable snapshot; replacement swaps it
/// atomically. Empty (the constructor default), every feature is denied until explicitly granted.</summary>
public sealed class MutableProductFeatureGate : IProductFeatureGate
{
    private sealed record Snapshot(IReadOnlySet<string> Features, DateTimeOffset ValidUntilUtc)
    {
        /// <summary>
        /// A MinValue expiry can never exceed the clock, so the empty snapshot denies even before
        /// the set lookup.
        /// </summary>
        public static Snapshot Empty { get; }
            = new Snapshot(new HashSet<string>(StringComparer.Ordinal), DateTimeOffset.MinValue);
    }

    private readonly Func<DateTimeOffset> _utcNow;
    private Snapshot _snapshot = Snapshot.Empty;

    public MutableProductFeatureGate(Func<DateTimeOffset>? utcNow = null)
    {
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public bool Allows(string featureCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(featureCode);

        var snapshot = Volatile.Read(ref _snapshot);

        // The comparison is strict and ordinal: a grant valid until 12:00 is denied at exactly
        // 12:00, and "Export" does not match "export".
        return snapshot.ValidUntilUtc > _utcNow() && snapshot.Features.Contains(featureCode);
    }

    public void Replace(IEnumerable<string> featureCodes, DateTimeOffset validUntilUtc)
    {
        ArgumentNullException.ThrowIfNull(featureCodes);

        var granted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var featureCode in featureCodes)
        {
            // Any bad code throws before the write, leaving the previous snapshot in force;
            // duplicates collapse in the set.
            ArgumentException.ThrowIfNullOrWhiteSpace(featureCode);
            granted.Add(featureCode);
        }

        Volatile.Write(ref _snapshot, new Snapshot(granted, validUntilUtc));
    }

    public void RevokeAll() => Volatile.Write(ref _snapshot, Snapshot.Empty);
}
