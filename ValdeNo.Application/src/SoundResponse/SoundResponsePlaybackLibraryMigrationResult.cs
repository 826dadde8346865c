/*
 * Carries a playback library migration's counts: rules inspected, revisions appended and rules
 * already migrated.
 */
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

public sealed record SoundResponsePlaybackLibraryMigrationResult(
    int InspectedRules,
    int AppendedRevisions,
    int AlreadyMigratedRules);
