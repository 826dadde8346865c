using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Shared storage helpers for the three contamination qualification kinds (event, evidence segment,
/// classification revision), each described by a ContaminationQualificationStorage.
/// </summary>
public sealed partial class SqliteMonitoringRepository
{
    /// <summary>
    /// Returns the requested ids with duplicates removed. A null list, a maxRecords below 1, or
    /// more distinct ids than MaximumContaminationReadEventIds throws. An empty list is allowed and
    /// comes back empty.
    /// </summary>
    private static NoiseEventId[] ValidateContaminationReadRequest(
        IReadOnlyCollection<NoiseEventId> eventIds,
        int maxRecords)
    {
        ArgumentNullException.ThrowIfNull(eventIds);
        if (maxRecords < 1)
            throw new ArgumentOutOfRangeException(nameof(maxRecords));
        // Duplicates are dropped before the bound is checked, so one id passed many times counts
        // once toward the limit.
        var requested = eventIds.Distinct().ToArray();
        if (requested.Length > MaximumContaminationReadEventIds)
            throw new ArgumentOutOfRangeException(nameof(eventIds), "Contamination reads must be bounded.");
        return requested;
    }

    /// <summary>
    /// Builds numbered parameter names for an IN list. Prefix "$event" with count 3 gives
    /// "$event0,$event1,$event2". A count of 0 gives an empty string, so callers deal with the
    /// empty case before building an IN list.
    /// </summary>
    private static string BuildParameterList(string prefix, int count)
        => string.Join(",", Enumerable.Range(0, count).Select(index => prefix + index));

    /// <summary>
    /// Writes the source links and then the qualification row, as the schema's validate_sources
    /// triggers require. A repeat with the same fingerprint is accepted without a write; another
    /// qualification for the same target throws.
    /// </summary>
    private static async Task AppendContaminationQualificationWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ContaminationQualificationStorage storage,
        string targetId,
        MonitoringContaminationOverlay overlay,
        DateTimeOffset qualifiedAtUtc,
        string idempotencyFingerprint,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        // Runs on the caller's transaction, so this lookup and the inserts below see the same
        // state.
        var existing = await ExecuteScalarAsync(
            connection,
            transaction,
            $"SELECT idempotency_fingerprint FROM {storage.QualificationTable} WHERE {storage.TargetColumn}=$targetId;",
            command => Add(command, "$targetId", targetId),
            cancellationToken).ConfigureAwait(false);
        if (existing is string storedFingerprint)
        {
            // Fingerprints that differ only in letter case count as the same payload.
            if (!string.Equals(storedFingerprint, idempotencyFingerprint, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A contamination qualification is already bound to a different payload.");
            // A repeat returns before any link insert, so the links written with the first
            // qualification are left as they are.
            return;
        }

        // Every link row of this qualification gets the qualification time as its linked-at time.
        var linkedAtTicks = SqliteEntityCodec.ToUtcTicks(qualifiedAtUtc);
        foreach (var source in overlay.Sources)
        {
            // INSERT OR IGNORE lets a link row that already exists pass without failing. That
            // covers a source interval listed twice in the overlay.
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                $"INSERT OR IGNORE INTO {storage.LinkTable}({storage.TargetColumn}, interval_id, linked_at_utc_ticks) VALUES ($targetId, $intervalId, $linkedAt);",
                command =>
                {
                    Add(command, "$targetId", targetId);
                    Add(command, "$intervalId", ToCompactId(source.IntervalId));
                    Add(command, "$linkedAt", linkedAtTicks);
                },
                cancellationToken).ConfigureAwait(false);
        }

        // This is a plain INSERT. If a qualification row for the target exists despite the check
        // above, it raises an error instead of being skipped.
        await ExecuteNonQueryAsync(
            connection,
            transaction,
            $"INSERT INTO {storage.QualificationTable}({storage.TargetColumn}, assessment, qualified_at_utc_ticks, idempotency_fingerprint) VALUES ($targetId, $assessment, $qualifiedAt, $fingerprint);",
            command =>
            {
                Add(command, "$targetId", targetId);
                // The assessment is stored as its enum's integer value, so renumbering the enum
                // changes the meaning of stored rows.
                Add(command, "$assessment", (int)overlay.Assessment);
                Add(command, "$qualifiedAt", SqliteEntityCodec.ToUtcTicks(qualifiedAtUtc));
                Add(command, "$fingerprint", idempotencyFingerprint);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads at most rowLimit qualification rows of one kind that belong to the requested events.
    /// </summary>
    private static async Task<List<StoredContaminationQualification>> ReadContaminationQualificationRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ContaminationQualificationStorage storage,
        NoiseEventId[] eventIds,
        int rowLimit,
        CancellationToken cancellationToken)
    {
        var parameters = BuildParameterList("$event", eventIds.Length);
        // Any kind other than Event or Evidence takes the classification query. Evidence and
        // classification rows are matched through their owning event. Only the classification
        // query fills owner_event_id and classification_ordinal; the others return NULL so one
        // reader loop handles all three kinds.
        var sql = storage.Kind switch
        {
            ContaminationQualificationKind.Event =>
                $"SELECT q.event_id AS target_id, q.assessment, q.qualified_at_utc_ticks, q.idempotency_fingerprint, NULL AS owner_event_id, NULL AS classification_ordinal FROM noise_event_contamination_qualifications q WHERE q.event_id IN ({parameters}) ORDER BY q.event_id LIMIT $limit;",
            ContaminationQualificationKind.Evidence =>
                $"SELECT q.evidence_id AS target_id, q.assessment, q.qualified_at_utc_ticks, q.idempotency_fingerprint, NULL AS owner_event_id, NULL AS classification_ordinal FROM event_evidence_contamination_qualifications q JOIN event_evidence ev ON ev.evidence_id=q.evidence_id WHERE ev.event_id IN ({parameters}) ORDER BY q.evidence_id LIMIT $limit;",
            _ =>
                $"SELECT q.revision_id AS target_id, q.assessment, q.qualified_at_utc_ticks, q.idempotency_fingerprint, r.event_id AS owner_event_id, r.revision_number AS classification_ordinal FROM event_classification_revision_contamination_qualifications q JOIN event_classification_revisions r ON r.revision_id=q.revision_id WHERE r.event_id IN ({parameters}) ORDER BY q.revision_id LIMIT $limit;"
        };
        await using var command = CreateCommand(connection, transaction, sql, c =>
        {
            for (var index = 0; index < eventIds.Length; index++)
                Add(c, "$event" + index, ToId(eventIds[index]));
            // LIMIT follows ORDER BY on the target id, so a capped read keeps the same rows for
            // the same data.
            Add(c, "$limit", rowLimit);
        });
        var rows = new List<StoredContaminationQualification>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new StoredContaminationQualification(
                ReadRequiredString(reader, "target_id"),
                (MonitoringContaminationAssessment)ReadInt32(reader, "assessment"),
                SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "qualified_at_utc_ticks")),
                ReadRequiredString(reader, "idempotency_fingerprint"),
                ReadNullableString(reader, "owner_event_id"),
                ReadNullableInt32(reader, "classification_ordinal")));
        }
        return rows;
    }

    /// <summary>
    /// Reads the source links of the given qualification rows, resolving each interval to its
    /// operation and root decision, grouped by target id.
    /// </summary>
    private static async Task<Dictionary<string, ImmutableArray<MonitoringContaminationSourceLink>>> ReadContaminationSourcesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ContaminationQualificationStorage storage,
        IReadOnlyList<StoredContaminationQualification> rows,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, ImmutableArray<MonitoringContaminationSourceLink>>(StringComparer.Ordinal);
        // Returning early also keeps an empty IN list out of the query.
        if (rows.Count == 0)
            return result;
        // The inner joins leave out a link whose interval or operation row is absent; no error is
        // raised for it. Ordering by target and then interval returns each target's links together
        // and in interval order.
        var sql = $"SELECT l.{storage.TargetColumn} AS target_id, l.interval_id, i.operation_id, o.root_decision_id " +
                  $"FROM {storage.LinkTable} l " +
                  "JOIN sound_response_contamination_intervals i ON i.interval_id=l.interval_id " +
                  "JOIN sound_response_operations o ON o.operation_id=i.operation_id " +
                  $"WHERE l.{storage.TargetColumn} IN ({BuildParameterList("$target", rows.Count)}) " +
                  $"ORDER BY l.{storage.TargetColumn}, l.interval_id;";
        await using var command = CreateCommand(connection, transaction, sql, c =>
        {
            for (var index = 0; index < rows.Count; index++)
                Add(c, "$target" + index, rows[index].TargetId);
        });
        // Because rows arrive grouped by target, each builder collects its target's links in
        // interval order.
        var grouped = new Dictionary<string, ImmutableArray<MonitoringContaminationSourceLink>.Builder>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var targetId = ReadRequiredString(reader, "target_id");
            if (!grouped.TryGetValue(targetId, out var builder))
                grouped[targetId] = builder = ImmutableArray.CreateBuilder<MonitoringContaminationSourceLink>();
            builder.Add(new MonitoringContaminationSourceLink(
                ParseContaminationGuid(ReadRequiredString(reader, "interval_id"), "interval"),
                ParseContaminationGuid(ReadRequiredString(reader, "operation_id"), "operation"),
                ParseContaminationGuid(ReadRequiredString(reader, "root_decision_id"), "root decision")));
        }
        // A target with no link rows gets no entry here. MaterializeContaminationOverlay treats a
        // missing entry as an empty source list.
        foreach (var pair in grouped)
            result[pair.Key] = pair.Value.ToImmutable();
        return result;
    }

    /// <summary>
    /// Accepts only the 32-hex-digit "N" form. Hyphenated or braced text and the empty Guid raise
    /// InvalidDataException naming the kind of identity.
    /// </summary>
    private static Guid ParseContaminationGuid(string value, string description)
        => Guid.TryParseExact(value, "N", out var parsed) && parsed != Guid.Empty
            ? parsed
            : throw new InvalidDataException($"A stored contamination {description} identity is invalid.");

    /// <summary>
    /// The overlay constructor's ArgumentException is turned into InvalidDataException, so a bad
    /// stored row reads as corrupt data rather than as a caller's invalid argument.
    /// </summary>
    private static MonitoringContaminationOverlay MaterializeContaminationOverlay(
        StoredContaminationQualification row,
        IReadOnlyDictionary<string, ImmutableArray<MonitoringContaminationSourceLink>> sources)
    {
        try
        {
            return new MonitoringContaminationOverlay(
                row.Assessment,
                sources.TryGetValue(row.TargetId, out var links) ? links : ImmutableArray<MonitoringContaminationSourceLink>.Empty);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("A stored contamination qualification has an invalid overlay.", exception);
        }
    }

    /// <summary>
    /// There is one overload per qualification type, and each passes its Validate method to the
    /// shared wrapper below.
    /// </summary>
    private static void ValidateStoredContaminationQualification(NoiseEventContaminationQualification qualification)
        => ValidateStoredContaminationQualification(qualification.Validate);

    private static void ValidateStoredContaminationQualification(RetainedSegmentContaminationQualification qualification)
        => ValidateStoredContaminationQualification(qualification.Validate);

    private static void ValidateStoredContaminationQualification(ClassificationRevisionContaminationQualification qualification)
        => ValidateStoredContaminationQualification(qualification.Validate);

    /// <summary>
    /// Only ArgumentException is translated; any other exception from validate passes through
    /// unchanged.
    /// </summary>
    private static void ValidateStoredContaminationQualification(Action validate)
    {
        try
        {
            validate();
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("A stored contamination qualification failed validation.", exception);
        }
    }
}
