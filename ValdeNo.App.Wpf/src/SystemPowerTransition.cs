/*
 * Defines a power transition record, which pairs a kind with the monotonic time it was observed,
 * and a source that never yields any transitions. The empty stream throws if its token is already
 * cancelled. Otherwise it finishes at once, and disposing it does nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ValdeNo.App.Wpf;

using ValdeNo.Core.Time;

internal sealed record SystemPowerTransition(
    SystemPowerTransitionKind Kind,
    MonotonicTimestamp ObservedAt);

/// <summary>
/// 不产生任何电源状态转换的空实现。
/// </summary>
internal sealed class NoOpSystemPowerTransitionSource : ISystemPowerTransitionSource
{
    public async IAsyncEnumerable<SystemPowerTransition> WatchTransitionsAsync(
        [EnumeratorCancellation] System.Threading.CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await System.Threading.Tasks.Task.CompletedTask.ConfigureAwait(false);
        yield break;
    }

    public System.Threading.Tasks.ValueTask DisposeAsync() => System.Threading.Tasks.ValueTask.CompletedTask;
}
