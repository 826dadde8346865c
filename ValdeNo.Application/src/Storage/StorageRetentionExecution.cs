using System.Collections.Immutable;

namespace ValdeNo.Application.Storage;

/// <summary>
/// The observed outcome of one requested storage action.
/// </summary>
/// <param name="Action">Concrete action requested from the executor.</param>
/// <param name="Status">Observed outcome of the action.</param>
/// <param name="Failure">Failure detail when <paramref name="Status"/> is <see cref="StorageRetentionExecutionStatus.Failed"/>.</param>
public sealed record StorageRetentionExecutionItem
{
    /// <summary>
    /// Initializes an execution outcome for one action.
    /// </summary>
    /// <param name="action">Concrete action requested from the executor.</param>
    /// <param name="status">Observed outcome of the action.</param>
    /// <param name="failure">Failure detail for a failed action.</param>
    public StorageRetentionExecutionItem(
        StorageRetentionAction action,
        StorageRetentionExecutionStatus status,
        Exception? failure = null)
    {
        // Each item keeps the action it reports on, so reclaimed bytes can be summed from executed
        // items.
        ArgumentNullException.ThrowIfNull(action);

        // Undefined status values are rejected, because the executed-count and failure queries
        // match only the named statuses and would silently skip them.
        _ = Enum.IsDefined(status)
            ? status
            : throw new ArgumentOutOfRangeException(nameof(status), status, "The execution status is not defined.");

        // Failed items may leave the exception null; only non-failed items are forbidden from
        // carrying one.
        if (status != StorageRetentionExecutionStatus.Failed && failure is not null)
        {
            throw new ArgumentException(
                "Only a failed execution item may contain an exception.",
                nameof(failure));
        }

        Action = action;
        Status = status;
        Failure = failure;
    }

    /// <summary>
    /// Concrete action requested from the executor.
    /// </summary>
    public StorageRetentionAction Action { get; }

    /// <summary>
    /// Observed outcome of the action.
    /// </summary>
    public StorageRetentionExecutionStatus Status { get; }

    /// <summary>
    /// Failure detail when <see cref="Status"/> is failed.
    /// </summary>
    public Exception? Failure { get; }
}

/// <summary>
/// Aggregate action outcomes for a requested retention plan.
/// </summary>
public sealed record StorageRetentionExecutionResult
{
    /// <summary>
    /// Initializes an immutable execution result.
    /// </summary>
    /// <param name="requestedPlan">Policy-produced plan supplied to the executor.</param>
    /// <param name="items">Per-action outcomes in executor-observed order.</param>
#pragma warning disable IDE0040
    public StorageRetentionExecutionResult(
        StorageRetentionPlan requestedPlan,
        ImmutableArray<StorageRetentionExecutionItem> items)
#pragma warning restore IDE0040
    {
        // The plan is kept alongside the outcomes so callers can compare requested against
        // executed actions; the outcome count is not checked against the plan size.
        ArgumentNullException.ThrowIfNull(requestedPlan);

        // A default array is stored as empty, so the count and failure queries never see an
        // uninitialized array.
        var normalized = items.IsDefault ? [] : items;
        foreach (var item in normalized)
        {
            // Each element is checked for null, and the error names the whole collection because
            // that is the argument the caller passed.
            ArgumentNullException.ThrowIfNull(item, nameof(items));
        }

        RequestedPlan = requestedPlan;
        Items = normalized;
    }

    /// <summary>
    /// Policy-produced plan supplied to the executor.
    /// </summary>
    public StorageRetentionPlan RequestedPlan { get; }

    /// <summary>
    /// Per-action outcomes in executor-observed order.
    /// </summary>
    public ImmutableArray<StorageRetentionExecutionItem> Items { get; }

    /// <summary>
    /// Number of actions whose effect was actually applied.
    /// </summary>
    public int ExecutedCount =>
        Items.Count(item => item.Status == StorageRetentionExecutionStatus.Executed);

    /// <summary>
    /// Whether at least one action failed.
    /// </summary>
    public bool HasFailures =>
        Items.Any(item => item.Status == StorageRetentionExecutionStatus.Failed);
}
