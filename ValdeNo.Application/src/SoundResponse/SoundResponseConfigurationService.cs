/*
 * Keeps sound-response rules as append-only revisions in a repository and enforces that at most
 * one rule is enabled at a time. Reads go through GetCurrentRecordsAsync, which loads the latest
 * revision of every rule under a fixed bound. A save that leaves its rule disabled appends one
 * record. A save that enables a rule also builds disabled successor revisions for every other
 * enabled rule, and writes them with the new revision in one exclusive-activation call.
 * SetEnabledAsync, DeleteAsync and the repair routine all copy the current revision into a draft
 * and reuse AppendRevisionAsync, so its optimistic revision checks apply to every change.
 */
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse;

/// <summary>由版本化 Action 驱动的规则修订服务；不携带 UI 集合或选择状态。</summary>
public sealed class SoundResponseConfigurationService : ISoundResponseConfigurationService
{
    /// <summary>
    /// Bound on how many latest-rule records are loaded. One extra record is requested so that
    /// going over the bound can be detected.
    /// </summary>
    private const int MaximumRules = 999;
    /// <summary>
    /// Bound on the revision history read for one rule. One extra entry is requested for the same
    /// overflow detection.
    /// </summary>
    private const int MaximumHistory = 999;
    private readonly ISoundResponsePersistenceRepository _repository;
    /// <summary>
    /// Clock used for every timestamp written. UtcNow rejects any value whose offset is not zero.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;

    public SoundResponseConfigurationService(
        ISoundResponsePersistenceRepository repository,
        Func<DateTimeOffset>? utcNow = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        // The default clock, DateTimeOffset.UtcNow, always has a zero offset, so it passes the
        // UtcNow check.
        _utcNow = utcNow ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <summary>只返回每条规则最新 revision，且删除墓碑不进入设置页工作集。</summary>
    public async ValueTask<IReadOnlyList<SoundResponseRuleRevision>> GetCurrentAsync(CancellationToken cancellationToken = default)
    {
        var records = await GetCurrentRecordsAsync(cancellationToken).ConfigureAwait(false);
        // Enabled records are counted before tombstones are filtered out. While more than one is
        // enabled, the whole read fails until RepairExclusiveEnabledRuleInvariantAsync has run.
        if (records.Count(static record => record.Enabled) > 1)
        {
            throw new InvalidDataException(
                "检测到多条同时启用的旧版响应规则；完成独占启用修复前保持响应关闭。");
        }
        return records
            .Where(static record => !record.IsDeleted)
            .Select(SoundResponseConfigurationCodec.FromRecord)
            .ToArray();
    }

    /// <summary>在选定保存时钟下一次性完成独占切换。</summary>
    public async ValueTask<SoundResponseConfigurationResult> CreateAsync(
        SoundResponseRuleDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (draft.IsDeleted)
        {
            return SoundResponseConfigurationResult.Failure("新规则不能以已删除状态创建。");
        }

        try
        {
            // One timestamp is shared by the new revision, its record and any disabled successors,
            // so a single save carries one time.
            var now = UtcNow();
            var revision = SoundResponseConfigurationCodec.CreateRuleRevision(
                Guid.NewGuid(),
                1,
                draft.Name,
                draft.Enabled,
                draft.Priority,
                draft.TriggerPolicyVersion,
                draft.Trigger,
                draft.Action,
                now,
                isDeleted: false);

            // A disabled rule cannot break exclusivity, so it is appended alone without reading
            // the other rules.
            if (!revision.Enabled)
            {
                await _repository.AppendRuleRevisionAsync(
                    SoundResponseConfigurationCodec.ToRecord(
                        revision,
                        now,
                        checkedCurrentStateExclusivityGroupId: null),
                    cancellationToken).ConfigureAwait(false);
                return SoundResponseConfigurationResult.Success(revision);
            }

            var currentEnabled = await GetCurrentRecordsAsync(cancellationToken).ConfigureAwait(false);
            // Tombstones are skipped only through the Enabled filter. Every enabled rule present
            // in the snapshot gets a disabled successor.
            var disabledSuccessors = CreateDisabledSuccessors(currentEnabled.Where(static record => record.Enabled), now);
            // Successors come first, ordered by RuleId, and the new revision comes last.
            // ExclusiveSuccess receives the successor count separately.
            SoundResponseRuleRevision[] revisions = [.. disabledSuccessors, revision];
            await _repository.AppendExclusiveRuleActivationAsync(
                revision.RuleId,
                revisions
                    .Select(item => SoundResponseConfigurationCodec.ToRecord(
                        item,
                        now,
                        checkedCurrentStateExclusivityGroupId: null))
                    .ToArray(),
                cancellationToken).ConfigureAwait(false);
            return SoundResponseConfigurationResult.ExclusiveSuccess(
                revision,
                revisions,
                disabledSuccessors.Length);
        }
        catch (Exception ex) when (ex is ArgumentException
            or InvalidDataException or InvalidOperationException or NotSupportedException)
        {
            return SoundResponseConfigurationResult.Failure($"规则未保存：{ex.Message}");
        }
    }

    /// <summary>基于最新 revision 追加一个也许启用新动作的修订。</summary>
    public async ValueTask<SoundResponseConfigurationResult> AppendRevisionAsync(
        Guid ruleId,
        int expectedRevision,
        SoundResponseRuleDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (ruleId == Guid.Empty || expectedRevision < 1)
        {
            return SoundResponseConfigurationResult.Failure("规则身份或当前修订号无效，未保存修改。");
        }

        try
        {
            // Asking for one more entry than MaximumHistory lets an over-long history be detected.
            // With 999, a 1000-entry result is refused.
            var history = await _repository.GetRuleRevisionHistoryAsync(
                ruleId,
                limit: MaximumHistory + 1,
                cancellationToken).ConfigureAwait(false);
            if (history.Count == 0)
            {
                return SoundResponseConfigurationResult.Failure("规则已不存在或无法读取，未保存修改。");
            }
            if (history.Count > MaximumHistory)
            {
                return SoundResponseConfigurationResult.Failure("规则历史超过有界加载契约，未保存修改。");
            }
            // The newest revision is found by sorting here, so the order the repository returns
            // does not matter.
            var current = history.OrderByDescending(static item => item.Revision).First();
            // Optimistic concurrency check. If the caller edited revision 3 but the history
            // already holds 4, the save is refused.
            if (current.Revision != expectedRevision)
            {
                return SoundResponseConfigurationResult.Failure("规则已被其他修改更新，请刷新后重新编辑。");
            }
            if (current.IsDeleted)
            {
                return SoundResponseConfigurationResult.Failure("规则已删除，不能再追加修改。");
            }
            // A tombstone must be disabled. That sends it down the plain-append path below and
            // yields DeletedSuccess.
            if (draft.IsDeleted && draft.Enabled)
            {
                return SoundResponseConfigurationResult.Failure("删除墓碑不能保持启用状态。");
            }

            var now = UtcNow();
            var revision = SoundResponseConfigurationCodec.CreateRuleRevision(
                ruleId,
                expectedRevision + 1,
                draft.Name,
                draft.Enabled,
                draft.Priority,
                draft.TriggerPolicyVersion,
                draft.Trigger,
                draft.Action,
                now,
                draft.IsDeleted);

            if (!revision.Enabled)
            {
                await _repository.AppendRuleRevisionAsync(
                    SoundResponseConfigurationCodec.ToRecord(
                        revision,
                        now,
                        checkedCurrentStateExclusivityGroupId: null),
                    cancellationToken).ConfigureAwait(false);
                return revision.IsDeleted ? SoundResponseConfigurationResult.DeletedSuccess(revision) : SoundResponseConfigurationResult.Success(revision);
            }

            // The enabled path reads the latest set again. The rule must still sit at
            // expectedRevision there, or a change made after the history read would be
            // overwritten.
            var currentEnabled = await GetCurrentRecordsAsync(cancellationToken).ConfigureAwait(false);
            var checkedAsEnabled = currentEnabled.FirstOrDefault(record => record.RuleId == ruleId);
            if (checkedAsEnabled is null || checkedAsEnabled.Revision != expectedRevision)
            {
                return SoundResponseConfigurationResult.Failure("规则已被其他修改更新，请刷新后重新编辑。");
            }
            // The rule being saved is excluded, so re-enabling an already enabled rule disables
            // only the other rules.
            var disabledSuccessors = CreateDisabledSuccessors(
                currentEnabled.Where(record => record.Enabled && record.RuleId != ruleId),
                now);
            SoundResponseRuleRevision[] revisions = [.. disabledSuccessors, revision];
            await _repository.AppendExclusiveRuleActivationAsync(
                revision.RuleId,
                revisions
                    .Select(item => SoundResponseConfigurationCodec.ToRecord(
                        item,
                        now,
                        checkedCurrentStateExclusivityGroupId: null))
                    .ToArray(),
                cancellationToken).ConfigureAwait(false);
            return SoundResponseConfigurationResult.ExclusiveSuccess(
                revision,
                revisions,
                disabledSuccessors.Length);
        }
        catch (Exception ex) when (ex is ArgumentException
            or InvalidDataException or InvalidOperationException or NotSupportedException)
        {
            return SoundResponseConfigurationResult.Failure($"规则未保存：{ex.Message}");
        }
    }

    /// <summary>启用状态变化必须形成明确修订；历史修订不会被覆盖。</summary>
    public async ValueTask<SoundResponseConfigurationResult> SetEnabledAsync(
        Guid ruleId,
        int expectedRevision,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        // A changed enabled flag reaches AppendRevisionAsync as an ordinary draft. Enabling
        // therefore takes the exclusive path and disables every other rule.
        var current = await FindCurrentAsync(ruleId, expectedRevision, cancellationToken).ConfigureAwait(false);
        return current is null
            ? SoundResponseConfigurationResult.Failure("规则已被更新，请刷新后再更改启用状态。")
            : await AppendRevisionAsync(
                ruleId,
                expectedRevision,
                SoundResponseRuleDraft.FromRevision(current) with { Enabled = enabled },
                cancellationToken).ConfigureAwait(false);
    }

    /// <summary>删除只追加墓碑。</summary>
    public async ValueTask<SoundResponseConfigurationResult> DeleteAsync(
        Guid ruleId,
        int expectedRevision,
        CancellationToken cancellationToken = default)
    {
        var current = await FindCurrentAsync(ruleId, expectedRevision, cancellationToken).ConfigureAwait(false);
        // An already deleted rule is rejected here with its own message. AppendRevisionAsync would
        // also refuse it, with a different message.
        return current is null
            ? SoundResponseConfigurationResult.Failure("规则已被更新，请刷新后再删除。")
            : current.IsDeleted
                ? SoundResponseConfigurationResult.Failure("规则已删除。")
                : await AppendRevisionAsync(
                    ruleId,
                    expectedRevision,
                    SoundResponseRuleDraft.FromRevision(current) with
                    {
                        Enabled = false,
                        IsDeleted = true,
                    },
                    cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for an invalid id, an empty result or a revision mismatch. Callers turn null
    /// into a "refresh and retry" failure.
    /// </summary>
    private async ValueTask<SoundResponseRuleRevision?> FindCurrentAsync(
        Guid ruleId,
        int expectedRevision,
        CancellationToken cancellationToken)
    {
        if (ruleId == Guid.Empty || expectedRevision < 1)
        {
            return null;
        }

        // Only one entry is read. The full history check, including the bound, is left to
        // AppendRevisionAsync.
        var history = await _repository.GetRuleRevisionHistoryAsync(
            ruleId,
            limit: 1,
            cancellationToken).ConfigureAwait(false);
        return history.Count == 1 && history[0].Revision == expectedRevision
            ? SoundResponseConfigurationCodec.FromRecord(history[0])
            : null;
    }

    /// <summary>修复旧版本或损坏库中的多条启用规则；最近生效的规则保持启用。</summary>
    public async ValueTask<int> RepairExclusiveEnabledRuleInvariantAsync(
        CancellationToken cancellationToken = default)
    {
        var records = await GetCurrentRecordsAsync(cancellationToken).ConfigureAwait(false);
        // Winner order is latest EffectiveFromUtc, then higher Priority, then lower RuleId. For
        // example, with rules effective at 10:00 and 10:05, the 10:05 rule stays enabled.
        var enabled = records
            .Where(static record => record.Enabled)
            .Select(SoundResponseConfigurationCodec.FromRecord)
            .OrderByDescending(static revision => revision.EffectiveFromUtc)
            .ThenByDescending(static revision => revision.Priority)
            .ThenBy(static revision => revision.RuleId)
            .ToArray();
        if (enabled.Length <= 1)
        {
            return 0;
        }

        var winner = enabled[0];
        // The winner is re-saved unchanged as revision+1. Because it is enabled,
        // AppendRevisionAsync writes disabled successors for every other enabled rule.
        var result = await AppendRevisionAsync(
            winner.RuleId,
            winner.Revision,
            SoundResponseRuleDraft.FromRevision(winner),
            cancellationToken).ConfigureAwait(false);
        // The count comes from this snapshot, not from the save result. A failed repair throws, so
        // callers cannot mistake it for a no-op.
        return result.Succeeded
            ? enabled.Length - 1
            : throw new InvalidOperationException(result.StatusText);
    }

    private async ValueTask<IReadOnlyList<SoundResponseRuleRevisionRecord>> GetCurrentRecordsAsync(
        CancellationToken cancellationToken)
    {
        var records = await _repository.GetLatestRuleRevisionsAsync(
            MaximumRules + 1,
            cancellationToken).ConfigureAwait(false);
        // Exactly 999 records pass. The 1000th record means the bound was exceeded, and the read
        // throws.
        if (records.Count > MaximumRules)
        {
            throw new InvalidDataException("声音响应规则数量超过设置页的有界加载契约。");
        }
        return records;
    }

    /// <summary>为被顺带停用的规则生成停用后继修订。</summary>
    private static SoundResponseRuleRevision[] CreateDisabledSuccessors(
        IEnumerable<SoundResponseRuleRevisionRecord> enabledRecords,
        DateTimeOffset now)
        => [.. enabledRecords
            .Select(SoundResponseConfigurationCodec.FromRecord)
            .Select(current => SoundResponseConfigurationCodec.CreateRuleRevision(
                current.RuleId,
                checked(current.Revision + 1),
                current.Name,
                enabled: false,
                current.Priority,
                current.TriggerPolicyVersion,
                current.Trigger,
                current.Action,
                now,
                isDeleted: false))
            .OrderBy(static revision => revision.RuleId)];

    private DateTimeOffset UtcNow()
    {
        var now = _utcNow();
        // Any non-UTC clock value throws InvalidOperationException. The save methods catch it and
        // return it as a failed save.
        if (now.Offset != TimeSpan.Zero)
        {
            throw new InvalidOperationException("声音响应配置时钟必须返回 UTC。");
        }
        return now;
    }
}
