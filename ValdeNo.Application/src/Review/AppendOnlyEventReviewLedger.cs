using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Review;

/// <summary>
/// A process-local, append-only review-state history. It serializes access within
/// the instance; persistence across processes can be added by a durable implementation
/// of the same append semantics without changing the monitoring/session invariant.
/// </summary>
public sealed class AppendOnlyEventReviewLedger
{
    /// <summary>
    /// Single lock guarding the dictionary and every per-event list; all reads and the append go
    /// through it.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<NoiseEventId, List<EventReviewRevision>> _historyByEvent = new();

    /// <summary>
    /// Appends a review edit without rewriting or removing a prior revision.
    /// The numeric revision is assigned by the event's complete history.
    /// </summary>
    public EventReviewRevision Append(EventReviewDraft draft, DateTimeOffset reviewedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Only a zero offset is accepted; a local time with the same instant is still rejected,
        // keeping stored timestamps uniform.
        if (reviewedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("A review timestamp must use a UTC offset.", nameof(reviewedAtUtc));
        }

        lock (_sync)
        {
            // The null check treats a null entry like a missing one. When the key is absent the
            // list is created and added under the same lock, so two concurrent first reviews share
            // one list.
            if (!_historyByEvent.TryGetValue(draft.EventId, out var history) || history is null)
            {
                history = [];
                _historyByEvent.Add(draft.EventId, history);
            }

            // The revision number is the history length plus one, so the first review is 1 and the
            // third append yields 3. Numbers stay dense because entries are never removed. checked
            // turns int overflow into an exception instead of wrapping.
            var appended = new EventReviewRevision(
                EventReviewRevisionId.New(),
                draft.EventId,
                checked(history.Count + 1),
                reviewedAtUtc,
                draft.Disposition,
                draft.Note);
            history.Add(appended);
            return appended;
        }
    }

    public ImmutableArray<EventReviewRevision> GetHistory(NoiseEventId eventId)
    {
        // An empty Guid is rejected for lookups even though Append does not check it.
        ValidateEventId(eventId);
        lock (_sync)
        {
            // Copies into an immutable array inside the lock so callers never observe later
            // appends or race with them. An unknown event yields an empty array, not null.
            return _historyByEvent.TryGetValue(eventId, out var history) && history is not null
                ? [.. history]
                : [];
        }
    }

    public EventReviewRevision? GetLatest(NoiseEventId eventId)
    {
        ValidateEventId(eventId);
        lock (_sync)
        {
            // Null means no review exists yet; otherwise the last appended revision, which carries
            // the highest number.
            return _historyByEvent.TryGetValue(eventId, out var history) && history is { Count: > 0 }
                ? history[^1]
                : null;
        }
    }

    public ImmutableArray<EventReviewRevision> GetAllHistory()
    {
        lock (_sync)
        {
            // Events are ordered by identifier for a deterministic result, while each event keeps
            // its revisions in append order.
            return _historyByEvent
                .OrderBy(pair => pair.Key.Value)
                .SelectMany(pair => pair.Value)
                .ToImmutableArray();
        }
    }

    private static void ValidateEventId(NoiseEventId eventId)
    {
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException("A review lookup requires a non-empty event identifier.", nameof(eventId));
        }
    }
}
