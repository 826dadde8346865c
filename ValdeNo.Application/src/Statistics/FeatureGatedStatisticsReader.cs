/*
 * Delegates range-statistics queries to another reader after an entitlement check. Queries for the
 * last 24 hours or the current session always pass through. Every other range kind needs the
 * feature gate to allow "stats.extended", or the call throws before the inner reader is reached.
 * Queries are null-checked and validated first, so invalid queries fail the same way whether or
 * not the feature is allowed.
 */
using ValdeNo.Application.Membership;

namespace ValdeNo.Application.Statistics;

/// <summary>
/// Allows the current 24-hour/session statistics views and gates the already
/// shipped multi-day range-report contract.
/// </summary>
public sealed class FeatureGatedStatisticsReader(
    IMonitoredHighNoiseRangeStatisticsReader inner,
    IProductFeatureGate featureGate) : IMonitoredHighNoiseRangeStatisticsReader
{
    private readonly IMonitoredHighNoiseRangeStatisticsReader _inner = inner
        ?? throw new ArgumentNullException(nameof(inner));
    private readonly IProductFeatureGate _featureGate = featureGate
        ?? throw new ArgumentNullException(nameof(featureGate));

    public ValueTask<MonitoredHighNoiseRangeStatisticsSnapshot>
        GetRangeStatisticsAsync(
            MonitoredHighNoiseRangeStatisticsQuery query,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        query.Validate();
        // The `is not ... and not ...` pattern binds before &&, so the gate is consulted only for
        // range kinds other than the two always-allowed ones.
        if (query.RangeKind
            is not MonitoredHighNoiseStatisticsRangeKind.Last24Hours
            and not MonitoredHighNoiseStatisticsRangeKind.CurrentSession
            && !_featureGate.Allows("stats.extended"))
        {
            throw new InvalidOperationException(
                "Extended statistics are not currently entitled.");
        }

        return _inner.GetRangeStatisticsAsync(query, cancellationToken);
    }
}
