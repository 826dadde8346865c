/*
 * Persists sound-response configuration into SQLite and manages the repository's disposal. Each
 * write validates its input, awaits InitializeAsync, then runs its SQL through ExecuteWriteAsync,
 * which supplies the connection, transaction and token to a callback. Rule-revision and asset
 * appends are idempotent: if a row with the same key already exists, the new payload must match
 * it, and otherwise the append throws. Exclusive activation appends several rule revisions in one
 * callback and then re-queries the table to confirm that exactly the requested rule is the enabled
 * latest revision. DisposeAsync coordinates with other members through _lifecycleSync,
 * _disposeStarted, _pendingWrites and _pendingWritesDrained.
 */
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
    /// <summary>
    /// Idempotent disposal: only the first caller starts DisposeCoreAsync, under the lock, and
    /// every caller, including later ones, awaits that same cached task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_lifecycleSync)
        {
            if (_disposeTask is null)
            {
                // The flag is set inside the lock before disposal work starts, so a later
                // ThrowIfDisposalStarted check, as in GetSynchronousModeAsync, can refuse new
                // work.
                _disposeStarted = true;
                // Checking IsValueCreated keeps disposal from starting initialization just to shut
                // it down; a null value tells DisposeCoreAsync that the database was never
                // initialized.
                var initialization = _initialization.IsValueCreated
                    ? _initialization.Value
                    : null;
                // With no writes in flight, disposal needs no wait. Otherwise it reuses or creates
                // one shared completion source; RunContinuationsAsynchronously keeps whatever
                // completes it from running the disposal continuation inline.
                var pendingWrites = _pendingWrites == 0
                    ? Task.CompletedTask
                    : (_pendingWritesDrained ??= new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                _disposeTask = DisposeCoreAsync(initialization, pendingWrites);
            }

            // A fresh ValueTask wraps the cached task on every call, so repeated or concurrent
            // DisposeAsync calls are all safe to await.
            return new ValueTask(_disposeTask);
        }
    }

    public void Dispose()
    {
        // Blocks until asynchronous disposal finishes; GetAwaiter().GetResult() rethrows any
        // disposal exception directly rather than wrapped in an AggregateException.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    internal async ValueTask<int> GetSynchronousModeAsync(
        CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var value = await ExecuteScalarAsync(
            connection,
            transaction: null,
            "PRAGMA synchronous;",
            configure: null,
            cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The revision is validated before initialization, so a malformed record fails without
    /// touching the database.
    /// </summary>
    public async ValueTask AppendRuleRevisionAsync(
        SoundResponseRuleRevisionRecord revision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(revision);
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

    /// <summary>
    /// Appends successor revisions for several rules in one write transaction so that exactly one
    /// rule, enabledRuleId, ends up enabled. Argument checks run before any database work.
    /// </summary>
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

        // Copying the list gives the checks below and the transaction callback the same fixed set
        // of revisions.
        var batch = revisions.ToArray();
        foreach (var revision in batch)
        {
            ArgumentNullException.ThrowIfNull(revision);
            revision.Validate();
        }

        // Example: two revisions for rule A give one distinct id against a length of two, so the
        // batch is rejected.
        if (batch.Select(static revision => revision.RuleId).Distinct().Count() != batch.Length)
            throw new ArgumentException(
                "Exclusive rule activation accepts at most one successor per rule.",
                nameof(revisions));

        var enabled = batch.Where(static revision => revision.Enabled).ToArray();
        // Example: if A is enabled and B is disabled, the batch passes only when enabledRuleId is
        // A. A batch with no enabled revision, or with two, is rejected.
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
                // MAX over no rows yields NULL, which arrives as DBNull and marks a rule with no
                // stored revisions.
                var latestRevision = latest is null or DBNull
                    ? (int?)null
                    : Convert.ToInt32(latest, CultureInfo.InvariantCulture);
                // Trace: if the stored maximum is 3, revision 4 is accepted as a successor and
                // revision 3 as a replay, which must then match the stored payload. Revisions 2
                // and 5 throw. If the rule has no rows, only revision 1 is accepted.
                var isInitialRevision = latestRevision is null && revision.Revision == 1;
                var isImmediateSuccessor = latestRevision == revision.Revision - 1;
                var isIdempotentReplay = latestRevision == revision.Revision;
                if (!isInitialRevision && !isImmediateSuccessor && !isIdempotentReplay)
                {
                    throw new InvalidOperationException(
                        "Exclusive sound-response activation contains a stale or non-successor revision.");
                }

                // The shared helper either inserts the revision or confirms that an identical row
                // already exists.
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
                // At this point each rule has at least its submitted revision, so MAX is non-null.
                // It must still equal the submitted number: a stored higher revision means the
                // batch replayed an older payload.
                if (Convert.ToInt32(latest, CultureInfo.InvariantCulture) != revision.Revision)
                {
                    throw new InvalidOperationException(
                        "Exclusive sound-response activation was superseded by a newer rule revision.");
                }
            }

            // Counts enabled latest revisions across the whole table, not only the batch. If a
            // rule outside the batch still has an enabled latest revision, the count exceeds one
            // and the activation throws.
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

            // The count above is exactly one here, so LIMIT 1 returns the single enabled rule. Its
            // compact id is then compared ordinally with the requested rule.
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
    /// Writes one rule revision keyed by (rule_id, revision). If the key already exists,
    /// RuleRevisionMatches must accept the stored row; a matching row returns without inserting,
    /// which makes replays harmless.
    /// </summary>
    private static async Task AppendRuleRevisionWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SoundResponseRuleRevisionRecord revision,
        CancellationToken token)
    {
        // SELECT * is used so RuleRevisionMatches can compare the full stored row against the
        // incoming record.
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
                // Booleans are stored as integers 0 and 1, which the exclusive-activation queries
                // test with enabled = 1.
                Add(command, "$enabled", revision.Enabled ? 1 : 0);
                Add(command, "$priority", revision.Priority);
                Add(command, "$triggerPolicyVersion", revision.TriggerPolicyVersion);
                Add(command, "$triggerDefinitionJson", revision.TriggerDefinitionJson);
                Add(command, "$responseActionJson", revision.ResponseActionJson);
                // The monitoring policy is stored as its underlying enum integer.
                Add(command, "$monitoringPolicy", (int)revision.MonitoringPolicy);
                Add(command, "$createdAtUtcTicks", SqliteEntityCodec.ToUtcTicks(revision.CreatedAtUtc));
                Add(command, "$effectiveFromUtcTicks", SqliteEntityCodec.ToUtcTicks(revision.EffectiveFromUtc));
                Add(command, "$replacedByRevision", revision.ReplacedByRevision);
                // The hash is lowercased so the same digest is stored identically whatever case
                // the caller used.
                Add(command, "$canonicalPayloadSha256", revision.CanonicalPayloadSha256.ToLowerInvariant());
                Add(command, "$isDeleted", revision.IsDeleted ? 1 : 0);
            },
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends one asset revision keyed by (asset_id, revision). A matching existing row makes the
    /// call a no-op, and a differing row throws. The fingerprint is built before initialization, so
    /// any failure there happens before the database is touched.
    /// </summary>
    public async ValueTask AppendAssetAsync(
        SoundResponseAssetRecord asset,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);
        asset.Validate();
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
                // AssetMatches compares the stored row with the incoming asset; the exception text
                // names the identifier even though the key also includes the revision.
                if (!AssetMatches(existingReader, asset))
                    throw new InvalidOperationException("A different sound-response asset already occupies this identifier.");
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
                    // Sha256 may be null; only a present hash is lowercased, and null is passed
                    // through unchanged.
                    Add(command, "$sha256", asset.Sha256?.ToLowerInvariant());
                    Add(command, "$sizeBytes", asset.SizeBytes);
                    Add(command, "$containerFormat", asset.ContainerFormat);
                    Add(command, "$sampleFormat", asset.SampleFormat);
                    Add(command, "$sampleRate", asset.SampleRate);
                    Add(command, "$channels", asset.Channels);
                    Add(command, "$durationTicks", asset.DurationTicks);
                    Add(command, "$addedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(asset.AddedAtUtc));
                    Add(command, "$validationState", asset.ValidationState);
                    // The precomputed fingerprint fills the canonical_fingerprint column, which
                    // has no direct property on the record.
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

    /// <summary>
    /// The method is not async, so validation and cancellation exceptions are thrown directly from
    /// the call rather than through the returned task.
    /// </summary>
    public ValueTask AppendSuppressedDecisionAsync(
        SoundResponseSuppressedDecisionRecord record,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        record.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        // Suppressed decision records are validated but deliberately not
        // persisted here.
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Like the suppressed-decision append, any failure surfaces synchronously, and success returns
    /// an already completed task.
    /// </summary>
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

    /// <summary>
    /// Only keys is null-checked here; maxEntries is passed unchanged to
    /// GetDailyLimitSnapshotAsync, which builds the snapshot.
    /// </summary>
    public async ValueTask<SoundResponseDailyLimitSnapshot> LoadSnapshotAsync(
        IReadOnlyCollection<SoundResponseDailyLimitKey> keys,
        int maxEntries,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);

        return await GetDailyLimitSnapshotAsync(keys, maxEntries, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The validated entry is confirmed inside a single write transaction by
    /// ConfirmPreparedDailyLimitWithinTransactionAsync.
    /// </summary>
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

    /// <summary>
    /// The write callback returns no value, so the prepare result is captured in a local variable.
    /// If the callback completes without assigning it, the method throws instead of returning null.
    /// </summary>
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

        return result ?? throw new InvalidOperationException(
            "The sound-response prepare transaction did not produce a result.");
    }
}
