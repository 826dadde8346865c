/*
 * Reads stored evidence journals and evidence references, and builds storage-retention candidates
 * from noise events and their evidence, retention and journal rows. It also checks retention state
 * transitions, reads and appends operation-history retention settings, and reports the schema
 * version. Each public method first waits on InitializeAsync, then opens its own connection,
 * usually inside a transaction. Raw rows are mapped into Stored* records, and
 * MaterializeRetentionEventAsync or the equivalent loop in GetRetentionEventsAsync turns each
 * record into a StorageRetentionEvent with its evidence. Events that still have an evidence
 * journal row are left out of every retention read.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.Statistics;
using ValdeNo.Application.Storage;
using ValdeNo.Application.Export;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository :
    IMonitoringRepository,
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
        /// Returns null when the event has no journal header. Otherwise it checks the header, loads
        /// every segment row and builds an EvidenceJournal from them. Any mismatch or rejected
        /// content surfaces as InvalidDataException, so callers see stored corruption as a single
        /// exception type.
        /// </summary>
        private static async Task<EvidenceJournal?> ReadEvidenceJournalAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            NoiseEventId eventId,
            CancellationToken cancellationToken)
        {
            await using var headerCommand = CreateCommand(
                connection,
                transaction,
                SelectEvidenceJournalSql,
                command => Add(command, "$eventId", ToId(eventId)));
            // The header reader sits in its own block, so it is disposed before the segments
            // command runs on the same connection and transaction.
            StoredEvidenceJournalHeader? header;
            await using (var reader = await headerCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                header = await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                    ? ReadStoredEvidenceJournalHeader(reader)
                    : null;
            }

            if (header is null)
            {
                return null;
            }

            // The stored event id must equal the requested id, and only protocol version 1 is
            // accepted. Any other version is treated as corrupt rather than being interpreted.
            if (header.EventId != eventId || header.ProtocolVersion != 1)
            {
                throw new InvalidDataException("Stored evidence journal header is invalid.");
            }

            var segments = ImmutableArray.CreateBuilder<EvidenceJournalSegment>();
            await using var segmentsCommand = CreateCommand(
                connection,
                transaction,
                SelectEvidenceJournalSegmentsSql,
                command => Add(command, "$eventId", ToId(eventId)));
            await using (var reader = await segmentsCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    segments.Add(ReadEvidenceJournalSegment(reader));
                }
            }

            // The segment rows must match the header's planned count exactly. For example, a
            // header planning 3 segments with only 2 stored rows throws here instead of returning
            // a partial journal.
            if (segments.Count != header.PlannedSegmentCount)
            {
                throw new InvalidDataException(
                    "Stored evidence journal segment count does not match its header.");
            }

            // ArgumentException from the EvidenceJournal constructor means the stored segments
            // broke one of its rules. It is rewrapped with the original as the inner exception.
            try
            {
                return new EvidenceJournal(
                    header.OperationId,
                    header.SessionId,
                    header.EventId,
                    segments.ToImmutable());
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException(
                    "Stored evidence journal content is invalid.",
                    exception);
            }
        }

        /// <summary>
        /// Builds one EvidenceReference per evidence row for the event. It returns an empty array
        /// when there are no rows, which callers turn into a false has-evidence flag.
        /// </summary>
        private static async Task<ImmutableArray<EvidenceReference>> ReadEvidenceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            NoiseEventId eventId,
            CancellationToken cancellationToken)
        {
            var references = ImmutableArray.CreateBuilder<EvidenceReference>();
            await using var command = CreateCommand(
                connection,
                transaction,
                SelectEvidenceSql,
                c => Add(c, "$eventId", ToId(eventId)));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The audio format is rebuilt from three columns: sample rate, channel count and
                // the sample-format enum.
                var format = new AudioFormat(
                    ReadInt32(reader, "sample_rate"),
                    ReadInt32(reader, "channels"),
                    ReadEnum<AudioSampleFormat>(reader, "sample_format"));
                // Unlike journal segments, byte_length and sha256 are required here. Start and end
                // come from stored monotonic ticks, not UTC ticks.
                references.Add(new EvidenceReference(
                    new EvidenceId(ReadGuid(reader, "evidence_id")),
                    ReadRequiredString(reader, "relative_path"),
                    format,
                    ReadInt64(reader, "byte_length"),
                    ReadRequiredString(reader, "sha256"),
                    SqliteEntityCodec.FromMonotonicTicks(
                        ReadInt64(reader, "started_at_monotonic_ticks")),
                    SqliteEntityCodec.FromMonotonicTicks(
                        ReadInt64(reader, "ended_at_monotonic_ticks"))));
            }

            return references.ToImmutable();
        }

        /// <summary>
        /// Maps one header row. The event and session ids are wrapped in their typed ids, while the
        /// operation id stays a raw Guid.
        /// </summary>
        private static StoredEvidenceJournalHeader ReadStoredEvidenceJournalHeader(SqliteDataReader reader)
        {
            return new StoredEvidenceJournalHeader(
                new NoiseEventId(ReadGuid(reader, "event_id")),
                new MonitoringSessionId(ReadGuid(reader, "session_id")),
                ReadGuid(reader, "operation_id"),
                ReadInt32(reader, "protocol_version"),
                ReadInt32(reader, "planned_segment_count"));
        }

        /// <summary>
        /// Maps one journal segment row. Byte length, hash and failure detail are nullable here, so
        /// a segment can be stored before its size and hash are known.
        /// </summary>
        private static EvidenceJournalSegment ReadEvidenceJournalSegment(SqliteDataReader reader)
        {
            var format = new AudioFormat(
                ReadInt32(reader, "sample_rate"),
                ReadInt32(reader, "channels"),
                ReadEnum<AudioSampleFormat>(reader, "sample_format"));
            return new EvidenceJournalSegment(
                ReadInt32(reader, "ordinal"),
                new EvidenceId(ReadGuid(reader, "evidence_id")),
                ReadRequiredString(reader, "relative_path"),
                format,
                SqliteEntityCodec.FromMonotonicTicks(
                    ReadInt64(reader, "started_at_monotonic_ticks")),
                SqliteEntityCodec.FromMonotonicTicks(
                    ReadInt64(reader, "ended_at_monotonic_ticks")),
                ReadNullableInt64(reader, "byte_length"),
                ReadNullableString(reader, "sha256"),
                ReadEnum<EvidenceJournalSegmentState>(
                    reader, "state"),
                ReadNullableString(reader, "failure_detail"));
        }

        /// <summary>
        /// Asynchronously enumerates safely retained evidence candidates in oldest terminal event order.
        /// </summary>
        /// <param name="cancellationToken">Cancels the read or its suspended stream enumeration.</param>
        /// <returns>An ordered pull-based stream of locked and unlocked retained-evidence states.</returns>
        public async IAsyncEnumerable<StorageRetentionEvent> GetRetentionEventsAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Initialization is awaited before any connection opens, so the schema exists when the
            // query runs.
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // One transaction spans the candidate query and every per-event evidence read, so all
            // of them read the same database state.
            using var transaction = connection.BeginTransaction();
            // The LEFT JOIN on the journal combined with "journal.event_id IS NULL" keeps only
            // events without a journal row. An event with no retention row reports state 0 and
            // unlocked. Evidence sizes are summed per event, or 0 when it has none; for example,
            // rows of 1000 and 2500 bytes give 3500. Rows are ordered by end time, and the event
            // id breaks ties.
            const string sql = """
                SELECT
                    events.event_id,
                    events.ended_at_utc_ticks,
                    COALESCE(SUM(evidence.byte_length), 0) AS stored_evidence_bytes,
                    COALESCE(retention.state, 0) AS retention_state,
                    COALESCE(retention.is_locked, 0) AS retention_is_locked,
                    retention.recycle_bin_entered_at_utc_ticks
                FROM noise_events AS events
                LEFT JOIN event_evidence AS evidence ON evidence.event_id = events.event_id
                LEFT JOIN event_evidence_retention AS retention
                    ON retention.event_id = events.event_id
                LEFT JOIN event_evidence_journal AS journal
                    ON journal.event_id = events.event_id
                WHERE journal.event_id IS NULL
                GROUP BY
                    events.event_id,
                    events.ended_at_utc_ticks,
                    retention.state,
                    retention.is_locked,
                    retention.recycle_bin_entered_at_utc_ticks
                ORDER BY events.ended_at_utc_ticks, events.event_id;
                """;
            await using var command = CreateCommand(connection, transaction, sql);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // All candidate rows are buffered in a list. The query's reader is therefore closed
            // before evidence queries run on the same connection and before the consumer is handed
            // any item.
            var storedEvents = new List<StoredRetentionEvent>();
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                storedEvents.Add(ReadStoredRetentionEvent(reader));
            }
            // The reader is disposed explicitly here, rather than at method exit, so the evidence
            // reads below do not overlap an open reader.
            await reader.DisposeAsync().ConfigureAwait(false);

            foreach (var storedEvent in storedEvents)
            {
                // The enumeration can stay suspended between yields for any length of time, so
                // cancellation is checked again before each event's evidence read.
                cancellationToken.ThrowIfCancellationRequested();
                var evidence = await ReadEvidenceAsync(
                    connection,
                    transaction,
                    storedEvent.EventId,
                    cancellationToken).ConfigureAwait(false);
                // A Deleted event reports 0 stored bytes even when evidence rows are still summed.
                // For example, a Deleted event whose rows total 3500 bytes yields a candidate of 0
                // bytes.
                var storedBytes = storedEvent.State == StorageEvidenceState.Deleted
                    ? 0L
                    : storedEvent.StoredEvidenceBytes;
                // The last candidate argument is true exactly when at least one evidence reference
                // was read for the event.
                yield return new StorageRetentionEvent(
                    new StorageRetentionCandidate(
                        storedEvent.EventId,
                        storedEvent.EndedAtUtc,
                        storedBytes,
                        storedEvent.IsLocked,
                        storedEvent.State,
                        storedEvent.RecycleBinEnteredAtUtc,
                        evidence.IsEmpty ? false : true),
                    evidence);
            }

            // The transaction is never committed because nothing is written. If the consumer stops
            // early, the using declarations still dispose the transaction, command and connection
            // when the enumerator is disposed.
            await transaction.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves one durable evidence event independent of its age-based locked or unlocked state.
        /// </summary>
        /// <param name="eventId">The selected unique noise-event identity.</param>
        /// <param name="cancellationToken">Cancels the lookup.</param>
        /// <returns>The event and its evidence set, or <see langword="null"/> when no such event outside an open evidence journal exists.</returns>
        public async ValueTask<StorageRetentionEvent?> GetRetentionEventAsync(
            NoiseEventId eventId,
            CancellationToken cancellationToken = default)
        {
            // This single-event lookup also rejects calls once disposal has started, after
            // initialization completes.
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            ThrowIfDisposalStarted();
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            using var transaction = connection.BeginTransaction();
            await using var command = CreateCommand(
                connection,
                transaction,
                SelectRetentionEventSql,
                c => Add(c, "$eventId", ToId(eventId)));
            // SelectRetentionEventSql must expose the same column aliases as the streaming query,
            // because both are mapped by ReadStoredRetentionEvent. Only the first row is read.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var storedEvent = await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                ? ReadStoredRetentionEvent(reader)
                : null;
            // The reader is closed before MaterializeRetentionEventAsync issues its evidence query
            // on the same transaction.
            await reader.DisposeAsync().ConfigureAwait(false);
            if (storedEvent is null)
            {
                // The read transaction is committed even when no row matched, and the method
                // returns null. That is also the result for an event that has a journal, if the
                // query excludes such events.
                transaction.Commit();
                return null;
            }

            var result = await MaterializeRetentionEventAsync(
                connection,
                transaction,
                storedEvent,
                cancellationToken).ConfigureAwait(false);
            transaction.Commit();
            return result;
        }

        /// <summary>
        /// Binds the event id and the Retained state value to EnsureRetentionStateSql. It returns
        /// the affected-row count reported by ExecuteNonQueryAsync, which the caller can inspect.
        /// </summary>
        private static Task<int> EnsureRetentionStateAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            NoiseEventId eventId,
            CancellationToken cancellationToken)
        {
            return ExecuteNonQueryAsync(
                connection,
                transaction,
                EnsureRetentionStateSql,
                command =>
                {
                    Add(command, "$eventId", ToId(eventId));
                    Add(command, "$retainedState", (int)StorageEvidenceState.Retained);
                },
                cancellationToken);
        }

        /// <summary>
        /// Guards retention state changes before they are written. Values outside the enum are
        /// rejected first, even when cast from an integer.
        /// </summary>
        private static void ValidateRetentionTransition(
            StorageEvidenceState expectedState,
            StorageEvidenceState nextState,
            DateTimeOffset? recycleBinEnteredAtUtc)
        {
            if (!Enum.IsDefined(expectedState))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(expectedState),
                    expectedState,
                    "The expected evidence state is not defined.");
            }

            if (!Enum.IsDefined(nextState))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(nextState),
                    nextState,
                    "The next evidence state is not defined.");
            }

            // Only five moves are allowed: Retained and RecycleBin can move to each other, either
            // can claim deletion, and a claim can become Deleted. Deleted is terminal, and
            // RecycleBin cannot go straight to Deleted; it must pass through DeletionClaimed
            // first.
            var isValidTransition = (expectedState, nextState) is
                (StorageEvidenceState.Retained, StorageEvidenceState.RecycleBin) or
                    (StorageEvidenceState.RecycleBin, StorageEvidenceState.Retained) or
                    (StorageEvidenceState.Retained, StorageEvidenceState.DeletionClaimed) or
                    (StorageEvidenceState.RecycleBin, StorageEvidenceState.DeletionClaimed) or
                    (StorageEvidenceState.DeletionClaimed, StorageEvidenceState.Deleted);
            if (!isValidTransition)
            {
                throw new ArgumentException(
                    "Evidence retention transitions must move between retained and recycle-bin states, " +
                    "claim deletion, or finalize a prior deletion claim.",
                    nameof(nextState));
            }

            // A move into RecycleBin must carry its entry instant, which is stored as
            // recycle_bin_entered_at_utc_ticks.
            if (nextState == StorageEvidenceState.RecycleBin && recycleBinEnteredAtUtc is null)
            {
                throw new ArgumentException(
                    "Recycle-bin transitions require their UTC entry instant.",
                    nameof(recycleBinEnteredAtUtc));
            }

            // Any other move must pass null. A stale entry instant therefore cannot be attached to
            // Retained, DeletionClaimed or Deleted.
            if (nextState != StorageEvidenceState.RecycleBin && recycleBinEnteredAtUtc is not null)
            {
                throw new ArgumentException(
                    "Only recycle-bin transitions may specify an entry instant.",
                    nameof(recycleBinEnteredAtUtc));
            }
        }

        /// <summary>
        /// Builds a single-event result in the same way GetRetentionEventsAsync builds each
        /// streamed item. It applies the same zero-byte rule for Deleted and the same has-evidence
        /// flag.
        /// </summary>
        private static async Task<StorageRetentionEvent> MaterializeRetentionEventAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            StoredRetentionEvent storedEvent,
            CancellationToken cancellationToken)
        {
            var evidence = await ReadEvidenceAsync(
                connection,
                transaction,
                storedEvent.EventId,
                cancellationToken).ConfigureAwait(false);
            var storedBytes = storedEvent.State == StorageEvidenceState.Deleted
                ? 0L
                : storedEvent.StoredEvidenceBytes;
            return new StorageRetentionEvent(
                new StorageRetentionCandidate(
                    storedEvent.EventId,
                    storedEvent.EndedAtUtc,
                    storedBytes,
                    storedEvent.IsLocked,
                    storedEvent.State,
                    storedEvent.RecycleBinEnteredAtUtc,
                    evidence.IsEmpty ? false : true),
                evidence);
        }

        /// <summary>
        /// Maps the aliased candidate columns into a StoredRetentionEvent. End time and recycle-bin
        /// entry are decoded from UTC ticks, and a NULL entry becomes a null instant.
        /// </summary>
        private static StoredRetentionEvent ReadStoredRetentionEvent(SqliteDataReader reader)
        {
            var eventId = new NoiseEventId(ReadGuid(reader, "event_id"));
            var endedAtUtc = SqliteEntityCodec.FromUtcTicks(
                ReadInt64(reader, "ended_at_utc_ticks"));
            var storedBytes = ReadInt64(reader, "stored_evidence_bytes");
            var state = ReadEnum<StorageEvidenceState>(reader, "retention_state");
            var isLocked = ReadBoolean(reader, "retention_is_locked");
            var enteredTicks = ReadNullableInt64(reader, "recycle_bin_entered_at_utc_ticks");
            return new StoredRetentionEvent(
                eventId,
                endedAtUtc,
                storedBytes,
                state,
                isLocked,
                enteredTicks is null
                    ? null
                    : SqliteEntityCodec.FromUtcTicks(enteredTicks.Value));
        }

        /// <summary>
        /// Reads the most recently persisted operation-history retention setting, or the default when none exists.
        /// </summary>
        /// <param name="cancellationToken">Cancels the read.</param>
        /// <returns>The persisted retention settings.</returns>
        public async ValueTask<SoundResponseOperationHistoryRetentionSettings> GetOperationHistoryRetentionSettingsAsync(
            CancellationToken cancellationToken = default)
        {
            // The setting with the highest revision wins. The read needs no transaction, so null
            // is passed for it.
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            const string sql =
                "SELECT retention_days FROM sound_response_operation_history_retention_settings ORDER BY revision DESC LIMIT 1;";
            var value = await ExecuteScalarAsync(connection, null, sql, null, cancellationToken).ConfigureAwait(false);
            // Both a missing row and a NULL retention_days fall back to the default settings. The
            // stored value is converted to int using the invariant culture.
            return value is null or DBNull
                ? SoundResponseOperationHistoryRetentionSettings.Default
                : new SoundResponseOperationHistoryRetentionSettings(
                    Convert.ToInt32(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Persists a new operation-history retention setting.
        /// </summary>
        /// <param name="settings">The setting to persist.</param>
        /// <param name="cancellationToken">Cancels the write before commit.</param>
        /// <returns>A task that completes after the write has been persisted.</returns>
        public async ValueTask SaveOperationHistoryRetentionSettingsAsync(
            SoundResponseOperationHistoryRetentionSettings settings,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(settings);
            // The change timestamp is taken before waiting on initialization, so it records when
            // the save was requested.
            var changedAtUtc = DateTimeOffset.UtcNow;
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            // A new revision is appended; earlier revisions are kept.
            await ChangeSoundResponseOperationHistoryRetentionAsync(settings, changedAtUtc, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Ensures the monitoring database exists and the repository adapter can perform durable operations.
        /// </summary>
        /// <param name="cancellationToken">Cancels the wait for initialization.</param>
        /// <returns>A task that completes after asynchronous schema initialization returns.</returns>
        public async ValueTask InitializeAsync(
            CancellationToken cancellationToken = default)
        {
            // Task.WaitAsync returns an already completed task without looking at the token, so
            // this explicit check is needed. Without it, a cancelled token would not throw once
            // initialization has finished.
            cancellationToken.ThrowIfCancellationRequested();
            // WaitAsync cancels only this caller's wait; the shared initialization task keeps
            // running for other callers.
            await GetInitializationTask()
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the durable schema version, initializing the repository first when necessary.
        /// </summary>
        /// <param name="cancellationToken">Cancels initialization or the database read.</param>
        /// <returns>The current persisted schema version.</returns>
        public async ValueTask<int> GetSchemaVersionAsync(
            CancellationToken cancellationToken = default)
        {
            // Reads the version from the single row whose singleton column is 1, after
            // initialization and a disposal check.
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            ThrowIfDisposalStarted();
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var version = await ExecuteScalarAsync(
                    connection,
                    null,
                    "SELECT version FROM schema_version WHERE singleton = 1;",
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
            // The scalar is converted to int using the invariant culture.
            return Convert.ToInt32(version, CultureInfo.InvariantCulture);
        }
}
