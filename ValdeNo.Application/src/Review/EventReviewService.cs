/*
 * Passes review submissions and queries straight to one append-only ledger, which does all
 * validation, revision numbering and locking.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Review;

/// <summary>
/// Application use case for reviewing monitoring events within the process-local review history.
/// </summary>
public sealed class EventReviewService
{
    private readonly AppendOnlyEventReviewLedger _ledger;

    public EventReviewService(AppendOnlyEventReviewLedger? ledger = null)
    {
        // With no ledger injected, each service keeps a private history that other services cannot
        // see.
        _ledger = ledger ?? new AppendOnlyEventReviewLedger();
    }

    public EventReviewRevision Submit(EventReviewDraft draft, DateTimeOffset reviewedAtUtc)
    {
        // Revision numbers count from one per event.
        return _ledger.Append(draft, reviewedAtUtc);
    }

    public ImmutableArray<EventReviewRevision> GetHistory(NoiseEventId eventId)
    {
        return _ledger.GetHistory(eventId);
    }

    public EventReviewRevision? GetLatest(NoiseEventId eventId)
    {
        // Returns null when the event has no revisions.
        return _ledger.GetLatest(eventId);
    }

    public ImmutableArray<EventReviewRevision> GetAllHistory()
    {
        return _ledger.GetAllHistory();
    }
}
