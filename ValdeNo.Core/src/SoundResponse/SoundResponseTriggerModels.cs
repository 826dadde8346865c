namespace ValdeNo.Core.SoundResponse;

public static class SoundResponseApplicationVolume
{
    public const double Minimum = 0.0;
    public const double Unity = 1.0;
    public const double Maximum = 2.0;

    public static bool IsValid(double value)
    {
        // Bounds are inclusive: 0.0 and 2.0 pass, 2.01 fails, and NaN and infinities are rejected.
        return double.IsFinite(value) && value is >= Minimum and <= Maximum;
    }
}

/// <summary>
/// Rule revision and time-zone ID are part of key equality, so a new revision starts a separate
/// count, and zone IDs are compared case-sensitively.
/// </summary>
public readonly record struct SoundResponseDailyLimitKey(
    Guid RuleId,
    int RuleRevision,
    DateOnly LocalDate,
    string WindowsTimeZoneId)
{
    public void Validate()
    {
        if (RuleId == Guid.Empty ||
            RuleRevision < 1 ||
            string.IsNullOrWhiteSpace(WindowsTimeZoneId))
        {
            throw new ArgumentException(
                "A daily-limit key requires frozen rule revision, local date, and Windows time-zone identity.");
        }

        try
        {
            // The lookup result is discarded; it only proves the ID resolves on this machine, and
            // other exception types propagate unchanged.
            TimeZoneInfo.FindSystemTimeZoneById(WindowsTimeZoneId);
        }
        catch (Exception exception) when (
            exception is TimeZoneNotFoundException or
            InvalidTimeZoneException)
        {
            throw new ArgumentException(
                "The daily-limit time zone is unknown.",
                nameof(WindowsTimeZoneId),
                exception);
        }
    }
}

/// <summary>
/// One committed daily-limit identity produced by the trigger engine.
/// A repeated operation identifier is idempotent and cannot consume another slot.
/// </summary>
public sealed record SoundResponseDailyLimitLedgerEntry(
    SoundResponseDailyLimitKey Key,
    Guid OperationId)
{
    public void Validate()
    {
        Key.Validate();

        if (OperationId == Guid.Empty)
        {
            throw new ArgumentException(
                "A daily-limit ledger entry requires the persisted operation ID.");
        }
    }
}

/// <summary>
/// Immutable point-in-time view of committed daily-limit identities.
/// Callers can determine whether an operation has reached its cap without
/// mutating ledger state in the trigger-evaluation boundary.
/// </summary>
public sealed class SoundResponseDailyLimitSnapshot
{
    private readonly Dictionary<
        SoundResponseDailyLimitKey,
        IReadOnlySet<Guid>> _committedOperationIds;

    public SoundResponseDailyLimitSnapshot(
        IEnumerable<SoundResponseDailyLimitLedgerEntry>? committedEntries = null)
    {
        var grouped = new Dictionary<
            SoundResponseDailyLimitKey,
            HashSet<Guid>>();

        // A null sequence yields an empty snapshot, while a null entry throws.
        foreach (var entry in committedEntries ??
            Array.Empty<SoundResponseDailyLimitLedgerEntry>())
        {
            ArgumentNullException.ThrowIfNull(entry);
            entry.Validate();

            if (!grouped.TryGetValue(entry.Key, out var operationIds))
            {
                grouped[entry.Key] = operationIds = [];
            }

            // The set ignores a repeated operation ID, so replaying the same operation never
            // raises Count.
            operationIds.Add(entry.OperationId);
        }

        _committedOperationIds = grouped.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlySet<Guid>)new HashSet<Guid>(pair.Value));
    }

    public int Count(SoundResponseDailyLimitKey key)
    {
        // An unseen key counts as zero.
        return _committedOperationIds.TryGetValue(key, out var ids) ? ids.Count : 0;
    }

    public bool Contains(SoundResponseDailyLimitKey key, Guid operationId)
    {
        return _committedOperationIds.TryGetValue(key, out var ids) &&
            ids.Contains(operationId);
    }

    /// <summary>
    /// Stable committed-ledger projection for durable atomic replacement.
    /// The returned collection is a snapshot; callers cannot mutate this record.
    /// </summary>
    public IReadOnlyList<SoundResponseDailyLimitLedgerEntry> Entries
    {
        get
        {
            // This is rebuilt on every read; order follows dictionary enumeration rather than
            // input order, and duplicates from the constructor appear once.
            return _committedOperationIds
                .SelectMany(pair => pair.Value.Select(operationId =>
                    new SoundResponseDailyLimitLedgerEntry(pair.Key, operationId)))
                .ToArray();
        }
    }
}

/// <summary>
/// Active tune lifetime controlled by the transient-fire-key owner.
/// Semantic expiry fades out the existing tune and never restarts it.
/// </summary>
public sealed record SoundResponseSemanticExpiryPlan(
    Core.Time.MonotonicTimestamp Deadline,
    TimeSpan FadeOut);
