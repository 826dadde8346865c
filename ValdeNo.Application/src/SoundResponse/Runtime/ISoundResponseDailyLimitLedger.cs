using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>
/// Durably records the real renderer starts admitted by the daily-limit boundary.
/// </summary>
/// <remarks>
/// The result of a completed load is a reservation/check, not a cap denial.  A returned
/// snapshot says only whether that local store can be trusted right now.  Its availability
/// and can-render answers are different; neither implies that any sound was played.
/// </remarks>
public interface ISoundResponseDailyLimitLedger
{
    /// <summary>
    /// maxEntries caps how many entries are loaded. The snapshot reports whether the store can be
    /// trusted, not whether a sound played.
    /// </summary>
    ValueTask<SoundResponseDailyLimitSnapshot> LoadSnapshotAsync(
        IReadOnlyCollection<SoundResponseDailyLimitKey> keys,
        int maxEntries,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Commits an entry prepared from the snapshot, recording the renderer start that was admitted.
    /// </summary>
    ValueTask CommitPreparedAsync(
        SoundResponseDailyLimitLedgerEntry entry,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Empty means there was nothing to pick from. SelectedUnavailable means the chosen asset could not
/// be frozen.
/// </summary>
public enum SoundResponseRandomAssetFreezeStatus
{
    Frozen,
    Empty,
    SelectedUnavailable
}
