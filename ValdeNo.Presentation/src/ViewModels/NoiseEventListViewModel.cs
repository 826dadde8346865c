/*
 * Keeps a newest-first list of noise event item view models for binding, with one selected item
 * that is tied to a statistics calendar day when one is set. Load and AddOrUpdate build items from
 * NoiseEvent values and keep them in descending StartedAtUtc order. SynchronizeStatisticsSelection
 * stores the chosen day and its event IDs and moves the selection into that set. The Try* methods
 * look an item up by event ID and forward history-load and review-submission steps to it, so a
 * caller pairs each Begin call with a later apply or failure call that carries the returned
 * generation or draft.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Review;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Presentation.ViewModels;

public sealed class NoiseEventListViewModel : ObservableObject
{
    /// <summary>
    /// Mutable backing list that only this class changes; the view sees it only through
    /// _readOnlyEvents.
    /// </summary>
    private readonly ObservableCollection<NoiseEventItemViewModel> _events = new();
    private readonly ReadOnlyObservableCollection<NoiseEventItemViewModel> _readOnlyEvents;
    private readonly string _emptyStateText =
        "尚未加载事件记录。演示输入不会生成或冒充真实事件。";
    private NoiseEventItemViewModel? _selectedItem;
    /// <summary>
    /// The statistics day and that day's event IDs are always replaced together in
    /// SynchronizeStatisticsSelection, and both feed HasSelectedEventForStatisticsDate and
    /// SelectForStatisticsDate.
    /// </summary>
    private DateOnly? _statisticsSelectedCalendarDate;
    private ImmutableHashSet<NoiseEventId> _statisticsSelectedDayEventIds =
        ImmutableHashSet<NoiseEventId>.Empty;

    public NoiseEventListViewModel()
    {
        _readOnlyEvents = new ReadOnlyObservableCollection<NoiseEventItemViewModel>(_events);
    }

    public NoiseEventListViewModel(IEnumerable<NoiseEvent> events)
        : this()
    {
        Load(events);
    }

    public ReadOnlyObservableCollection<NoiseEventItemViewModel> Events => _readOnlyEvents;

    public NoiseEventItemViewModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // SelectedEvent and the two flags are derived from SelectedItem, so they are raised
            // only when SetProperty reports an actual change.
            if (SetProperty(ref _selectedItem, value))
            {
                OnPropertyChanged(nameof(SelectedEvent));
                OnPropertyChanged(nameof(HasSelectedEvent));
                OnPropertyChanged(nameof(HasSelectedEventForStatisticsDate));
            }
        }
    }

    public NoiseEventItemViewModel? SelectedEvent => SelectedItem;

    public bool HasEvents => _events.Count > 0;

    public bool HasSelectedEvent => SelectedItem is not null;

    /// <summary>
    /// True only with a day set and the selected ID in that day's set; a day with an empty ID set
    /// gives false.
    /// </summary>
    public bool HasSelectedEventForStatisticsDate =>
        _statisticsSelectedCalendarDate.HasValue &&
        SelectedItem is { } selectedItem &&
        _statisticsSelectedDayEventIds.Contains(selectedItem.EventId);

    public string EmptyStateText => _emptyStateText;

    public string EventCountText =>
        HasEvents
            ? $"已加载 {_events.Count.ToString(CultureInfo.InvariantCulture)} 条事件记录"
            : "尚无事件记录";

    public void Load(IEnumerable<NoiseEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);

        // Items are built and sorted before the collection is cleared, so a throwing input
        // sequence leaves the current list untouched; OrderByDescending is stable, so equal start
        // times keep input order.
        var sortedEvents = events
            .Select(noiseEvent => new NoiseEventItemViewModel(noiseEvent))
            .OrderByDescending(item => item.StartedAtUtc)
            .ToArray();

        _events.Clear();
        foreach (var item in sortedEvents)
        {
            _events.Add(item);
        }

        // Replaces any earlier selection with the newest event, or with null when the input is
        // empty.
        SelectedItem = _events.FirstOrDefault();
        NotifyCollectionStateChanged();
    }

    public void AddOrUpdate(NoiseEvent noiseEvent)
    {
        ArgumentNullException.ThrowIfNull(noiseEvent);

        // Captured before the old item is removed, so an updated selected event can be reselected
        // as its new item.
        var selectedEventId = SelectedItem?.EventId;
        var existingIndex = IndexOf(noiseEvent.Id);
        if (existingIndex >= 0)
        {
            _events.RemoveAt(existingIndex);
        }

        var item = new NoiseEventItemViewModel(noiseEvent);
        var insertIndex = 0;
        // Walks past every item starting at or after the new one, so it lands after equal start
        // times; for starts 10:05, 10:00, 09:50 and a new 10:00, insertIndex ends at 2.
        while (insertIndex < _events.Count &&
               _events[insertIndex].StartedAtUtc >= item.StartedAtUtc)
        {
            insertIndex++;
        }

        _events.Insert(insertIndex, item);
        // Selection moves only if nothing was selected or the replaced event was the selected one;
        // otherwise the existing selection stays.
        if (selectedEventId is null || selectedEventId == item.EventId)
        {
            SelectedItem = item;
        }

        NotifyCollectionStateChanged();
    }

    public void Clear()
    {
        // Returns early so an empty list raises no notifications.
        if (_events.Count == 0 && SelectedItem is null)
        {
            return;
        }

        _events.Clear();
        SelectedItem = null;
        NotifyCollectionStateChanged();
    }

    public bool Select(NoiseEventId eventId)
    {
        var item = _events.FirstOrDefault(candidate => candidate.EventId == eventId);
        if (item is null)
        {
            return false;
        }

        SelectedItem = item;
        return true;
    }

    public bool SelectForStatisticsDate(NoiseEventId eventId)
    {
        // Rejects any ID when no day is set, and IDs not on the current day.
        if (_statisticsSelectedCalendarDate is null ||
            !_statisticsSelectedDayEventIds.Contains(eventId))
        {
            return false;
        }

        return Select(eventId);
    }

    public void SynchronizeStatisticsSelection(
        DateOnly? selectedCalendarDate,
        IEnumerable<NoiseEventId> selectedDayEventIds)
    {
        ArgumentNullException.ThrowIfNull(selectedDayEventIds);

        var nextEventIds = selectedDayEventIds.ToImmutableHashSet();
        // The ID sets are compared by contents, so an equal set from a new call does not count as
        // a change.
        var dateChanged = _statisticsSelectedCalendarDate != selectedCalendarDate ||
            !_statisticsSelectedDayEventIds.SetEquals(nextEventIds);
        _statisticsSelectedCalendarDate = selectedCalendarDate;
        _statisticsSelectedDayEventIds = nextEventIds;

        // No day clears the selection; otherwise the current item is kept if it is on the day,
        // else the first listed (newest) item of the day is taken, or null if none of the day's
        // IDs are loaded.
        var nextSelectedItem = selectedCalendarDate is null
            ? null
            : SelectedItem is not null && nextEventIds.Contains(SelectedItem.EventId)
            ? SelectedItem
            : _events.FirstOrDefault(item => nextEventIds.Contains(item.EventId));
        var selectionChanged = !ReferenceEquals(SelectedItem, nextSelectedItem);
        SelectedItem = nextSelectedItem;
        // A selection change already raises HasSelectedEventForStatisticsDate through the setter;
        // this covers a new day or ID set that keeps the same item.
        if (dateChanged && !selectionChanged)
        {
            OnPropertyChanged(nameof(HasSelectedEventForStatisticsDate));
        }
    }

    public bool TryBeginClassificationRevisionHistoryLoad(
        NoiseEventId eventId,
        out long generation)
    {
        var item = FindItem(eventId);
        if (item is null)
        {
            generation = 0;
            return false;
        }

        // The generation comes from the item's history and must be passed back to the matching
        // apply or failure call; an unknown ID gives 0 and false.
        generation = item.ClassificationRevisionHistory.BeginLoad();
        return true;
    }

    public bool TryApplyClassificationRevisionHistory(
        NoiseEventId eventId,
        long generation,
        IEnumerable<EventClassificationRevision> revisions)
    {
        ArgumentNullException.ThrowIfNull(revisions);

        var item = FindItem(eventId);
        // False when the event is not in the list, such as after Clear; otherwise the result is
        // whatever TryApplyLoaded returns for this generation.
        return item is not null &&
            item.ClassificationRevisionHistory.TryApplyLoaded(generation, revisions);
    }

    public bool TryReportClassificationRevisionHistoryLoadFailure(
        NoiseEventId eventId,
        long generation)
    {
        var item = FindItem(eventId);
        return item is not null &&
            item.ClassificationRevisionHistory.TryReportLoadFailure(generation);
    }

    public bool TryBeginEventReviewHistoryLoad(
        NoiseEventId eventId,
        out long generation)
    {
        var item = FindItem(eventId);
        // No review history load is begun while that item's review is submitting.
        if (item is null || item.ReviewHistory.IsSubmitting)
        {
            generation = 0;
            return false;
        }

        generation = item.ReviewHistory.BeginLoad();
        return true;
    }

    public bool TryApplyEventReviewHistory(
        NoiseEventId eventId,
        long generation,
        IEnumerable<EventReviewRevision> revisions)
    {
        ArgumentNullException.ThrowIfNull(revisions);

        var item = FindItem(eventId);
        return item is not null && item.ReviewHistory.TryApplyLoaded(generation, revisions);
    }

    public bool TryReportEventReviewHistoryLoadFailure(
        NoiseEventId eventId,
        long generation)
    {
        var item = FindItem(eventId);
        return item is not null && item.ReviewHistory.TryReportLoadFailure(generation);
    }

    public bool TryBeginEventReviewSubmission(
        NoiseEventId eventId,
        out EventReviewDraft? draft)
    {
        var item = FindItem(eventId);
        if (item is null)
        {
            draft = null;
            return false;
        }

        // An unknown ID yields a null draft and false; otherwise the draft and result come from
        // the item's review history.
        return item.ReviewHistory.TryBeginSubmission(out draft);
    }

    public bool TryCompleteEventReviewSubmission(EventReviewRevision revision)
    {
        ArgumentNullException.ThrowIfNull(revision);

        // The target item is found through the revision's own EventId.
        var item = FindItem(revision.EventId);
        return item is not null && item.ReviewHistory.TryCompleteSubmission(revision);
    }

    public bool TryReportEventReviewSubmissionFailure(NoiseEventId eventId)
    {
        var item = FindItem(eventId);
        return item is not null && item.ReviewHistory.TryReportSubmissionFailure();
    }

    private int IndexOf(NoiseEventId eventId)
    {
        // Linear scan returning the first matching index or -1; AddOrUpdate removes the old item
        // at this index.
        for (var index = 0; index < _events.Count; index++)
        {
            if (_events[index].EventId == eventId)
            {
                return index;
            }
        }

        return -1;
    }

    private NoiseEventItemViewModel? FindItem(NoiseEventId eventId) =>
        _events.FirstOrDefault(candidate => candidate.EventId == eventId);

    /// <summary>
    /// Raised after each bulk change so bindings re-read every count, text and flag derived from
    /// the list.
    /// </summary>
    private void NotifyCollectionStateChanged()
    {
        OnPropertyChanged(nameof(Events));
        OnPropertyChanged(nameof(HasEvents));
        OnPropertyChanged(nameof(EventCountText));
        OnPropertyChanged(nameof(EmptyStateText));
        OnPropertyChanged(nameof(HasSelectedEvent));
        OnPropertyChanged(nameof(HasSelectedEventForStatisticsDate));
    }
}
