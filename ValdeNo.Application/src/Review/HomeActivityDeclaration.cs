/*
 * Defines an immutable, validated record of one session-wide home-activity declaration, two
 * count-carrying result records, the audit entry derived from a declaration, and display text for
 * user review dispositions. A declaration is built first; CreateAudit then copies its timestamps,
 * epoch, actor and identifier into an AuditEntry, and ValidateAudit rebuilds the same derived
 * values to check that a stored entry still matches it. The operation key and detail text depend
 * only on the declaration, so repeated derivation gives the same strings. The review text class
 * maps four dispositions to fixed labels and rejects any other value.
 */
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Review;

/// <summary>A session-wide user statement that explicitly ordered producer work produced this housemate's sound.</summary>
public sealed record HomeActivityDeclaration
{
    public HomeActivityDeclaration(
        HomeActivityDeclarationId id,
        MonitoringSessionId sessionId,
        DateTimeOffset declaredAtUtc,
        MonotonicTimestamp declaredAt,
        MonotonicEpochId monotonicEpoch,
        HomeActivityDeclarationScopeKind scope,
        string actor)
    {
        // Empty identifiers are rejected because the identifier feeds the audit subject id and
        // operation key.
        if (id.Value == Guid.Empty)
        {
            throw new ArgumentException("A home-activity declaration requires a non-empty identifier.", nameof(id));
        }

        if (sessionId.Value == Guid.Empty)
        {
            throw new ArgumentException("A home-activity declaration requires a non-empty session identifier.", nameof(sessionId));
        }

        // Only a zero offset passes, so the same instant given with a non-zero offset still
        // throws; a value such as DateTimeOffset.UtcNow passes.
        if (declaredAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("A home-activity declaration timestamp must use a UTC offset.", nameof(declaredAtUtc));
        }

        // The epoch is copied into the audit entry and compared again in ValidateAudit, so it must
        // be known here.
        if (monotonicEpoch.IsUnknown)
        {
            throw new ArgumentException("A home-activity declaration requires the known monotonic epoch of its monitoring session.", nameof(monotonicEpoch));
        }

        // Only SameMonitoringSession is accepted; any other value, including an undefined cast
        // enum value, throws.
        if (scope != HomeActivityDeclarationScopeKind.SameMonitoringSession)
        {
            throw new ArgumentOutOfRangeException(nameof(scope), scope, "Unknown home-activity declaration scope.");
        }

        // Null, empty or whitespace-only actors throw before any property is set.
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        Id = id;
        SessionId = sessionId;
        DeclaredAtUtc = declaredAtUtc;
        DeclaredAt = declaredAt;
        MonotonicEpoch = monotonicEpoch;
        Scope = scope;
        // The stored actor is trimmed, so " reviewer " becomes "reviewer", and ValidateAudit
        // compares an audit's actor against this trimmed value.
        Actor = actor.Trim();
    }

    public HomeActivityDeclarationId Id { get; }
    public MonitoringSessionId SessionId { get; }
    public DateTimeOffset DeclaredAtUtc { get; }
    public MonotonicTimestamp DeclaredAt { get; }
    public MonotonicEpochId MonotonicEpoch { get; }
    public HomeActivityDeclarationScopeKind Scope { get; }
    public string Actor { get; }
}

public sealed record HomeActivityDeclarationEnsureResult
{
    public HomeActivityDeclarationEnsureResult(
        HomeActivityDeclaration declaration,
        int newlyLinkedTerminalEventCount,
        int totalTerminalEventCount)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        ArgumentOutOfRangeException.ThrowIfNegative(newlyLinkedTerminalEventCount);
        ArgumentOutOfRangeException.ThrowIfNegative(totalTerminalEventCount);
        // Equal counts are allowed, so 5 of 5 and 0 of 0 pass, while 6 newly linked of 5 total
        // throws.
        if (newlyLinkedTerminalEventCount > totalTerminalEventCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(newlyLinkedTerminalEventCount),
                "Newly linked terminal events cannot exceed all terminal events in the declaration scope.");
        }

        Declaration = declaration;
        NewlyLinkedTerminalEventCount = newlyLinkedTerminalEventCount;
        TotalTerminalEventCount = totalTerminalEventCount;
    }

    public HomeActivityDeclaration Declaration { get; }
    public int NewlyLinkedTerminalEventCount { get; }
    public int TotalTerminalEventCount { get; }
}

public sealed record HomeActivityReconciliationResult
{
    /// <summary>
    /// Both counts only have to be non-negative; no relation between them is checked.
    /// </summary>
    public HomeActivityReconciliationResult(int declarationCount, int newlyLinkedTerminalEventCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(declarationCount);
        ArgumentOutOfRangeException.ThrowIfNegative(newlyLinkedTerminalEventCount);
        DeclarationCount = declarationCount;
        NewlyLinkedTerminalEventCount = newlyLinkedTerminalEventCount;
    }

    public int DeclarationCount { get; }
    public int NewlyLinkedTerminalEventCount { get; }
}

/// <summary>Stable, typed audit identity for one immutable home-activity declaration.</summary>
public static class HomeActivityDeclarationAuditOperation
{
    public const string SubjectType = "home-activity-declaration";

    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens, so the key is the fixed prefix plus that
    /// text and is the same on every call for one identifier.
    /// </summary>
    public static string CreateOperationKey(HomeActivityDeclarationId declarationId)
    {
        if (declarationId.Value == Guid.Empty)
        {
            throw new ArgumentException("A home-activity audit operation requires a non-empty declaration identifier.", nameof(declarationId));
        }

        return "home-activity-declared:v1:" + declarationId.Value.ToString("N");
    }

    /// <summary>
    /// A fresh AuditEntryId is made on each call, so two calls for one declaration give entries
    /// that differ only in that id; ValidateAudit does not compare it.
    /// </summary>
    public static AuditEntry CreateAudit(HomeActivityDeclaration declaration)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        return new AuditEntry(
            AuditEntryId.New(),
            declaration.DeclaredAtUtc,
            declaration.DeclaredAt,
            declaration.MonotonicEpoch,
            AuditAction.HomeActivityDeclared,
            SubjectType,
            declaration.Id.Value.ToString("N"),
            CreateDetail(declaration),
            declaration.Actor,
            CreateOperationKey(declaration.Id));
    }

    public static void ValidateAudit(HomeActivityDeclaration declaration, AuditEntry audit)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        ArgumentNullException.ThrowIfNull(audit);
        // Time, monotonic position and epoch must equal the declaration's values exactly.
        if (audit.Action != AuditAction.HomeActivityDeclared
            || audit.OccurredAtUtc != declaration.DeclaredAtUtc
            || audit.OccurredAt != declaration.DeclaredAt
            || audit.MonotonicEpoch != declaration.MonotonicEpoch)
        {
            throw new ArgumentException("A home-activity declaration audit must retain the declaration timestamp and epoch.", nameof(audit));
        }

        // String fields are compared ordinally against values rebuilt from the declaration, so
        // changing the prefix or the detail text makes earlier audits fail validation.
        if (!string.Equals(audit.SubjectType, SubjectType, StringComparison.Ordinal)
            || !string.Equals(audit.SubjectId, declaration.Id.Value.ToString("N"), StringComparison.Ordinal)
            || !string.Equals(audit.Actor, declaration.Actor, StringComparison.Ordinal)
            || !string.Equals(audit.OperationKey, CreateOperationKey(declaration.Id), StringComparison.Ordinal)
            || !string.Equals(audit.Detail, CreateDetail(declaration), StringComparison.Ordinal))
        {
            throw new ArgumentException("A home-activity declaration audit must name its exact immutable declaration.", nameof(audit));
        }
    }

    /// <summary>
    /// The declaration is only null-checked; the returned text is the same for every declaration.
    /// </summary>
    public static string CreateDetail(HomeActivityDeclaration declaration)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        return "Session-wide home-activity declaration recorded; it derives non-factual user-review labels for all terminal events in this session, including events completed before the declaration. It does not attribute source, direction, room, household, neighbour, or responsibility.";
    }
}

public static class UserEventReviewDispositionText
{
    public const string NonFactualAttributionNotice =
        "这是用户人工复核标记，不是对声音方向、房间、住户、邻居或责任的事实认定。";

    /// <summary>
    /// Each of the four known dispositions has a label; any other value throws.
    /// </summary>
    public static string DisplayName(UserEventReviewDisposition disposition) =>
        disposition switch
        {
            UserEventReviewDisposition.HomeActivity => "本户活动",
            UserEventReviewDisposition.PossibleExternal => "邻里可能（疑似外部）",
            UserEventReviewDisposition.Unknown => "不确定",
            UserEventReviewDisposition.FalsePositive => "误报",
            _ => throw new ArgumentOutOfRangeException(nameof(disposition), disposition, "Unknown user review disposition."),
        };
}
