using System.Collections.Immutable;

namespace ValdeNo.Application.Classification;

/// <summary>Append-only revision store for one Event's derived history.</summary>
public sealed class AppendOnlyClassificationRevisionLedger
{
    /// <summary>
    /// All reads and writes share this one lock, because Dictionary and List are not safe for
    /// concurrent use.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<Core.Monitoring.NoiseEventId, List<EventClassificationAnalysisRevision>>
        _historyByEvent = [];

    /// <summary>Appends the next revision without changing earlier revisions.</summary>
    public EventClassificationAnalysisRevision Append(ClassificationAnalysisDraft analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        lock (_sync)
        {
            // The first append for an event creates its history, so revisions start at 1.
            if (!_historyByEvent.TryGetValue(analysis.EventId, out var history))
            {
                history = [];
                _historyByEvent.Add(analysis.EventId, history);
            }

            // Revision numbers are one-based and contiguous per event: the third append for an
            // event gets revision 3.
            var revision = new EventClassificationAnalysisRevision(history.Count + 1, analysis);
            history.Add(revision);
            return revision;
        }
    }

    /// <summary>Returns immutable history in ascending revision order.</summary>
    public ImmutableArray<EventClassificationAnalysisRevision> GetHistory(Core.Monitoring.NoiseEventId eventId)
    {
        // An empty Guid is rejected here; Append performs no such check on the draft's EventId.
        if (eventId.Value == Guid.Empty)
            throw new ArgumentException("A history lookup requires a non-empty event identifier.", nameof(eventId));

        lock (_sync)
        {
            // The spread copies the list under the lock, so callers get a snapshot that later
            // appends never change; an unknown event yields an empty array.
            return _historyByEvent.TryGetValue(eventId, out var history)
                ? [.. history]
                : [];
        }
    }
}

/// <summary>Analyses a boundary request and appends the result to a ledger.</summary>
public sealed class EventClassificationAnalysisService
{
    private readonly AppendOnlyClassificationRevisionLedger _ledger;

    public EventClassificationAnalysisService(AppendOnlyClassificationRevisionLedger? ledger = null)
    {
        // Without a supplied ledger, each service owns a private one, and its history is not
        // shared with other services.
        _ledger = ledger ?? new AppendOnlyClassificationRevisionLedger();
    }

    /// <summary>Creates and records one immutable derived analysis revision.</summary>
    public EventClassificationAnalysisRevision AnalyzeAndAppend(ClassificationAnalysisRequest request) =>
        _ledger.Append(EventClassificationAggregator.Analyze(request));

    /// <summary>Returns complete history for an Event.</summary>
    public ImmutableArray<EventClassificationAnalysisRevision> GetHistory(Core.Monitoring.NoiseEventId eventId) =>
        _ledger.GetHistory(eventId);
}
