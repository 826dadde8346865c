/*
 * Aggregates several Home short-event ensure results, one per session, summing their terminal
 * event counts.
 */
using System.Collections.Immutable;
using ValdeNo.Application.Review;

namespace ValdeNo.App.Wpf;

/// <summary>多个首页短事件 batch 的聚合结果 / Aggregate result of multiple Home short-event batches.</summary>
internal sealed record HomeActivityDeclarationBatchEnsureResult(
    ImmutableArray<HomeActivityDeclarationEnsureResult> Results)
{
    public int SessionCount => Results.Length;

    /// <summary>
    /// An empty Results array yields zero for both sums; a default one throws.
    /// </summary>
    public int TotalTerminalEventCount => Results.Sum(result => result.TotalTerminalEventCount);

    public int NewlyLinkedTerminalEventCount => Results.Sum(result => result.NewlyLinkedTerminalEventCount);
}
