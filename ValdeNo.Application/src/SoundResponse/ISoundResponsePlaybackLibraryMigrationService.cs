namespace ValdeNo.Application.SoundResponse;

/// <summary>
/// Durably copies every still-selectable legacy current/archived rule file reference into
/// the local response-playback library and rewrites existing references to that copy.
/// It never deletes a source file and never starts playback or audio I/O.
/// </summary>
public interface ISoundResponsePlaybackLibraryMigrationService
{
    /// <summary>
    /// Sources are copied and never removed, so running the migration again is safe for the
    /// originals.
    /// </summary>
    ValueTask<SoundResponsePlaybackLibraryMigrationResult> MigrateLegacyRulesAsync(
        CancellationToken cancellationToken = default);
}
