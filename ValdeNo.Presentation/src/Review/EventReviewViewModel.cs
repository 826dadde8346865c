/*
 * Review surface for a single noise event. It pulls that event's revision history from
 * EventReviewService, checks that it forms a contiguous, duplicate-free sequence numbered from 1,
 * and exposes it newest-first through a read-only collection along with display text derived from
 * it. Submitting sends the selected disposition and note to the service, reloads the whole history
 * from the service rather than inserting the returned revision, then clears the inputs, which
 * disables the submit command again. LoadHistory validates before touching _history, and
 * afterwards raises change notifications for every property derived from the history.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ValdeNo.Application.Review;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.Presentation.Review;

/// <summary>
/// Presents user-authored review labels as an immutable history for one already-known event identifier.
///
/// Loaded history must belong to this view model's event identifier, and the append call
/// targets only that event identifier.
/// </summary>
public sealed partial class EventReviewViewModel : ObservableObject
{
    private readonly EventReviewService _reviewService;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly ObservableCollection<EventReviewRevisionViewModel> _history = new();
    private readonly ReadOnlyObservableCollection<EventReviewRevisionViewModel> _readOnlyHistory;
    private UserEventReviewDisposition? _selectedDisposition;
    private string? _note;
    private EventReviewRevisionViewModel? _latestRevision;

    public EventReviewViewModel(
        NoiseEventId eventId,
        EventReviewService reviewService,
        Func<DateTimeOffset>? utcNow = null)
    {
        // An empty GUID is refused, so every service call made by this instance targets a real
        // identifier.
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException("A review surface requires a non-empty event identifier.", nameof(eventId));
        }

        EventId = eventId;
        _reviewService = reviewService ?? throw new ArgumentNullException(nameof(reviewService));
        // The clock is injectable. Without one, the parameterless submit uses the system UTC time.
        _utcNow = utcNow ?? (static () => DateTimeOffset.UtcNow);
        _readOnlyHistory = new ReadOnlyObservableCollection<EventReviewRevisionViewModel>(_history);

        // The command's can-execute reads CanSubmitReview, which the SelectedDisposition setter
        // refreshes together with the command.
        SubmitReviewCommand = new RelayCommand(
            _ => SubmitSelectedReview(),
            _ => CanSubmitReview);
        // The history is loaded during construction, so a service failure or invalid history
        // surfaces as a constructor exception.
        Reload();
    }

    public NoiseEventId EventId { get; }

    public UserEventReviewDisposition? SelectedDisposition
    {
        get => _selectedDisposition;
        set
        {
            // Only a real change re-raises CanSubmitReview and re-queries the command, so
            // assigning the same value is silent.
            if (SetProperty(ref _selectedDisposition, value))
            {
                OnPropertyChanged(nameof(CanSubmitReview));
                SubmitReviewCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string? Note
    {
        get => _note;
        // The note is optional and has no effect on whether submission is allowed.
        set => SetProperty(ref _note, value);
    }

    public ReadOnlyObservableCollection<EventReviewRevisionViewModel> History => _readOnlyHistory;

    public EventReviewRevisionViewModel? LatestRevision => _latestRevision;

    public bool HasReviewHistory => _history.Count > 0;

    public RelayCommand SubmitReviewCommand { get; }

    public bool CanSubmitReview => SelectedDisposition is not null;

    public string AttributionBoundaryText =>
        "这是用户人工复核标记，不是对声音方向、房间、住户、邻居或责任的事实认定。";

    /// <summary>
    /// Example: if the newest revision is number 3, the text ends with "#3". The number is
    /// formatted with the invariant culture.
    /// </summary>
    public string ReviewStatusText =>
        LatestRevision is { } latest
            ? $"最新用户复核：{latest.DispositionText}（修订 #{latest.RevisionNumber.ToString(CultureInfo.InvariantCulture)}）"
            : "尚未进行人工复核；未将其标记为“不确定”。";

    public string ReviewCountText =>
        HasReviewHistory
            ? "人工复核修订 " + _history.Count.ToString(CultureInfo.InvariantCulture) + " 次"
            : "尚无人工复核修订";

    public void Reload()
    {
        LoadHistory(_reviewService.GetHistory(EventId));
    }

    public EventReviewRevision SubmitSelectedReview() => SubmitSelectedReview(_utcNow());

    public EventReviewRevision SubmitSelectedReview(DateTimeOffset reviewedAtUtc)
    {
        if (SelectedDisposition is not { } disposition)
        {
            throw new InvalidOperationException("Choose a user-review label before appending a review revision.");
        }

        EventReviewRevision created = _reviewService.Submit(
            new EventReviewDraft(EventId, disposition, Note),
            reviewedAtUtc);
        // Reloading takes the revision numbering and ordering from the service instead of from the
        // returned object.
        Reload();

        // Presentation inputs are per-submission, not part of the authoritative history. Clearing them
        // makes a second click unambiguous rather than silently writing the previous label as a new one.
        SelectedDisposition = null;
        Note = null;
        return created;
    }

    public void LoadHistory(IEnumerable<EventReviewRevision> revisions)
    {
        ArgumentNullException.ThrowIfNull(revisions);

        // The sequence is enumerated once into a list, and nulls are rejected before any state
        // changes.
        var supplied = new List<EventReviewRevision>();
        foreach (EventReviewRevision revision in revisions)
        {
            if (revision is null)
            {
                throw new ArgumentException("A review history cannot contain null.", nameof(revisions));
            }

            supplied.Add(revision);
        }

        // Sorting makes input order irrelevant. Numbers 2, 1, 3 pass. Numbers 1, 3 fail at index
        // 1, where 2 is expected. Numbers 1, 1 fail the same way. A repeated revision Id fails
        // even when the numbers are contiguous.
        EventReviewRevision[] ordered = supplied
            .OrderBy(static revision => revision.RevisionNumber)
            .ToArray();
        var identifiers = new HashSet<EventReviewRevisionId>();

        for (int index = 0; index < ordered.Length; index++)
        {
            EventReviewRevision revision = ordered[index];
            if (revision.EventId != EventId ||
                revision.RevisionNumber != index + 1 ||
                !identifiers.Add(revision.Id))
            {
                throw new ArgumentException(
                    "Review history must be a unique contiguous sequence for this event.",
                    nameof(revisions));
            }
        }

        // The clear happens only after the whole sequence has been validated, so invalid input
        // leaves the previous history displayed.
        _history.Clear();

        // Presentation presents newest first, without renumbering the authoritative revisions.
        foreach (EventReviewRevision revision in ordered.Reverse())
        {
            _history.Add(new EventReviewRevisionViewModel(revision));
        }

        // After the reversal the first item is the highest revision number, or null when there is
        // no history.
        _latestRevision = _history.FirstOrDefault();
        // The collection instance never changes, but History is still announced so bindings on it
        // refresh.
        OnPropertyChanged(nameof(History));
        OnPropertyChanged(nameof(LatestRevision));
        OnPropertyChanged(nameof(HasReviewHistory));
        OnPropertyChanged(nameof(ReviewStatusText));
        OnPropertyChanged(nameof(ReviewCountText));
    }
}

/// <summary>
/// Read-only wrapper that adds display strings to a single revision, with no state of its own
/// beyond that revision.
/// </summary>
public sealed class EventReviewRevisionViewModel
{
    private readonly EventReviewRevision _revision;

    public EventReviewRevisionViewModel(EventReviewRevision revision)
    {
        _revision = revision ?? throw new ArgumentNullException(nameof(revision));
    }

    public EventReviewRevision Source => _revision;

    public int RevisionNumber => _revision.RevisionNumber;

    public UserEventReviewDisposition Disposition => _revision.Disposition;

    public string DispositionText => UserEventReviewDispositionText.DisplayName(Disposition);

    public string? Note => _revision.Note;

    /// <summary>
    /// Only a null note shows the placeholder. An empty string is shown as it is.
    /// </summary>
    public string NoteText => Note ?? "未填写用户备注";

    /// <summary>
    /// ToUniversalTime converts any stored offset first, so a +08:00 value is shown eight hours
    /// earlier and labelled UTC.
    /// </summary>
    public string ReviewedAtText =>
        _revision.ReviewedAtUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);

    public string RevisionTitleText =>
        "人工复核 #" + RevisionNumber.ToString(CultureInfo.InvariantCulture) + " · " + DispositionText;

    public string AttributionBoundaryText =>
        "这是用户人工复核标记，不是对声音方向、房间、住户、邻居或责任的事实认定。";
}
