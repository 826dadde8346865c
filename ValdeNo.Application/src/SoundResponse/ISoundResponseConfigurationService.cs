/*
 * Manages sound-response rules: it reads the current revisions, creates a rule, and changes a rule
 * by appending a revision, toggling enabled or deleting.
 */
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

public interface ISoundResponseConfigurationService
{
    ValueTask<IReadOnlyList<SoundResponseRuleRevision>> GetCurrentAsync(
        CancellationToken cancellationToken = default);

    ValueTask<SoundResponseConfigurationResult> CreateAsync(
        SoundResponseRuleDraft draft,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Each change to an existing rule passes the revision the caller last read, letting the
    /// service compare it with the stored one.
    /// </summary>
    ValueTask<SoundResponseConfigurationResult> AppendRevisionAsync(
        Guid ruleId,
        int expectedRevision,
        SoundResponseRuleDraft draft,
        CancellationToken cancellationToken = default);

    ValueTask<SoundResponseConfigurationResult> SetEnabledAsync(
        Guid ruleId,
        int expectedRevision,
        bool enabled,
        CancellationToken cancellationToken = default);

    ValueTask<SoundResponseConfigurationResult> DeleteAsync(
        Guid ruleId,
        int expectedRevision,
        CancellationToken cancellationToken = default);
}
