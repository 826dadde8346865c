/*
 * Persists sound-response operation facts to SQLite: crash recovery of unfinished operations,
 * render acceptance, output-route acceptance and termination, plain state transitions, and stops.
 * Most public methods validate their input first, then call InitializeAsync, then run every
 * statement inside one ExecuteWriteAsync callback, so the transition, fact and audit rows of one
 * call share a single connection and transaction. The fact writers share one replay rule. They use
 * INSERT OR IGNORE, and when no row is inserted they read the stored row back and compare each
 * field. An identical replay passes, and any difference throws InvalidOperationException.
 * Transitions are keyed by operation id and ordinal and always go through
 * AppendSoundResponseTransitionAsync.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository
{
    /// <summary>
    /// Closes out every operation whose latest transition is in state 2, 3, 4 or 5 and that has no
    /// recovery record yet. All of this happens in one write transaction. The method returns one
    /// SoundResponseRecoveryRecord per row found, in operation-id order, and an empty list when
    /// nothing qualifies.
    /// </summary>
    public async ValueTask<IReadOnlyList<SoundResponseRecoveryRecord>> RecoverIncompleteOperationsAsync(
        SoundResponseRecoveryRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request is checked before the store is initialized or opened, so an invalid request
        // touches nothing.
        request.Validate();

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The callback fills this list, and the method returns it only after ExecuteWriteAsync has
        // finished.
        var recovered = new List<SoundResponseRecoveryRecord>();
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // The MAX(ordinal) subquery keeps only each operation's newest transition, so older
            // states are ignored. The NOT EXISTS test on recovery records makes repeated calls
            // skip operations that were already recovered. The inner join on contamination
            // intervals drops operations that have no interval and yields one row per interval
            // when an operation has several.
            await using var command = CreateCommand(
                connection,
                transaction,
                """
                SELECT o.operation_id, i.interval_id
                FROM sound_response_operations o
                JOIN sound_response_contamination_intervals i ON i.operation_id = o.operation_id
                JOIN sound_response_operation_transitions t ON t.operation_id = o.operation_id
                WHERE t.ordinal = (SELECT MAX(last_t.ordinal) FROM sound_response_operation_transitions last_t WHERE last_t.operation_id = o.operation_id)
                  AND t.state IN (2, 3, 4, 5)
                  AND NOT EXISTS (SELECT 1 FROM sound_response_recovery_records r WHERE r.operation_id = o.operation_id)
                ORDER BY o.operation_id;
                """);
            // The candidate rows are copied into memory so the reader is disposed before the
            // inserts below run on the same connection and transaction.
            var open = new List<(Guid OperationId, Guid IntervalId)>();
            await using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(token).ConfigureAwait(false))
                {
                    open.Add((ReadGuid(reader, "operation_id"), ReadGuid(reader, "interval_id")));
                }
            }

            foreach (var opened in open)
            {
                var operationId = opened.OperationId;
                var intervalId = opened.IntervalId;
                // The next ordinal is one past the highest stored one, and zero when none exists.
                // For example, stored ordinals 0 to 3 give MAX = 3, so the new ordinal is 4. With
                // no rows, COALESCE turns NULL into -1, which gives 0.
                var nextOrdinal = Convert.ToInt32(await ExecuteScalarAsync(
                    connection,
                    transaction,
                    "SELECT COALESCE(MAX(ordinal), -1) + 1 FROM sound_response_operation_transitions WHERE operation_id = $operationId;",
                    configure => Add(configure, "$operationId", ToCompactId(operationId)),
                    token).ConfigureAwait(false), CultureInfo.InvariantCulture);

                // The reconstructed terminal transition has no monotonic time or epoch, because
                // only the request's wall-clock time is known. The recovery reason becomes its
                // detail.
                await AppendSoundResponseTransitionAsync(
                    connection,
                    transaction,
                    operationId,
                    nextOrdinal,
                    SoundResponsePersistedOperationState.TerminalReconstructed,
                    request.RecoveredAtUtc,
                    occurredAtMonotonicTicks: null,
                    monotonicEpochId: null,
                    request.RecoveryReason,
                    token).ConfigureAwait(false);

                // The NOT EXISTS guard leaves an interval that already has a closure untouched.
                // Only an open interval is closed at the recovery time, with NULL monotonic
                // fields, Requested boundary confidence and Unknown collision state.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    """
                    INSERT INTO sound_response_contamination_interval_closures (
                        interval_id, ended_at_utc_ticks, ended_at_monotonic_ticks, monotonic_epoch_id, boundary_confidence, collision_state)
                    SELECT $intervalId, $endedAtUtcTicks, NULL, NULL, $boundaryConfidence, $collisionState
                    WHERE NOT EXISTS (
                        SELECT 1 FROM sound_response_contamination_interval_closures WHERE interval_id = $intervalId);
                    """,
                    command =>
                    {
                        Add(command, "$intervalId", ToCompactId(intervalId));
                        Add(command, "$endedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(request.RecoveredAtUtc));
                        Add(command, "$boundaryConfidence", (int)SoundResponsePersistedBoundaryConfidence.Requested);
                        Add(command, "$collisionState", (int)SoundResponsePersistedCollisionState.Unknown);
                    },
                    token).ConfigureAwait(false);

                // Once this row exists, the selection query above no longer returns the operation,
                // so a later recovery run will not recover it again.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    """
                    INSERT INTO sound_response_recovery_records (operation_id, recovered_at_utc_ticks, recovery_monotonic_epoch_id, recovery_reason, recovered_state, interval_id)
                    VALUES ($operationId, $recoveredAtUtcTicks, $epochId, $reason, $state, $intervalId);
                    """,
                    command =>
                    {
                        Add(command, "$operationId", ToCompactId(operationId));
                        Add(command, "$recoveredAtUtcTicks", SqliteEntityCodec.ToUtcTicks(request.RecoveredAtUtc));
                        Add(command, "$epochId", ToCompactId(request.RecoveryMonotonicEpochId));
                        Add(command, "$reason", request.RecoveryReason);
                        Add(command, "$state", (int)SoundResponsePersistedOperationState.TerminalReconstructed);
                        Add(command, "$intervalId", ToCompactId(intervalId));
                    },
                    token).ConfigureAwait(false);

                // The audit entry gets a fresh id, a zero monotonic timestamp and the fixed actor
                // "system", since recovery has no caller-supplied audit identity.
                await AppendAuditWithinTransactionAsync(
                    connection,
                    transaction,
                    new AuditEntry(new AuditEntryId(Guid.NewGuid()), request.RecoveredAtUtc, MonotonicTimestamp.Zero, AuditAction.SoundResponseRecovered, "SoundResponseOperation", ToCompactId(operationId), request.RecoveryReason, "system"),
                    token).ConfigureAwait(false);
                // The result record uses the same state, interval and times that were just written
                // to the recovery row.
                recovered.Add(new SoundResponseRecoveryRecord(operationId, SoundResponsePersistedOperationState.TerminalReconstructed, intervalId, request.RecoveredAtUtc, request.RecoveryMonotonicEpochId));
                // Redaction runs last for each operation, after its transition, closure, recovery
                // record and audit are written in the same transaction.
                await RedactTerminalSoundResponseOperationWithinTransactionAsync(connection, transaction, operationId, token)
                    .ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
        return recovered;
    }

    /// <summary>
    /// Records that rendering of an operation was accepted. On the first call it stores the render
    /// details, may bump the daily response count, appends a Rendering transition and writes an
    /// audit entry. A replay with the same details passes without counting again, and a replay with
    /// different details throws.
    /// </summary>
    public async ValueTask AppendRenderAcceptedAsync(
        SoundResponseRenderAcceptedRecord record,
        CancellationToken cancellationToken = default)
    {
        // Checks the shared transition identity fields, requires a resolved output endpoint, and
        // requires a generation of zero or more.
        ValidateTransitionIdentity(record.OperationId, record.Ordinal, record.AcceptedAtUtc, record.AcceptedAtMonotonicTicks, record.MonotonicEpochId, record.AuditId, record.Actor);
        SoundResponseRuleRevisionRecord.Require(record.ResolvedOutputEndpoint, nameof(record.ResolvedOutputEndpoint));
        if (record.EndpointSelectionGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(record));
        }
        // The counting date comes from the host's local time zone at call time, formatted
        // yyyy-MM-dd. For example, under UTC+2 an acceptance at 23:30 UTC falls on the next local
        // day. The zone id is stored with the date, so counts are kept per date and zone pair.
        var localTimeZone = TimeZoneInfo.Local;
        var acceptedLocalDate = DateOnly.FromDateTime(
                TimeZoneInfo.ConvertTime(record.AcceptedAtUtc, localTimeZone).DateTime)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            // Zero changed rows means the insert was ignored because details already exist, so the
            // stored row must match this record exactly.
            if (await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    """
                    INSERT OR IGNORE INTO sound_response_operation_render_details(operation_id, resolved_output_endpoint, endpoint_selection_generation, fallback_reason, render_accepted_at_utc_ticks, render_accepted_at_monotonic_ticks, monotonic_epoch_id)
                    VALUES ($operationId, $endpoint, $generation, $fallback, $utc, $monotonic, $epoch);
                    """,
                    command =>
                    {
                        Add(command, "$operationId", ToCompactId(record.OperationId));
                        Add(command, "$endpoint", record.ResolvedOutputEndpoint);
                        Add(command, "$generation", record.EndpointSelectionGeneration);
                        Add(command, "$fallback", record.FallbackReason);
                        Add(command, "$utc", SqliteEntityCodec.ToUtcTicks(record.AcceptedAtUtc));
                        Add(command, "$monotonic", record.AcceptedAtMonotonicTicks);
                        Add(command, "$epoch", ToCompactId(record.MonotonicEpochId));
                    },
                    token).ConfigureAwait(false) == 0)
            {
                await using var existing = CreateCommand(
                    connection,
                    transaction,
                    """
                    SELECT resolved_output_endpoint,endpoint_selection_generation,fallback_reason,render_accepted_at_utc_ticks,render_accepted_at_monotonic_ticks,monotonic_epoch_id FROM sound_response_operation_render_details WHERE operation_id=$id;
                    """,
                    command => Add(command, "$id", ToCompactId(record.OperationId)));
                await using var reader = await existing.ExecuteReaderAsync(token).ConfigureAwait(false);
                // A missing row or any differing field throws. Strings are compared ordinally and
                // the UTC time is compared in ticks, so only an exact replay is accepted.
                if (!await reader.ReadAsync(token).ConfigureAwait(false) ||
                    !string.Equals(ReadRequiredString(reader, "resolved_output_endpoint"), record.ResolvedOutputEndpoint, StringComparison.Ordinal) ||
                    ReadInt64(reader, "endpoint_selection_generation") != record.EndpointSelectionGeneration ||
                    !string.Equals(ReadNullableString(reader, "fallback_reason"), record.FallbackReason, StringComparison.Ordinal) ||
                    ReadInt64(reader, "render_accepted_at_utc_ticks") != SqliteEntityCodec.ToUtcTicks(record.AcceptedAtUtc) ||
                    ReadInt64(reader, "render_accepted_at_monotonic_ticks") != record.AcceptedAtMonotonicTicks ||
                    !string.Equals(ReadRequiredString(reader, "monotonic_epoch_id"), ToCompactId(record.MonotonicEpochId), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("A render-accepted fact is already bound to a different payload.");
                }
            }
            else
            {
                // The count changes only on a first insert, so replays never double-count. A row
                // counts only when the operation exists, its trigger path is not ManualTest, and
                // it has no draft preview definition. The upsert starts a new date and zone at 1
                // and otherwise adds 1, so a second counted render that day gives 2.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    """
                    INSERT INTO sound_response_daily_counts(local_date, windows_timezone_id, response_count)
                    SELECT $localDate, $timeZone, 1
                    WHERE EXISTS (
                        SELECT 1
                        FROM sound_response_operations AS operations
                        WHERE operations.operation_id = $operationId
                          AND operations.trigger_path <> $manualTest
                          AND NOT EXISTS (
                              SELECT 1
                              FROM sound_response_draft_preview_definitions AS previews
                              WHERE previews.operation_id = operations.operation_id))
                    ON CONFLICT(local_date, windows_timezone_id) DO UPDATE
                    SET response_count = response_count + 1;
                    """,
                    command =>
                    {
                        Add(command, "$localDate", acceptedLocalDate);
                        Add(command, "$timeZone", localTimeZone.Id);
                        Add(command, "$operationId", ToCompactId(record.OperationId));
                        Add(command, "$manualTest", (int)SoundResponseTriggerPath.ManualTest);
                    },
                    token).ConfigureAwait(false);
            }

            // The Rendering transition and the audit below run on both the first-insert and the
            // replay path, at the ordinal the caller supplied.
            await AppendSoundResponseTransitionAsync(
                connection,
                transaction,
                record.OperationId,
                record.Ordinal,
                SoundResponsePersistedOperationState.Rendering,
                record.AcceptedAtUtc,
                record.AcceptedAtMonotonicTicks,
                ToCompactId(record.MonotonicEpochId),
                "RenderAccepted",
                token).ConfigureAwait(false);
            // CreateSoundResponseAudit builds the entry from the caller's audit id, times and
            // actor, records it as SoundResponseStarted with detail "RenderAccepted", and passes
            // the "sound-response:render:" prefix.
            await AppendAuditWithinTransactionAsync(
                connection,
                transaction,
                CreateSoundResponseAudit(
                    record.AuditId,
                    record.AcceptedAtUtc,
                    record.AcceptedAtMonotonicTicks,
                    record.MonotonicEpochId,
                    AuditAction.SoundResponseStarted,
                    record.OperationId,
                    "RenderAccepted",
                    record.Actor,
                    "sound-response:render:"),
                token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records that one render leg of an operation was accepted on its output route. The endpoint
    /// must equal the one already frozen for that leg in sound_response_output_routes. The
    /// acceptance itself follows the insert-or-compare replay rule.
    /// </summary>
    public async ValueTask AppendOutputRouteAcceptedAsync(SoundResponseOutputRouteAcceptedRecord record,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        record.Validate();
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            var operationId = ToCompactId(record.OperationId);
            var renderLegId = ToCompactId(record.RenderLegId);
            // The frozen endpoint is read by operation id and render leg id, and the result is
            // converted to a string before the comparison.
            var frozen = System.Convert.ToString(await ExecuteScalarAsync(
                connection, transaction,
                """
                SELECT resolved_output_endpoint
                FROM sound_response_output_routes
                WHERE operation_id = $operationId AND render_leg_id = $renderLegId;
                """,
                command =>
                {
                    Add(command, "$operationId", operationId);
                    Add(command, "$renderLegId", renderLegId);
                }, token).ConfigureAwait(false), CultureInfo.InvariantCulture);
            // Ordinal comparison, so an endpoint that differs only in case still fails the check.
            if (!string.Equals(frozen, record.ResolvedOutputEndpoint, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("A route acceptance must match its frozen resolved endpoint.");
            }
            // The audit entry is written before the acceptance row. Its subject is the render leg,
            // its detail carries the endpoint, and its final string combines the operation and
            // render leg ids.
            await AppendAuditWithinTransactionAsync(connection, transaction, new AuditEntry(
                new AuditEntryId(record.AuditId), record.AcceptedAtUtc, SqliteEntityCodec.FromMonotonicTicks(record.AcceptedAtMonotonicTicks),
                new MonotonicEpochId(record.MonotonicEpochId), AuditAction.SoundResponseStarted, "SoundResponseOutputRoute",
                renderLegId, $"RenderAccepted:{record.ResolvedOutputEndpoint}", record.Actor, $"sound-response:route-render:{operationId}:{renderLegId}"),
                token).ConfigureAwait(false);
            // When the insert is ignored, the stored acceptance for this operation and leg is read
            // back and checked.
            if (await ExecuteNonQueryAsync(connection, transaction,
                """
                INSERT OR IGNORE INTO sound_response_output_route_acceptances (
                    operation_id, render_leg_id, resolved_output_endpoint, accepted_at_utc_ticks,
                    accepted_at_monotonic_ticks, monotonic_epoch_id, audit_id, actor)
                VALUES ($operationId, $renderLegId, $endpoint, $utc, $monotonic, $epoch, $auditId, $actor);
                """,
                command =>
                {
                    Add(command, "$operationId", operationId); Add(command, "$renderLegId", renderLegId);
                    Add(command, "$endpoint", record.ResolvedOutputEndpoint); Add(command, "$utc", SqliteEntityCodec.ToUtcTicks(record.AcceptedAtUtc));
                    Add(command, "$monotonic", record.AcceptedAtMonotonicTicks); Add(command, "$epoch", ToCompactId(record.MonotonicEpochId));
                    Add(command, "$auditId", ToCompactId(record.AuditId)); Add(command, "$actor", record.Actor);
                }, token).ConfigureAwait(false) == 0)
            {
                await using var existing = CreateCommand(connection, transaction,
                    """
                    SELECT resolved_output_endpoint, accepted_at_utc_ticks,
                           accepted_at_monotonic_ticks, monotonic_epoch_id, audit_id, actor
                    FROM sound_response_output_route_acceptances
                    WHERE operation_id = $operationId AND render_leg_id = $renderLegId;
                    """,
                    command => { Add(command, "$operationId", operationId); Add(command, "$renderLegId", renderLegId); });
                await using var reader = await existing.ExecuteReaderAsync(token).ConfigureAwait(false);
                // All six stored fields must equal the record, including the audit id and actor,
                // so a replay under a different audit identity is rejected.
                if (!await reader.ReadAsync(token).ConfigureAwait(false) ||
                    !string.Equals(ReadRequiredString(reader, "resolved_output_endpoint"), record.ResolvedOutputEndpoint, StringComparison.Ordinal) ||
                    ReadInt64(reader, "accepted_at_utc_ticks") != SqliteEntityCodec.ToUtcTicks(record.AcceptedAtUtc) ||
                    ReadInt64(reader, "accepted_at_monotonic_ticks") != record.AcceptedAtMonotonicTicks ||
                    !string.Equals(ReadRequiredString(reader, "monotonic_epoch_id"), ToCompactId(record.MonotonicEpochId), StringComparison.Ordinal) ||
                    !string.Equals(ReadRequiredString(reader, "audit_id"), ToCompactId(record.AuditId), StringComparison.Ordinal) ||
                    !string.Equals(ReadRequiredString(reader, "actor"), record.Actor, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("An output-route acceptance is already bound to a different payload.");
                }
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records how one render leg's output route ended. The method writes an audit entry first and
    /// then stores the terminal row, using the same insert-or-compare replay rule as the route
    /// acceptance.
    /// </summary>
    public async ValueTask AppendOutputRouteTerminalAsync(SoundResponseOutputRouteTerminalRecord record,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        record.Validate();
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            var operationId = ToCompactId(record.OperationId);
            var renderLegId = ToCompactId(record.RenderLegId);
            // Only the Failed kind maps to SoundResponseFailed, and every other kind is audited as
            // SoundResponseStopped.
            var action = record.Kind == SoundResponseOutputRouteTerminalKind.Failed
                ? AuditAction.SoundResponseFailed : AuditAction.SoundResponseStopped;
            // The record's detail doubles as the audit text. The subject is the render leg, and
            // the final string combines the operation and leg ids.
            await AppendAuditWithinTransactionAsync(connection, transaction, new AuditEntry(
                new AuditEntryId(record.AuditId), record.OccurredAtUtc, SqliteEntityCodec.FromMonotonicTicks(record.OccurredAtMonotonicTicks),
                new MonotonicEpochId(record.MonotonicEpochId), action, "SoundResponseOutputRoute", renderLegId, record.Detail, record.Actor,
                $"sound-response:route-terminal:{operationId}:{renderLegId}"), token).ConfigureAwait(false);
            // Kind and stop reason are stored as integers. The key for duplicate detection is
            // operation id plus render leg id.
            if (await ExecuteNonQueryAsync(connection, transaction,
                """
                INSERT OR IGNORE INTO sound_response_output_route_terminals (
                    operation_id, render_leg_id, terminal_kind, stop_reason, detail,
                    occurred_at_utc_ticks, occurred_at_monotonic_ticks, monotonic_epoch_id,
                    audit_id, actor)
                VALUES (
                    $operationId, $renderLegId, $kind, $stopReason, $detail,
                    $utc, $monotonic, $epoch, $auditId, $actor);
                """,
                command =>
                {
                    Add(command, "$operationId", operationId); Add(command, "$renderLegId", renderLegId);
                    Add(command, "$kind", (int)record.Kind); Add(command, "$stopReason", record.StopReason);
                    Add(command, "$detail", record.Detail); Add(command, "$utc", SqliteEntityCodec.ToUtcTicks(record.OccurredAtUtc));
                    Add(command, "$monotonic", record.OccurredAtMonotonicTicks); Add(command, "$epoch", ToCompactId(record.MonotonicEpochId));
                    Add(command, "$auditId", ToCompactId(record.AuditId)); Add(command, "$actor", record.Actor);
                }, token).ConfigureAwait(false) == 0)
            {
                await using var existing = CreateCommand(connection, transaction,
                    """
                    SELECT terminal_kind, stop_reason, detail, occurred_at_utc_ticks,
                           occurred_at_monotonic_ticks, monotonic_epoch_id, audit_id, actor
                    FROM sound_response_output_route_terminals
                    WHERE operation_id = $operationId AND render_leg_id = $renderLegId;
                    """,
                    command => { Add(command, "$operationId", operationId); Add(command, "$renderLegId", renderLegId); });
                await using var reader = await existing.ExecuteReaderAsync(token).ConfigureAwait(false);
                // Every field is compared, including the integer kind and stop reason. A missing
                // row or any difference throws.
                if (!await reader.ReadAsync(token).ConfigureAwait(false) ||
                    ReadInt32(reader, "terminal_kind") != (int)record.Kind || ReadInt32(reader, "stop_reason") != record.StopReason ||
                    !string.Equals(ReadRequiredString(reader, "detail"), record.Detail, StringComparison.Ordinal) ||
                    ReadInt64(reader, "occurred_at_utc_ticks") != SqliteEntityCodec.ToUtcTicks(record.OccurredAtUtc) ||
                    ReadInt64(reader, "occurred_at_monotonic_ticks") != record.OccurredAtMonotonicTicks ||
                    !string.Equals(ReadRequiredString(reader, "monotonic_epoch_id"), ToCompactId(record.MonotonicEpochId), StringComparison.Ordinal) ||
                    !string.Equals(ReadRequiredString(reader, "audit_id"), ToCompactId(record.AuditId), StringComparison.Ordinal) ||
                    !string.Equals(ReadRequiredString(reader, "actor"), record.Actor, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("An output-route terminal is already bound to a different payload.");
                }
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends a generic state transition for the states that have no dedicated fact method. Only
    /// the transition row is written, and it goes into a single write transaction.
    /// </summary>
    public async ValueTask AppendTransitionAsync(SoundResponseTransitionRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        ValidateTransitionIdentity(record.OperationId, record.Ordinal, record.OccurredAtUtc, record.OccurredAtMonotonicTicks, record.MonotonicEpochId, record.AuditId, record.Actor);
        // Enum.IsDefined rejects out-of-range casts. The named states are refused because other
        // methods here or the recovery path write them.
        if (!Enum.IsDefined(record.State) || record.State is
            SoundResponsePersistedOperationState.Prepared or SoundResponsePersistedOperationState.Rendering or
            SoundResponsePersistedOperationState.Completed or SoundResponsePersistedOperationState.Failed or
            SoundResponsePersistedOperationState.TerminalReconstructed)
        {
            throw new ArgumentOutOfRangeException(nameof(record), "This state has a dedicated durable fact or is reserved for preparation/recovery.");
        }
        // Only Suppressed and StopRequested require a non-blank detail (the reason). Other allowed
        // states may pass a null or blank detail.
        if (record.State is SoundResponsePersistedOperationState.Suppressed or
            SoundResponsePersistedOperationState.StopRequested &&
            string.IsNullOrWhiteSpace(record.Detail))
        {
            throw new ArgumentException("A state-changing response transition needs an explicit detail.", nameof(record));
        }
        // InitializeAsync runs only after every argument check, so a rejected record never opens
        // the store.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync((connection, transaction, token) => AppendSoundResponseTransitionAsync(
            connection,
            transaction,
            record.OperationId,
            record.Ordinal,
            record.State,
            record.OccurredAtUtc,
            record.OccurredAtMonotonicTicks,
            ToCompactId(record.MonotonicEpochId),
            record.Detail,
            token), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a stop by delegating to the shared terminal helper. The helper persists it as the
    /// Completed state with a SoundResponseStopped audit, and its Task is wrapped in a ValueTask
    /// without an extra async state machine.
    /// </summary>
    public ValueTask AppendStoppedAsync(
        SoundResponseTerminalRecord record,
        CancellationToken cancellationToken = default)
        => new(RecordSoundResponseTerminalStateAsync(
            record,
            SoundResponsePersistedOperationState.Completed,
            AuditAction.SoundResponseStopped,
            cancellationToken));
}
