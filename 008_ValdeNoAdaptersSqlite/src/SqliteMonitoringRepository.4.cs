using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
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
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository,
    IAuditOperationLookup,
    IEventEvidenceJournalRepository,
    IStorageRetentionRepository,
    IMonitoringLifecycleRecoveryRepository,
    IMonitoringLifecycleAuditRepository,
    IEventTerminalCommitRepository,
    IEventClassificationRevisionRepository,
    IEventReviewRevisionRepository,
    IHomeActivityDeclarationRepository,
    IExportSnapshotRepository,
    IMonitoringContaminationPersistenceRepository,
    ISoundResponsePersistenceRepository,
    ISoundResponseDailyLimitLedger,
    IMonitoredHighNoiseOccurrenceRepository,
    IMonitoredHighNoiseOccurrenceDurableSpool,
    IMonitoredLevelMinuteAggregateRepository,
    IDisposable,
    IAsyncDisposable
{
    public ValueTask DisposeAsync()
    {
        lock (_lifecycleSync)
        {
            // Only the first caller builds the disposal task; every later call, sync or async,
            // awaits that same task, so disposal runs once.
            if (_disposeTask is null)
            {
                // Setting this under the lock makes later calls see disposal as started before any
                // awaiting begins, so new writes can be refused while earlier ones drain.
                _disposeStarted = true;
                // Initialization is awaited during disposal only if it was ever started; reading
                // Value here would otherwise start it just to tear it down.
                var initialization = _initialization.IsValueCreated
                    ? _initialization.Value
                    : null;
                // The drain task is created only when writes are in flight;
                // RunContinuationsAsynchronously keeps the last finishing write from running
                // disposal inline on its own thread while it still holds write state.
                var pendingWrites = _pendingWrites == 0
                    ? Task.CompletedTask
                    : (_pendingWritesDrained ??= new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                _disposeTask = DisposeCoreAsync(initialization, pendingWrites);
            }

            return new ValueTask(_disposeTask);
        }
    }

    public void Dispose()
    {
        // Blocks the calling thread until the shared disposal task finishes, including draining
        // pending writes.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    internal async ValueTask<int> GetSynchronousModeAsync(
        CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Checked after initialization as well, since disposal may begin while initialization is
        // being awaited.
        ThrowIfDisposalStarted();

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var value = await ExecuteScalarAsync(
            connection,
            transaction: null,
            "PRAGMA synchronous;",
            configure: null,
            cancellationToken).ConfigureAwait(false);
        // SQLite reports the synchronous setting as an integer level, so the raw scalar is
        // converted rather than compared as text.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    public async ValueTask AppendRuleRevisionAsync(
        SoundResponseRuleRevisionRecord revision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(revision);
        // Validation runs before initialization so a malformed revision never opens a connection
        // or write transaction.
        revision.Validate();

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            await AppendRuleRevisionWithinTransactionAsync(
                connection,
                transaction,
                revision,
                token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask AppendExclusiveRuleActivationAsync(
        Guid enabledRuleId,
        IReadOnlyList<SoundResponseRuleRevisionRecord> revisions,
        CancellationToken cancellationToken = default)
    {
        if (enabledRuleId == Guid.Empty)
            throw new ArgumentException("The enabled sound-response rule identity is required.", nameof(enabledRuleId));
        ArgumentNullException.ThrowIfNull(revisions);
        if (revisions.Count == 0)
            throw new ArgumentException("Exclusive rule activation requires at least one revision.", nameof(revisions));

        // The list is copied once so validation and the write loop see the same revisions even if
        // the caller changes its list meanwhile.
        var batch = revisions.ToArray();
        foreach (var revision in batch)
        {
            ArgumentNullException.ThrowIfNull(revision);
            revision.Validate();
        }

        // Two successors for one rule in a batch would make the per-rule revision checks below
        // ambiguous, so duplicates are refused up front.
        if (batch.Select(static revision => revision.RuleId).Distinct().Count() != batch.Length)
            throw new ArgumentException(
                "Exclusive rule activation accepts at most one successor per rule.",
                nameof(revisions));

        // Exactly one revision in the batch may be enabled, and it must belong to the requested
        // rule; for example two enabled entries, or one enabled entry for another rule, are both
        // refused.
        var enabled = batch.Where(static revision => revision.Enabled).ToArray();
        if (enabled.Length != 1 || enabled[0].RuleId != enabledRuleId)
        {
            throw new ArgumentException(
                "Exclusive rule activation must contain exactly one enabled successor for the requested rule.",
                nameof(revisions));
        }

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            foreach (var revision in batch)
            {
                var latest = await ExecuteScalarAsync(
                    connection,
                    transaction,
                    """
                    SELECT MAX(revision) FROM sound_response_rule_revisions WHERE rule_id=$ruleId;
                    """,
                    command =>
                    {
                        Add(command, "$ruleId", ToCompactId(revision.RuleId));
                    },
                    token).ConfigureAwait(false);
                // An empty table for this rule yields NULL from MAX, which stands for no revision
                // yet.
                var latestRevision = latest is null or DBNull
                    ? (int?)null
                    : Convert.ToInt32(latest, CultureInfo.InvariantCulture);
                // A revision is accepted only as revision 1 of a new rule, as the next number
                // after the stored maximum, or as an exact replay of the stored maximum; with
                // stored maximum 4, revisions 4 and 5 pass and 3 or 6 are refused.
                var isInitialRevision = latestRevision is null && revision.Revision == 1;
                var isImmediateSuccessor = latestRevision == revision.Revision - 1;
                // A replay still goes through the append below, which refuses it when the stored
                // payload differs.
                var isIdempotentReplay = latestRevision == revision.Revision;
                if (!isInitialRevision && !isImmediateSuccessor && !isIdempotentReplay)
                {
                    throw new InvalidOperationException(
                        "Exclusive sound-response activation contains a stale or non-successor revision.");
                }

                await AppendRuleRevisionWithinTransactionAsync(
                    connection,
                    transaction,
                    revision,
                    token).ConfigureAwait(false);
            }

            // This final validation ensures that the transaction did not
            // activate an older payload after a newer revision of one of the
            // submitted rules was written.
            foreach (var revision in batch)
            {
                var latest = await ExecuteScalarAsync(
                    connection,
                    transaction,
                    """
                    SELECT MAX(revision) FROM sound_response_rule_revisions WHERE rule_id=$ruleId;
                    """,
                    command =>
                    {
                        Add(command, "$ruleId", ToCompactId(revision.RuleId));
                    },
                    token).ConfigureAwait(false);
                // After all appends, each rule's latest revision must equal the submitted one;
                // otherwise a replayed older revision would be treated as active while a newer one
                // exists.
                if (Convert.ToInt32(latest, CultureInfo.InvariantCulture) != revision.Revision)
                {
                    throw new InvalidOperationException(
                        "Exclusive sound-response activation was superseded by a newer rule revision.");
                }
            }

            // Counts rules whose newest revision is enabled, across all rules and not just the
            // batch, so any other rule left enabled makes the whole activation fail and roll back.
            var enabledWinners = await ExecuteScalarAsync(
                connection,
                transaction,
                """
                SELECT COUNT(*)
                FROM sound_response_rule_revisions AS candidate
                WHERE candidate.enabled = 1
                  AND candidate.revision = (
                      SELECT MAX(current.revision)
                      FROM sound_response_rule_revisions AS current
                      WHERE current.rule_id = candidate.rule_id
                  );
                """,
                configure: null,
                token).ConfigureAwait(false);
            if (Convert.ToInt32(enabledWinners, CultureInfo.InvariantCulture) != 1)
            {
                throw new InvalidOperationException(
                    "Exclusive sound-response activation did not produce exactly one enabled rule.");
            }

            // With the count known to be one, LIMIT 1 returns that single winner, which must be
            // the requested rule.
            var winner = await ExecuteScalarAsync(
                connection,
                transaction,
                """
                SELECT candidate.rule_id
                FROM sound_response_rule_revisions AS candidate
                WHERE candidate.enabled = 1
                  AND candidate.revision = (
                      SELECT MAX(current.revision)
                      FROM sound_response_rule_revisions AS current
                      WHERE current.rule_id = candidate.rule_id
                  )
                LIMIT 1;
                """,
                configure: null,
                token).ConfigureAwait(false);
            // Identifiers are stored in compact text form, so the winner is compared to the
            // compact form of the requested id, ordinally.
            if (!string.Equals(
                Convert.ToString(winner, CultureInfo.InvariantCulture),
                ToCompactId(enabledRuleId),
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Exclusive sound-response activation selected a different rule than requested.");
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one rule revision inside the caller's transaction; the same rule and revision may be
    /// written again only with an identical payload, which then changes nothing.
    /// </summary>
    private static async Task AppendRuleRevisionWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SoundResponseRuleRevisionRecord revision,
        CancellationToken token)
    {
        await using var existing = CreateCommand(
            connection,
            transaction,
            "SELECT * FROM sound_response_rule_revisions WHERE rule_id=$ruleId AND revision=$revision;",
            command =>
            {
                Add(command, "$ruleId", ToCompactId(revision.RuleId));
                Add(command, "$revision", revision.Revision);
            });
        await using var reader = await existing.ExecuteReaderAsync(token).ConfigureAwait(false);
        if (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            if (!RuleRevisionMatches(reader, revision))
                throw new InvalidOperationException("A different sound-response rule payload already occupies this revision.");
            // An identical row already present makes the append a no-op, so retries are
            // idempotent.
            return;
        }

        await ExecuteNonQueryAsync(
            connection,
            transaction,
            """
            INSERT INTO sound_response_rule_revisions (rule_id,revision,name,enabled,priority,trigger_policy_version,trigger_definition_json,response_action_json,monitoring_policy,created_at_utc_ticks,effective_from_utc_ticks,replaced_by_revision,canonical_payload_sha256,is_deleted)
            VALUES ($ruleId,$revision,$name,$enabled,$priority,$triggerPolicyVersion,$triggerDefinitionJson,$responseActionJson,$monitoringPolicy,$createdAtUtcTicks,$effectiveFromUtcTicks,$replacedByRevision,$canonicalPayloadSha256,$isDeleted);
            """,
            command =>
            {
                Add(command, "$ruleId", ToCompactId(revision.RuleId));
                Add(command, "$revision", revision.Revision);
                Add(command, "$name", revision.Name);
                Add(command, "$enabled", revision.Enabled ? 1 : 0);
                Add(command, "$priority", revision.Priority);
                Add(command, "$triggerPolicyVersion", revision.TriggerPolicyVersion);
                Add(command, "$triggerDefinitionJson", revision.TriggerDefinitionJson);
                Add(command, "$responseActionJson", revision.ResponseActionJson);
                Add(command, "$monitoringPolicy", (int)revision.MonitoringPolicy);
                Add(command, "$createdAtUtcTicks", SqliteEntityCodec.ToUtcTicks(revision.CreatedAtUtc));
                Add(command, "$effectiveFromUtcTicks", SqliteEntityCodec.ToUtcTicks(revision.EffectiveFromUtc));
                Add(command, "$replacedByRevision", revision.ReplacedByRevision);
                // The hash is stored lowercase so later ordinal comparisons do not depend on the
                // caller's hex casing.
                Add(command, "$canonicalPayloadSha256", revision.CanonicalPayloadSha256.ToLowerInvariant());
                Add(command, "$isDeleted", revision.IsDeleted ? 1 : 0);
            },
            token).ConfigureAwait(false);
    }

    public async ValueTask AppendAssetAsync(
        SoundResponseAssetRecord asset,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);
        asset.Validate();
        // The fingerprint is computed before the transaction so the write holds the lock only for
        // the check and insert.
        var fingerprint = BuildAssetFingerprint(asset);

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            await using var existing = CreateCommand(
                connection,
                transaction,
                "SELECT * FROM sound_response_assets WHERE asset_id = $assetId AND revision = $revision;",
                command =>
                {
                    Add(command, "$assetId", ToCompactId(asset.AssetId));
                    Add(command, "$revision", asset.Revision);
                });
            await using var existingReader = await existing.ExecuteReaderAsync(token).ConfigureAwait(false);
            if (await existingReader.ReadAsync(token).ConfigureAwait(false))
            {
                if (!AssetMatches(existingReader, asset))
                    throw new InvalidOperationException("A different sound-response asset already occupies this identifier.");
                // Same asset and revision with a matching payload is accepted as a replay without
                // writing.
                return;
            }

            await ExecuteNonQueryAsync(
                connection,
                transaction,
                """
                INSERT INTO sound_response_assets (
                    asset_id, revision, display_name, storage_mode, location, sha256, size_bytes, container_format,
                    sample_format, sample_rate, channels, duration_ticks, added_at_utc_ticks, validation_state, canonical_fingerprint,
                    generated_kind, generated_algorithm_revision, generated_seed, generated_fingerprint, legacy_v12_sha256)
                VALUES ($assetId, $revision, $displayName, $storageMode, $location, $sha256, $sizeBytes, $containerFormat,
                    $sampleFormat, $sampleRate, $channels, $durationTicks, $addedAtUtcTicks, $validationState, $fingerprint,
                    $generatedKind, $generatedAlgorithmRevision, $generatedSeed, $generatedFingerprint, $legacyV12Sha256);
                """,
                command =>
                {
                    Add(command, "$assetId", ToCompactId(asset.AssetId));
                    Add(command, "$revision", asset.Revision);
                    Add(command, "$displayName", asset.DisplayName);
                    Add(command, "$storageMode", asset.StorageMode);
                    Add(command, "$location", asset.Location);
                    // A null hash stays null; otherwise it is lowercased to match the ordinal
                    // comparison done when preparing an operation.
                    Add(command, "$sha256", asset.Sha256?.ToLowerInvariant());
                    Add(command, "$sizeBytes", asset.SizeBytes);
                    Add(command, "$containerFormat", asset.ContainerFormat);
                    Add(command, "$sampleFormat", asset.SampleFormat);
                    Add(command, "$sampleRate", asset.SampleRate);
                    Add(command, "$channels", asset.Channels);
                    Add(command, "$durationTicks", asset.DurationTicks);
                    Add(command, "$addedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(asset.AddedAtUtc));
                    Add(command, "$validationState", asset.ValidationState);
                    Add(command, "$fingerprint", fingerprint);
                    Add(command, "$generatedKind", asset.GeneratedKind);
                    Add(command, "$generatedAlgorithmRevision", asset.GeneratedAlgorithmRevision);
                    Add(command, "$generatedSeed", asset.GeneratedSeed);
                    Add(command, "$generatedFingerprint", asset.GeneratedFingerprint);
                    Add(command, "$legacyV12Sha256", asset.LegacyV12Sha256);
                },
                token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask AppendSuppressedDecisionAsync(
        SoundResponseSuppressedDecisionRecord record,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        record.Validate();
        // No write happens, but a cancelled token is still reported the same way a persisting
        // method would report it.
        cancellationToken.ThrowIfCancellationRequested();
        // Suppressed decision records are validated but deliberately not
        // persisted here.
        return ValueTask.CompletedTask;
    }

    public ValueTask AppendCandidateSuppressionAsync(
        SoundResponseCandidateSuppressionRecord record,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        record.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        // Candidate suppression records are validated but deliberately not
        // written to SQLite.
        return ValueTask.CompletedTask;
    }

    public async ValueTask<SoundResponseDailyLimitSnapshot> LoadSnapshotAsync(
        IReadOnlyCollection<SoundResponseDailyLimitKey> keys,
        int maxEntries,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var entries = await LoadDailyLimitEntriesAsync(
            connection,
            transaction: null,
            maxEntries,
            cancellationToken).ConfigureAwait(false);
        // All stored entries up to maxEntries are loaded, then narrowed to the requested keys; an
        // empty key set gives an empty snapshot.
        return new SoundResponseDailyLimitSnapshot(TrimDailyLimitEntries(entries, keys));
    }

    public async ValueTask CommitPreparedAsync(
        SoundResponseDailyLimitLedgerEntry entry,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        entry.Validate();

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            await ConfirmPreparedDailyLimitWithinTransactionAsync(
                connection,
                transaction,
                entry,
                token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<SoundResponsePrepareResult> PrepareOperationAsync(
        SoundResponsePreparedOperation prepared,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        prepared.Validate();

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        SoundResponsePrepareResult? result = null;
        await ExecuteWriteAsync(async (connection, transaction, token) =>
        {
            result = await PrepareOperationWithinTransactionAsync(
                connection,
                transaction,
                prepared,
                token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        // The delegate sets the result on every path that returns normally, so a null here means
        // the write delegate never completed.
        return result ?? throw new InvalidOperationException(
            "The sound-response prepare transaction did not produce a result.");
    }

    /// <summary>
    /// Checks run cheapest-first and return a rejection reason without queueing; exceptions from
    /// the run, idempotency and checkpoint checks abort the whole transaction instead.
    /// </summary>
    private static async Task<SoundResponsePrepareResult> PrepareOperationWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SoundResponsePreparedOperation prepared,
        CancellationToken token)
    {
        await RequireRunActiveWithinTransactionAsync(
            connection,
            transaction,
            prepared.RunId,
            token).ConfigureAwait(false);

        // Extra idempotency reservations are written before the checks below, so they persist only
        // if the transaction commits with an accepted result or with a rejection.
        foreach (var reservation in prepared.AdditionalIdempotencyReservations)
        {
            await AppendIdempotencyReservationWithinTransactionAsync(
                connection,
                transaction,
                reservation,
                token).ConfigureAwait(false);
        }

        await RequireMonitoringCheckpointAsync(
            connection,
            transaction,
            prepared.RunId,
            prepared.AudioTimelineAtUtc,
            prepared.MonitorCursorToken,
            token).ConfigureAwait(false);

        // The same rule revision, run, trigger and response already queued counts as a duplicate
        // regardless of that entry's state.
        var duplicate = await ExecuteScalarAsync(
            connection,
            transaction,
            """
            SELECT 1
            FROM sound_response_outbox
            WHERE rule_id=$ruleId
              AND rule_revision=$rule
              AND monitoring_run_id=$run
              AND trigger_identity_hash=$trigger
              AND response_identity_hash=$response
            LIMIT 1;
            """,
            command =>
            {
                Add(command, "$ruleId", ToCompactId(prepared.RuleId));
                Add(command, "$rule", prepared.RuleRevision);
                Add(command, "$run", ToCompactId(prepared.RunId));
                Add(command, "$trigger", prepared.TriggerIdentityHash);
                Add(command, "$response", prepared.ResponseIdentityHash);
            },
            token).ConfigureAwait(false);
        if (duplicate is not null && duplicate is not DBNull)
            return SoundResponsePrepareResult.Rejected("duplicate-outbox");

        long utcDay;
        // The UTC calendar day of the audio timeline point, stored as ticks at midnight; for
        // example 23:59 UTC maps to that day's midnight, not the next.
        utcDay = SqliteEntityCodec.ToUtcTicks(
            prepared.AudioTimelineAtUtc.UtcDateTime.Date);

        await using var asset = CreateCommand(
            connection,
            transaction,
            """
            SELECT display_name, storage_mode, location, sha256, container_format, sample_format, sample_rate, channels, duration_ticks, validation_state
            FROM sound_response_assets
            WHERE asset_id = $assetId AND revision = $revision;
            """,
            command =>
            {
                Add(command, "$assetId", ToCompactId(prepared.AssetId));
                Add(command, "$revision", prepared.AssetRevision);
            });
        await using var assetReader = await asset.ExecuteReaderAsync(token).ConfigureAwait(false);
        if (!await assetReader.ReadAsync(token).ConfigureAwait(false))
            return SoundResponsePrepareResult.Rejected("missing-asset");
        var assetDisplayName = assetReader.GetString(0);
        var assetLocation = assetReader.GetString(2);
        var assetSha256 = assetReader.IsDBNull(3) ? null : assetReader.GetString(3);
        // Every stored asset field the caller planned against must still match and the asset must
        // be Valid; any drift rejects the plan as stale instead of playing a different clip.
        if (!string.Equals(assetDisplayName, prepared.AssetDisplayName, StringComparison.Ordinal)
            || (SoundResponseAssetStorageMode)assetReader.GetInt32(1) != prepared.AssetStorageMode
            || !string.Equals(assetLocation, prepared.AssetLocation, StringComparison.Ordinal)
            || !string.Equals(assetSha256, prepared.AssetSha256?.ToLowerInvariant(), StringComparison.Ordinal)
            || (SoundResponseAudioContainerFormat)assetReader.GetInt32(4) != prepared.ContainerFormat
            || (SoundResponseAudioSampleFormat)assetReader.GetInt32(5) != prepared.SampleFormat
            || assetReader.GetInt32(6) != prepared.SampleRate
            || assetReader.GetInt32(7) != prepared.Channels
            || assetReader.GetInt64(8) != prepared.DurationTicks
            || (SoundResponseAssetValidationState)assetReader.GetInt32(9) != SoundResponseAssetValidationState.Valid)
        {
            return SoundResponsePrepareResult.Rejected("stale-asset");
        }

        await using var rule = CreateCommand(
            connection,
            transaction,
            """
            SELECT enabled, canonical_payload_sha256
            FROM sound_response_rule_revisions
            WHERE rule_id = $ruleId AND revision = $revision;
            """,
            command =>
            {
                Add(command, "$ruleId", ToCompactId(prepared.RuleId));
                Add(command, "$revision", prepared.RuleRevision);
            });
        await using var ruleReader = await rule.ExecuteReaderAsync(token).ConfigureAwait(false);
        // A missing revision and a disabled one give the same rejection.
        if (!await ruleReader.ReadAsync(token).ConfigureAwait(false) || ruleReader.GetInt32(0) != 1)
            return SoundResponsePrepareResult.Rejected("rule-not-enabled");
        // The stored hash is lowercase, so the caller's hash is lowercased before the ordinal
        // match.
        var payloadHash = ruleReader.IsDBNull(1) ? null : ruleReader.GetString(1);
        if (!string.Equals(payloadHash, prepared.RulePayloadSha256?.ToLowerInvariant(), StringComparison.Ordinal))
            return SoundResponsePrepareResult.Rejected("stale-rule");

        // All ledger entries are loaded without a cap so the limit check sees every counter, not a
        // trimmed snapshot.
        var currentLimits = await LoadDailyLimitEntriesAsync(
            connection,
            transaction,
            maxEntries: null,
            token).ConfigureAwait(false);
        var requirements = prepared.DailyLimitKeys.Select(key =>
            new SoundResponseDailyLimitRequirement(
                key,
                prepared.MaximumCueActivationsPerRuleMonitoringRunUtcDay,
                SoundResponseDailyLimitPolicy.UnlimitedDailyOutputs))
            .ToArray();
        // TryTake only checks capacity here; its result is discarded and nothing is counted until
        // the commit step.
        if (!SoundResponseDailyLimitAccounting.TryTake(currentLimits, requirements, out _))
            return SoundResponsePrepareResult.Rejected("daily-limit-exhausted");

        await using var count = CreateCommand(
            connection,
            transaction,
            """
            SELECT COUNT(*) FROM sound_response_outbox WHERE state IN (0,1,2);
            """,
            configure: null);
        var outboxCount = Convert.ToInt32(
            await count.ExecuteScalarAsync(token).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
        const int MaximumOutboxEntries = 64;
        // With 64 counted entries the 65th plan is rejected, so at most 64 such entries exist at
        // once.
        if (outboxCount >= MaximumOutboxEntries)
            return SoundResponsePrepareResult.Rejected("queue-full");

        foreach (var reservation in prepared.SuppressionReservations)
        {
            // Every suppression reservation records the same outbox response action, since the
            // loop reads it from the prepared operation.
            var action = prepared.Outbox.ResponseAction;
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                """
                INSERT INTO sound_response_idempotency_reservations (
                    rule_id,rule_revision,asset_id,asset_revision,asset_sha256,monitoring_run_id,
                    trigger_identity_hash,response_identity_hash,
                    utc_day,monitor_id,monitor_version,minimum_separation_ticks,maximum_outputs_per_day,
                    daily_output_count,action_kind,action_gain_db,is_muted,is_loop_enabled,interruption_policy,output_route_policy,
                    timeline_at_ticks,monitor_session_id,monitor_cursor_hash,reserved_utc_ticks,trace_id)
                VALUES ($ruleId,$rule,$asset,$assetRevision,$sha,$run,$triggerHash,$responseHash,$day,$monitor,$version,$separation,$context,
                    $outputs,$kind,$gain,$muted,$loop,$interruption,$route,$timeline,$session,$cursor,$reserved,$trace);
                """,
                command =>
                {
                    Add(command, "$ruleId", ToCompactId(prepared.RuleId));
                    Add(command, "$rule", prepared.RuleRevision);
                    Add(command, "$asset", ToCompactId(prepared.AssetId));
                    Add(command, "$assetRevision", prepared.AssetRevision);
                    Add(command, "$sha", prepared.AssetSha256);
                    Add(command, "$run", ToCompactId(prepared.RunId));
                    Add(command, "$triggerHash", prepared.TriggerIdentityHash);
                    Add(command, "$responseHash", prepared.ResponseIdentityHash);
                    Add(command, "$day", utcDay);
                    Add(command, "$timeline", SqliteEntityCodec.ToUtcTicks(prepared.AudioTimelineAtUtc));
                    Add(command, "$monitor", ToCompactId(MonitorIdentity));
                    Add(command, "$version", MonitorVersion);
                    Add(command, "$session", prepared.MonitorSessionId);
                    Add(command, "$cursor", ComputeCursorHash(prepared.MonitorCursorToken));
                    Add(command, "$separation", MinimumTriggerSeparationTicks);
                    Add(command, "$context", MaximumCueActivationsPerRuleMonitoringRunUtcDay);
                    // A new reservation starts with zero outputs counted for the day.
                    Add(command, "$outputs", 0);
                    Add(command, "$kind", (int)action.Kind);
                    Add(command, "$gain", action.GainDb);
                    Add(command, "$muted", action.IsMuted ? 1 : 0);
                    Add(command, "$loop", action.IsLoopEnabled ? 1 : 0);
                    Add(command, "$interruption", (int)action.InterruptionPolicy);
                    Add(command, "$route", (int)action.OutputRoutePolicy);
                    Add(command, "$reserved", SqliteEntityCodec.ToUtcTicks(prepared.ReservedAtUtc));
                    Add(command, "$trace", prepared.TraceIdentity);
                },
                token).ConfigureAwait(false);

            await InsertSuppressedDecisionAsync(
                connection,
                transaction,
                reservation.SuppressedDecision,
                token).ConfigureAwait(false);
        }

        // Each limited key is rewritten onto the unlimited-output policy so a zero-count ledger
        // row exists before commit.
        var precommitKeys = prepared.DailyLimitKeys
            .Where(key => key.Policy != SoundResponsePolicyReference.UnlimitedDailyOutputs)
            .Select(key => new SoundResponseDailyLimitKey(
                key.RuleId,
                key.RuleRevision,
                key.MonitoringRunId,
                key.UtcDay,
                SoundResponsePolicyReference.UnlimitedDailyOutputs,
                SoundResponseCompiledPolicyIdentity.UnlimitedDailyOutputsIdentity))
            .ToArray();
        foreach (var key in precommitKeys.Concat(
            prepared.PendingOutputDailyLimitKeys
                .Where(key => key.Policy != SoundResponsePolicyReference.UnlimitedDailyOutputs)
                .Select(key => new SoundResponseDailyLimitKey(
                    key.RuleId,
                    key.Revision,
                    key.RunId,
                    key.UtcDay,
                    SoundResponsePolicyReference.UnlimitedDailyOutputs,
                    SoundResponseCompiledPolicyIdentity.UnlimitedDailyOutputsIdentity)))
            .DistinctBy(key => ComputeDailyLimitStorageKey(key)))
        {
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                """
                INSERT INTO sound_response_daily_limit_ledger (
                    rule_id,revision,monitoring_run_id,metric_day,condition_policy_id,condition_policy_version_schema_major,condition_policy_fingerprint,
                    policy_id,policy_version_schema_major,policy_fingerprint,output_count)
                VALUES ($ruleId,$rev,$run,$day,$conditionId,$conditionMajor,$conditionFingerprint,$policyId,$outputMajor,$outputFingerprint,0)
                ON CONFLICT(rule_id,revision,monitoring_run_id,metric_day,policy_id,policy_version_schema_major,policy_fingerprint) DO NOTHING;
                """,
                command =>
                {
                    Add(command, "$ruleId", ToCompactId(key.RuleId));
                    Add(command, "$rev", key.RuleRevision);
                    Add(command, "$run", ToCompactId(key.MonitoringRunId));
                    Add(command, "$day", key.UtcDay);
                    Add(command, "$conditionId", key.Policy.PolicyId);
                    Add(command, "$conditionMajor", key.Policy.VersionSchemaMajor);
                    Add(command, "$conditionFingerprint", key.Policy.Fingerprint.ToLowerInvariant());
                    Add(command, "$policyId", key.OutputPolicy.PolicyId);
                    Add(command, "$outputMajor", key.OutputPolicy.VersionSchemaMajor);
                    Add(command, "$outputFingerprint", key.OutputPolicy.Fingerprint.ToLowerInvariant());
                },
                token).ConfigureAwait(false);
        }

        // The checkpoint is advanced in the same transaction as the enqueue, so both commit or
        // neither does.
        await UpsertMonitoringCheckpointAsync(
            connection,
            transaction,
            prepared.Checkpoint,
            token).ConfigureAwait(false);

        await ExecuteNonQueryAsync(
            connection,
            transaction,
            """
            INSERT INTO sound_response_outbox (
                event_id,rule_id,rule_revision,asset_id,asset_revision,asset_sha256,monitoring_run_id,
                trigger_identity_hash,response_identity_hash,
                monitor_id,monitor_version,monitor_cursor_hash,utc_day,failure_count,queue_sequence,
                state,claim_token,claimed_by,lease_expires_utc_ticks,schedule_kind,planned_at_utc_ticks,created_at_utc_ticks,
                action_kind,action_gain_db,is_muted,is_loop_enabled,interruption_policy,output_route_policy,render_intent_json,envelope_json,trace_id,
                response_evidence_occurrence_id,suppressed_decision_id,candidate_suppression_id,monitored_occurrence_id,failure_summary,last_failure_at_utc_ticks)
            VALUES ($eventId,$ruleId,$rule,$asset,$assetRevision,$sha,$run,$triggerHash,$responseHash,$monitor,$version,$cursor,$day,0,
                COALESCE((SELECT MAX(queue_sequence) + 1 FROM sound_response_outbox), 1),0,NULL,NULL,NULL,$kind,$utcCreated,$created,
                $actionKind,$gain,$muted,$loop,$interruption,$route,$render,$envelope,$trace,$evidenceOccurrence,$suppressedDecision,$candidateSuppression,$monitoredOccurrence,NULL,NULL);
            """,
            command =>
            {
                Add(command, "$eventId", ToCompactId(prepared.EventId));
                Add(command, "$ruleId", ToCompactId(prepared.RuleId));
                Add(command, "$rule", prepared.RuleRevision);
                Add(command, "$asset", ToCompactId(prepared.AssetId));
                Add(command, "$assetRevision", prepared.AssetRevision);
                Add(command, "$sha", prepared.AssetSha256);
                Add(command, "$run", ToCompactId(prepared.RunId));
                Add(command, "$triggerHash", prepared.TriggerIdentityHash);
                Add(command, "$responseHash", prepared.ResponseIdentityHash);
                Add(command, "$monitor", ToCompactId(MonitorIdentity));
                Add(command, "$version", MonitorVersion);
                Add(command, "$cursor", ComputeCursorHash(prepared.MonitorCursorToken));
                Add(command, "$day", utcDay);
                Add(command, "$kind", (int)prepared.Outbox.ScheduleKind);
                Add(command, "$utcCreated", SqliteEntityCodec.ToUtcTicks(prepared.Outbox.ScheduledAtUtc));
                Add(command, "$created", SqliteEntityCodec.ToUtcTicks(prepared.ReservedAtUtc));
                Add(command, "$actionKind", (int)prepared.Outbox.ResponseAction.Kind);
                Add(command, "$gain", prepared.Outbox.ResponseAction.GainDb);
                Add(command, "$muted", prepared.Outbox.ResponseAction.IsMuted ? 1 : 0);
                Add(command, "$loop", prepared.Outbox.ResponseAction.IsLoopEnabled ? 1 : 0);
                Add(command, "$interruption", (int)prepared.Outbox.ResponseAction.InterruptionPolicy);
                Add(command, "$route", (int)prepared.Outbox.ResponseAction.OutputRoutePolicy);
                Add(command, "$render", prepared.Outbox.RenderIntentJson);
                Add(command, "$envelope", prepared.Outbox.EnvelopeJson);
                Add(command, "$trace", prepared.TraceIdentity);
                Add(command, "$evidenceOccurrence", prepared.ResponseEvidenceOccurrenceId);
                Add(command, "$suppressedDecision", prepared.SuppressedDecisionId);
                Add(command, "$candidateSuppression", prepared.CandidateSuppressionId);
                Add(command, "$monitoredOccurrence", prepared.MonitoredOccurrenceId);
            },
            token).ConfigureAwait(false);

        // Acceptance returns the event id under which the outbox row was written.
        return SoundResponsePrepareResult.Accepted(prepared.EventId);
    }
}
