namespace ValdeNo.Application.SoundResponse;

/// <summary>Counts rule snapshots inspected by the explicit legacy-queue migration command.</summary>
public sealed record SoundResponseQueueValidityMigrationResult(
    int InspectedRules,
    int AppendedRevisions,
    int UnchangedRules);
