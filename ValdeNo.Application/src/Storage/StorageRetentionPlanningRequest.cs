/*
 * Captures one immutable snapshot for retention planning: the observation time in UTC, the free
 * disk bytes and the candidate list. The constructor copies the candidates once and rejects null
 * entries and duplicate event IDs, so later code can key candidates by event without conflict.
 */
using System.Collections.Immutable;

namespace ValdeNo.Application.Storage;

public sealed record StorageRetentionPlanningRequest
{
    public StorageRetentionPlanningRequest(
        DateTimeOffset observedAtUtc,
        long availableDiskBytes,
        IEnumerable<StorageRetentionCandidate> candidates)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(availableDiskBytes);
        ArgumentNullException.ThrowIfNull(candidates);

        var builder = ImmutableArray.CreateBuilder<StorageRetentionCandidate>();
        // Holds the event IDs seen so far; Add returns false on a repeat, so two candidates with
        // the same EventId make the whole request fail.
        var eventIds = new HashSet<ValdeNo.Core.Monitoring.NoiseEventId>();

        foreach (var candidate in candidates)
        {
            ArgumentNullException.ThrowIfNull(candidate, nameof(candidates));

            if (!eventIds.Add(candidate.EventId))
            {
                throw new ArgumentException(
                    "A planning snapshot cannot contain more than one candidate for the same event.",
                    nameof(candidates));
            }

            builder.Add(candidate);
        }

        ObservedAtUtc = observedAtUtc.ToUniversalTime();
        AvailableDiskBytes = availableDiskBytes;
        Candidates = builder.ToImmutable();
    }

    public DateTimeOffset ObservedAtUtc { get; }

    public long AvailableDiskBytes { get; }

    public ImmutableArray<StorageRetentionCandidate> Candidates { get; }
}
