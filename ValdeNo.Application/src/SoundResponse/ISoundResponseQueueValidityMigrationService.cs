namespace ValdeNo.Application.SoundResponse;

/// <summary>
/// Transitions started ordinary operations that already outlived their fixed
/// immediate queue TTL to the dedicated semantic-unconfirmed terminal table.
/// Started guided operations remain on their authoritative guided recovery path.
/// </summary>
/// <remarks>
/// This hook intentionally has no audio dependency and never invokes a playback endpoint,
/// a render port, or a stop-all port.  Physical-output unknowns are preserved; no success
/// or audible-playback result is fabricated for an Android core that has no real sink yet.
/// </remarks>
public interface ISoundResponseQueueValidityMigrationService
{
    /// <summary>
    /// Terminalises operations that have passed their TTL without claiming that any sound was
    /// output.
    /// </summary>
    ValueTask<SoundResponseQueueValidityMigrationResult> MigrateAsync(
        CancellationToken cancellationToken = default);
}
