/*
 * Models user corrections to noise events as append-only history. A draft checks the event
 * identifier and disposition and normalizes the note. A stored revision adds its identifier,
 * revision number and UTC time, then fixes a canonical JSON payload and its SHA-256 digest at
 * construction. The audit helpers build and verify an audit entry for a revision. Apart from the
 * entry's own new identifier, they derive the subject, operation key and detail from that
 * revision. One shared routine normalizes notes for both drafts and revisions.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Review;

/// <summary>
/// Identifies one immutable user correction.
/// </summary>
public readonly record struct EventReviewRevisionId : IEquatable<EventReviewRevisionId>
{
    public EventReviewRevisionId(Guid value)
    {
        // Only the constructor enforces this, so default(EventReviewRevisionId) still carries
        // Guid.Empty; the checks elsewhere on id.Value catch that case.
        if (value == Guid.Empty) throw new ArgumentException(
            "An identifier cannot be empty.", nameof(value));
        Value = value;
    }

    public Guid Value { get; }

    public static EventReviewRevisionId New() => new(Guid.NewGuid());
}

/// <summary>
/// The proposed append-only correction before persistence assigns its identifier, revision
/// number, and timestamp. Leaving <see cref="Note"/> null is valid; a blank value becomes null.
/// </summary>
public sealed record EventReviewDraft
{
    public const int MaximumNoteLength = 4000;

    public EventReviewDraft(NoiseEventId eventId,
                            UserEventReviewDisposition disposition,
                            string? note = null)
    {
        // Checking the underlying Guid here rejects a default or empty event identifier before a
        // draft can exist.
        if (eventId.Value == Guid.Empty) throw new ArgumentException(
            "A user review requires a non-empty event identifier.", nameof(eventId));
        // IsDefined rejects numeric values cast into the enum that match no named member, such as
        // (UserEventReviewDisposition)999.
        if (!Enum.IsDefined(disposition)) throw new ArgumentOutOfRangeException(
            nameof(disposition), disposition, "Unknown user review disposition.");

        EventId = eventId;
        Disposition = disposition;
        Note = NormalizeNote(note);
    }

    public NoiseEventId EventId { get; }

    public UserEventReviewDisposition Disposition { get; }

    public string? Note { get; }

    /// <summary>
    /// Null, empty or whitespace-only input returns null. Other input is trimmed, and the limit
    /// applies to the trimmed text, so 4000 characters wrapped in spaces pass. The exception
    /// reports the untrimmed length.
    /// </summary>
    internal static string? NormalizeNote(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        string trimmed = value.Trim();
        if (trimmed.Length > MaximumNoteLength) throw new ArgumentOutOfRangeException(
            nameof(value), value.Length,
            $"A user review note cannot exceed {MaximumNoteLength} characters.");
        return trimmed;
    }
}

/// <summary>
/// One immutable entry in a noise event's user-correction history. A newer revision may
/// supersede this interpretation, but does not change the event's deterministic observation.
/// </summary>
public sealed record EventReviewRevision
{
    /// <summary>
    /// General defaults keep property names as declared in the record, and disabling indentation
    /// keeps the text compact, so the same values serialize to the same string.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJsonOptions = new(
        JsonSerializerDefaults.General)
    {
        WriteIndented = false
    };

    public EventReviewRevision(EventReviewRevisionId id,
                               NoiseEventId eventId,
                               int revisionNumber,
                               DateTimeOffset reviewedAtUtc,
                               UserEventReviewDisposition disposition,
                               string? note = null)
    {
        if (id.Value == Guid.Empty) throw new ArgumentException(
            "A review revision requires a non-empty identifier.", nameof(id));
        if (eventId.Value == Guid.Empty) throw new ArgumentException(
            "A user review requires a non-empty event identifier.", nameof(eventId));
        // Revision numbers start at 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(revisionNumber, 1, nameof(revisionNumber));
        // The offset must be exactly zero, so an equal instant written with a +02:00 offset is
        // rejected rather than converted.
        if (reviewedAtUtc.Offset != TimeSpan.Zero) throw new ArgumentException(
            "A review timestamp must use a UTC offset.", nameof(reviewedAtUtc));
        if (!Enum.IsDefined(disposition)) throw new ArgumentOutOfRangeException(
            nameof(disposition), disposition, "Unknown user review disposition.");

        Id = id;
        EventId = eventId;
        RevisionNumber = revisionNumber;
        ReviewedAtUtc = reviewedAtUtc;
        Disposition = disposition;
        // Revisions rebuilt directly, not through a draft, still get the same trimming,
        // null-for-blank and length rules.
        Note = EventReviewDraft.NormalizeNote(note);
        // This must run after every property is assigned, because the payload reads Id, EventId,
        // RevisionNumber, ReviewedAtUtc, Disposition and Note.
        CanonicalPayloadJson = CreateCanonicalPayloadJson();
        // Hashes the UTF-8 bytes of the JSON and renders them as 64 lowercase hex characters.
        CanonicalPayloadSha256 = Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(CanonicalPayloadJson))).ToLowerInvariant();
    }

    public EventReviewRevisionId Id { get; }

    public NoiseEventId EventId { get; }

    public int RevisionNumber { get; }

    /// <summary>Durable wall-clock time; deliberately not a monotonic timestamp or epoch.</summary>
    public DateTimeOffset ReviewedAtUtc { get; }

    public UserEventReviewDisposition Disposition { get; }

    public string? Note { get; }

    public bool HasNote => Note is not null;

    public string CanonicalPayloadJson { get; }

    public string CanonicalPayloadSha256 { get; }

    private string CreateCanonicalPayloadJson()
    {
        // Guids use the "N" format of 32 hex digits without hyphens, time becomes UTC ticks, and
        // the disposition becomes its integer value, so renaming an enum member leaves the payload
        // unchanged. A null note is written as JSON null.
        var payload = new CanonicalReviewRevisionDocument(
            Id.Value.ToString("N"),
            EventId.Value.ToString("N"),
            RevisionNumber,
            ReviewedAtUtc.UtcDateTime.Ticks,
            (int)Disposition,
            Note);
        return JsonSerializer.Serialize(payload, CanonicalJsonOptions);
    }

    /// <summary>
    /// The order of these parameters sets the field order in the serialized JSON, so reordering
    /// them changes every payload and hash.
    /// </summary>
    private sealed record CanonicalReviewRevisionDocument(
        string RevisionId,
        string EventId,
        int RevisionNumber,
        long ReviewedAtUtcTicks,
        int Disposition,
        string? Note);
}

/// <summary>
/// Shared, deterministic audit vocabulary for the application and persistence layers.
/// </summary>
public static class EventReviewAuditOperation
{
    public const string SubjectType = "event-review-revision";

    public static string CreateOperationKey(EventReviewRevisionId revisionId)
    {
        if (revisionId.Value == Guid.Empty) throw new ArgumentException(
            "A review audit operation requires a non-empty revision identifier.",
            nameof(revisionId));

        // Produces "event-review-appended:" followed by the revision Guid as 32 hex digits, so one
        // revision always maps to one key.
        return $"event-review-appended:{revisionId.Value:N}";
    }

    public static AuditEntry CreateAudit(EventReviewRevision revision, string actor)
    {
        ArgumentNullException.ThrowIfNull(revision);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);

        // A revision carries only wall-clock time, so the entry gets a zero monotonic timestamp
        // and an unknown epoch, which ValidateAudit requires.
        return new AuditEntry(
            AuditEntryId.New(),
            revision.ReviewedAtUtc,
            MonotonicTimestamp.Zero,
            MonotonicEpochId.Unknown,
            AuditAction.EventReviewAppended,
            SubjectType,
            revision.Id.Value.ToString("N"),
            CreateDetail(revision),
            actor,
            CreateOperationKey(revision.Id));
    }

    public static void ValidateAudit(EventReviewRevision revision, AuditEntry audit)
    {
        ArgumentNullException.ThrowIfNull(revision);
        ArgumentNullException.ThrowIfNull(audit);

        if (audit.Action != AuditAction.EventReviewAppended) throw new ArgumentException(
            "A review revision requires an EventReviewAppended audit action.", nameof(audit));
        // The UTC time must match exactly, and the monotonic fields must be the zero and unknown
        // values that CreateAudit writes.
        if (audit.OccurredAtUtc != revision.ReviewedAtUtc || audit.OccurredAt != MonotonicTimestamp.Zero ||
            !audit.MonotonicEpoch.IsUnknown) throw new ArgumentException(
            "A user-review audit must use the revision UTC time and no fabricated monotonic timestamp or epoch.",
            nameof(audit));
        if (!string.Equals(audit.SubjectType, SubjectType, StringComparison.Ordinal) ||
            !string.Equals(audit.SubjectId, revision.Id.Value.ToString("N"), StringComparison.Ordinal))
            throw new ArgumentException(
                "A user-review audit must name its exact immutable revision.", nameof(audit));
        if (!string.Equals(audit.OperationKey, CreateOperationKey(revision.Id), StringComparison.Ordinal))
            throw new ArgumentException(
                "A user-review audit must use the revision's deterministic operation key.", nameof(audit));
        // Recomputes the detail and compares it ordinally, so any altered text fails.
        if (!string.Equals(audit.Detail, CreateDetail(revision), StringComparison.Ordinal))
            throw new ArgumentException(
                "A user-review audit must retain the deterministic non-note detail.", nameof(audit));
    }

    public static string CreateDetail(EventReviewRevision revision)
    {
        ArgumentNullException.ThrowIfNull(revision);
        // The note is left out. For example, revision 3 with disposition value 2 gives "User
        // review revision 3 appended; disposition=2."
        return $"User review revision {revision.RevisionNumber} appended; disposition={(int)revision.Disposition}.";
    }
}
