/*
 * Transactional write helpers for the SQLite monitoring repository, each running on a connection
 * and transaction supplied by the caller so its reads, checks and writes commit or roll back
 * together. Session saves insert the row first and, when that insert does not add exactly one row,
 * reconcile the new state with the stored one. The binder methods map sessions' declarations,
 * system gaps and audit entries onto named SQL parameters. Review revisions are appended with a
 * paired audit entry: numbers must run 1, 2, 3 without gaps, and replaying a known identifier must
 * carry identical canonical content. Home-activity declarations derive HomeActivity review
 * revisions for terminal events and record a link row, and stored links can be re-validated
 * against their declaration, event, revision and audit.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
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
using ValdeNo.Core.Time;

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
    /// Saves a session idempotently within the transaction: a first insert must be open, a later
    /// save may only move an open session to one terminal state, and any other difference from the
    /// stored row is rejected.
    /// </summary>
    private static async Task SaveSessionWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MonitoringSession session,
        CancellationToken cancellationToken)
    {
        // A row count of one means the session was new; any other count sends the code down the
        // reconciliation path against the stored row.
        int inserted = await ExecuteNonQueryAsync(
            connection,
            transaction,
            InsertSessionSql,
            command => BindSession(command, session),
            cancellationToken).ConfigureAwait(false);

        if (inserted != 1)
        {
            // The stored session is re-read inside the same transaction; if the insert added no
            // row and nothing can be read back, the state is inconsistent and the save fails.
            MonitoringSession? existingAfterLosingInsert = await ReadSessionAsync(
                connection,
                transaction,
                session.Id,
                cancellationToken).ConfigureAwait(false);
            MonitoringSession existing = existingAfterLosingInsert
                ?? throw new InvalidOperationException("A conflicting session insert did not produce a readable session.");

            // Fields that fix a session's identity must match the stored row whatever lifecycle
            // state either side is in, so a save can never repurpose an existing session id.
            if (!HasSameSessionOrigin(existing, session))
            {
                throw new InvalidOperationException("Monitoring sessions are immutable after their initial insert.");
            }

            // Only open-to-terminal is handled here; a save of the same open state, or of an
            // already closed row, falls through to the equivalence check below.
            if (existing.IsOpen && !session.IsOpen)
            {
                // Closing and short service-stop interruption both obey the v6 CAS contracts.
                // A closed-to-closed discrepancy is intentionally handled below as immutable.
                int updated;
                if (session.LifecycleState == MonitoringLifecycleState.ClosedNormally)
                {
                    updated = await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        CloseSessionSql,
                        command => BindSessionClose(command, session),
                        cancellationToken).ConfigureAwait(false);
                }
                else if (session.LifecycleState == MonitoringLifecycleState.InterruptedUncleanly)
                {
                    updated = await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        InterruptSessionSql,
                        command => BindSessionInterrupted(command, session),
                        cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    throw new InvalidOperationException("An active monitoring session can only move to one terminal lifecycle state.");
                }

                // A count other than one means the conditional close or interrupt statement did
                // not apply to the stored row, so the transition is refused.
                if (updated != 1)
                {
                    // Gives a specific message for an open session whose monotonic epoch is
                    // unknown, because such a session can only leave the open state as
                    // InterruptedUncleanly.
                    if (existing.MonotonicEpoch.IsUnknown &&
                        session.LifecycleState == MonitoringLifecycleState.ClosedNormally)
                    {
                        throw new InvalidOperationException("An unknown-epoch session migrated before v6 cannot be normally closed; startup recovery must mark it interrupted.");
                    }

                    throw new InvalidOperationException("The monitoring session could not transition from its open lifecycle state.");
                }

                return;
            }

            // Reached for re-saves without a transition, such as an open session saved again or a
            // closed session saved again unchanged; any field difference fails.
            if (!SessionsAreEquivalent(existing, session))
            {
                throw new InvalidOperationException("A closed monitoring session cannot be modified or reopened.");
            }
        }
        else if (!session.IsOpen)
        {
            // The insert has already run when this check fires, so discarding the closed row that
            // was just written depends on the owner of the transaction rolling it back after this
            // exception.
            throw new InvalidOperationException("A monitoring session must be inserted in its open lifecycle state.");
        }
    }

    /// <summary>
    /// Binds every declaration column plus the id of the audit entry recorded with it; the bind
    /// throws before the command runs if the epoch cannot be stored.
    /// </summary>
    private static void BindHomeActivityDeclaration(
        SqliteCommand command,
        HomeActivityDeclaration declaration,
        AuditEntryId auditId)
    {
        Add(command, "$declarationId", ToId(declaration.Id));
        Add(command, "$sessionId", ToId(declaration.SessionId));
        Add(command, "$declaredAtUtcTicks", SqliteEntityCodec.ToUtcTicks(declaration.DeclaredAtUtc));
        Add(command, "$declaredAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(declaration.DeclaredAt));
        // ToEpochId yields null for an epoch it cannot store, and a declaration without a known
        // epoch is rejected here with ArgumentException rather than written with a null epoch.
        Add(
            command,
            "$monotonicEpochId",
            ToEpochId(declaration.MonotonicEpoch) ??
                throw new ArgumentException("A home-activity declaration requires a known monotonic epoch.", nameof(declaration)));
        // The scope, like the other enums bound in this file, is stored as its integer value, so
        // renumbering enum members would change the meaning of rows already written.
        Add(command, "$scopeKind", (int)declaration.Scope);
        Add(command, "$actor", declaration.Actor);
        Add(command, "$auditId", ToId(auditId));
    }

    /// <summary>
    /// Binds a full system-gap row, unlike the declaration binder accepting a null epoch id; an
    /// open gap has neither end timestamp, so both end columns become null.
    /// </summary>
    private static void BindSystemGap(SqliteCommand command, SystemGap gap)
    {
        Add(command, "$gapId", ToId(gap.Id));
        Add(command, "$sessionId", ToId(gap.SessionId));
        Add(command, "$kind", (int)gap.Kind);
        Add(command, "$startedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(gap.StartedAtUtc));
        Add(command, "$startedAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(gap.StartedAt));
        Add(command, "$detail", gap.Detail);
        // The UTC and monotonic end times are converted independently, so a gap may be bound with
        // one end time present and the other null.
        Add(command, "$endedAtUtcTicks", gap.EndedAtUtc is { } endedAtUtc
            ? SqliteEntityCodec.ToUtcTicks(endedAtUtc)
            : null);
        Add(command, "$endedAtMonotonicTicks", gap.EndedAt is { } endedAt
            ? SqliteEntityCodec.ToMonotonicTicks(endedAt)
            : null);
        Add(command, "$monotonicEpochId", ToEpochId(gap.MonotonicEpoch));
        Add(command, "$lifecycleState", (int)gap.LifecycleState);
        AddRecoveryObservation(command, gap.RecoveryObservation);
    }

    /// <summary>
    /// Binds only the values needed to close a gap; both end timestamps must be present, and the
    /// Active and ClosedNormally state values are passed as parameters for the close statement.
    /// </summary>
    private static void BindSystemGapClose(SqliteCommand command, SystemGap gap)
    {
        if (gap.EndedAtUtc is not { } endedAtUtc)
        {
            throw new ArgumentException("A system-gap close requires a UTC end timestamp.", nameof(gap));
        }

        if (gap.EndedAt is not { } endedAt)
        {
            throw new ArgumentException("A system-gap close requires a monotonic end timestamp.", nameof(gap));
        }

        Add(command, "$gapId", ToId(gap.Id));
        Add(command, "$endedAtUtcTicks", SqliteEntityCodec.ToUtcTicks(endedAtUtc));
        Add(command, "$endedAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(endedAt));
        Add(command, "$activeState", (int)MonitoringLifecycleState.Active);
        Add(command, "$closedNormallyState", (int)MonitoringLifecycleState.ClosedNormally);
        Add(command, "$monotonicEpochId", ToEpochId(gap.MonotonicEpoch));
    }

    /// <summary>
    /// Binds an unclean interruption: the gap must already report IsInterrupted and carry no normal
    /// end time, since an interrupted gap ends by a recovery observation instead.
    /// </summary>
    private static void BindSystemGapInterrupted(SqliteCommand command, SystemGap gap)
    {
        if (!gap.IsInterrupted || gap.EndedAtUtc is not null || gap.EndedAt is not null)
        {
            throw new ArgumentException("An interrupted system gap must not contain a normal end timestamp.", nameof(gap));
        }

        Add(command, "$gapId", ToId(gap.Id));
        Add(command, "$activeState", (int)MonitoringLifecycleState.Active);
        Add(command, "$interruptedState", (int)MonitoringLifecycleState.InterruptedUncleanly);
        Add(command, "$monotonicEpochId", ToEpochId(gap.MonotonicEpoch));
        AddRecoveryObservation(command, gap.RecoveryObservation);
    }

    /// <summary>
    /// Maps an audit entry onto its row; the operation key is bound as given, so whatever it holds
    /// is written unchanged.
    /// </summary>
    private static void BindAudit(SqliteCommand command, AuditEntry entry)
    {
        Add(command, "$auditId", ToId(entry.Id));
        Add(command, "$occurredAtUtcTicks", SqliteEntityCodec.ToUtcTicks(entry.OccurredAtUtc));
        Add(command, "$occurredAtMonotonicTicks", SqliteEntityCodec.ToMonotonicTicks(entry.OccurredAt));
        Add(command, "$action", (int)entry.Action);
        Add(command, "$subjectType", entry.SubjectType);
        Add(command, "$subjectId", entry.SubjectId);
        Add(command, "$detail", entry.Detail);
        Add(command, "$actor", entry.Actor);
        Add(command, "$monotonicEpochId", ToEpochId(entry.MonotonicEpoch));
        Add(command, "$operationKey", entry.OperationKey);
    }

    /// <summary>
    /// Writes the evidence, classification and level-sample rows of an event, each under its array
    /// index as ordinal so reading back by ordinal restores the original order.
    /// </summary>
    private static async Task InsertEventChildrenAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        NoiseEvent noiseEvent,
        CancellationToken cancellationToken)
    {
        for (int index = 0; index < noiseEvent.Evidence.Length; index++)
        {
            EvidenceReference evidence = noiseEvent.Evidence[index];
            // The lambda captures the loop variable, which is shared across iterations; each
            // insert is awaited before the loop advances, so the bind callback sees the current
            // index.
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                InsertEvidenceSql,
                command => BindEvidence(command, noiseEvent.Id, index, evidence),
                cancellationToken).ConfigureAwait(false);
        }

        for (int index = 0; index < noiseEvent.Classifications.Length; index++)
        {
            SoundClassification classification = noiseEvent.Classifications[index];
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                InsertClassificationSql,
                command => BindClassification(command, noiseEvent.Id, index, classification),
                cancellationToken).ConfigureAwait(false);
        }

        for (int index = 0; index < noiseEvent.LevelSamples.Length; index++)
        {
            LevelSample sample = noiseEvent.LevelSamples[index];
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                InsertLevelSampleSql,
                command => BindLevelSample(command, noiseEvent.Id, index, sample),
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Appends a user-review revision and its audit entry atomically, or accepts an exact replay of
    /// one already stored, enforcing gapless per-event revision numbers.
    /// </summary>
    private static async Task AppendEventReviewRevisionWithAuditWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        EventReviewRevision revision,
        AuditEntry audit,
        CancellationToken cancellationToken)
    {
        // The parent check runs first, so even a replay of a stored revision fails if its event is
        // no longer terminal and available.
        await ValidateReviewRevisionParentAsync(connection, transaction, revision, cancellationToken).ConfigureAwait(false);

        StoredEventReviewRevision? sameId = await ReadStoredEventReviewRevisionByIdAsync(
            connection,
            transaction,
            revision.Id,
            cancellationToken).ConfigureAwait(false);
        // Replay path: a stored revision with the same id must match byte for byte, and the audit
        // append must resolve to the same entry the revision was paired with.
        if (sameId is not null)
        {
            ValidateReviewRevisionReplay(sameId, revision);
            AuditEntry replayAudit = await AppendAuditWithinTransactionAsync(
                connection,
                transaction,
                audit,
                cancellationToken).ConfigureAwait(false);
            // The id returned by the audit append is compared, not audit.Id, so an append that
            // resolves to an already stored entry is checked by what it actually resolved to.
            if (replayAudit.Id != sameId.AuditId)
            {
                throw new InvalidOperationException("An event review revision must remain paired with its original deterministic audit entry.");
            }

            return;
        }

        // A different id holding the same event and number is a conflict, not a replay, because
        // numbers are unique per event.
        if (await ReadStoredEventReviewRevisionByEventNumberAsync(
            connection,
            transaction,
            revision.EventId,
            revision.RevisionNumber,
            cancellationToken).ConfigureAwait(false) is not null)
        {
            throw new InvalidOperationException("An event user-review revision number cannot be reused with a different stable revision identifier.");
        }

        object? maxRevisionNumber = await ExecuteScalarAsync(
            connection,
            transaction,
            SelectMaxEventReviewRevisionNumberSql,
            command => Add(command, "$eventId", ToId(revision.EventId)),
            cancellationToken).ConfigureAwait(false);
        // The scalar is null or DBNull when the event has no revisions yet, giving 1; with
        // revisions 1 to 3 stored the max is 3, so only number 4 is accepted and 5 is rejected as
        // a gap.
        int expectedRevisionNumber = maxRevisionNumber is null or DBNull
            ? 1
            : Convert.ToInt32(maxRevisionNumber, CultureInfo.InvariantCulture) + 1;
        if (revision.RevisionNumber != expectedRevisionNumber)
        {
            throw new InvalidOperationException(
                $"Event user-review revisions must append the next number {expectedRevisionNumber} without gaps.");
        }

        // The audit entry is written before the revision so the revision row can reference the id
        // that was actually persisted.
        AuditEntry persistedAudit = await AppendAuditWithinTransactionAsync(
            connection,
            transaction,
            audit,
            cancellationToken).ConfigureAwait(false);

        int inserted = await ExecuteNonQueryAsync(
            connection,
            transaction,
            InsertEventReviewRevisionSql,
            command => BindEventReviewRevision(command, revision, persistedAudit.Id),
            cancellationToken).ConfigureAwait(false);
        if (inserted == 1)
        {
            return;
        }

        // When the insert adds no row, the only accepted outcome is a concurrent or earlier write
        // of the same revision that matches this one and its audit pairing.
        StoredEventReviewRevision? conflictingReplay = await ReadStoredEventReviewRevisionByIdAsync(
            connection,
            transaction,
            revision.Id,
            cancellationToken).ConfigureAwait(false);
        if (conflictingReplay is null)
        {
            throw new InvalidOperationException("The event user-review revision could not be appended.");
        }

        ValidateReviewRevisionReplay(conflictingReplay, revision);
        if (conflictingReplay.AuditId != persistedAudit.Id)
        {
            throw new InvalidOperationException("An event review revision replay resolved to a different audit entry.");
        }
    }

    /// <summary>
    /// Requires the parent event to exist, have available metadata and carry a terminal
    /// evidence-write status; the same condition as IsHomeActivityTerminalEvent.
    /// </summary>
    private static async Task ValidateReviewRevisionParentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        EventReviewRevision revision,
        CancellationToken cancellationToken)
    {
        NoiseEvent parent = await ReadEventAsync(connection, transaction, revision.EventId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("An event user-review revision requires an existing noise event.");
        if (parent.Metadata.Availability != EventMetadataAvailability.Available ||
            !IsTerminalEvidenceWriteStatus(parent.EvidenceWrite.Status))
        {
            throw new InvalidOperationException(
                "An event user-review revision requires a parent noise event with a terminal evidence-write outcome.");
        }
    }

    /// <summary>
    /// Compares identity, event, number, canonical JSON and its SHA-256 text with ordinal
    /// comparison, so any character difference, including case or whitespace, counts as a conflict.
    /// </summary>
    private static void ValidateReviewRevisionReplay(
        StoredEventReviewRevision existing,
        EventReviewRevision incoming)
    {
        if (existing.Id != incoming.Id ||
            existing.EventId != incoming.EventId ||
            existing.RevisionNumber != incoming.RevisionNumber ||
            !string.Equals(existing.CanonicalPayloadJson, incoming.CanonicalPayloadJson, StringComparison.Ordinal) ||
            !string.Equals(existing.CanonicalPayloadSha256, incoming.CanonicalPayloadSha256, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "An event user-review revision identifier may only be replayed with byte-equivalent canonical content.");
        }
    }

    /// <summary>
    /// Ensures one HomeActivity review revision and link exist for a declaration and a terminal
    /// event in its session; returns true when it created them and false when a valid link already
    /// existed.
    /// </summary>
    private async Task<bool> EnsureHomeActivityReviewLinkWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HomeActivityDeclaration declaration,
        NoiseEvent terminalEvent,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        ArgumentNullException.ThrowIfNull(terminalEvent);

        if (terminalEvent.SessionId != declaration.SessionId)
        {
            throw new InvalidOperationException("A home-activity declaration cannot derive a review for an event from another monitoring session.");
        }

        if (!IsHomeActivityTerminalEvent(terminalEvent))
        {
            throw new InvalidOperationException("A home-activity declaration can derive a review only for an event with a terminal evidence-write outcome.");
        }

        StoredHomeActivityReviewLink? existingLink = await ReadStoredHomeActivityReviewLinkAsync(
            connection,
            transaction,
            declaration.Id,
            terminalEvent.Id,
            cancellationToken).ConfigureAwait(false);
        // An existing link is fully re-validated and nothing is written, so repeating the call for
        // the same pair returns false without creating a second revision.
        if (existingLink is not null)
        {
            await ValidateHomeActivityReviewLinkAsync(
                    connection,
                    transaction,
                    declaration,
                    terminalEvent,
                    existingLink,
                    cancellationToken)
                .ConfigureAwait(false);
            return false;
        }

        // Uses the same max query as the append, within the same transaction, so the computed
        // number is exactly the next number the append will accept.
        object? maxRevisionNumber = await ExecuteScalarAsync(
            connection,
            transaction,
            SelectMaxEventReviewRevisionNumberSql,
            command => Add(command, "$eventId", ToId(terminalEvent.Id)),
            cancellationToken).ConfigureAwait(false);
        int revisionNumber = maxRevisionNumber is null or DBNull
            ? 1
            : Convert.ToInt32(maxRevisionNumber, CultureInfo.InvariantCulture) + 1;

        // The revision gets a fresh identifier from EventReviewRevisionId.New(), so repeat calls
        // are made idempotent by the link lookup above, not by revision-id replay.
        EventReviewRevision revision = new(
            EventReviewRevisionId.New(),
            terminalEvent.Id,
            revisionNumber,
            GetHomeActivityReviewTimestamp(declaration, terminalEvent),
            UserEventReviewDisposition.HomeActivity,
            null);
        // The audit carries the declaration's actor; ValidateHomeActivityReviewLinkAsync later
        // requires the paired audit actor to equal it.
        AuditEntry audit = EventReviewAuditOperation.CreateAudit(revision, declaration.Actor);

        await AppendEventReviewRevisionWithAuditWithinTransactionAsync(
            connection,
            transaction,
            revision,
            audit,
            cancellationToken).ConfigureAwait(false);

        // Reading back confirms the stored row, and supplies the audit id the link must reference,
        // since the append may have paired the revision with an existing audit entry.
        StoredEventReviewRevision persistedRevision = await ReadStoredEventReviewRevisionByIdAsync(
                connection,
                transaction,
                revision.Id,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("A home-activity review append did not produce a readable immutable review revision.");

        // Verifies the stored revision still carries the event, HomeActivity disposition, derived
        // timestamp and null note before the link points at it.
        if (persistedRevision.EventId != terminalEvent.Id ||
            persistedRevision.Disposition != UserEventReviewDisposition.HomeActivity ||
            persistedRevision.ReviewedAtUtc != GetHomeActivityReviewTimestamp(declaration, terminalEvent) ||
            persistedRevision.Note is not null)
        {
            throw new InvalidDataException("A home-activity review append resolved to content that does not match its declaration semantics.");
        }

        // Gives InjectFault a point between the revision append and the link insert, where the
        // transaction holds a revision that has no link yet.
        InjectFault(SqliteTransactionFaultPoint.AfterHomeActivityReviewBeforeLink);
        int inserted = await ExecuteNonQueryAsync(
            connection,
            transaction,
            InsertHomeActivityReviewLinkSql,
            command =>
            {
                Add(command, "$declarationId", ToId(declaration.Id));
                Add(command, "$eventId", ToId(terminalEvent.Id));
                Add(command, "$revisionId", ToId(revision.Id));
                Add(command, "$auditId", ToId(persistedRevision.AuditId));
            },
            cancellationToken).ConfigureAwait(false);
        if (inserted != 1)
        {
            throw new InvalidOperationException("A home-activity review link could not be inserted after its immutable review revision was appended.");
        }

        return true;
    }

    /// <summary>
    /// Checks a stored link against the requested pair: matching ids, same session, terminal event,
    /// a HomeActivity revision on that event with the linked audit, the derived timestamp, no note,
    /// and the declaration's actor on the audit. Inconsistent stored data raises
    /// InvalidDataException.
    /// </summary>
    private static async Task ValidateHomeActivityReviewLinkAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HomeActivityDeclaration declaration,
        NoiseEvent terminalEvent,
        StoredHomeActivityReviewLink link,
        CancellationToken cancellationToken)
    {
        if (link.DeclarationId != declaration.Id || link.EventId != terminalEvent.Id)
        {
            throw new InvalidDataException("A stored home-activity review link does not match its requested pair.");
        }

        if (terminalEvent.SessionId != declaration.SessionId || !IsHomeActivityTerminalEvent(terminalEvent))
        {
            throw new InvalidDataException("A stored home-activity review link does not belong to a terminal event in its declaration's monitoring session.");
        }

        StoredEventReviewRevision revision = await ReadStoredEventReviewRevisionByIdAsync(
                connection,
                transaction,
                link.RevisionId,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidDataException("A stored home-activity review link is missing its review revision.");
        if (revision.EventId != terminalEvent.Id ||
            revision.AuditId != link.AuditId ||
            revision.Disposition != UserEventReviewDisposition.HomeActivity)
        {
            throw new InvalidDataException("A stored home-activity review link does not reference the exact HomeActivity revision and audit for its event.");
        }

        // Timestamp and note are compared on the materialized revision, after the cheaper checks
        // on the stored row have passed.
        EventReviewRevision persistedRevision = await MaterializeEventReviewRevisionAsync(
                connection,
                transaction,
                revision,
                cancellationToken)
            .ConfigureAwait(false);
        if (persistedRevision.ReviewedAtUtc != GetHomeActivityReviewTimestamp(declaration, terminalEvent) ||
            persistedRevision.Note is not null)
        {
            throw new InvalidDataException("A stored home-activity review link does not retain the declaration's non-note review semantics.");
        }

        AuditEntry audit = await ReadAuditByIdAsync(
                connection,
                transaction,
                link.AuditId,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidDataException("A stored home-activity review link is missing its paired audit entry.");
        if (!string.Equals(audit.Actor, declaration.Actor, StringComparison.Ordinal))
        {
            throw new InvalidDataException("A stored home-activity review link does not retain the declaration actor for its derived review audit.");
        }
    }

    /// <summary>
    /// Re-validates every stored link against its declaration, session binding, event, revision and
    /// audit; the first inconsistency aborts with an exception, so the pass succeeds only when
    /// every link is sound.
    /// </summary>
    private static async Task ValidateAllHomeActivityReviewLinksWithinTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        List<StoredHomeActivityReviewLink> links = await ReadStoredHomeActivityReviewLinksAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);

        foreach (StoredHomeActivityReviewLink link in links)
        {
            StoredHomeActivityDeclaration storedDeclaration = await ReadStoredHomeActivityDeclarationByIdAsync(
                    connection,
                    transaction,
                    link.DeclarationId,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidDataException("A stored home-activity review link has no owning declaration.");

            HomeActivityDeclaration declaration = await MaterializeHomeActivityDeclarationAsync(
                    connection,
                    transaction,
                    storedDeclaration,
                    cancellationToken)
                .ConfigureAwait(false);
            // requireActiveSession is false because linked declarations may belong to sessions
            // that have since closed; only epoch and interval consistency are checked.
            await ValidateHomeActivityDeclarationSessionBindingAsync(
                    connection,
                    transaction,
                    declaration,
                    requireActiveSession: false,
                    cancellationToken)
                .ConfigureAwait(false);
            NoiseEvent terminalEvent = await ReadEventAsync(connection, transaction, link.EventId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("A stored home-activity review link has no owning noise event.");

            await ValidateHomeActivityReviewLinkAsync(
                    connection,
                    transaction,
                    declaration,
                    terminalEvent,
                    link,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks an immutable declaration against its owning monitoring session: the same known
    /// monotonic epoch and a timestamp within the session's interval. A new declaration may only
    /// be recorded while that session is active.
    /// </summary>
    private static async Task ValidateHomeActivityDeclarationSessionBindingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HomeActivityDeclaration declaration,
        bool requireActiveSession,
        CancellationToken cancellationToken)
    {
        MonitoringSession session = await ReadSessionAsync(
                connection,
                transaction,
                declaration.SessionId,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("A home-activity declaration requires its owning monitoring session.");

        // An unknown session epoch is rejected even when the declaration's epoch is also unknown,
        // so two unknown epochs never count as a match.
        if (session.MonotonicEpoch.IsUnknown ||
            session.MonotonicEpoch != declaration.MonotonicEpoch)
        {
            throw new InvalidDataException("A home-activity declaration must retain the known monotonic epoch of its owning monitoring session.");
        }

        // The interval is inclusive at both ends and open-ended for a running session: with start
        // 100 and end 500, a declaration at 500 passes and one at 501 fails.
        if (declaration.DeclaredAt < session.StartedAt ||
            (session.EndedAt is { } endedAt && declaration.DeclaredAt > endedAt))
        {
            throw new InvalidDataException("A home-activity declaration timestamp must remain within its owning monitoring session's monotonic interval.");
        }

        // The active-session rule comes after the data checks, so stored declarations on closed
        // sessions still pass when the flag is false.
        if (requireActiveSession && !session.IsOpen)
        {
            throw new InvalidOperationException("A new home-activity declaration may only be recorded while its monitoring session is active.");
        }
    }

    /// <summary>
    /// An event qualifies only with available metadata and a terminal evidence-write status,
    /// matching the parent rule for any user-review revision.
    /// </summary>
    private static bool IsHomeActivityTerminalEvent(NoiseEvent noiseEvent)
    {
        return noiseEvent.Metadata.Availability == EventMetadataAvailability.Available &&
            IsTerminalEvidenceWriteStatus(noiseEvent.EvidenceWrite.Status);
    }

    /// <summary>
    /// Takes the later of declaration time and event end, with ties going to the declaration: an
    /// event ending 10:02 reviewed by a declaration at 10:05 gets 10:05, while one declared at
    /// 09:58 gets 10:02, so a review never predates its event's end.
    /// </summary>
    private static DateTimeOffset GetHomeActivityReviewTimestamp(
        HomeActivityDeclaration declaration,
        NoiseEvent terminalEvent)
    {
        return declaration.DeclaredAtUtc >= terminalEvent.EndedAtUtc
            ? declaration.DeclaredAtUtc
            : terminalEvent.EndedAtUtc;
    }

}
