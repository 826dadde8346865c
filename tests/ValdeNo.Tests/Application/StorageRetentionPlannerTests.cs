/*
 * Feeds synthetic candidates to the retention planner under a policy with 30 days of retention, a
 * 100 MB evidence cap, 7 days in the recycle bin, a 2 MB free-disk warning and a 1 MB free-disk
 * minimum. Each candidate's age and recycle-bin time are measured back from a fixed Now. Plan
 * always reports 500 MB free, so only age, state, locks and the evidence cap decide actions. The
 * theory varies free disk on its own to check the write decision.
 */
using ValdeNo.Application.Storage;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Tests.Application;

public sealed class StorageRetentionPlannerTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private const long Mb = 1024 * 1024;

    private static StorageRetentionPolicy Policy(bool allowCapacityDeletion = false) => new(
        retentionPeriod: TimeSpan.FromDays(30),
        maximumEvidenceBytes: 100 * Mb,
        recycleBinRetentionPeriod: TimeSpan.FromDays(7),
        earlyWarningEvidenceBytes: 80 * Mb,
        earlyWarningFreeDiskBytes: 2 * Mb,
        minimumFreeDiskBytes: 1 * Mb,
        allowCapacityDeletion);

    /// <summary>
    /// Defaults give a retained, unlocked 10 MB candidate.
    /// </summary>
    private static StorageRetentionCandidate Candidate(
        double ageDays,
        long bytes = 10 * Mb,
        bool locked = false,
        StorageEvidenceState state = StorageEvidenceState.Retained,
        double? binDays = null) =>
        new(
            new NoiseEventId(Guid.NewGuid()),
            Now.AddDays(-ageDays),
            bytes,
            locked,
            state,
            binDays is { } days ? Now.AddDays(-days) : null);

    private static StorageRetentionPlan Plan(StorageRetentionPolicy policy, params StorageRetentionCandidate[] candidates) =>
        new StorageRetentionPlanner(policy).Plan(new StorageRetentionPlanningRequest(Now, 500 * Mb, candidates));

    [Fact]
    public void Aged_evidence_goes_to_the_recycle_bin_then_is_deleted_while_locked_and_recent_evidence_stays()
    {
        // old is past the 30-day period and binned has spent 8 days in a 7-day bin. lockedOld is
        // skipped because it is locked, and exactlyAtPeriod at exactly 30 days is not yet past the
        // period.
        var old = Candidate(31);
        var binned = Candidate(40, state: StorageEvidenceState.InRecycleBin, binDays: 8);
        var lockedOld = Candidate(90, locked: true);
        var recent = Candidate(5);
        var exactlyAtPeriod = Candidate(30);

        var plan = Plan(Policy(), old, binned, lockedOld, recent, exactlyAtPeriod);

        Assert.Equal(2, plan.Actions.Length);
        var move = Assert.Single(plan.Actions, a => a.Candidate == old);
        Assert.Equal(StorageRetentionActionKind.MoveToRecycleBin, move.Kind);
        Assert.Equal(StorageRetentionActionReason.RetentionPeriodElapsed, move.Reasons);
        var delete = Assert.Single(plan.Actions, a => a.Candidate == binned);
        Assert.Equal(StorageRetentionActionKind.PermanentlyDelete, delete.Kind);
        // Five 10 MB candidates make 50 MB in total, with 10 MB locked. Only the permanent delete
        // counts as reclaimed (10 MB); the move to the recycle bin does not.
        Assert.Equal(10 * Mb, plan.ReclaimBytes);
        Assert.Equal(50 * Mb, plan.CurrentEvidenceBytes);
        Assert.Equal(10 * Mb, plan.LockedEvidenceBytes);
    }

    [Fact]
    public void Over_capacity_deletes_oldest_unlocked_evidence_only_when_the_policy_allows_it()
    {
        // Four 40 MB candidates total 160 MB against a 100 MB cap.
        var oldest = Candidate(10, bytes: 40 * Mb);
        var locked = Candidate(9, bytes: 40 * Mb, locked: true);
        var middle = Candidate(8, bytes: 40 * Mb);
        var newest = Candidate(1, bytes: 40 * Mb);

        var withheld = Plan(Policy(), oldest, locked, middle, newest);
        Assert.Empty(withheld.Actions);
        Assert.True(withheld.IsCapacityCleanupAwaitingAuthorization);
        Assert.Equal(StorageWriteDecision.StopNewAudioWritesKeepMetadata, withheld.WriteDecision);

        var allowed = Plan(Policy(allowCapacityDeletion: true), oldest, locked, middle, newest);
        // Deletion goes from the oldest first and skips the locked one, stopping after oldest and
        // middle because 160 − 80 = 80 MB is within the cap.
        Assert.Equal(new[] { oldest, middle }, allowed.Actions.Select(a => a.Candidate));
        Assert.All(allowed.Actions, a =>
        {
            Assert.Equal(StorageRetentionActionKind.PermanentlyDelete, a.Kind);
            Assert.Equal(StorageRetentionActionReason.CapacityLimitExceeded, a.Reasons);
        });
        Assert.Equal(80 * Mb, allowed.ProjectedEvidenceBytes);
        Assert.False(allowed.IsCapacityStillExceeded);
    }

    [Fact]
    public void Interrupted_deletion_is_resumed_even_when_recent()
    {
        // DeletionPending marks an interrupted delete, which is finished no matter how young the
        // entry is.
        var pending = Candidate(1, state: StorageEvidenceState.DeletionPending);

        var action = Assert.Single(Plan(Policy(), pending).Actions);

        Assert.Equal(StorageRetentionActionKind.PermanentlyDelete, action.Kind);
        Assert.Equal(StorageRetentionActionReason.RecoveryResume, action.Reasons);
    }

    /// <summary>
    /// 500 MB is above both thresholds. 2 MB equals the warning level and 1 MB equals the minimum,
    /// so each boundary value already selects the stricter decision.
    /// </summary>
    [Theory]
    [InlineData(500, StorageWriteDecision.ContinueAudioAndMetadata)]
    [InlineData(2, StorageWriteDecision.WarnAndContinueAudioAndMetadata)]
    [InlineData(1, StorageWriteDecision.StopNewAudioWritesKeepMetadata)]
    public void Free_disk_space_sets_the_write_decision(long freeMb, StorageWriteDecision expected)
    {
        var plan = new StorageRetentionPlanner(Policy()).Plan(
            new StorageRetentionPlanningRequest(Now, freeMb * Mb, [Candidate(1)]));

        Assert.Equal(expected, plan.WriteDecision);
        Assert.True(plan.MetadataWritesRemainAllowed);
    }
}
