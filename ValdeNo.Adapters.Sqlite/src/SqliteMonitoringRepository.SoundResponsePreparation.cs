/*
 * Prepares one sound-response operation inside a transaction the caller passes in, using that same
 * connection and transaction for every read and write. An operation id that is already stored with
 * the same fingerprint is treated as a replay and returns its current state. A new id is first
 * checked against suppressed decisions, fingerprint reuse and its frozen asset revision. It then
 * gets its operation row, output routes, daily-limit ledger entry, contamination interval, two
 * opening transitions and a trigger audit record. When any check throws partway through, whatever
 * was already written is left for the caller's transaction to roll back.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns a result holding the operation id, a flag that is true only on the replay paths, and
    /// the persisted state. The replay paths return before any insert, so calling this twice with
    /// the same prepared operation writes the rows only once.
    /// </summary>
    private static async Task<SoundResponsePrepareResult> PrepareOperationWithinTransactionAsync(SqliteConnection connection, SqliteTransaction transaction, SoundResponsePreparedOperation prepared, CancellationToken token)
    {
        // The lookup is by operation id first, so a retried prepare of the same request is
        // answered from storage before any uniqueness check could reject it.
        var existing = await ExecuteScalarAsync(connection, transaction, "SELECT idempotency_fingerprint FROM sound_response_operations WHERE operation_id = $operationId;", command => command.Parameters.AddWithValue("$operationId", ToCompactId(prepared.OperationId)), token).ConfigureAwait(false);
        if (existing is not null)
        {
            // An id already bound to a different fingerprint is rejected. The comparison is
            // ordinal, so fingerprints that differ only in letter case count as different.
            if (!string.Equals(Convert.ToString(existing, CultureInfo.InvariantCulture), prepared.IdempotencyFingerprint, StringComparison.Ordinal)) throw new InvalidOperationException("The operation identifier is already bound to a different idempotency fingerprint.");
            // The current state is taken from the transition with the highest ordinal. A fresh
            // prepare writes ordinals 0 and 1, so replaying it straight away reads back the
            // ordinal 1 state, PreparedAwaitingDurableEvidence.
            var existingState = await ExecuteScalarAsync(connection, transaction, "SELECT state FROM sound_response_operation_transitions WHERE operation_id=$operationId ORDER BY ordinal DESC LIMIT 1;", command => command.Parameters.AddWithValue("$operationId", ToCompactId(prepared.OperationId)), token).ConfigureAwait(false);
            // A stored operation with no transitions is accepted only when its row carries the
            // trigger_candidate_id value 'removed'. Any other row without transitions is reported
            // as invalid data rather than replayed.
            if (existingState is null)
            {
                if (await ExecuteScalarAsync(connection, transaction, "SELECT operation_id FROM sound_response_operations WHERE operation_id=$operationId AND trigger_candidate_id='removed';", command => command.Parameters.AddWithValue("$operationId", ToCompactId(prepared.OperationId)), token).ConfigureAwait(false) is null)
                    throw new InvalidDataException("A prepared sound-response operation has no durable state.");
                // On the replay paths the daily-limit entry goes through the confirm call, not the
                // commit call that a first prepare uses.
                if (prepared.DailyLimitKey is { } replayKey) await ConfirmPreparedDailyLimitWithinTransactionAsync(connection, transaction, new SoundResponseDailyLimitLedgerEntry(replayKey, prepared.OperationId), token).ConfigureAwait(false);
                // Replay of a row marked 'removed' reports Purged, whatever state the prepared
                // input describes.
                return new SoundResponsePrepareResult(prepared.OperationId, true, SoundResponsePersistedOperationState.Purged);
            }
            if (prepared.DailyLimitKey is { } key) await ConfirmPreparedDailyLimitWithinTransactionAsync(connection, transaction, new SoundResponseDailyLimitLedgerEntry(key, prepared.OperationId), token).ConfigureAwait(false);
            // The stored state integer is cast straight to the enum, so the replayed state is
            // whatever ordinal was last appended for this id.
            return new SoundResponsePrepareResult(prepared.OperationId, true, (SoundResponsePersistedOperationState)Convert.ToInt32(existingState, CultureInfo.InvariantCulture));
        }
        // A suppressed-decision row is only checked for ids that have no operation row yet. An id
        // suppressed before output can never become a prepared operation.
        var suppressed = await ExecuteScalarAsync(connection, transaction, "SELECT operation_id FROM sound_response_suppressed_decisions WHERE operation_id=$operationId;", command => command.Parameters.AddWithValue("$operationId", ToCompactId(prepared.OperationId)), token).ConfigureAwait(false);
        if (suppressed is not null) throw new InvalidOperationException("A pre-output suppressed decision cannot be prepared later.");
        // This is the reverse of the check above. The fingerprint must not already belong to some
        // other operation id, so each fingerprint maps to at most one operation.
        var conflict = await ExecuteScalarAsync(connection, transaction, "SELECT operation_id FROM sound_response_operations WHERE idempotency_fingerprint=$fingerprint;", command => command.Parameters.AddWithValue("$fingerprint", prepared.IdempotencyFingerprint), token).ConfigureAwait(false);
        if (conflict is not null) throw new InvalidOperationException("The idempotency fingerprint is already bound to another operation.");
        // The asset checks run only when an asset id is set. AssetRevision must then have a value,
        // since reading `.Value` on an empty nullable throws InvalidOperationException.
        if (prepared.AssetId is { } assetId)
        {
            // The query returns the storage mode and hash of the exact frozen revision. Through a
            // subquery it also returns the validation state of the newest revision of the same
            // asset, so a later revision can block preparing an older one.
            await using var check = CreateCommand(connection, transaction, "SELECT selected.storage_mode,\r\n       selected.sha256,\r\n       (SELECT latest.validation_state\r\n        FROM sound_response_assets latest\r\n        WHERE latest.asset_id = selected.asset_id\r\n        ORDER BY latest.revision DESC\r\n        LIMIT 1) AS latest_validation_state\r\nFROM sound_response_assets selected\r\nWHERE selected.asset_id = $assetId AND selected.revision = $revision;", command =>
            {
                command.Parameters.AddWithValue("$assetId", ToCompactId(assetId));
                command.Parameters.AddWithValue("$revision", prepared.AssetRevision!.Value);
            });
            // If no row matches the asset id and revision pair, the prepare is refused before
            // anything is written.
            await using var reader = await check.ExecuteReaderAsync(token).ConfigureAwait(false); if (!await reader.ReadAsync(token).ConfigureAwait(false)) throw new InvalidOperationException("The prepared operation's asset revision does not exist.");
            var preparedSha = ReadNullableString(reader, "sha256");
            // This check fails on storage mode 3 or on a hash mismatch. Hashes compare without
            // regard to case, so a stored "AB12" accepts a prepared "ab12". A stored null hash
            // requires a null prepared hash. A stored hash with a null prepared hash also fails,
            // because the equality test against null is false.
            if (ReadInt32(reader, "storage_mode") == 3 || preparedSha is not null && !string.Equals(preparedSha, prepared.AssetSha256, StringComparison.OrdinalIgnoreCase) || preparedSha is null && prepared.AssetSha256 is not null) throw new InvalidOperationException("The prepared operation's asset SHA does not match its frozen asset revision.");
            // This reads the newest revision's state, not the frozen one's, so a deletion recorded
            // after the frozen revision still stops playback from being prepared.
            if (ReadInt32(reader, "latest_validation_state") == 5) throw new InvalidOperationException("The prepared operation's asset was deleted before the durable playback boundary.");
        }
        // The new operation row is written with its audit_state fixed at 1 and the idempotency
        // fingerprint that the checks above matched against.
        await ExecuteNonQueryAsync(connection, transaction, "INSERT INTO sound_response_operations (operation_id,root_decision_id,parent_operation_id,ancestor_operation_ids_json,rule_id,rule_revision,trigger_path,trigger_candidate_id,trigger_event_id,trigger_snapshot_json,trigger_snapshot_sha256,decision,suppression_reason,requested_output_endpoint,frozen_output_endpoint_snapshot,resolved_output_endpoint,endpoint_selection_generation,fallback_reason,asset_id,asset_revision,asset_sha256,generator_version,requested_application_volume,detected_at_utc_ticks,detected_at_monotonic_ticks,decided_at_utc_ticks,decided_at_monotonic_ticks,prepared_at_utc_ticks,prepared_at_monotonic_ticks,monotonic_epoch_id,queue_expires_at_monotonic_ticks,monitoring_policy,audit_state,idempotency_fingerprint)\r\nVALUES ($operationId,$rootDecisionId,$parentOperationId,$ancestorOperationIdsJson,$ruleId,$ruleRevision,$triggerPath,$triggerCandidateId,$triggerEventId,$triggerSnapshotJson,$triggerSnapshotSha256,$decision,$suppressionReason,$requestedOutputEndpoint,$frozenOutputEndpointSnapshot,$resolvedOutputEndpoint,$endpointSelectionGeneration,$fallbackReason,$assetId,$assetRevision,$assetSha256,$generatorVersion,$requestedApplicationVolume,$detectedAtUtcTicks,$detectedAtMonotonicTicks,$decidedAtUtcTicks,$decidedAtMonotonicTicks,$preparedAtUtcTicks,$preparedAtMonotonicTicks,$monotonicEpochId,$queueExpiresAtMonotonicTicks,$monitoringPolicy,$auditState,$fingerprint);", command =>
        {
            // Times are stored as DateTimeOffset.UtcTicks, so the offset of an input value does
            // not change the stored number. A missing suppression reason is stored as an empty
            // string, while the other optional columns use NULL.
            command.Parameters.AddWithValue("$operationId", ToCompactId(prepared.OperationId)); command.Parameters.AddWithValue("$rootDecisionId", ToCompactId(prepared.RootDecisionId)); command.Parameters.AddWithValue("$parentOperationId", prepared.ParentOperationId is null ? DBNull.Value : ToCompactId(prepared.ParentOperationId.Value)); command.Parameters.AddWithValue("$ancestorOperationIdsJson", prepared.AncestorOperationIdsJson); command.Parameters.AddWithValue("$ruleId", ToCompactId(prepared.RuleId)); command.Parameters.AddWithValue("$ruleRevision", prepared.RuleRevision); command.Parameters.AddWithValue("$triggerPath", prepared.TriggerPath); command.Parameters.AddWithValue("$triggerCandidateId", prepared.TriggerCandidateId.ToString()); command.Parameters.AddWithValue("$triggerEventId", (object?)prepared.TriggerEventId ?? DBNull.Value); command.Parameters.AddWithValue("$triggerSnapshotJson", prepared.TriggerSnapshotJson); command.Parameters.AddWithValue("$triggerSnapshotSha256", prepared.TriggerSnapshotSha256); command.Parameters.AddWithValue("$decision", (int)prepared.Decision); command.Parameters.AddWithValue("$suppressionReason", prepared.SuppressionReason?.ToString() ?? string.Empty); command.Parameters.AddWithValue("$requestedOutputEndpoint", prepared.RequestedOutputEndpoint.ToString()); command.Parameters.AddWithValue("$frozenOutputEndpointSnapshot", prepared.FrozenOutputEndpointSnapshot.ToString()); command.Parameters.AddWithValue("$resolvedOutputEndpoint", prepared.ResolvedOutputEndpoint is null ? DBNull.Value : prepared.ResolvedOutputEndpoint.ToString()); command.Parameters.AddWithValue("$endpointSelectionGeneration", prepared.EndpointSelectionGeneration); command.Parameters.AddWithValue("$fallbackReason", (object?)prepared.FallbackReason ?? DBNull.Value); command.Parameters.AddWithValue("$assetId", prepared.AssetId is null ? DBNull.Value : ToCompactId(prepared.AssetId.Value)); command.Parameters.AddWithValue("$assetRevision", prepared.AssetRevision is null ? DBNull.Value : prepared.AssetRevision.Value); command.Parameters.AddWithValue("$assetSha256", prepared.AssetSha256 is null ? DBNull.Value : prepared.AssetSha256); command.Parameters.AddWithValue("$generatorVersion", prepared.GeneratorVersion); command.Parameters.AddWithValue("$requestedApplicationVolume", prepared.RequestedApplicationVolume); command.Parameters.AddWithValue("$detectedAtUtcTicks", prepared.DetectedAtUtc.UtcTicks); command.Parameters.AddWithValue("$detectedAtMonotonicTicks", prepared.DetectedAtMonotonicTicks); command.Parameters.AddWithValue("$decidedAtUtcTicks", prepared.DecidedAtUtc.UtcTicks); command.Parameters.AddWithValue("$decidedAtMonotonicTicks", prepared.DecidedAtMonotonicTicks); command.Parameters.AddWithValue("$preparedAtUtcTicks", prepared.PreparedAtUtc.UtcTicks); command.Parameters.AddWithValue("$preparedAtMonotonicTicks", prepared.PreparedAtMonotonicTicks); command.Parameters.AddWithValue("$monotonicEpochId", ToCompactId(prepared.MonotonicEpochId)); command.Parameters.AddWithValue("$queueExpiresAtMonotonicTicks", prepared.QueueExpiresAtMonotonicTicks); command.Parameters.AddWithValue("$monitoringPolicy", (int)prepared.MonitoringPolicy); command.Parameters.AddWithValue("$auditState", 1); command.Parameters.AddWithValue("$fingerprint", prepared.IdempotencyFingerprint);
        }, token).ConfigureAwait(false);
        // Routes are written in ascending ordinal order, whatever order the input collection has.
        // Each route row is tied back to the operation id.
        foreach (var route in prepared.OutputRoutes.OrderBy(route => route.Ordinal))
            await ExecuteNonQueryAsync(connection, transaction, "INSERT INTO sound_response_output_routes (\r\n    operation_id, render_leg_id, route_ordinal, requested_output_endpoint,\r\n    frozen_output_endpoint_snapshot, resolved_output_endpoint,\r\n    endpoint_selection_generation, fallback_reason,\r\n    resolved_endpoint_configuration_fingerprint)\r\nVALUES (\r\n    $operationId, $renderLegId, $ordinal, $requestedEndpoint,\r\n    $frozenSnapshot, $resolvedEndpoint, $generation, $fallbackReason,\r\n    $configurationFingerprint);", command =>
            {
                command.Parameters.AddWithValue("$operationId", ToCompactId(prepared.OperationId));
                command.Parameters.AddWithValue("$renderLegId", ToCompactId(route.RenderLegId));
                command.Parameters.AddWithValue("$ordinal", route.Ordinal);
                command.Parameters.AddWithValue("$requestedEndpoint", route.RequestedOutputEndpoint.ToString());
                command.Parameters.AddWithValue("$frozenSnapshot", route.FrozenOutputEndpointSnapshot.ToString());
                // A route without a resolved endpoint stores NULL rather than an empty string.
                command.Parameters.AddWithValue("$resolvedEndpoint", route.ResolvedOutputEndpoint?.ToString() ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$generation", route.EndpointSelectionGeneration);
                command.Parameters.AddWithValue("$fallbackReason", (object?)route.FallbackReason ?? DBNull.Value);
                command.Parameters.AddWithValue("$configurationFingerprint", route.ResolvedEndpointConfigurationFingerprint);
            }, token).ConfigureAwait(false);
        // Only a new operation commits the daily-limit entry. Because the ledger write shares this
        // transaction, a later failure in the same transaction rolls it back together with the
        // operation row.
        if (prepared.DailyLimitKey is { } limitKey) await CommitPreparedDailyLimitWithinTransactionAsync(connection, transaction, new SoundResponseDailyLimitLedgerEntry(limitKey, prepared.OperationId), token).ConfigureAwait(false);
        await ExecuteNonQueryAsync(connection, transaction, "INSERT INTO sound_response_contamination_intervals (interval_id,operation_id,input_session_id,started_at_utc_ticks,started_at_monotonic_ticks,monotonic_epoch_id,conservative_lead_ticks,conservative_tail_ticks,boundary_policy_version,boundary_confidence,monitoring_policy,collision_state)\r\nVALUES ($intervalId,$operationId,$inputSessionId,$startedAtUtcTicks,$startedAtMonotonicTicks,$monotonicEpochId,$conservativeLeadTicks,$conservativeTailTicks,$boundaryPolicyVersion,$boundaryConfidence,$monitoringPolicy,$collisionState);", command =>
        {
            // The interval is stored under the frontier's interval id, one per operation, and
            // starts at the frontier's conservative UTC and monotonic start. The start, lead and tail ticks go
            // through ExpectUnsigned, which rejects values that do not fit in storage before the
            // insert.
            command.Parameters.AddWithValue("$intervalId", ToCompactId(prepared.Frontier.IntervalId)); command.Parameters.AddWithValue("$operationId", ToCompactId(prepared.OperationId)); command.Parameters.AddWithValue("$inputSessionId", prepared.Frontier.InputSessionId); command.Parameters.AddWithValue("$startedAtUtcTicks", prepared.Frontier.StartedAtUtc.UtcTicks); command.Parameters.AddWithValue("$startedAtMonotonicTicks", ExpectUnsigned(prepared.Frontier.StartedAtMonotonicTicks, "conservative contamination start ticks is out of storage range")); command.Parameters.AddWithValue("$monotonicEpochId", ToCompactId(prepared.MonotonicEpochId)); command.Parameters.AddWithValue("$conservativeLeadTicks", ExpectUnsigned(prepared.Frontier.ConservativeLeadTicks, "conservative contamination lead ticks is out of storage range")); command.Parameters.AddWithValue("$conservativeTailTicks", ExpectUnsigned(prepared.Frontier.ConservativeTailTicks, "conservative contamination tail ticks is out of storage range")); command.Parameters.AddWithValue("$boundaryPolicyVersion", prepared.Frontier.BoundaryPolicyVersion); command.Parameters.AddWithValue("$boundaryConfidence", (int)prepared.Frontier.BoundaryConfidence); command.Parameters.AddWithValue("$monitoringPolicy", (int)prepared.MonitoringPolicy); command.Parameters.AddWithValue("$collisionState", (int)prepared.Frontier.CollisionState);
        }, token).ConfigureAwait(false);
        // The two opening transitions share the prepare timestamps and epoch. Their ordinals 0 and
        // 1 are what the replay path orders by when it reads the current state.
        await AppendSoundResponseTransitionAsync(connection, transaction, prepared.OperationId, 0, SoundResponsePersistedOperationState.Candidate, prepared.PreparedAtUtc, prepared.PreparedAtMonotonicTicks, ToCompactId(prepared.MonotonicEpochId), "Prepared", token).ConfigureAwait(false);
        await AppendSoundResponseTransitionAsync(connection, transaction, prepared.OperationId, 1, SoundResponsePersistedOperationState.PreparedAwaitingDurableEvidence, prepared.PreparedAtUtc, prepared.PreparedAtMonotonicTicks, ToCompactId(prepared.MonotonicEpochId), "DurableBeforeRender", token).ConfigureAwait(false);
        // The trigger audit record comes last and carries the same "DurableBeforeRender" reason as
        // the second transition.
        await AppendAuditWithinTransactionAsync(connection, transaction, CreateSoundResponseAudit(prepared.TriggerAuditId, prepared.PreparedAtUtc, prepared.PreparedAtMonotonicTicks, prepared.MonotonicEpochId, AuditAction.SoundResponseTriggered, prepared.OperationId, "DurableBeforeRender", prepared.Actor, "sound-response:trigger:"), token).ConfigureAwait(false);
        // False marks a first-time prepare. The state matches the last transition just appended.
        return new SoundResponsePrepareResult(prepared.OperationId, false, SoundResponsePersistedOperationState.PreparedAwaitingDurableEvidence);
    }

    /// <summary>
    /// Returns the value unchanged when it is zero or positive. A negative value throws
    /// InvalidDataException, wrapping the message as "The " + message + "."; for example -5 with
    /// "lead ticks" gives "The lead ticks.".
    /// </summary>
    private static long ExpectUnsigned(long value, string message)
        => value >= 0 ? value : throw new InvalidDataException("The " + message + ".");
}
