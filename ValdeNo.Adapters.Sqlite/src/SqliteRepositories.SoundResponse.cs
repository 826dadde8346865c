/*
 * Binds sound-response records to SQLite command parameters and enforces how a daily-limit ledger
 * entry is bound to a prepared operation inside a caller's transaction. The Add*Parameters helpers
 * map each record onto named $ parameters, converting Guids to compact ids, enums to integers and
 * UTC instants to ticks through SqliteEntityCodec. CommitPreparedDailyLimitWithinTransactionAsync
 * checks the operation's frozen rule revision and inserts the ledger row. When that insert is
 * ignored, it falls back to ConfirmPreparedDailyLimitWithinTransactionAsync, so repeating the same
 * entry succeeds. RuleRevisionMatches, AssetMatches and BuildAssetFingerprint compare or hash
 * records field by field against stored rows.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Application.SoundResponse.Persistence;
using SrJournal = ValdeNo.Application.SoundResponse;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository
{
    /// <summary>
    /// Binds every column of a prepared operation. Optional parent and asset ids are passed as null
    /// rather than as a formatted id. Both SHA-256 strings are lowercased so later ordinal
    /// comparisons see one spelling. Decision and MonitoringPolicy are stored as their integer
    /// values, so renumbering those enums changes what existing rows mean. Each instant is bound
    /// twice, as UTC ticks and as monotonic ticks, alongside the MonotonicEpochId. $auditState is
    /// always bound as 1, whatever the record holds.
    /// </summary>
    private static void AddPreparedOperationParameters(SqliteCommand command, SoundResponsePreparedOperation value) { Add(command, "$operationId", ToCompactId(value.OperationId)); Add(command, "$rootDecisionId", ToCompactId(value.RootDecisionId)); Add(command, "$parentOperationId", value.ParentOperationId is { } id ? ToCompactId(id) : null); Add(command, "$ancestorOperationIdsJson", value.AncestorOperationIdsJson); Add(command, "$ruleId", ToCompactId(value.RuleId)); Add(command, "$ruleRevision", value.RuleRevision); Add(command, "$triggerPath", value.TriggerPath); Add(command, "$triggerCandidateId", value.TriggerCandidateId); Add(command, "$triggerEventId", value.TriggerEventId); Add(command, "$triggerSnapshotJson", value.TriggerSnapshotJson); Add(command, "$triggerSnapshotSha256", value.TriggerSnapshotSha256.ToLowerInvariant()); Add(command, "$decision", (int)value.Decision); Add(command, "$suppressionReason", value.SuppressionReason); Add(command, "$requestedOutputEndpoint", value.RequestedOutputEndpoint); Add(command, "$frozenOutputEndpointSnapshot", value.FrozenOutputEndpointSnapshot); Add(command, "$resolvedOutputEndpoint", value.ResolvedOutputEndpoint); Add(command, "$endpointSelectionGeneration", value.EndpointSelectionGeneration); Add(command, "$fallbackReason", value.FallbackReason); Add(command, "$assetId", value.AssetId is { } asset ? ToCompactId(asset) : null); Add(command, "$assetRevision", value.AssetRevision); Add(command, "$assetSha256", value.AssetSha256?.ToLowerInvariant()); Add(command, "$generatorVersion", value.GeneratorVersion); Add(command, "$requestedApplicationVolume", value.RequestedApplicationVolume); Add(command, "$detectedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(value.DetectedAtUtc)); Add(command, "$detectedAtMonotonicTicks", value.DetectedAtMonotonicTicks); Add(command, "$decidedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(value.DecidedAtUtc)); Add(command, "$decidedAtMonotonicTicks", value.DecidedAtMonotonicTicks); Add(command, "$preparedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(value.PreparedAtUtc)); Add(command, "$preparedAtMonotonicTicks", value.PreparedAtMonotonicTicks); Add(command, "$monotonicEpochId", ToCompactId(value.MonotonicEpochId)); Add(command, "$queueExpiresAtMonotonicTicks", value.QueueExpiresAtMonotonicTicks); Add(command, "$monitoringPolicy", (int)value.MonitoringPolicy); Add(command, "$auditState", 1); Add(command, "$fingerprint", value.IdempotencyFingerprint); }
    /// <summary>
    /// Binds a suppressed decision using the same parameter names as the prepared-operation binder
    /// for the shared lineage, trigger and timing fields. It adds the audit id and actor in place
    /// of the output, asset and queue fields. Its trigger hash is bound exactly as given, with no
    /// case normalisation.
    /// </summary>
    private static void AddSuppressedDecisionParameters(SqliteCommand command, SoundResponseSuppressedDecisionRecord value) { Add(command, "$operationId", ToCompactId(value.OperationId)); Add(command, "$rootDecisionId", ToCompactId(value.RootDecisionId)); Add(command, "$parentOperationId", value.ParentOperationId is { } id ? ToCompactId(id) : null); Add(command, "$ancestorOperationIdsJson", value.AncestorOperationIdsJson); Add(command, "$ruleId", ToCompactId(value.RuleId)); Add(command, "$ruleRevision", value.RuleRevision); Add(command, "$triggerPath", value.TriggerPath); Add(command, "$triggerCandidateId", value.TriggerCandidateId); Add(command, "$triggerEventId", value.TriggerEventId); Add(command, "$triggerSnapshotJson", value.TriggerSnapshotJson); Add(command, "$triggerSnapshotSha256", value.TriggerSnapshotSha256); Add(command, "$suppressionReason", value.SuppressionReason); Add(command, "$detectedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(value.DetectedAtUtc)); Add(command, "$detectedAtMonotonicTicks", value.DetectedAtMonotonicTicks); Add(command, "$decidedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(value.DecidedAtUtc)); Add(command, "$decidedAtMonotonicTicks", value.DecidedAtMonotonicTicks); Add(command, "$monotonicEpochId", ToCompactId(value.MonotonicEpochId)); Add(command, "$auditId", ToCompactId(value.AuditId)); Add(command, "$actor", value.Actor); Add(command, "$fingerprint", value.IdempotencyFingerprint); }
    /// <summary>
    /// Binds a candidate-level suppression, which carries no operation or rule ids. Instead it is
    /// described by the trigger candidate and its sequence number, the monotonic window start and
    /// end, and the capture context: attempt, continuity epoch, input endpoint, format hash and
    /// mode. ContaminationAdmission is stored as its integer value.
    /// </summary>
    private static void AddCandidateSuppressionParameters(SqliteCommand command, SoundResponseCandidateSuppressionRecord value) { Add(command, "$suppressionId", ToCompactId(value.SuppressionId)); Add(command, "$triggerCandidateId", value.TriggerCandidateId); Add(command, "$candidateSequenceNumber", value.CandidateSequenceNumber); Add(command, "$triggerPath", value.TriggerPath); Add(command, "$triggerSnapshotJson", value.TriggerSnapshotJson); Add(command, "$triggerSnapshotSha256", value.TriggerSnapshotSha256); Add(command, "$suppressionReason", value.SuppressionReason); Add(command, "$contaminationAdmission", (int)value.ContaminationAdmission); Add(command, "$contaminationSourcesJson", value.ContaminationSourcesJson); Add(command, "$detectedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(value.DetectedAtUtc)); Add(command, "$windowStartsAtMonotonicTicks", value.WindowStartsAtMonotonicTicks); Add(command, "$windowEndsAtMonotonicTicks", value.WindowEndsAtMonotonicTicks); Add(command, "$decidedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(value.DecidedAtUtc)); Add(command, "$decidedAtMonotonicTicks", value.DecidedAtMonotonicTicks); Add(command, "$monotonicEpochId", ToCompactId(value.MonotonicEpochId)); Add(command, "$captureAttempt", value.CaptureAttempt); Add(command, "$continuityEpoch", value.ContinuityEpoch); Add(command, "$inputEndpointIdentity", value.InputEndpointIdentity); Add(command, "$inputFormatConfigurationHash", value.InputFormatConfigurationHash); Add(command, "$monitoringMode", value.MonitoringMode); Add(command, "$auditId", ToCompactId(value.AuditId)); Add(command, "$actor", value.Actor); Add(command, "$fingerprint", value.IdempotencyFingerprint); }
    /// <summary>
    /// Binds the frontier row of a prepared operation. The interval's own fields come from
    /// prepared.Frontier. The operation id, monotonic epoch and monitoring policy are taken from
    /// the owning operation, so the frontier row agrees with the operation row bound from the same
    /// record.
    /// </summary>
    private static void AddFrontierParameters(SqliteCommand command, SoundResponsePreparedOperation prepared) { var value = prepared.Frontier; Add(command, "$intervalId", ToCompactId(value.IntervalId)); Add(command, "$operationId", ToCompactId(prepared.OperationId)); Add(command, "$inputSessionId", value.InputSessionId); Add(command, "$startedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(value.StartedAtUtc)); Add(command, "$startedAtMonotonicTicks", value.StartedAtMonotonicTicks); Add(command, "$monotonicEpochId", ToCompactId(prepared.MonotonicEpochId)); Add(command, "$conservativeLeadTicks", value.ConservativeLeadTicks); Add(command, "$conservativeTailTicks", value.ConservativeTailTicks); Add(command, "$boundaryPolicyVersion", value.BoundaryPolicyVersion); Add(command, "$boundaryConfidence", (int)value.BoundaryConfidence); Add(command, "$monitoringPolicy", (int)prepared.MonitoringPolicy); Add(command, "$collisionState", (int)value.CollisionState); }

    /// <summary>
    /// Writes one daily-limit ledger row for an already prepared operation, using the caller's
    /// connection and transaction. The rule check and the insert therefore commit or roll back
    /// together with the caller's other work. The operation row must already be visible in that
    /// transaction. Calling again with an identical entry returns without error.
    /// </summary>
    private static async Task CommitPreparedDailyLimitWithinTransactionAsync(SqliteConnection connection, SqliteTransaction transaction, SoundResponseDailyLimitLedgerEntry entry, CancellationToken cancellationToken)
    {
        entry.Validate();
        // The ledger key must name the exact rule id and revision frozen on the operation row. A
        // missing operation, a different rule, or the same rule at another revision all throw. The
        // using scope ends after this check, so the command and reader are disposed before the
        // insert runs.
        await using (var operation = CreateCommand(connection, transaction, "SELECT rule_id,rule_revision FROM sound_response_operations WHERE operation_id=$operationId;", c => Add(c, "$operationId", ToCompactId(entry.OperationId))))
        await using (var operationReader = await operation.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            if (!await operationReader.ReadAsync(cancellationToken).ConfigureAwait(false) || !string.Equals(ReadRequiredString(operationReader, "rule_id"), ToCompactId(entry.Key.RuleId), StringComparison.Ordinal) || ReadInt32(operationReader, "rule_revision") != entry.Key.RuleRevision) throw new InvalidOperationException("A daily-limit ledger entry must bind the prepared operation's exact frozen rule revision.");
        // INSERT OR IGNORE makes SQLite skip the row instead of failing when it conflicts with a
        // constraint on the ledger table. A conflict therefore shows up as 0 affected rows rather
        // than as an exception.
        var affected = await ExecuteNonQueryAsync(connection, transaction, "INSERT OR IGNORE INTO sound_response_daily_limit_ledger(rule_id,rule_revision,local_date,windows_timezone_id,operation_id)\r\nVALUES ($ruleId,$ruleRevision,$localDate,$timeZone,$operationId);", command => AddDailyLimitLedgerParameters(command, entry), cancellationToken).ConfigureAwait(false);
        // One affected row means this call created the binding, so nothing more needs checking.
        if (affected == 1) return;
        // Zero rows means either this same entry was recorded earlier or the conflicting row does
        // not belong to this entry. The confirmation step tells these cases apart.
        await ConfirmPreparedDailyLimitWithinTransactionAsync(connection, transaction, entry, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up the ledger row stored for this operation and accepts it only if every key field
    /// equals the entry's. If the ignored insert collided with a row owned by another operation, no
    /// row exists for this operation id, ReadAsync returns false, and the call throws. For example,
    /// a retry with the same rule, revision, date and time zone passes, while the same operation
    /// retried with a different local date throws.
    /// </summary>
    private static async Task ConfirmPreparedDailyLimitWithinTransactionAsync(SqliteConnection connection, SqliteTransaction transaction, SoundResponseDailyLimitLedgerEntry entry, CancellationToken cancellationToken)
    {
        await using var existing = CreateCommand(connection, transaction, "SELECT rule_id,rule_revision,local_date,windows_timezone_id FROM sound_response_daily_limit_ledger WHERE operation_id=$operationId;", command => Add(command, "$operationId", ToCompactId(entry.OperationId)));
        await using var reader = await existing.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // All comparisons are ordinal. The date is compared as the same yyyy-MM-dd invariant text
        // that AddDailyLimitLedgerParameters writes, so both sides must keep that format.
        var matches = await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            && string.Equals(ReadRequiredString(reader, "rule_id"), ToCompactId(entry.Key.RuleId), StringComparison.Ordinal)
            && ReadInt32(reader, "rule_revision") == entry.Key.RuleRevision
            && string.Equals(ReadRequiredString(reader, "local_date"), entry.Key.LocalDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.Ordinal)
            && string.Equals(ReadRequiredString(reader, "windows_timezone_id"), entry.Key.WindowsTimeZoneId, StringComparison.Ordinal);
        if (!matches) throw new InvalidOperationException("The prepared operation is already bound to a different daily-limit ledger payload, or was not atomically prepared with one.");
    }

    /// <summary>
    /// Binds the ledger key and its owning operation for the insert. The text formats used here are
    /// the ones the confirmation step compares against.
    /// </summary>
    private static void AddDailyLimitLedgerParameters(SqliteCommand command, SoundResponseDailyLimitLedgerEntry entry)
    {
        Add(command, "$ruleId", ToCompactId(entry.Key.RuleId));
        Add(command, "$ruleRevision", entry.Key.RuleRevision);
        // Invariant culture fixes the calendar, digits and separators, so the stored text does not
        // vary with the process culture.
        Add(command, "$localDate", entry.Key.LocalDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Add(command, "$timeZone", entry.Key.WindowsTimeZoneId);
        Add(command, "$operationId", ToCompactId(entry.OperationId));
    }

    /// <summary>
    /// Compares a stored rule-revision row with a record column by column and returns false on the
    /// first difference. Strings compare ordinally except the canonical payload hash, which ignores
    /// case. Timestamps are compared as the UTC ticks SqliteEntityCodec produces. A null
    /// replaced_by_revision equals a null ReplacedByRevision. A null or malformed required column
    /// throws from the read helpers instead of returning false.
    /// </summary>
    private static bool RuleRevisionMatches(SqliteDataReader row, SoundResponseRuleRevisionRecord value) => ReadGuid(row, "rule_id") == value.RuleId && ReadInt32(row, "revision") == value.Revision && string.Equals(ReadRequiredString(row, "name"), value.Name, StringComparison.Ordinal) && ReadBoolean(row, "enabled") == value.Enabled && ReadInt32(row, "priority") == value.Priority && string.Equals(ReadRequiredString(row, "trigger_policy_version"), value.TriggerPolicyVersion, StringComparison.Ordinal) && string.Equals(ReadRequiredString(row, "trigger_definition_json"), value.TriggerDefinitionJson, StringComparison.Ordinal) && string.Equals(ReadRequiredString(row, "response_action_json"), value.ResponseActionJson, StringComparison.Ordinal) && ReadInt32(row, "monitoring_policy") == (int)value.MonitoringPolicy && ReadInt64(row, "created_at_utc_ticks") == SqliteEntityCodec.ToUtcTicks(value.CreatedAtUtc) && ReadInt64(row, "effective_from_utc_ticks") == SqliteEntityCodec.ToUtcTicks(value.EffectiveFromUtc) && ReadNullableInt32(row, "replaced_by_revision") == value.ReplacedByRevision && string.Equals(ReadRequiredString(row, "canonical_payload_sha256"), value.CanonicalPayloadSha256, StringComparison.OrdinalIgnoreCase) && ReadBoolean(row, "is_deleted") == value.IsDeleted;

    /// <summary>
    /// Follows the same pattern for asset rows. Nullable string columns match when both sides are
    /// null. sha256 and generated_fingerprint ignore case, while legacy_v12_sha256 and the other
    /// strings compare ordinally.
    /// </summary>
    private static bool AssetMatches(SqliteDataReader row, SoundResponseAssetRecord value) => ReadGuid(row, "asset_id") == value.AssetId && ReadInt32(row, "revision") == value.Revision && string.Equals(ReadRequiredString(row, "display_name"), value.DisplayName, StringComparison.Ordinal) && ReadInt32(row, "storage_mode") == value.StorageMode && string.Equals(ReadRequiredString(row, "location"), value.Location, StringComparison.Ordinal) && string.Equals(ReadNullableString(row, "sha256"), value.Sha256, StringComparison.OrdinalIgnoreCase) && ReadInt64(row, "size_bytes") == value.SizeBytes && ReadInt32(row, "container_format") == value.ContainerFormat && ReadInt32(row, "sample_format") == value.SampleFormat && ReadInt32(row, "sample_rate") == value.SampleRate && ReadInt32(row, "channels") == value.Channels && ReadInt64(row, "duration_ticks") == value.DurationTicks && ReadInt64(row, "added_at_utc_ticks") == SqliteEntityCodec.ToUtcTicks(value.AddedAtUtc) && ReadInt32(row, "validation_state") == value.ValidationState && string.Equals(ReadNullableString(row, "generated_kind"), value.GeneratedKind, StringComparison.Ordinal) && string.Equals(ReadNullableString(row, "generated_algorithm_revision"), value.GeneratedAlgorithmRevision, StringComparison.Ordinal) && string.Equals(ReadNullableString(row, "generated_seed"), value.GeneratedSeed, StringComparison.Ordinal) && string.Equals(ReadNullableString(row, "generated_fingerprint"), value.GeneratedFingerprint, StringComparison.OrdinalIgnoreCase) && string.Equals(ReadNullableString(row, "legacy_v12_sha256"), value.LegacyV12Sha256, StringComparison.Ordinal);

    /// <summary>
    /// Hashes the asset's fields in a fixed order through CanonicalHash.Compute, with AddedAtUtc
    /// taken as UTC ticks. Adding, removing or reordering an argument yields a different
    /// fingerprint for the same asset than before.
    /// </summary>
    private static string BuildAssetFingerprint(SoundResponseAssetRecord value) => CanonicalHash.Compute(value.AssetId, value.Revision, value.DisplayName, value.StorageMode, value.Location, value.Sha256, value.SizeBytes, value.ContainerFormat, value.SampleFormat, value.SampleRate, value.Channels, value.DurationTicks, SqliteEntityCodec.ToUtcTicks(value.AddedAtUtc), value.ValidationState, value.GeneratedKind, value.GeneratedAlgorithmRevision, value.GeneratedSeed, value.GeneratedFingerprint, value.LegacyV12Sha256);
}
