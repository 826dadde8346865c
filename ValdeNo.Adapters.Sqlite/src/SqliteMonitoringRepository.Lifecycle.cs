using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using ValdeNo.Application.Events;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Session, system-gap, audit, startup-recovery, terminal-commit and home-activity reconciliation
/// entry points of the repository ports, built on the transaction helpers of the other pieces.
/// </summary>
public sealed partial class SqliteMonitoringRepository
{
    /// <summary>
    /// Returns null (despite the port's non-null type) when no session has the id; callers such as
    /// the event-recorded audit factory treat a missing session as an unknown epoch.
    /// </summary>
    public async ValueTask<MonitoringSession> GetSessionAsync(
        MonitoringSessionId sessionId,
        CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // ReadSessionAsync takes a transaction, so a read-only one is opened and committed around
        // the single read.
        using var transaction = connection.BeginTransaction();
        MonitoringSession? session = await ReadSessionAsync(connection, transaction, sessionId, cancellationToken)
            .ConfigureAwait(false);
        transaction.Commit();
        // The null-forgiving operator only silences nullable analysis. A missing session is still
        // returned as null.
        return session!;
    }

    /// <summary>
    /// As an async iterator, nothing here runs until enumeration starts. The connection stays open
    /// until enumeration ends or the enumerator is disposed. Unlike the single-session read, this
    /// uses no transaction.
    /// </summary>
    public async IAsyncEnumerable<MonitoringSession> GetSessionsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, null, SelectSessionsSql);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return ReadSession(reader);
        }
    }

    public async ValueTask SaveSystemGapAsync(SystemGap gap, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(gap);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(
                (connection, transaction, token) => SaveSystemGapWithinTransactionAsync(connection, transaction, gap, token),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask AppendAuditAsync(AuditEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(
                (connection, transaction, token) => AppendAuditWithinTransactionAsync(connection, transaction, entry, token),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask<AuditEntry?> GetAuditByOperationKeyAsync(
        string operationKey,
        CancellationToken cancellationToken = default)
    {
        // Normalization runs before initialization, so a key it rejects fails before any database
        // work. The lookup then uses the normalized form.
        string normalizedOperationKey = NormalizeOperationKey(operationKey, nameof(operationKey));
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfDisposalStarted();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        using var transaction = connection.BeginTransaction();
        AuditEntry? audit = await ReadAuditByOperationKeyAsync(
                connection,
                transaction,
                normalizedOperationKey,
                cancellationToken)
            .ConfigureAwait(false);
        transaction.Commit();
        return audit;
    }

    /// <summary>
    /// Mirrors CommitSessionLifecycleWithAuditAsync: the gap change, its audit and the lifecycle
    /// operation link commit together or not at all.
    /// </summary>
    public async ValueTask CommitSystemGapLifecycleWithAuditAsync(
        SystemGap gap,
        AuditEntry lifecycleAudit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(gap);
        ArgumentNullException.ThrowIfNull(lifecycleAudit);
        // Validation runs before InitializeAsync, so a mismatched gap and audit fail before any
        // database work.
        ValidateSystemGapLifecycleAudit(gap, lifecycleAudit);

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(
                async (connection, transaction, token) =>
                {
                    await SaveSystemGapWithinTransactionAsync(connection, transaction, gap, token)
                        .ConfigureAwait(false);
                    // This fault point sits between the gap write and its audit. Since everything
                    // shares one transaction, a fault here commits neither.
                    InjectFault(SqliteTransactionFaultPoint.AfterLifecycleTransitionBeforeAudit);
                    // The operation link below uses the entry this append returns, not
                    // lifecycleAudit itself.
                    var persistedAudit = await AppendAuditWithinTransactionAsync(
                            connection,
                            transaction,
                            lifecycleAudit,
                            token)
                        .ConfigureAwait(false);
                    await EnsureLifecycleAuditOperationWithinTransactionAsync(
                            connection,
                            transaction,
                            LifecycleAuditEntityKind.SystemGap,
                            gap.Id.Value,
                            lifecycleAudit.Action,
                            persistedAudit,
                            token)
                        .ConfigureAwait(false);
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Marks every open session and gap of an earlier runtime epoch as interrupted with its recovery
    /// audit, and records an audit-gap observation for each normally closed lifecycle that has no
    /// closing audit. Everything commits in one transaction.
    /// </summary>
    public async ValueTask<MonitoringStartupRecoveryResult> RecoverOpenLifecyclesAsync(
        MonitoringStartupRecoveryRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var sessions = ImmutableArray.CreateBuilder<MonitoringSession>();
        var gaps = ImmutableArray.CreateBuilder<SystemGap>();
        var auditGaps = ImmutableArray.CreateBuilder<AuditEntry>();
        await ExecuteWriteAsync(
                async (connection, transaction, token) =>
                {
                    // The builders live outside the delegate and are cleared at its start. If the
                    // delegate runs more than once, only the last attempt's entries reach the
                    // result, never those of an attempt that was rolled back.
                    sessions.Clear();
                    gaps.Clear();
                    auditGaps.Clear();
                    // Gaps are closed before their sessions, so no open gap is left under an
                    // interrupted session.
                    foreach (SystemGap gap in await ReadStaleOpenSystemGapsAsync(
                                 connection, transaction, request.RecoveredByEpoch, token).ConfigureAwait(false))
                    {
                        // Each gap's recovery observation is built from the gap's own epoch, not
                        // the recovering one. The gap is saved and audited before the next one is
                        // read from the list.
                        SystemGap interrupted = gap.MarkInterrupted(CreateRecoveryObservation(gap.MonotonicEpoch, request));
                        await SaveSystemGapWithinTransactionAsync(connection, transaction, interrupted, token)
                            .ConfigureAwait(false);
                        await AppendAuditWithinTransactionAsync(
                                connection,
                                transaction,
                                CreateLifecycleRecoveryAudit(interrupted, request),
                                token)
                            .ConfigureAwait(false);
                        gaps.Add(interrupted);
                    }

                    foreach (MonitoringSession session in await ReadStaleOpenSessionsAsync(
                                 connection, transaction, request.RecoveredByEpoch, token).ConfigureAwait(false))
                    {
                        MonitoringSession interrupted = session.MarkInterrupted(
                            CreateRecoveryObservation(session.MonotonicEpoch, request));
                        await SaveSessionWithinTransactionAsync(connection, transaction, interrupted, token)
                            .ConfigureAwait(false);
                        await AppendAuditWithinTransactionAsync(
                                connection,
                                transaction,
                                CreateLifecycleRecoveryAudit(interrupted, request),
                                token)
                            .ConfigureAwait(false);
                        sessions.Add(interrupted);
                    }

                    // This is read once, after the interrupted rows and their recovery audits were
                    // written in this same transaction. Those recovery audits carry the
                    // interrupted-uncleanly actions, so they never satisfy the stopped or closed
                    // checks below.
                    List<AuditEntry> audits = await ReadAllAuditsAsync(connection, transaction, token).ConfigureAwait(false);
                    foreach (MonitoringSession session in await ReadClosedNormallySessionsAsync(
                                 connection, transaction, token).ConfigureAwait(false))
                    {
                        if (HasMatchingHistoricalLifecycleAudit(
                                audits, AuditAction.SessionStopped, "monitoring-session", session.Id.Value))
                        {
                            continue;
                        }

                        // This returns null when an earlier startup already recorded this gap, and
                        // then nothing is added to the result.
                        AuditEntry? observed = await AppendHistoricalLifecycleAuditGapIfNeededAsync(
                                connection,
                                transaction,
                                LifecycleAuditEntityKind.Session,
                                session.Id.Value,
                                AuditAction.SessionStopped,
                                request,
                                token)
                            .ConfigureAwait(false);
                        if (observed is not null)
                        {
                            auditGaps.Add(observed);
                        }
                    }

                    foreach (SystemGap gap in await ReadClosedNormallySystemGapsAsync(
                                 connection, transaction, token).ConfigureAwait(false))
                    {
                        if (HasMatchingHistoricalLifecycleAudit(
                                audits, AuditAction.SystemGapClosed, "system-gap", gap.Id.Value))
                        {
                            continue;
                        }

                        AuditEntry? observed = await AppendHistoricalLifecycleAuditGapIfNeededAsync(
                                connection,
                                transaction,
                                LifecycleAuditEntityKind.SystemGap,
                                gap.Id.Value,
                                AuditAction.SystemGapClosed,
                                request,
                                token)
                            .ConfigureAwait(false);
                        if (observed is not null)
                        {
                            auditGaps.Add(observed);
                        }
                    }
                },
                cancellationToken)
            .ConfigureAwait(false);
        // The result is built only after ExecuteWriteAsync returns. A failed write surfaces as an
        // exception, with no partial result.
        return new MonitoringStartupRecoveryResult(sessions.ToImmutable(), gaps.ToImmutable())
        {
            AuditGapDetections = auditGaps.ToImmutable()
        };
    }

    /// <summary>
    /// Finalizes the terminal event (checking and deleting its journal when one exists), appends its
    /// EventRecorded audit and outbox entry, and links it to its session's home-activity
    /// declaration, all in one transaction.
    /// </summary>
    public async ValueTask CommitTerminalEventWithAuditAsync(
        NoiseEvent terminalEvent,
        AuditEntry? eventRecordedAudit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(terminalEvent);
        // With an audit, the full terminal-commit check applies. Without one, the event only has
        // to pass persistence validation and already be in a terminal evidence-write state.
        if (eventRecordedAudit is not null)
        {
            ValidateTerminalEventCommit(terminalEvent, eventRecordedAudit);
        }
        else
        {
            ValidateEventForPersistence(terminalEvent);
            if (!IsTerminalEvidenceWriteStatus(terminalEvent.EvidenceWrite.Status))
            {
                throw new ArgumentException("An atomic terminal commit requires a terminal evidence-write state.", nameof(terminalEvent));
            }
        }

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWriteAsync(
                async (connection, transaction, token) =>
                {
                    if (eventRecordedAudit is not null)
                    {
                        // The session binding is checked inside the transaction, so it sees the
                        // same state as the writes that follow.
                        await ValidateTerminalEventAuditSessionBindingAsync(
                                connection, transaction, terminalEvent, eventRecordedAudit, token)
                            .ConfigureAwait(false);
                    }

                    await FinalizeTerminalEventWithinTransactionAsync(
                            connection, transaction, terminalEvent, true, token)
                        .ConfigureAwait(false);
                    InjectFault(SqliteTransactionFaultPoint.AfterTerminalEventBeforeAudit);
                    if (eventRecordedAudit is not null)
                    {
                        AuditEntry persistedAudit = await AppendAuditWithinTransactionAsync(
                                connection, transaction, eventRecordedAudit, token)
                            .ConfigureAwait(false);
                        // An outbox entry is written only when an audit exists. It is tied to the
                        // audit the append returned, not to the argument.
                        InjectFault(SqliteTransactionFaultPoint.AfterTerminalAuditBeforeOutbox);
                        await EnsureEventOutboxWithinTransactionAsync(
                                connection, transaction, terminalEvent.Id, persistedAudit, token)
                            .ConfigureAwait(false);
                    }

                    InjectFault(SqliteTransactionFaultPoint.AfterTerminalOutboxBeforeHomeActivityReview);
                    StoredHomeActivityDeclaration? storedDeclaration = await ReadStoredHomeActivityDeclarationBySessionAsync(
                            connection, transaction, terminalEvent.SessionId, token)
                        .ConfigureAwait(false);
                    // The declaration is read for every terminal event. A link is made only when
                    // the session has a declaration and the event counts as a home-activity
                    // terminal event.
                    if (storedDeclaration is not null && IsHomeActivityTerminalEvent(terminalEvent))
                    {
                        HomeActivityDeclaration declaration = await MaterializeHomeActivityDeclarationAsync(
                                connection, transaction, storedDeclaration, token)
                            .ConfigureAwait(false);
                        await EnsureHomeActivityReviewLinkWithinTransactionAsync(
                                connection, transaction, declaration, terminalEvent, token)
                            .ConfigureAwait(false);
                    }
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Links every terminal event of each declared session that has no review link yet, then
    /// re-checks all stored links.
    /// </summary>
    public async ValueTask<HomeActivityReconciliationResult> ReconcileHomeActivityDeclarationsAsync(
        CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        int declarationCount = 0;
        int newlyLinked = 0;
        await ExecuteWriteAsync(
                async (connection, transaction, token) =>
                {
                    // The counters are reset for the same reason as in startup recovery. If the
                    // delegate runs again, the counts describe only the attempt that ran last.
                    declarationCount = 0;
                    newlyLinked = 0;
                    foreach (StoredHomeActivityDeclaration storedDeclaration in await ReadStoredHomeActivityDeclarationsAsync(
                                 connection, transaction, token).ConfigureAwait(false))
                    {
                        HomeActivityDeclaration declaration = await MaterializeHomeActivityDeclarationAsync(
                                connection, transaction, storedDeclaration, token)
                            .ConfigureAwait(false);
                        foreach (NoiseEvent noiseEvent in await ReadEventsForSessionWithinTransactionAsync(
                                     connection, transaction, declaration.SessionId, token).ConfigureAwait(false))
                        {
                            // The && short-circuits, so the link is attempted only for qualifying
                            // events. The count grows only when that call returns true.
                            if (IsHomeActivityTerminalEvent(noiseEvent) &&
                                await EnsureHomeActivityReviewLinkWithinTransactionAsync(
                                        connection, transaction, declaration, noiseEvent, token)
                                    .ConfigureAwait(false))
                            {
                                newlyLinked++;
                            }
                        }

                        // Each declaration is counted whether or not any of its events were
                        // linked, so a declaration with no events still adds one.
                        declarationCount++;
                    }

                    // This runs in the same transaction after the linking loop, so it checks the
                    // links just made together with all older ones.
                    await ValidateAllHomeActivityReviewLinksWithinTransactionAsync(connection, transaction, token)
                        .ConfigureAwait(false);
                },
                cancellationToken)
            .ConfigureAwait(false);
        return new HomeActivityReconciliationResult(declarationCount, newlyLinked);
    }
}
