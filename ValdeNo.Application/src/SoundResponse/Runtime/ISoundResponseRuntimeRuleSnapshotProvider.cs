/*
 * Gives the runtime the current rule revisions and answers whether a given rule id and revision
 * pair is still current.
 */
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Runtime;

public interface ISoundResponseRuntimeRuleSnapshotProvider
{
    ValueTask<IReadOnlyList<SoundResponseRuleRevision>> GetCurrentAsync(
        CancellationToken cancellationToken = default);

    ValueTask<bool> IsCurrentAsync(
        Guid ruleId,
        int revision,
        CancellationToken cancellationToken = default);
}
