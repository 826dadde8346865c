/*
 * Checks contamination qualification tombstones, computes a deterministic SHA-256 fingerprint over
 * their fields, and holds evidence export shut while qualification failures are outstanding.
 * Validate checks an overlay, a UTC timestamp and the shape of a fingerprint. ComputeFingerprint
 * builds an ordered payload and hashes it with length-prefixed encoding, and
 * RequireExactFingerprint compares a recomputed value with a stored one. The export gate keeps a
 * bounded set of failed targets plus an overflow flag under one lock; Close adds to them, the
 * resolve methods clear them, and EnsureExportable throws with a sorted snapshot while either
 * remains. Two records check event and segment relations for ordered endpoints, non-empty ids and
 * unrepeated evidence ids.
 */
namespace ValdeNo.Application.Monitoring;

using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

/// <summary>Validates exact qualification tombstone identity and every source reference.</summary>
internal static class MonitoringContaminationQualificationValidation
{
    /// <summary>
    /// Caps the number of source links per overlay and must agree with the "64" in the error text
    /// below.
    /// </summary>
    private const int MaximumSourceLinks = 64;

    /// <summary>Validates one canonical tombstone request before durable mutation or replay.</summary>
    public static void Validate(
        MonitoringContaminationOverlay overlay,
        DateTimeOffset qualifiedAtUtc,
        string fingerprint)
    {
        ArgumentNullException.ThrowIfNull(overlay);

        // Enum.IsDefined catches numeric values cast into the enum that name no member, such as
        // (MonitoringContaminationAssessment)99.
        if (!Enum.IsDefined(overlay.Assessment))
        {
            throw new ArgumentOutOfRangeException(nameof(overlay));
        }

        // Only the offset is checked, so the same instant given with a +02:00 offset is rejected;
        // callers must convert to UTC first.
        if (qualifiedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("UTC is required.", nameof(qualifiedAtUtc));
        }

        // 64 hex characters encode the 32 bytes of a SHA-256 digest. Uri.IsHexDigit accepts both
        // letter cases, so the upper-case output of ComputeFingerprint and a lower-case stored
        // copy both pass. The null/whitespace test runs first so Length is never read on null.
        if (string.IsNullOrWhiteSpace(fingerprint)
            || fingerprint.Length != 64
            || fingerprint.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException("A SHA-256 fingerprint is required.", nameof(fingerprint));
        }

        // The count is checked before the per-source loop, so an oversized overlay is refused
        // before any link is validated.
        if (overlay.Sources.Length > MaximumSourceLinks)
        {
            throw new ArgumentOutOfRangeException(
                nameof(overlay),
                "A contamination qualification cannot exceed 64 source intervals.");
        }

        // Uniqueness is keyed by IntervalId alone, so two links with the same interval but
        // different operation ids are still rejected.
        var sourceIntervals = new HashSet<Guid>();

        foreach (MonitoringContaminationSourceLink source in overlay.Sources)
        {
            // Each link validates itself before the duplicate check runs.
            source.Validate();

            if (!sourceIntervals.Add(source.IntervalId))
            {
                throw new ArgumentException(
                    "A contamination qualification cannot name the same interval twice.",
                    nameof(overlay));
            }
        }

        if (overlay.Assessment is MonitoringContaminationAssessment.Clean && !overlay.Sources.IsEmpty)
        {
            throw new ArgumentException(
                "A clean qualification cannot name output sources.",
                nameof(overlay));
        }

        // The pattern `A or B` binds before &&, so either of these two assessments requires at
        // least one source. Any other defined assessment except Clean passes whether or not it has
        // sources.
        if (overlay.Assessment is MonitoringContaminationAssessment.SystemOutputContaminated
            or MonitoringContaminationAssessment.ExternalOverlapPossible
            && overlay.Sources.IsEmpty)
        {
            throw new ArgumentException(
                "A known contamination qualification requires output sources.",
                nameof(overlay));
        }
    }

    /// <summary>Requires a recomputed fingerprint to match the sealed one, ignoring hex case.</summary>
    public static void RequireExactFingerprint(
        string actual,
        string expected)
    {
        // The comparison ignores case, so a lower-case stored fingerprint still matches the
        // upper-case hex that Convert.ToHexString produces.
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "The fingerprint must cover every immutable qualification field.",
                nameof(actual));
        }
    }

    /// <summary>Computes a deterministic length-prefixed tombstone fingerprint.</summary>
    public static string ComputeFingerprint(
        string targetKind,
        Guid targetId,
        MonitoringContaminationOverlay overlay,
        DateTimeOffset qualifiedAtUtc)
    {
        // Five fixed fields plus three per source, so two sources give a capacity of 11. The
        // assessment is hashed as its integer value and the time as UTC ticks. Renaming an enum
        // member therefore keeps the fingerprint, but renumbering one changes it.
        var payload = new List<object?>(5 + (overlay.Sources.Length * 3))
        {
            "monitoring-contamination-v16",
            targetKind,
            targetId.ToString("N"),
            (int)overlay.Assessment,
            qualifiedAtUtc.UtcTicks
        };

        // Sorting makes the fingerprint independent of the order of sources in the overlay. The
        // ThenBy keys only break ties between links that share an IntervalId.
        foreach (MonitoringContaminationSourceLink source in overlay.Sources
                     .OrderBy(source => source.IntervalId)
                     .ThenBy(source => source.OperationId)
                     .ThenBy(source => source.RootDecisionId))
        {
            // The "N" format writes 32 hex digits without hyphens, matching the target id above.
            payload.Add(source.IntervalId.ToString("N"));
            payload.Add(source.OperationId.ToString("N"));
            payload.Add(source.RootDecisionId.ToString("N"));
        }

        return ComputeLengthPrefixedSha256(payload);
    }

    private static string ComputeLengthPrefixedSha256(IEnumerable<object?> values)
    {
        var payload = new StringBuilder();

        foreach (object? value in values)
        {
            // Numbers are IFormattable and are written with the invariant culture, so the hash
            // does not depend on the thread culture. Strings take the ToString branch unchanged.
            string? text = value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value?.ToString();

            // A null value becomes "-1:", which no real value can produce because lengths are
            // never negative. A null targetKind therefore hashes differently from an empty one,
            // which becomes "0:".
            if (text is null)
            {
                payload.Append("-1:");
                continue;
            }

            // The length prefix makes the concatenation unambiguous: ("ab","c") gives "2:ab1:c"
            // while ("a","bc") gives "1:a2:bc". Length counts UTF-16 code units, not UTF-8 bytes.
            payload
                .Append(text.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(text);
        }

        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(payload.ToString())));
    }
}

/// <summary>Closes evidence export behind durable qualification failures.</summary>
public sealed class MonitoringContaminationQualificationExportGate
{
    /// <summary>Bounds tracked target cardinality before explicit full reconciliation.</summary>
    public const int MaximumTrackedTargets = 64;

    /// <summary>
    /// Guards both _targets and _requiresFullReconciliation, so every read and write of either goes
    /// through this lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// With the ordinal comparer, targets that differ only by case are tracked separately.
    /// </summary>
    private readonly HashSet<string> _targets = new(StringComparer.Ordinal);
    /// <summary>
    /// Set when a target could not be stored because the set was full, or on request. Only the two
    /// full-reconciliation methods clear it.
    /// </summary>
    private bool _requiresFullReconciliation;

    /// <summary>Gets whether known qualification frontier is currently complete.</summary>
    public bool IsOpen
    {
        get
        {
            lock (_sync)
            {
                return _targets.Count == 0 && !_requiresFullReconciliation;
            }
        }
    }

    /// <summary>Closes one target, collapsing previously untracked failures to one opaque sentinel.</summary>
    public void Close(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        lock (_sync)
        {
            // Re-closing an already tracked target must remain idempotent at saturation.
            if (_targets.Contains(target))
            {
                return;
            }

            // With 64 targets already tracked, a 65th distinct target is not stored; only the flag
            // records that something untracked failed.
            if (_targets.Count < MaximumTrackedTargets)
            {
                _targets.Add(target);
                return;
            }

            // Never evict known tombstones to make room for another failure.
            _requiresFullReconciliation = true;
        }
    }

    /// <summary>Resolves one exact target discovered by complete reconciliation.</summary>
    public void Resolve(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        lock (_sync)
        {
            // Removing an unknown target does nothing. The overflow flag is left alone, so a gate
            // that overflowed stays closed after every tracked target is resolved.
            _targets.Remove(target);
        }
    }

    /// <summary>Resolves one opaque overflow only after durable tombstone reconciliation enumerates all work.</summary>
    public void ResolveOverflowAfterFullReconciliation()
    {
        lock (_sync)
        {
            // Clearing the flag while exact targets remain would not open the gate, and this call
            // refuses to pretend reconciliation covered them.
            if (_targets.Count != 0)
            {
                throw new InvalidOperationException(
                    "A complete reconciliation cannot reopen export while tracked qualification failures remain.");
            }

            _requiresFullReconciliation = false;
        }
    }

    /// <summary>Clears every tracked target and overflow after a complete durable reconciliation.</summary>
    public void ResolveAllAfterFullDurableReconciliation()
    {
        lock (_sync)
        {
            // Unlike ResolveOverflowAfterFullReconciliation, this clears everything with no
            // precondition.
            _targets.Clear();
            _requiresFullReconciliation = false;
        }
    }

    /// <summary>Closes export while a complete durable tombstone enumeration is pending.</summary>
    public void RequireFullReconciliation()
    {
        lock (_sync)
        {
            _requiresFullReconciliation = true;
        }
    }

    /// <summary>Returns an immutable deterministic snapshot of the qualification frontier.</summary>
    public MonitoringContaminationQualificationExportGateSnapshot Snapshot()
    {
        lock (_sync)
        {
            // Copying under the lock gives a consistent pair. The ordinal sort makes two gates
            // with the same targets yield arrays in the same order.
            return new MonitoringContaminationQualificationExportGateSnapshot(
                _targets.OrderBy(target => target, StringComparer.Ordinal).ToImmutableArray(),
                _requiresFullReconciliation);
        }
    }

    /// <summary>Refuses export when any exact target or untracked overflow remains.</summary>
    public void EnsureExportable()
    {
        // The decision rests on this one snapshot, so a Close that happens afterwards is not seen.
        // The exception carries the same snapshot that failed.
        MonitoringContaminationQualificationExportGateSnapshot snapshot = Snapshot();

        if (!snapshot.IsComplete)
        {
            throw new MonitoringContaminationQualificationIncompleteException(snapshot);
        }
    }
}

/// <summary>Represents a point-in-time contamination qualification completeness result.</summary>
public sealed record MonitoringContaminationQualificationExportGateSnapshot(
    ImmutableArray<string> Targets,
    bool RequiresFullReconciliation)
{
    /// <summary>Gets whether export may consider contamination qualification complete.</summary>
    public bool IsComplete => Targets.IsEmpty && !RequiresFullReconciliation;
}

/// <summary>Explains why evidence export refused despite safe evidence I/O posture.</summary>
public sealed class MonitoringContaminationQualificationIncompleteException(
    MonitoringContaminationQualificationExportGateSnapshot frontier)
    : InvalidOperationException(
        "Evidence export is refused because known monitoring-contamination qualifications are incomplete.")
{
    /// <summary>Gets the qualification failures that must be reconciled before export.</summary>
    public MonitoringContaminationQualificationExportGateSnapshot Frontier { get; } =
        frontier ?? throw new ArgumentNullException(nameof(frontier));
}

/// <summary>Supplies a retained segment relation for contamination propagation.</summary>
public sealed record RetainedSegmentQualificationSource(
    EvidenceId EvidenceId,
    MonotonicTimestamp StartsAt,
    MonotonicTimestamp EndsAt)
{
    /// <summary>Validates an ordered immutable segment relation.</summary>
    public void Validate()
    {
        if (EvidenceId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A retained segment qualification requires an evidence identity.",
                nameof(EvidenceId));
        }

        // Equal endpoints pass, so a zero-length segment is allowed.
        if (EndsAt < StartsAt)
        {
            throw new ArgumentOutOfRangeException(
                nameof(EndsAt),
                EndsAt,
                "Segment coverage must be ordered.");
        }
    }
}

/// <summary>Supplies an immutable retained event relation for contamination propagation.</summary>
public sealed record MonitoringEventQualificationSource(
    NoiseEventId EventId,
    MonotonicEpochId Epoch,
    MonotonicTimestamp StartsAt,
    MonotonicTimestamp EndsAt,
    ImmutableArray<RetainedSegmentQualificationSource> Segments)
{
    /// <summary>Validates an ordered segment-backed immutable event relation.</summary>
    public void Validate()
    {
        if (EventId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "An event qualification requires an event identity.",
                nameof(EventId));
        }

        // As for segments, StartsAt equal to EndsAt is accepted.
        if (EndsAt < StartsAt)
        {
            throw new ArgumentOutOfRangeException(
                nameof(EndsAt),
                EndsAt,
                "Event coverage must be ordered.");
        }

        // A default ImmutableArray is treated as empty, because enumerating a default array would
        // throw.
        ImmutableArray<RetainedSegmentQualificationSource> segments =
            Segments.IsDefault ? [] : Segments;
        var evidenceIds = new HashSet<EvidenceId>();

        foreach (RetainedSegmentQualificationSource segment in segments)
        {
            // Null entries are rejected under the Segments name before any segment is validated.
            ArgumentNullException.ThrowIfNull(segment, nameof(Segments));
            segment.Validate();

            // A repeated evidence id is rejected even when the two segments cover different
            // ranges.
            if (!evidenceIds.Add(segment.EvidenceId))
            {
                throw new ArgumentException(
                    "An event qualification cannot repeat an evidence identity.",
                    nameof(Segments));
            }
        }
    }
}
