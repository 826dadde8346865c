/*
 * Runs the retention execution service over an in-memory repository, a file store that records
 * deletions and a fixed clock, together with the real planner. The test plans first and then locks
 * one entry before executing, so the plan is out of date when it runs. The repository changes an
 * entry only as a compare-and-set: the expected state and lock flag must still match, and only
 * then is the new state stored and the audit entry appended. An action whose entry no longer
 * matches is therefore reported as skipped, leaves no audit and deletes no file.
 */
using System.Collections.Immutable;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.Time;

namespace ValdeNo.Tests.Application;

public sealed class StorageRetentionExecutionServiceTests
{
    /// <summary>
    /// The clock and the entry ages share this instant, so an entry's age equals ageDays against
    /// what the service sees as now.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task Executes_the_plan_but_never_touches_evidence_locked_after_planning()
    {
        var repository = new InMemoryRetentionRepository();
        // With the planner's default policy these three entries give one action each: the
        // 40-day-old retained entry, and two entries that have sat in the recycle bin for 10 and
        // 20 days.
        var aged = repository.Add(ageDays: 40, StorageEvidenceState.Retained);
        var binExpired = repository.Add(ageDays: 50, StorageEvidenceState.InRecycleBin, binDays: 10);
        var lockedLater = repository.Add(ageDays: 60, StorageEvidenceState.InRecycleBin, binDays: 20);
        var files = new RecordingFileStore();
        var service = new StorageRetentionExecutionService(repository, files, new FixedClock(), new StorageRetentionPlanner());

        // Free disk is given as 100 GiB, in the policy's own bytes-per-GiB unit.
        var plan = await service.PlanAsync(availableDiskBytes: 100L * StorageRetentionPolicy.BytesPerGiB);
        Assert.Equal(3, plan.Actions.Length);
        // Locking after planning leaves the plan's candidate marked unlocked, so its transition's
        // expected lock flag no longer matches the entry.
        repository.Lock(lockedLater);
        var result = await service.ExecuteAsync(plan);

        Assert.False(result.HasFailures);
        Assert.Equal(2, result.ExecutedCount);
        Assert.Equal(StorageRetentionExecutionStatus.SkippedLocked,
            Assert.Single(result.Items, item => item.Action.Candidate.EventId == lockedLater).Status);
        // Moving to the recycle bin changes state only; files.DeletedEvents shows that no file is
        // removed for it.
        Assert.Equal(StorageEvidenceState.InRecycleBin, repository.State(aged));
        Assert.Equal(StorageEvidenceState.PermanentlyDeleted, repository.State(binExpired));
        Assert.Equal(StorageEvidenceState.InRecycleBin, repository.State(lockedLater));
        Assert.Equal([binExpired], files.DeletedEvents);
        // The permanent deletion writes two audits, a claim and then the delete, before the aged
        // entry's recycle audit. The locked entry adds none because its transition returned false.
        Assert.Equal(
            [AuditAction.EventDeletionClaimed, AuditAction.EventDeleted, AuditAction.EventRecycled],
            repository.Audits.Select(audit => audit.Action));
    }

    private sealed class FixedClock : IClock
    {
        public DateTimeOffset UtcNow => Now;

        /// <summary>
        /// Monotonic time is pinned at one hour and is not relevant to the ages, which come from
        /// UtcNow.
        /// </summary>
        public MonotonicTimestamp MonotonicNow => new(TimeSpan.FromHours(1));
    }

    private sealed class RecordingFileStore : IEvidenceRetentionFileStore
    {
        public List<NoiseEventId> DeletedEvents { get; } = [];

        public ValueTask DeleteAsync(EvidenceReference evidence, CancellationToken cancellationToken = default)
        {
            // Add names each evidence file "{event id}.wav", so the event id is recovered from the
            // file name.
            DeletedEvents.Add(new NoiseEventId(Guid.Parse(Path.GetFileNameWithoutExtension(evidence.RelativePath))));
            return ValueTask.CompletedTask;
        }
    }

    private sealed class InMemoryRetentionRepository : IStorageRetentionRepository
    {
        private readonly Dictionary<NoiseEventId, Entry> _entries = [];

        public List<AuditEntry> Audits { get; } = [];

        public NoiseEventId Add(double ageDays, StorageEvidenceState state, double? binDays = null)
        {
            var id = new NoiseEventId(Guid.NewGuid());
            var evidence = new EvidenceReference(
                new EvidenceId(Guid.NewGuid()),
                $"{id.Value}.wav",
                new AudioFormat(48_000, 1, AudioSampleFormat.Pcm16),
                1000,
                new string('A', 64),
                MonotonicTimestamp.Zero,
                new MonotonicTimestamp(TimeSpan.FromSeconds(1)));
            // EndedAtUtc is Now minus ageDays. The recycle-bin entry time is set only when binDays
            // is given, as Now minus binDays.
            _entries[id] = new Entry(Now.AddDays(-ageDays), evidence, state, binDays is { } days ? Now.AddDays(-days) : null);
            return id;
        }

        public void Lock(NoiseEventId id) => _entries[id].IsLocked = true;

        public StorageEvidenceState State(NoiseEventId id) => _entries[id].State;

        public async IAsyncEnumerable<StorageRetentionEvent> GetRetentionEventsAsync(
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Yielding makes enumeration really asynchronous, so consumers must await each item.
            await Task.Yield();
            foreach (var (id, _) in _entries)
            {
                yield return ToEvent(id);
            }
        }

        public ValueTask<StorageRetentionEvent?> GetRetentionEventAsync(NoiseEventId eventId, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<StorageRetentionEvent?>(_entries.ContainsKey(eventId) ? ToEvent(eventId) : null);

        public ValueTask<bool> TrySetEvidenceLockAsync(NoiseEventId eventId, bool isLocked, AuditEntry auditEntry, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public ValueTask<bool> TryTransitionEvidenceStateAsync(
            NoiseEventId eventId,
            StorageEvidenceState expectedState,
            bool expectedIsLocked,
            StorageEvidenceState nextState,
            DateTimeOffset? recycleBinEnteredAtUtc,
            AuditEntry auditEntry,
            CancellationToken cancellationToken = default)
        {
            var entry = _entries[eventId];
            // On a mismatch it returns false and changes nothing, neither the state nor the audit
            // list.
            if (entry.State != expectedState || entry.IsLocked != expectedIsLocked)
            {
                return ValueTask.FromResult(false);
            }

            entry.State = nextState;
            // The bin entry time is overwritten with whatever the caller passes, which includes
            // null.
            entry.RecycleBinEnteredAtUtc = recycleBinEnteredAtUtc;
            Audits.Add(auditEntry);
            return ValueTask.FromResult(true);
        }

        private StorageRetentionEvent ToEvent(NoiseEventId id)
        {
            var entry = _entries[id];
            // Permanently deleted entries report zero bytes, so they no longer count toward the
            // evidence size.
            var deleted = entry.State == StorageEvidenceState.PermanentlyDeleted;
            return new StorageRetentionEvent(
                new StorageRetentionCandidate(
                    id,
                    entry.EndedAtUtc,
                    deleted ? 0 : entry.Evidence.ByteLength,
                    entry.IsLocked,
                    entry.State,
                    entry.RecycleBinEnteredAtUtc,
                    hasEvidenceReferences: true),
                [entry.Evidence]);
        }

        /// <summary>
        /// State, bin entry time and lock flag are mutable, so both transitions and Lock update the
        /// stored entry directly.
        /// </summary>
        private sealed class Entry(
            DateTimeOffset endedAtUtc,
            EvidenceReference evidence,
            StorageEvidenceState state,
            DateTimeOffset? recycleBinEnteredAtUtc)
        {
            public DateTimeOffset EndedAtUtc { get; } = endedAtUtc;
            public EvidenceReference Evidence { get; } = evidence;
            public StorageEvidenceState State { get; set; } = state;
            public DateTimeOffset? RecycleBinEnteredAtUtc { get; set; } = recycleBinEnteredAtUtc;
            public bool IsLocked { get; set; }
        }
    }
}
