/*
 * Serves the sound-response history reads and the batch archival that hides old history from them.
 * The read methods share one pattern: they check their arguments, make sure the schema is
 * initialized, open a connection, run one parameterized SELECT and map each row to a record.
 * Archival never deletes rows. ArchiveExpiredOperationHistoryAsync inserts ids into per-table
 * archive tables inside one write transaction, and the reads for operations, route history,
 * suppressed decisions and candidate suppressions leave out any row whose id is in the matching
 * archive table. So archiving controls what those reads return.
 */
namespace ValdeNo.Adapters.Sqlite;

using Application.Events; using Application.SoundResponse.Persistence; using Application.SoundResponse.Runtime; using Application.Statistics; using Core.Monitoring; using System.Data; using System.Globalization; using System.IO.Compression; using System.Runtime.CompilerServices; using System.Security.Cryptography; using System.Text.Json; using Application.Storage; using Application.Classification; using Application.Review; using Application.Export; using Application.Monitoring; using Core.Ports; using Microsoft.Data.Sqlite;
public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository,
 IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository
{
    /// <summary>
    /// Finds each rule's highest revision with a grouped MAX subquery joined back to the revisions
    /// table, then drops it if that revision belongs to a draft preview. The draft filter runs
    /// after the latest revision is chosen, so a rule whose newest revision is a draft preview is
    /// left out entirely rather than shown at an earlier revision. Higher priority comes first,
    /// with name and then rule id as tie-breakers, so the order is stable.
    /// </summary>
    public ValueTask<IReadOnlyList<SoundResponseRuleRevisionRecord>> GetLatestRuleRevisionsAsync(int limit, CancellationToken cancellationToken = default) =>
        ReadSoundResponseRulesAsync("SELECT r.* FROM sound_response_rule_revisions r JOIN (SELECT rule_id, MAX(revision) revision FROM sound_response_rule_revisions GROUP BY rule_id) latest ON latest.rule_id=r.rule_id AND latest.revision=r.revision WHERE NOT EXISTS (SELECT 1 FROM sound_response_draft_preview_definitions d WHERE d.rule_id=r.rule_id AND d.rule_revision=r.revision) ORDER BY r.priority DESC, r.name, r.rule_id LIMIT $limit;", null, limit, cancellationToken);
    /// <summary>
    /// Returns one rule's revisions from newest to oldest, skipping revisions tied to draft
    /// previews; an unknown id yields an empty list.
    /// </summary>
    public ValueTask<IReadOnlyList<SoundResponseRuleRevisionRecord>> GetRuleRevisionHistoryAsync(Guid ruleId, int limit, CancellationToken cancellationToken = default) =>
        ReadSoundResponseRulesAsync("SELECT r.* FROM sound_response_rule_revisions r WHERE r.rule_id=$id AND NOT EXISTS (SELECT 1 FROM sound_response_draft_preview_definitions d WHERE d.rule_id=r.rule_id AND d.rule_revision=r.revision) ORDER BY r.revision DESC LIMIT $limit;", ToCompactId(ruleId), limit, cancellationToken);
    /// <summary>
    /// Chooses each asset's highest revision the same way as the rule query, but with no draft
    /// filter, and orders the results by when that revision was added, newest first.
    /// </summary>
    public ValueTask<IReadOnlyList<SoundResponseAssetRecord>> GetLatestAssetsAsync(int limit, CancellationToken cancellationToken = default) =>
        ReadSoundResponseAssetsAsync("SELECT a.* FROM sound_response_assets a JOIN (SELECT asset_id, MAX(revision) revision FROM sound_response_assets GROUP BY asset_id) latest ON latest.asset_id=a.asset_id AND latest.revision=a.revision ORDER BY a.added_at_utc_ticks DESC, a.asset_id LIMIT $limit;", null, limit, cancellationToken);
    /// <summary>
    /// Returns every stored revision of a single asset, newest revision first, capped at the limit.
    /// </summary>
    public ValueTask<IReadOnlyList<SoundResponseAssetRecord>> GetAssetRevisionHistoryAsync(Guid assetId, int limit, CancellationToken cancellationToken = default) =>
        ReadSoundResponseAssetsAsync("SELECT * FROM sound_response_assets WHERE asset_id=$id ORDER BY revision DESC LIMIT $limit;", ToCompactId(assetId), limit, cancellationToken);

    public async ValueTask<IReadOnlyList<SoundResponseSuppressedDecisionRecord>> GetRecentSuppressedDecisionsAsync(
        DateTimeOffset sinceUtc,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // Arguments are validated before InitializeAsync, so bad input fails without touching the
        // database.
        SoundResponseRuleRevisionRecord.Utc(sinceUtc, nameof(sinceUtc));
        ValidateReadLimit(limit);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<SoundResponseSuppressedDecisionRecord>();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The NOT EXISTS check against the archive table hides decisions that maintenance has
        // archived, though their rows are still stored. Ordering by operation id after the
        // timestamp keeps the order stable when two decisions share the same tick.
        await using var command = CreateCommand(
            connection,
            null,
            """
            SELECT * FROM sound_response_suppressed_decisions
            WHERE decided_at_utc_ticks >= $since
              AND NOT EXISTS (
                  SELECT 1 FROM sound_response_suppressed_decision_history_archives archives
                  WHERE archives.operation_id = sound_response_suppressed_decisions.operation_id)
            ORDER BY decided_at_utc_ticks DESC, operation_id DESC
            LIMIT $limit;
            """,
            c =>
            {
                // The lower bound is inclusive, so a decision made exactly at sinceUtc is
                // returned.
                Add(c, "$since", SqliteEntityCodec.ToUtcTicks(sinceUtc));
                Add(c, "$limit", limit);
            });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            items.Add(ReadSuppressedDecision(reader));
        return items;
    }

    /// <summary>
    /// Mirrors the suppressed-decision read but keys the archive check and the tie-break on
    /// suppression_id.
    /// </summary>
    public async ValueTask<IReadOnlyList<SoundResponseCandidateSuppressionRecord>> GetRecentCandidateSuppressionsAsync(
        DateTimeOffset sinceUtc,
        int limit,
        CancellationToken cancellationToken = default)
    {
        SoundResponseRuleRevisionRecord.Utc(sinceUtc, nameof(sinceUtc));
        ValidateReadLimit(limit);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<SoundResponseCandidateSuppressionRecord>();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(
            connection,
            null,
            """
            SELECT * FROM sound_response_candidate_suppressions
            WHERE decided_at_utc_ticks >= $since
              AND NOT EXISTS (
                  SELECT 1 FROM sound_response_candidate_suppression_history_archives archives
                  WHERE archives.suppression_id = sound_response_candidate_suppressions.suppression_id)
            ORDER BY decided_at_utc_ticks DESC, suppression_id DESC
            LIMIT $limit;
            """,
            c =>
            {
                Add(c, "$since", SqliteEntityCodec.ToUtcTicks(sinceUtc));
                Add(c, "$limit", limit);
            });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            items.Add(ReadCandidateSuppression(reader));
        return items;
    }

    /// <summary>
    /// Archives expired sound-response history across three tables and shares one record budget,
    /// request.MaximumRecords, among them. All three inserts run in the same write transaction
    /// through ExecuteWriteAsync, so they commit together. Rows are picked oldest first, so
    /// repeated runs with a small budget work forward through the backlog.
    /// </summary>
    public async ValueTask<SoundResponseOperationHistoryMaintenanceResult> ArchiveExpiredOperationHistoryAsync(
        SoundResponseOperationHistoryMaintenanceRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        SoundResponseOperationHistoryMaintenanceResult? result = null;
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // Only the newest revision of the retention settings applies; older revisions are
            // ignored.
            var retentionValue = await ExecuteScalarAsync(
                connection,
                transaction,
                "SELECT retention_days FROM sound_response_operation_history_retention_settings ORDER BY revision DESC LIMIT 1;",
                null,
                token).ConfigureAwait(false);
            var retentionDays = retentionValue is null or DBNull
                ? CurrentSchemaVersion
                : Convert.ToInt32(retentionValue, CultureInfo.InvariantCulture);
            var settings = new SoundResponseOperationHistoryRetentionSettings(retentionDays);
            // The cutoff is measured back from the request's observed time, not from the clock, so
            // a run can be repeated with the same result. For example, with 30 retention days,
            // rows prepared or decided more than 30 days before ObservedAtUtc qualify; the later
            // comparisons use a strict less-than, so a row exactly at the cutoff is kept.
            var cutoffUtc = request.ObservedAtUtc.AddDays(-settings.RetentionDays);
            var cutoffTicks = SqliteEntityCodec.ToUtcTicks(cutoffUtc);
            var observedTicks = SqliteEntityCodec.ToUtcTicks(request.ObservedAtUtc);
            // Only operations whose latest transition, the highest ordinal, is in one of the
            // listed states can be archived. Operations with no transitions at all drop out
            // through the inner join. The LEFT JOIN with IS NULL skips ids that are already
            // archived, and INSERT OR IGNORE also absorbs any duplicate id, so the count returned
            // reflects only newly archived operations.
            var archivedOperations = await ExecuteNonQueryAsync(
                connection,
                transaction,
                """
                INSERT OR IGNORE INTO sound_response_operation_history_archives(operation_id, archived_at_utc_ticks, retention_days)
                SELECT operations.operation_id, $observedAtUtcTicks, $retentionDays
                FROM sound_response_operations AS operations
                INNER JOIN sound_response_operation_transitions AS latest
                    ON latest.operation_id = operations.operation_id
                   AND latest.ordinal = (SELECT MAX(transitions.ordinal) FROM sound_response_operation_transitions AS transitions WHERE transitions.operation_id = operations.operation_id)
                LEFT JOIN sound_response_operation_history_archives AS archives ON archives.operation_id = operations.operation_id
                WHERE archives.operation_id IS NULL
                  AND operations.prepared_at_utc_ticks < $cutoffUtcTicks
                  AND latest.state IN (6, 7, 8, 10)
                ORDER BY operations.prepared_at_utc_ticks, operations.operation_id
                LIMIT $maximumRecords;
                """,
                command =>
                {
                    // Each archive row records the observed time and the retention days in effect,
                    // so later readers can see which policy archived it.
                    Add(command, "$observedAtUtcTicks", observedTicks);
                    Add(command, "$retentionDays", settings.RetentionDays);
                    Add(command, "$cutoffUtcTicks", cutoffTicks);
                    Add(command, "$maximumRecords", request.MaximumRecords);
                },
                token).ConfigureAwait(false);
            // Whatever budget the operations step leaves over passes to the suppressed decisions,
            // and then to candidate suppressions. For example, with MaximumRecords 100, archiving
            // 60 operations leaves 40; if 40 decisions are archived, remaining becomes 0 and the
            // candidate step is skipped.
            var remaining = request.MaximumRecords - archivedOperations;
            var archivedSuppressedDecisions = 0;
            // Suppressed decisions are archived by decision time alone, not by the state of any
            // operation.
            if (remaining > 0)
                archivedSuppressedDecisions = await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    """
                    INSERT OR IGNORE INTO sound_response_suppressed_decision_history_archives(operation_id, archived_at_utc_ticks, retention_days)
                    SELECT decisions.operation_id, $observedAtUtcTicks, $retentionDays
                    FROM sound_response_suppressed_decisions AS decisions
                    LEFT JOIN sound_response_suppressed_decision_history_archives AS archives ON archives.operation_id = decisions.operation_id
                    WHERE archives.operation_id IS NULL
                      AND decisions.decided_at_utc_ticks < $cutoffUtcTicks
                    ORDER BY decisions.decided_at_utc_ticks, decisions.operation_id
                    LIMIT $maximumRecords;
                    """,
                    command =>
                    {
                        Add(command, "$observedAtUtcTicks", observedTicks);
                        Add(command, "$retentionDays", settings.RetentionDays);
                        Add(command, "$cutoffUtcTicks", cutoffTicks);
                        Add(command, "$maximumRecords", remaining);
                    },
                    token).ConfigureAwait(false);
            remaining -= archivedSuppressedDecisions;
            var archivedCandidateSuppressions = 0;
            // The same skip-when-empty check as the previous step, here guarding candidate
            // suppressions with whatever budget is left.
            if (remaining > 0)
                archivedCandidateSuppressions = await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    """
                    INSERT OR IGNORE INTO sound_response_candidate_suppression_history_archives(suppression_id, archived_at_utc_ticks, retention_days)
                    SELECT suppressions.suppression_id, $observedAtUtcTicks, $retentionDays
                    FROM sound_response_candidate_suppressions AS suppressions
                    LEFT JOIN sound_response_candidate_suppression_history_archives AS archives
                      ON archives.suppression_id = suppressions.suppression_id
                    WHERE archives.suppression_id IS NULL
                      AND suppressions.decided_at_utc_ticks < $cutoffUtcTicks
                    ORDER BY suppressions.decided_at_utc_ticks, suppressions.suppression_id
                    LIMIT $maximumRecords;
                    """,
                    command =>
                    {
                        Add(command, "$observedAtUtcTicks", observedTicks);
                        Add(command, "$retentionDays", settings.RetentionDays);
                        Add(command, "$cutoffUtcTicks", cutoffTicks);
                        Add(command, "$maximumRecords", remaining);
                    },
                    token).ConfigureAwait(false);
            // The result is assigned inside the callback, so it is only set if the transaction
            // body ran to this point.
            result = new SoundResponseOperationHistoryMaintenanceResult(
                request.ObservedAtUtc,
                cutoffUtc,
                settings.RetentionDays,
                archivedOperations,
                archivedSuppressedDecisions,
                archivedCandidateSuppressions);
        }, cancellationToken).ConfigureAwait(false);
        // A null result means the write callback never finished, so the method throws instead of
        // reporting zero archived rows.
        return result ?? throw new InvalidOperationException("Sound-response history maintenance did not produce a result.");
    }

    /// <summary>
    /// Returns recent, unarchived operations, each paired with the state of its latest transition.
    /// The lower time bound is inclusive.
    /// </summary>
    public async ValueTask<IReadOnlyList<SoundResponseOperationSummary>> GetRecentOperationsAsync(
        DateTimeOffset sinceUtc,
        int limit,
        CancellationToken cancellationToken = default)
    {
        SoundResponseRuleRevisionRecord.Utc(sinceUtc, nameof(sinceUtc));
        ValidateReadLimit(limit);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<SoundResponseOperationSummary>();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The correlated MAX(ordinal) subquery keeps one transition row per operation. The left
        // join to the draft-preview definitions only marks the operation's kind and does not
        // filter anything out.
        await using var command = CreateCommand(
            connection,
            null,
            """
            SELECT o.*, t.state, d.operation_id AS draft_preview_operation_id
            FROM sound_response_operations o
            JOIN sound_response_operation_transitions t ON t.operation_id=o.operation_id
            LEFT JOIN sound_response_draft_preview_definitions d ON d.operation_id=o.operation_id
            WHERE o.prepared_at_utc_ticks >= $since
              AND t.ordinal=(SELECT MAX(x.ordinal) FROM sound_response_operation_transitions x WHERE x.operation_id=o.operation_id)
              AND NOT EXISTS (SELECT 1 FROM sound_response_operation_history_archives archives WHERE archives.operation_id=o.operation_id)
            ORDER BY o.prepared_at_utc_ticks DESC, o.operation_id DESC LIMIT $limit;
            """,
            c =>
            {
                Add(c, "$since", SqliteEntityCodec.ToUtcTicks(sinceUtc));
                Add(c, "$limit", limit);
            });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var triggerPath = ReadInt32(reader, "trigger_path");
            var candidateIdText = ReadRequiredString(reader, "trigger_candidate_id");
            // Any matching draft-preview definition labels the operation "draft-preview"; all
            // other operations are labelled "runtime".
            var operationKind = ReadNullableString(reader, "draft_preview_operation_id") is not null
                ? "draft-preview" : "runtime";
            items.Add(new(
                ReadGuid(reader, "operation_id"),
                ReadGuid(reader, "root_decision_id"),
                ReadGuid(reader, "rule_id"),
                ReadInt32(reader, "rule_revision"),
                candidateIdText,
                ReadEnum<SoundResponsePersistedOperationState>(reader, "state"),
                SqliteEntityCodec.FromUtcTicks(ReadInt64(reader, "prepared_at_utc_ticks")),
                ReadRequiredString(reader, "requested_output_endpoint"),
                ReadNullableString(reader, "resolved_output_endpoint"),
                ReadNullableString(reader, "asset_id") is { } assetId ? Guid.ParseExact(assetId, "N") : null,
                ReadNullableInt32(reader, "asset_revision"),
                ReadNullableString(reader, "asset_sha256"),
                ReadRequiredString(reader, "requested_application_volume"),
                ReadEnum<SoundResponsePersistedMonitoringPolicy>(reader, "monitoring_policy"),
                triggerPath,
                operationKind));
        }
        return items;
    }

    /// <summary>
    /// Lists one operation's output routes in route order, with the acceptance and terminal outcome
    /// of each render leg where they exist. An archived operation returns an empty list, as does an
    /// unknown one.
    /// </summary>
    public async ValueTask<IReadOnlyList<SoundResponseOutputRouteHistoryRecord>> GetOutputRouteHistoryAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        SoundResponseRuleRevisionRecord.RequireId(operationId, nameof(operationId));
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<SoundResponseOutputRouteHistoryRecord>();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Both joins are LEFT joins, so a route that was never accepted or has not finished still
        // appears, with its acceptance or terminal columns null.
        await using var command = CreateCommand(
            connection,
            null,
            """
            SELECT routes.render_leg_id, routes.route_ordinal, routes.requested_output_endpoint,
                   routes.resolved_output_endpoint,
                   routes.resolved_endpoint_configuration_fingerprint,
                   accepted.accepted_at_utc_ticks,
                   terminal.terminal_kind, terminal.occurred_at_utc_ticks,
                   terminal.detail AS terminal_detail
            FROM sound_response_output_routes AS routes
            LEFT JOIN sound_response_output_route_acceptances AS accepted
              ON accepted.operation_id = routes.operation_id
             AND accepted.render_leg_id = routes.render_leg_id
            LEFT JOIN sound_response_output_route_terminals AS terminal
              ON terminal.operation_id = routes.operation_id
             AND terminal.render_leg_id = routes.render_leg_id
            WHERE routes.operation_id = $operationId
              AND NOT EXISTS (
                  SELECT 1
                  FROM sound_response_operation_history_archives AS archives
                  WHERE archives.operation_id = routes.operation_id)
            ORDER BY routes.route_ordinal;
            """,
            configure: command => Add(command, "$operationId", ToCompactId(operationId)));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Nullable columns are read as nullable values first, and the record gets a timestamp
            // or kind only when a value is present.
            var acceptedTicks = ReadNullableInt64(reader, "accepted_at_utc_ticks");
            var terminalKind = ReadNullableInt32(reader, "terminal_kind");
            var terminalTicks = ReadNullableInt64(reader, "occurred_at_utc_ticks");
            items.Add(new SoundResponseOutputRouteHistoryRecord(
                operationId,
                ReadGuid(reader, "render_leg_id"),
                ReadInt32(reader, "route_ordinal"),
                ReadRequiredString(reader, "requested_output_endpoint"),
                ReadNullableString(reader, "resolved_output_endpoint"),
                ReadNullableString(reader, "resolved_endpoint_configuration_fingerprint"),
                acceptedTicks is { } acceptedUtcTicks
                    ? SqliteEntityCodec.FromUtcTicks(acceptedUtcTicks)
                    : null,
                terminalKind is { } kind
                    ? (SoundResponseOutputRouteTerminalKind)kind
                    : null,
                terminalTicks is { } occurredAtUtcTicks
                    ? SqliteEntityCodec.FromUtcTicks(occurredAtUtcTicks)
                    : null,
                ReadNullableString(reader, "terminal_detail")));
        }
        return items;
    }

    /// <summary>
    /// Checks the identity fields of a state transition before it is written. Ordinal and monotonic
    /// may be zero but not negative, the three ids must pass RequireId, the timestamp must pass the
    /// same UTC check as the reads, and actor must pass Require.
    /// </summary>
    static void ValidateTransitionIdentity(Guid operationId, int ordinal, DateTimeOffset utc, long monotonic, Guid epoch, Guid auditId, string actor)
    {
        SoundResponseRuleRevisionRecord.RequireId(operationId, nameof(operationId));
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);
        ArgumentOutOfRangeException.ThrowIfNegative(monotonic);
        SoundResponseRuleRevisionRecord.Utc(utc, nameof(utc));
        SoundResponseRuleRevisionRecord.RequireId(epoch, nameof(epoch));
        SoundResponseRuleRevisionRecord.RequireId(auditId, nameof(auditId));
        SoundResponseRuleRevisionRecord.Require(actor, nameof(actor));
    }
}
