/*
 * Three records hold the settings, input and output of one pass that archives old
 * terminal-operation history. The retention settings check their day count when built, so a
 * settings object always holds a count from 1 to 3650. The request stores its values unchecked and
 * relies on an explicit Validate call. The result only carries the observation time, cutoff,
 * retention days and archived counts, and adds the counts into one total.
 */
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Persistence;

/// <summary>
/// Retention window, in days, for durable terminal-operation history.
/// </summary>
public sealed record SoundResponseOperationHistoryRetentionSettings
{
    public const int DefaultRetentionDays = 30;
    public const int MinimumRetentionDays = 1;
    public const int MaximumRetentionDays = 3650;

    public static SoundResponseOperationHistoryRetentionSettings Default { get; } =
        new(DefaultRetentionDays);

    public SoundResponseOperationHistoryRetentionSettings(
        int retentionDays = DefaultRetentionDays)
    {
        // Both bounds are inclusive: 1 and 3650 are accepted, while 0, negative values and 3651
        // throw, so the type can never hold a zero-day or unbounded window.
        if (retentionDays is < MinimumRetentionDays or > MaximumRetentionDays)
        {
            throw new ArgumentOutOfRangeException(
                nameof(retentionDays),
                $"Retention days must be in [{MinimumRetentionDays}, {MaximumRetentionDays}].");
        }

        RetentionDays = retentionDays;
    }

    public int RetentionDays { get; }
}

/// <summary>One bounded lifecycle pass.</summary>
public sealed record SoundResponseOperationHistoryMaintenanceRequest
{
    public const int MaximumBatchSize = 1000;

    /// <summary>
    /// Nothing is checked here, and the init setters allow changes after construction, so only
    /// Validate catches a bad time or batch size.
    /// </summary>
    public SoundResponseOperationHistoryMaintenanceRequest(
        DateTimeOffset ObservedAtUtc,
        int MaximumRecords)
    {
        this.ObservedAtUtc = ObservedAtUtc;
        this.MaximumRecords = MaximumRecords;
    }

    public DateTimeOffset ObservedAtUtc { get; init; }

    public int MaximumRecords { get; init; }

    public void Validate()
    {
        // Rejects an observation time that SoundResponseRuleRevisionRecord.Utc does not accept.
        SoundResponseRuleRevisionRecord.Utc(ObservedAtUtc, nameof(ObservedAtUtc));
        // This caps one pass at 1000 records. A value of 0 throws rather than making an empty
        // pass.
        if (MaximumRecords is < 1 or > MaximumBatchSize)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximumRecords),
                $"Maximum records must be in [1, {MaximumBatchSize}].");
        }
    }

    /// <summary>
    /// This lets callers write var (observedAt, max) = request; even though the record has no
    /// positional parameters.
    /// </summary>
    public void Deconstruct(out DateTimeOffset ObservedAtUtc, out int MaximumRecords)
    {
        ObservedAtUtc = this.ObservedAtUtc;
        MaximumRecords = this.MaximumRecords;
    }
}

/// <summary>Observable lifecycle-maintenance result.</summary>
public sealed record SoundResponseOperationHistoryMaintenanceResult
{
    /// <summary>
    /// The cutoff and counts are stored as given. Nothing here derives CutoffUtc from ObservedAtUtc
    /// and RetentionDays.
    /// </summary>
    public SoundResponseOperationHistoryMaintenanceResult(
        DateTimeOffset ObservedAtUtc,
        DateTimeOffset CutoffUtc,
        int RetentionDays,
        int ArchivedOperations,
        int ArchivedSuppressedDecisions,
        int ArchivedCandidateSuppressions = 0)
    {
        this.ObservedAtUtc = ObservedAtUtc;
        this.CutoffUtc = CutoffUtc;
        this.RetentionDays = RetentionDays;
        this.ArchivedOperations = ArchivedOperations;
        this.ArchivedSuppressedDecisions = ArchivedSuppressedDecisions;
        this.ArchivedCandidateSuppressions = ArchivedCandidateSuppressions;
    }

    public DateTimeOffset ObservedAtUtc { get; init; }

    public DateTimeOffset CutoffUtc { get; init; }

    public int RetentionDays { get; init; }

    public int ArchivedOperations { get; init; }

    public int ArchivedSuppressedDecisions { get; init; }

    public int ArchivedCandidateSuppressions { get; init; }

    /// <summary>
    /// This is recomputed on every read, so for example 3 operations, 2 suppressed decisions and
    /// the default 0 candidate suppressions give 5.
    /// </summary>
    public int ArchivedRecords =>
        ArchivedOperations + ArchivedSuppressedDecisions + ArchivedCandidateSuppressions;

    public void Deconstruct(
        out DateTimeOffset ObservedAtUtc,
        out DateTimeOffset CutoffUtc,
        out int RetentionDays,
        out int ArchivedOperations,
        out int ArchivedSuppressedDecisions,
        out int ArchivedCandidateSuppressions)
    {
        ObservedAtUtc = this.ObservedAtUtc;
        CutoffUtc = this.CutoffUtc;
        RetentionDays = this.RetentionDays;
        ArchivedOperations = this.ArchivedOperations;
        ArchivedSuppressedDecisions = this.ArchivedSuppressedDecisions;
        ArchivedCandidateSuppressions = this.ArchivedCandidateSuppressions;
    }
}
