namespace ValdeNo.Application.SoundResponse;

/// <summary>
/// Migrates older visible aggregate passive levels while affected rules remain disabled.
/// It never changes semantic, confidence, scope, or timing controls.
/// </summary>
public interface ISoundResponseGuidedThresholdMigrationService
{
    /// <summary>
    /// Runs on disabled rules only, so migrated thresholds take effect only after the user
    /// re-enables a rule.
    /// </summary>
    ValueTask<SoundResponseGuidedThresholdMigrationResult> MigrateAsync(
        CancellationToken cancellationToken = default);
}
