using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Storage;

/// <summary>
/// Immutable storage and protection facts for one event's evidence bundle.
/// </summary>
public sealed record StorageRetentionCandidate
{
    /// <summary>
    /// Initializes an evidence-retention candidate.
    /// </summary>
    /// <param name="eventId">Identifier of the noise event.</param>
    /// <param name="endedAtUtc">UTC instant at which the event ended.</param>
    /// <param name="evidenceBytes">Authoritative physical bytes occupied by the event evidence.</param>
    /// <param name="isLocked">Whether the user has protected the evidence from automatic expiry and capacity cleanup.</param>
    /// <param name="state">Durable evidence-lifecycle state.</param>
    /// <param name="recycleBinEnteredAtUtc">UTC instant at which evidence entered the recycle bin; required only for the recycle-bin state.</param>
    /// <param name="hasEvidenceReferences">
    /// Whether an immutable evidence manifest or reference set still owns physical resources.
    /// For existing callers, a non-zero byte footprint implies that references exist.
    /// </param>
    public StorageRetentionCandidate(
        NoiseEventId eventId,
        DateTimeOffset endedAtUtc,
        long evidenceBytes,
        bool isLocked,
        StorageEvidenceState state = StorageEvidenceState.Retained,
        DateTimeOffset? recycleBinEnteredAtUtc = null,
        bool? hasEvidenceReferences = null)
    {
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException("An evidence-retention candidate requires a non-empty event ID.", nameof(eventId));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(evidenceBytes);

        _ = Enum.IsDefined(state)
            ? state
            : throw new ArgumentOutOfRangeException(nameof(state), state, "The evidence state is not defined.");
        // The recycle-bin entry instant is present exactly when the state is the recycle bin, so
        // later expiry checks can rely on it without a null check.
        if (state == StorageEvidenceState.InRecycleBin && recycleBinEnteredAtUtc is null)
        {
            throw new ArgumentException(
                "Evidence in the recycle bin requires the UTC instant at which it entered the recycle bin.",
                nameof(recycleBinEnteredAtUtc));
        }

        if (state != StorageEvidenceState.InRecycleBin && recycleBinEnteredAtUtc is not null)
        {
            throw new ArgumentException(
                "Only evidence in the recycle bin may specify a recycle-bin entry instant.",
                nameof(recycleBinEnteredAtUtc));
        }

        // A permanently deleted candidate must report zero bytes, which keeps its occupancy false
        // on both counts.
        if (state == StorageEvidenceState.PermanentlyDeleted && evidenceBytes != 0)
        {
            throw new ArgumentException(
                "Permanently deleted evidence cannot report a remaining physical evidence size.",
                nameof(evidenceBytes));
        }

        // Locking after permanent cleanup has been claimed would leave a protected item in a state
        // that only a deletion retry accepts.
        if (state == StorageEvidenceState.DeletionPending && isLocked)
        {
            throw new ArgumentException(
                "Deletion-pending evidence cannot be locked after permanent cleanup has been claimed.",
                nameof(isLocked));
        }

        // When the caller omits the flag, references are inferred from size: 0 bytes means none, 1
        // or more means some.
        var hasReferences = hasEvidenceReferences ?? evidenceBytes > 0;
        // An explicit false for references contradicts a positive byte count; zero bytes with
        // references is still allowed, which covers deletion-pending leftovers.
        if (evidenceBytes > 0 && !hasReferences)
        {
            throw new ArgumentException(
                "A non-zero evidence footprint requires at least one immutable evidence reference.",
                nameof(hasEvidenceReferences));
        }

        // Both instants are normalized to UTC before comparing, so an entry at 10:00+02:00 and an
        // end at 08:30Z compare as 08:00Z versus 08:30Z and are rejected.
        var utcEndedAt = endedAtUtc.ToUniversalTime();
        var utcRecycleEntry = recycleBinEnteredAtUtc?.ToUniversalTime();
        if (utcRecycleEntry is not null && utcRecycleEntry < utcEndedAt)
        {
            throw new ArgumentOutOfRangeException(
                nameof(recycleBinEnteredAtUtc),
                recycleBinEnteredAtUtc,
                "Evidence cannot enter the recycle bin before its event has ended.");
        }

        EventId = eventId;
        EndedAtUtc = utcEndedAt;
        EvidenceBytes = evidenceBytes;
        HasEvidenceReferences = hasReferences;
        IsLocked = isLocked;
        State = state;
        RecycleBinEnteredAtUtc = utcRecycleEntry;
    }

    /// <summary>
    /// Identifier of the noise event.
    /// </summary>
    public NoiseEventId EventId { get; }

    /// <summary>
    /// UTC instant at which the event ended and its retention period began.
    /// </summary>
    public DateTimeOffset EndedAtUtc { get; }

    /// <summary>
    /// Authoritative physical bytes occupied by the event evidence.
    /// </summary>
    public long EvidenceBytes { get; }

    /// <summary>
    /// Whether at least one immutable evidence reference or manifest owns physical resources.
    /// </summary>
    public bool HasEvidenceReferences { get; }

    /// <summary>
    /// Whether the user has protected the event from automatic expiry and capacity cleanup.
    /// </summary>
    public bool IsLocked { get; }

    /// <summary>
    /// Durable evidence-lifecycle state.
    /// </summary>
    public StorageEvidenceState State { get; }

    /// <summary>
    /// UTC instant at which the evidence entered the recycle bin, or null outside that state.
    /// </summary>
    public DateTimeOffset? RecycleBinEnteredAtUtc { get; }

    /// <summary>
    /// Whether the evidence currently occupies physical evidence storage.
    /// </summary>
    public bool OccupiesEvidenceStorage =>
        State != StorageEvidenceState.PermanentlyDeleted &&
        EvidenceBytes > 0;
}
