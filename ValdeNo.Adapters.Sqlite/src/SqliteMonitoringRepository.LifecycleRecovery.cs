/*
 * Supports startup recovery of monitoring lifecycles. Equivalence checks compare an incoming
 * session or system gap with a stored one, field by field. Readers fetch sessions, gaps, audit
 * entries, lifecycle audit operations, outbox items and events, all on the connection and
 * transaction the caller passes in, so every read and append shares the caller's transaction.
 * Audit builders produce recovery audits whose operation keys depend only on the subject's kind
 * and ID. The historical audit-gap path reads by operation key before appending, so it adds at
 * most one AuditGapDetected entry per key.
 */
using Microsoft.Data.Sqlite;
using System.Collections;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text.Json;
using ValdeNo.Application.Export;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Events;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository : IMonitoringRepository, IAuditOperationLookup, IEventEvidenceJournalRepository, IStorageRetentionRepository, IMonitoringLifecycleRecoveryRepository, IMonitoringLifecycleAuditRepository, IEventTerminalCommitRepository, IEventClassificationRevisionRepository, IEventReviewRevisionRepository, IHomeActivityDeclarationRepository, IExportSnapshotRepository, IMonitoringContaminationPersistenceRepository, ISoundResponsePersistenceRepository, ISoundResponseDailyLimitLedger, IMonitoredHighNoiseOccurrenceRepository, IMonitoredHighNoiseOccurrenceDurableSpool, IMonitoredLevelMinuteAggregateRepository, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Equal only when HasSameSessionOrigin holds and both the UTC and local end times, the
    /// lifecycle state and the recovery observation also match. Two sessions that differ only in
    /// how they ended are therefore not equivalent.
    /// </summary>
    private static bool SessionsAreEquivalent(MonitoringSession existing, MonitoringSession incoming)
    {
        return HasSameSessionOrigin(existing, incoming) &&
            existing.EndedAtUtc == incoming.EndedAtUtc &&
            existing.EndedAt == incoming.EndedAt &&
            existing.LifecycleState == incoming.LifecycleState &&
            existing.RecoveryObservation == incoming.RecoveryObservation;
    }

    /// <summary>
    /// Compares the identity and start fields of two gaps, including both UTC and local start times
    /// and the monotonic epoch. Detail uses ordinal comparison, so "Sensor" and "sensor" count as
    /// different origins.
    /// </summary>
    private static bool HasSameSystemGapOrigin(SystemGap existing, SystemGap incoming)
    {
        return existing.Id == incoming.Id &&
            existing.SessionId == incoming.SessionId &&
            existing.Kind == incoming.Kind &&
            existing.StartedAtUtc == incoming.StartedAtUtc &&
            existing.StartedAt == incoming.StartedAt &&
            existing.MonotonicEpoch == incoming.MonotonicEpoch &&
            string.Equals(existing.Detail, incoming.Detail, StringComparison.Ordinal);
    }

    /// <summary>
    /// Adds the end fields, lifecycle state and recovery observation to the origin check. A gap
    /// stored as open and the same gap arriving as closed share an origin but are not equivalent.
    /// </summary>
    private static bool SystemGapsAreEquivalent(SystemGap existing, SystemGap incoming)
    {
        return HasSameSystemGapOrigin(existing, incoming) &&
            existing.EndedAtUtc == incoming.EndedAtUtc &&
            existing.EndedAt == incoming.EndedAt &&
            existing.LifecycleState == incoming.LifecycleState &&
            existing.RecoveryObservation == incoming.RecoveryObservation;
    }

    /// <summary>
    /// Builds the SessionInterruptedUncleanly audit for a session found open at startup. Each call
    /// creates a new audit ID, but the operation key depends only on the session ID, so two calls
    /// for the same session produce the same key.
    /// </summary>
    private static AuditEntry CreateLifecycleRecoveryAudit(
        MonitoringSession interruptedSession,
        MonitoringStartupRecoveryRequest request)
    {
        // Rejecting sessions that are not interrupted keeps this audit from being written for a
        // session that is still open or ended normally.
        if (!interruptedSession.IsInterrupted)
        {
            throw new ArgumentException("A lifecycle recovery audit requires an interrupted session.", nameof(interruptedSession));
        }

        // A session whose epoch is unknown gets its own wording, which separates legacy rows from
        // sessions left open by an earlier runtime with a known epoch.
        string details = interruptedSession.MonotonicEpoch.IsUnknown
            ? "Startup recovery observed a legacy monitoring session with an unknown monotonic epoch."
            : "Startup recovery observed a monitoring session left open by a previous runtime.";
        return new AuditEntry(
            AuditEntryId.New(),
            request.ObservedAtUtc,
            request.ObservedAt,
            request.RecoveredByEpoch,
            AuditAction.SessionInterruptedUncleanly,
            "monitoring-session",
            ToId(interruptedSession.Id),
            details,
            request.Actor,
            "monitoring-lifecycle-recovery:session:" + ToId(interruptedSession.Id));
    }

    /// <summary>
    /// Same construction for system gaps: it requires an interrupted gap, uses
    /// SystemGapInterruptedUncleanly with subject type "system-gap", and builds the key from the
    /// "monitoring-lifecycle-recovery:gap:" prefix plus the gap ID.
    /// </summary>
    private static AuditEntry CreateLifecycleRecoveryAudit(
        SystemGap interruptedGap,
        MonitoringStartupRecoveryRequest request)
    {
        if (!interruptedGap.IsInterrupted)
        {
            throw new ArgumentException("A lifecycle recovery audit requires an interrupted system gap.", nameof(interruptedGap));
        }

        string details = interruptedGap.MonotonicEpoch.IsUnknown
            ? "Startup recovery observed a legacy system gap with an unknown monotonic epoch."
            : "Startup recovery observed a system gap left open by a previous runtime.";
        return new AuditEntry(
            AuditEntryId.New(),
            request.ObservedAtUtc,
            request.ObservedAt,
            request.RecoveredByEpoch,
            AuditAction.SystemGapInterruptedUncleanly,
            "system-gap",
            ToId(interruptedGap.Id),
            details,
            request.Actor,
            "monitoring-lifecycle-recovery:gap:" + ToId(interruptedGap.Id));
    }

    /// <summary>
    /// Checks a new gap against the stored parent session inside the caller's transaction. The
    /// parent must exist, be open and carry the same monotonic epoch as the gap. Any failure throws
    /// InvalidOperationException, and the caller's work for this gap stops.
    /// </summary>
    private static async Task ValidateNewSystemGapParentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SystemGap gap,
        CancellationToken cancellationToken)
    {
        MonitoringSession? parent =
            await ReadSessionAsync(connection, transaction, gap.SessionId, cancellationToken).ConfigureAwait(false);
        // The null check must come first, because the later checks dereference the parent.
        if (parent is null)
        {
            throw new InvalidOperationException("A new system gap requires its parent monitoring session to exist.");
        }

        if (!parent.IsOpen)
        {
            throw new InvalidOperationException("A new system gap requires its parent monitoring session to be active.");
        }

        // A gap tagged with another epoch than its open parent would tie the gap to a different
        // runtime's timeline, so it is refused.
        if (parent.MonotonicEpoch != gap.MonotonicEpoch)
        {
            throw new InvalidOperationException("A new system gap must use the active parent session's monotonic epoch.");
        }
    }

    /// <summary>
    /// Reads one session by ID. It returns null when no row exists, and only the first row of the
    /// result is read.
    /// </summary>
    private static async Task<MonitoringSession?> ReadSessionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MonitoringSessionId sessionId,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = CreateCommand(connection, transaction, SelectSessionSql, c => Add(c, "$sessionId", ToId(sessionId)));
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                bool found = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                // The reader is still open here, so ReadSession maps the current row before
                // disposal.
                return found ? ReadSession(reader) : null;
            }
        }
    }

    /// <summary>
    /// Collects the sessions returned by the stale-open query, which binds the Active state and the
    /// current epoch as parameters. An empty list means the query matched nothing.
    /// </summary>
    private static async Task<List<MonitoringSession>> ReadStaleOpenSessionsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MonotonicEpochId currentEpoch,
        CancellationToken cancellationToken)
    {
        var sessions = new List<MonitoringSession>();
        SqliteCommand command = CreateCommand(connection, transaction, SelectStaleOpenSessionsSql, c =>
        {
            Add(c, "$activeState", (int)MonitoringLifecycleState.Active);
            Add(c, "$currentEpochId", ToEpochId(currentEpoch));
        });
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    MonitoringSession session = ReadSession(reader);
                    // Every returned row must map to an open session. A row that does not means
                    // the SQL filter and the mapping disagree, so the read throws
                    // InvalidDataException instead of returning a mixed list.
                    if (!session.IsOpen)
                    {
                        throw new InvalidDataException("A stale-session query returned a non-open session.");
                    }

                    sessions.Add(session);
                }
            }
        }

        return sessions;
    }

    /// <summary>
    /// Counterpart of the stale-session read for system gaps. It binds the same two parameters and
    /// requires every mapped gap to be open.
    /// </summary>
    private static async Task<List<SystemGap>> ReadStaleOpenSystemGapsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MonotonicEpochId currentEpoch,
        CancellationToken cancellationToken)
    {
        var gaps = new List<SystemGap>();
        SqliteCommand command = CreateCommand(connection, transaction, SelectStaleOpenSystemGapsSql, c =>
        {
            Add(c, "$activeState", (int)MonitoringLifecycleState.Active);
            Add(c, "$currentEpochId", ToEpochId(currentEpoch));
        });
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    SystemGap gap = ReadSystemGap(reader);
                    // Throws when the query and the mapped state disagree, so the caller never
                    // receives a closed gap in this list.
                    if (!gap.IsOpen)
                    {
                        throw new InvalidDataException("A stale-system-gap query returned a non-open gap.");
                    }

                    gaps.Add(gap);
                }
            }
        }

        return gaps;
    }

    /// <summary>
    /// Collects the sessions returned by the normally closed query, which binds the ClosedNormally
    /// state.
    /// </summary>
    private static async Task<List<MonitoringSession>> ReadClosedNormallySessionsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var sessions = new List<MonitoringSession>();
        SqliteCommand command = CreateCommand(connection, transaction, SelectClosedNormallySessionsSql, c =>
            Add(c, "$closedNormallyState", (int)MonitoringLifecycleState.ClosedNormally));
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    MonitoringSession session = ReadSession(reader);
                    // Each returned session must have a known end. Any other row throws
                    // InvalidDataException and aborts the whole read.
                    if (!session.HasKnownEnd)
                    {
                        throw new InvalidDataException("A normally closed session query returned a non-normally-closed session.");
                    }

                    sessions.Add(session);
                }
            }
        }

        return sessions;
    }

    /// <summary>
    /// Reads the normally closed system gaps with the same ClosedNormally binding and the same
    /// known-end check as the session version.
    /// </summary>
    private static async Task<List<SystemGap>> ReadClosedNormallySystemGapsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var gaps = new List<SystemGap>();
        SqliteCommand command = CreateCommand(connection, transaction, SelectClosedNormallySystemGapsSql, c =>
            Add(c, "$closedNormallyState", (int)MonitoringLifecycleState.ClosedNormally));
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    SystemGap gap = ReadSystemGap(reader);
                    if (!gap.HasKnownEnd)
                    {
                        throw new InvalidDataException("A normally closed system-gap query returned a non-normally-closed gap.");
                    }

                    gaps.Add(gap);
                }
            }
        }

        return gaps;
    }

    /// <summary>
    /// Loads every row from the audit query fully into memory, in the order the query returns them,
    /// with no filtering.
    /// </summary>
    private static async Task<List<AuditEntry>> ReadAllAuditsAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        var audits = new List<AuditEntry>();
        SqliteCommand command = CreateCommand(connection, transaction, SelectAuditEntriesSql);
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    audits.Add(ReadAudit(reader));
                }
            }
        }

        return audits;
    }

    /// <summary>
    /// Returns true when an audit with the expected action exists for the subject, matched in one
    /// of two ways. The first is an exact ordinal match on the operation key from
    /// MonitoringLifecycleAuditOperation.CreateOperationKey. The second is a matching subject type
    /// and a parseable subject ID equal to subjectId.
    /// </summary>
    private static bool HasMatchingHistoricalLifecycleAudit(
        IEnumerable<AuditEntry> audits,
        AuditAction expectedAction,
        string canonicalSubjectType,
        Guid subjectId)
    {
        string operationKey = MonitoringLifecycleAuditOperation.CreateOperationKey(expectedAction, subjectId);
        foreach (AuditEntry audit in audits)
        {
            // Only audits with the expected action count, so a subject match on another action,
            // such as SessionStarted when SessionStopped is sought, is ignored.
            if (audit.Action != expectedAction)
            {
                continue;
            }

            if (string.Equals(audit.OperationKey, operationKey, StringComparison.Ordinal))
            {
                return true;
            }

            // Normal historical lifecycle rows do not carry operation keys.
            // Backward-compatible supported type spellings are normalized here.
            if (IsHistoricalLifecycleSubjectType(audit.SubjectType, canonicalSubjectType) &&
                Guid.TryParse(audit.SubjectId, out Guid subject) &&
                subject == subjectId)
            {
                // Guid.TryParse accepts both hyphenated and 32-digit forms, so a row with subject
                // type "MonitoringSession" and either spelling of the ID matches. An unparseable
                // subject ID skips the row without throwing.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts the canonical subject type in any letter case, plus one legacy spelling per
    /// canonical type. For "monitoring-session" that is "MonitoringSession", and for "system-gap"
    /// it is "SystemGap". Any other canonical value matches only itself, ignoring case.
    /// </summary>
    private static bool IsHistoricalLifecycleSubjectType(string value, string canonicalSubjectType)
    {
        if (string.Equals(value, canonicalSubjectType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(canonicalSubjectType, "monitoring-session", StringComparison.Ordinal) &&
            string.Equals(value, "MonitoringSession", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return
            string.Equals(canonicalSubjectType, "system-gap", StringComparison.Ordinal) &&
            string.Equals(value, "SystemGap", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records, at most once, that a normally closed session or gap has no stop or close audit. It
    /// reads by the derived operation key first. An existing AuditGapDetected entry returns null
    /// and appends nothing, so repeated startups add no duplicates. An existing entry with any
    /// other action throws InvalidDataException. Otherwise the new entry goes through
    /// AppendAuditWithinTransactionAsync in the caller's transaction.
    /// </summary>
    private static async Task<AuditEntry?> AppendHistoricalLifecycleAuditGapIfNeededAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LifecycleAuditEntityKind entityKind,
        Guid entityId,
        AuditAction missingAction,
        MonitoringStartupRecoveryRequest request,
        CancellationToken cancellationToken)
    {
        // Building the key first also rejects an empty entity ID and any kind and action pair
        // other than the two supported ones, before any database read.
        string operationKey = CreateHistoricalLifecycleAuditGapOperationKey(entityKind, entityId, missingAction);
        AuditEntry? existing = await ReadAuditByOperationKeyAsync(
            connection,
            transaction,
            operationKey,
            cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            if (existing.Action != AuditAction.AuditGapDetected)
            {
                throw new InvalidDataException("A historical lifecycle audit-gap operation key is occupied by a different audit action.");
            }

            return null;
        }

        // Uses the canonical subject types, so HasMatchingHistoricalLifecycleAudit recognizes
        // these entries without the legacy spellings.
        string subjectType = entityKind switch
        {
            LifecycleAuditEntityKind.Session => "monitoring-session",
            LifecycleAuditEntityKind.SystemGap => "system-gap",
            _ => throw new ArgumentOutOfRangeException(nameof(entityKind))
        };
        // Names the missing operation for the details text, which states that the operation was
        // not reconstructed.
        string missingOperation = missingAction switch
        {
            AuditAction.SessionStopped => "SessionStopped",
            AuditAction.SystemGapClosed => "SystemGapClosed",
            _ => throw new ArgumentOutOfRangeException(nameof(missingAction))
        };
        var audit = new AuditEntry(
            AuditEntryId.New(),
            request.ObservedAtUtc,
            request.ObservedAt,
            request.RecoveredByEpoch,
            AuditAction.AuditGapDetected,
            subjectType,
            entityId.ToString("N"),
            "Startup detected a historical normally closed lifecycle without its " + missingOperation + " audit; the missing operation was not reconstructed.",
            request.Actor,
            operationKey);
        return await AppendAuditWithinTransactionAsync(
            connection,
            transaction,
            audit,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Derives the key for a historical audit gap. For example, Session with SessionStopped and ID
    /// 0f8fad5b-d9cb-469f-a165-70867728950e gives
    /// "monitoring-lifecycle-audit-gap:session-stopped:0f8fad5bd9cb469fa16570867728950e". A
    /// mismatched pair such as Session with SystemGapClosed throws ArgumentOutOfRangeException.
    /// </summary>
    private static string CreateHistoricalLifecycleAuditGapOperationKey(
        LifecycleAuditEntityKind entityKind,
        Guid entityId,
        AuditAction missingAction)
    {
        // An empty ID would give every such entity the same key, so it is rejected.
        if (entityId == Guid.Empty)
        {
            throw new ArgumentException("A historical lifecycle audit-gap observation requires a non-empty entity ID.", nameof(entityId));
        }

        return (entityKind, missingAction) switch
        {
            (LifecycleAuditEntityKind.Session, AuditAction.SessionStopped) =>
                $"monitoring-lifecycle-audit-gap:session-stopped:{entityId:N}",
            (LifecycleAuditEntityKind.SystemGap, AuditAction.SystemGapClosed) =>
                $"monitoring-lifecycle-audit-gap:system-gap-closed:{entityId:N}",
            _ => throw new ArgumentOutOfRangeException(nameof(missingAction))
        };
    }

    /// <summary>
    /// Reads one audit entry by its ID and returns null when no row matches. Only the first row is
    /// read.
    /// </summary>
    private static async Task<AuditEntry?> ReadAuditByIdAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        AuditEntryId auditId,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = CreateCommand(connection, transaction, SelectAuditByIdSql, c => Add(c, "$auditId", ToId(auditId)));
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                bool found = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                return found ? ReadAudit(reader) : null;
            }
        }
    }

    /// <summary>
    /// Reads the audit entry that holds the given operation key, or returns null. This is the
    /// lookup that lets the audit-gap path skip keys it has already written.
    /// </summary>
    private static async Task<AuditEntry?> ReadAuditByOperationKeyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationKey,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = CreateCommand(
            connection,
            transaction,
            SelectAuditByOperationKeySql,
            c => Add(c, "$operationKey", operationKey));
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                bool found = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                return found ? ReadAudit(reader) : null;
            }
        }
    }

    /// <summary>
    /// Maps a stored lifecycle audit operation row and returns null when none exists. Both the
    /// entity kind and the action code are validated, so a row with values this code does not know
    /// throws InvalidDataException instead of yielding an undefined enum value.
    /// </summary>
    private static async Task<StoredLifecycleAuditOperation?> ReadLifecycleAuditOperationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationKey,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = CreateCommand(
            connection,
            transaction,
            SelectLifecycleAuditOperationSql,
            c => Add(c, "$operationKey", operationKey));
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }

                // The stored key is taken from the row, not from the argument, so the result
                // reflects what was actually persisted.
                string storedOperationKey = ReadRequiredString(reader, "operation_key");
                int storedEntityKind = ReadInt32(reader, "entity_kind");
                // Enum.IsDefined rejects integers that have no named LifecycleAuditEntityKind
                // member before the cast.
                if (!Enum.IsDefined(typeof(LifecycleAuditEntityKind), storedEntityKind))
                {
                    throw new InvalidDataException("Stored lifecycle audit operation has an unsupported entity kind.");
                }

                LifecycleAuditEntityKind entityKind = (LifecycleAuditEntityKind)storedEntityKind;
                int storedAction = ReadInt32(reader, "lifecycle_action");
                // The stored action column uses its own integer codes, so only the four codes
                // listed in this switch map to lifecycle actions. Any other stored value throws.
                AuditAction action = storedAction switch
                {
                    0 => AuditAction.SessionStarted,
                    1 => AuditAction.SessionStopped,
                    8 => AuditAction.SystemGapOpened,
                    9 => AuditAction.SystemGapClosed,
                    _ => throw new InvalidDataException("Stored lifecycle audit operation has an unsupported action.")
                };
                return new StoredLifecycleAuditOperation(
                    storedOperationKey,
                    entityKind,
                    ReadGuid(reader, "entity_id"),
                    action,
                    new AuditEntryId(ReadGuid(reader, "audit_id")));
            }
        }
    }

    /// <summary>
    /// Reads the event outbox item stored under an operation key and returns null when none exists.
    /// </summary>
    private static async Task<EventOutboxItem?> ReadEventOutboxItemAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationKey,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = CreateCommand(connection, transaction, SelectEventOutboxByOperationKeySql, c =>
            Add(c, "$operationKey", operationKey));
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                bool found = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                return found ? ReadEventOutboxItem(reader) : null;
            }
        }
    }

    /// <summary>
    /// Reads a stored event by ID and turns it into a NoiseEvent. A missing row returns null
    /// without calling MaterializeEventAsync.
    /// </summary>
    private static async Task<NoiseEvent?> ReadEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        NoiseEventId eventId,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = CreateCommand(connection, transaction, SelectEventByIdSql, c => Add(c, "$eventId", ToId(eventId)));
        StoredEvent? storedEvent;
        await using (command.ConfigureAwait(false))
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                bool found = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                storedEvent = found ? ReadStoredEvent(reader) : null;
            }
        }

        // Materialization runs after the command and reader above have been disposed, so no reader
        // on this connection is still open while it issues its own reads.
        return storedEvent is null
            ? null
            : await MaterializeEventAsync(connection, transaction, storedEvent, cancellationToken).ConfigureAwait(false);
    }
}
