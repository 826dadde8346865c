/*
 * Appends a sound-response operation's state transitions inside a caller-supplied SQLite
 * transaction and enforces the rules of their sequence. The record-based entry point may skip a
 * Rejected transition for an operation already marked removed. Otherwise it delegates to the
 * low-level append, then writes an optional audit entry, and finally redacts the operation when it
 * was Rejected. The low-level append is idempotent per ordinal: replaying an identical row is a
 * no-op, and a differing payload is an error. A new row must extend the sequence by exactly one
 * and keep its clocks and state edges legal.
 */
using Microsoft.Data.Sqlite;
using ValdeNo.Application.SoundResponse.Persistence;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository
{
    /// <summary>
    /// Appends one transition row after checking it against the stored history. All reads and the
    /// insert share the given transaction, so the checks and the write see the same data. The
    /// optional stopReason defaults to null, and the record-based caller below never supplies it.
    /// </summary>
    private static async Task AppendSoundResponseTransitionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid operationId,
        int ordinal,
        SoundResponsePersistedOperationState state,
        DateTimeOffset occurredAtUtc,
        long? occurredAtMonotonicTicks,
        string? monotonicEpochId,
        string? detail,
        CancellationToken cancellationToken,
        int? stopReason = null)
    {
        // Rejects enum values outside the declared states before anything is read or stored.
        if (!Enum.IsDefined(state))
        {
            throw new ArgumentOutOfRangeException(nameof(state));
        }

        // Looks up any row already stored at this operation and ordinal so a retried append can be
        // recognised.
        await using var read = CreateCommand(
            connection,
            transaction,
            """
            SELECT state,occurred_at_utc_ticks,occurred_at_monotonic_ticks,monotonic_epoch_id,stop_reason,detail FROM sound_response_operation_transitions WHERE operation_id=$operationId AND ordinal=$ordinal;
            """,
            command =>
            {
                Add(command, "$operationId", ToCompactId(operationId));
                Add(command, "$ordinal", ordinal);
            });
        // The conflict is only captured here and thrown after the reader is disposed, so no open
        // reader is left when the exception propagates.
        Exception? sameOrdinalConflict = null;
        var sameOrdinalRecorded = false;
        await using (var row = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            if (await row.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Every stored column must match exactly, with nulls compared as values and
                // strings compared ordinally. A row that differs only in detail still counts as a
                // conflict.
                if (ReadInt32(row, "state") != (int)state
                    || ReadInt64(row, "occurred_at_utc_ticks") != SqliteEntityCodec.ToUtcTicks(occurredAtUtc)
                    || ReadNullableInt64(row, "occurred_at_monotonic_ticks") != occurredAtMonotonicTicks
                    || !string.Equals(
                        ReadNullableString(row, "monotonic_epoch_id"),
                        monotonicEpochId,
                        StringComparison.Ordinal)
                    || ReadNullableInt32(row, "stop_reason") != stopReason
                    || !string.Equals(ReadNullableString(row, "detail"), detail, StringComparison.Ordinal))
                {
                    sameOrdinalConflict = new InvalidOperationException(
                        "A sound-response transition ordinal is already bound to a different payload.");
                }
                else
                {
                    // An identical row means this transition was already appended, so the call
                    // ends without inserting or validating the sequence again.
                    sameOrdinalRecorded = true;
                }
            }
        }
        if (sameOrdinalConflict is not null)
        {
            throw sameOrdinalConflict;
        }

        if (sameOrdinalRecorded)
        {
            return;
        }

        // Fetches only the highest-ordinal transition, because each new row is validated against
        // its immediate predecessor.
        await using var previous = CreateCommand(
            connection,
            transaction,
            """
            SELECT ordinal,state,occurred_at_utc_ticks,occurred_at_monotonic_ticks,monotonic_epoch_id FROM sound_response_operation_transitions WHERE operation_id=$operationId ORDER BY ordinal DESC LIMIT 1;
            """,
            command => Add(command, "$operationId", ToCompactId(operationId)));
        await using (var previousRow = await previous.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            Exception? sequenceConflict = null;
            if (!await previousRow.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // An operation with no history may only start with ordinal 0 and the Created
                // state.
                if (ordinal != 0 || state != SoundResponsePersistedOperationState.Created)
                {
                    sequenceConflict = new InvalidOperationException(
                        "A sound-response operation must begin with ordinal zero Created.");
                }
            }
            else
            {
                var previousOrdinal = ReadInt32(previousRow, "ordinal");
                var previousState = (SoundResponsePersistedOperationState)ReadInt32(previousRow, "state");
                // Gaps and rewinds are refused. For example, after ordinal 3 only ordinal 4 is
                // accepted.
                if (ordinal != previousOrdinal + 1)
                {
                    sequenceConflict = new InvalidOperationException(
                        "Sound-response transition ordinals must be contiguous.");
                }
                else if (state != SoundResponsePersistedOperationState.TimedOut
                         || occurredAtMonotonicTicks.HasValue
                         || monotonicEpochId is not null)
                {
                    // The epoch must equal the predecessor's stored epoch. A predecessor with a
                    // null epoch therefore fails this test whenever a non-null epoch is given.
                    var sameEpoch = occurredAtMonotonicTicks.HasValue
                        && monotonicEpochId is not null
                        && string.Equals(
                            ReadNullableString(previousRow, "monotonic_epoch_id"),
                            monotonicEpochId,
                            StringComparison.Ordinal);
                    // The tick comparison is lifted over nullable values, so a predecessor with
                    // null ticks never triggers it. Example: previous ticks 500 with new ticks 499
                    // in the same epoch is a conflict, while 500 after 500 is accepted.
                    if (!sameEpoch
                        || occurredAtMonotonicTicks < ReadNullableInt64(previousRow, "occurred_at_monotonic_ticks"))
                    {
                        sequenceConflict = new InvalidOperationException(
                            "Sound-response transitions must remain in one monotonic epoch and not move backwards.");
                    }
                }

                // Wall-clock ticks must also not go backwards, and the state pair must be an
                // allowed edge. This is checked only when the earlier rules passed.
                if (sequenceConflict is null
                    && (SqliteEntityCodec.ToUtcTicks(occurredAtUtc) < ReadInt64(previousRow, "occurred_at_utc_ticks")
                        || !IsSoundResponseTransitionAllowed(previousState, state)))
                {
                    sequenceConflict = new InvalidOperationException(
                        "The sound-response transition is not a legal state-machine edge.");
                }
            }

            if (sequenceConflict is not null)
            {
                throw sequenceConflict;
            }
        }

        // The parameters bind the same encoded values that the replay comparison above reads back,
        // so a later identical retry matches this row.
        await using var command = CreateCommand(
            connection,
            transaction,
            """
            INSERT OR IGNORE INTO sound_response_operation_transitions (
                operation_id, ordinal, state, occurred_at_utc_ticks, occurred_at_monotonic_ticks, monotonic_epoch_id, stop_reason, detail)
            VALUES ($operationId, $ordinal, $state, $occurredAtUtcTicks, $occurredAtMonotonicTicks, $monotonicEpochId, $stopReason, $detail);
            """,
            value =>
            {
                Add(value, "$operationId", ToCompactId(operationId));
                Add(value, "$ordinal", ordinal);
                Add(value, "$state", (int)state);
                Add(value, "$occurredAtUtcTicks", SqliteEntityCodec.ToUtcTicks(occurredAtUtc));
                Add(value, "$occurredAtMonotonicTicks", occurredAtMonotonicTicks);
                Add(value, "$monotonicEpochId", monotonicEpochId);
                Add(value, "$stopReason", stopReason);
                Add(value, "$detail", detail);
            });
        var inserted = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // With OR IGNORE, an insert that hits a constraint affects zero rows instead of failing.
        // That case is turned into an exception so the caller's transaction does not commit
        // silently.
        if (inserted != 1)
        {
            throw new InvalidOperationException("A sound-response transition could not be durably appended.");
        }
    }

    private static async Task AppendSoundResponseTransitionWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SoundResponseTransitionRecord record,
        CancellationToken cancellationToken)
    {
        // A Rejected transition is dropped without any write when the operation row is marked
        // 'removed' and has no transitions yet.
        if (record.State == SoundResponsePersistedOperationState.Rejected)
        {
            await using var ordinaryRedaction = CreateCommand(
                connection,
                transaction,
                """
                SELECT operation_id FROM sound_response_operations WHERE operation_id=$operationId AND trigger_candidate_id='removed' AND NOT EXISTS (SELECT 1 FROM sound_response_operation_transitions WHERE operation_id=$operationId);
                """,
                command => Add(command, "$operationId", ToCompactId(record.OperationId)));
            if (await ordinaryRedaction.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null)
            {
                return;
            }
        }
        // The record's epoch is passed through ToCompactId so it is stored in the same compact
        // form as the operation id. No stop reason is passed here.
        await AppendSoundResponseTransitionAsync(
                connection,
                transaction,
                record.OperationId,
                record.Ordinal,
                record.State,
                record.OccurredAtUtc,
                record.OccurredAtMonotonicTicks,
                ToCompactId(record.MonotonicEpochId),
                record.Detail,
                cancellationToken)
            .ConfigureAwait(false);
        // Only states for which GetTransitionAuditAction yields an action produce an audit entry,
        // and that entry is written in the same transaction as the transition.
        var auditAction = GetTransitionAuditAction(record.State);
        if (auditAction is { } action)
        {
            await AppendAuditWithinTransactionAsync(
                    connection,
                    transaction,
                    CreateTransitionAudit(record, action),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Redaction runs last, after both the transition and its audit entry have been written
        // from the unredacted record.
        if (record.State == SoundResponsePersistedOperationState.Rejected)
        {
            await RedactTerminalSoundResponseOperationWithinTransactionAsync(
                    connection,
                    transaction,
                    record.OperationId,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
