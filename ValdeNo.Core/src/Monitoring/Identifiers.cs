/*
 * Defines seven strongly typed identifiers, each a read-only record struct wrapping one Guid. Each
 * constructor rejects Guid.Empty, and each New() builds a random Guid through that constructor, so
 * ids made either way are non-empty. Because the types are distinct, one kind of id cannot be
 * passed where another is expected, while record equality makes two ids of the same type with the
 * same Guid equal.
 */
namespace ValdeNo.Core.Monitoring;

/// <summary>Identifier for one user-session monitoring lifetime.</summary>
public readonly record struct MonitoringSessionId
{
    public MonitoringSessionId(Guid value)
    {
        // The check runs only in this constructor; default(MonitoringSessionId), or new
        // MonitoringSessionId() with no argument, yields a value whose Value is Guid.Empty without
        // throwing.
        if (value == Guid.Empty)
            throw new ArgumentException(
                "An identifier cannot be empty.",
                nameof(value));
        Value = value;
    }

    public Guid Value { get; }
    /// <summary>
    /// Guid.NewGuid returns a random Guid, which still passes through the constructor's empty
    /// check.
    /// </summary>
    public static MonitoringSessionId New() => new(Guid.NewGuid());
}

/// <summary>Identifier for one confirmed naming event.</summary>
public readonly record struct NoiseEventId
{
    public NoiseEventId(Guid value)
    {
        if (value == Guid.Empty)
            throw new ArgumentException(
                "An identifier cannot be empty.",
                nameof(value));
        Value = value;
    }

    public Guid Value { get; }
    public static NoiseEventId New() => new(Guid.NewGuid());
}

/// <summary>
/// Identifier for one human or rule classification change/audit record.
/// </summary>
public readonly record struct EventClassificationRevisionId
{
    public EventClassificationRevisionId(Guid value)
    {
        if (value == Guid.Empty)
            throw new ArgumentException(
                "An identifier cannot be empty.",
                nameof(value));
        Value = value;
    }

    public Guid Value { get; }
    public static EventClassificationRevisionId New() => new(Guid.NewGuid());
}

/// <summary>Identifier for one explicit obstacle/back-to-back group.</summary>
public readonly record struct EventGroupId
{
    public EventGroupId(Guid value)
    {
        if (value == Guid.Empty)
            throw new ArgumentException(
                "An identifier cannot be empty.",
                nameof(value));
        Value = value;
    }

    public Guid Value { get; }
    public static EventGroupId New() => new(Guid.NewGuid());
}

/// <summary>Identifier for one degraded/discontinuous monitoring period.</summary>
public readonly record struct SystemGapId
{
    /// <summary>
    /// SystemGapId, like the others, compares by its Guid alone, so it works as a dictionary key or
    /// set member.
    /// </summary>
    public SystemGapId(Guid value)
    {
        if (value == Guid.Empty)
            throw new ArgumentException(
                "An identifier cannot be empty.",
                nameof(value));
        Value = value;
    }

    public Guid Value { get; }
    public static SystemGapId New() => new(Guid.NewGuid());
}

/// <summary>Identifier for one immutable operational audit record.</summary>
public readonly record struct AuditEntryId
{
    public AuditEntryId(Guid value)
    {
        if (value == Guid.Empty)
            throw new ArgumentException(
                "An identifier cannot be empty.",
                nameof(value));
        Value = value;
    }

    public Guid Value { get; }
    public static AuditEntryId New() => new(Guid.NewGuid());
}

/// <summary>Identifier for one immutable IPC evidence file.</summary>
public readonly record struct EvidenceId
{
    /// <summary>
    /// Rebuilding an id from an existing Guid goes through this constructor, so an empty Guid
    /// throws ArgumentException here just as in the other six types.
    /// </summary>
    public EvidenceId(Guid value)
    {
        if (value == Guid.Empty)
            throw new ArgumentException(
                "An identifier cannot be empty.",
                nameof(value));
        Value = value;
    }

    public Guid Value { get; }
    public static EvidenceId New() => new(Guid.NewGuid());
}
