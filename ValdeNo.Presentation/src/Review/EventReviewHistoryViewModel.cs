using System.Collections.ObjectModel;
using System.Globalization;
using ValdeNo.Application.Review;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.Presentation.Review;

/// <summary>
/// User review history of one listed noise event, loaded and appended by the caller: a load carries
/// a generation so a late result of a superseded load is ignored, and one submission runs at a
/// time.
/// </summary>
public sealed class EventReviewHistoryViewModel : ObservableObject
{
    private readonly ObservableCollection<EventReviewRevisionViewModel> _revisions = new();
    private readonly ReadOnlyObservableCollection<EventReviewRevisionViewModel> _readOnlyRevisions;
    /// <summary>
    /// Zero until the first BeginLoad, so a result carrying generation 0 is never accepted.
    /// </summary>
    private long _loadGeneration;
    private EventReviewHistoryLoadState _loadState;
    private UserEventReviewDisposition? _selectedDisposition;
    private string? _note;
    private bool _isSubmitting;
    private bool _hasSubmissionFailure;

    public EventReviewHistoryViewModel(NoiseEventId eventId)
    {
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException("A review history requires a non-empty event identifier.", nameof(eventId));
        }

        EventId = eventId;
        _readOnlyRevisions = new ReadOnlyObservableCollection<EventReviewRevisionViewModel>(_revisions);
    }

    public NoiseEventId EventId { get; }

    public long LoadGeneration => _loadGeneration;

    public EventReviewHistoryLoadState LoadState => _loadState;

    /// <summary>Newest first.</summary>
    public ReadOnlyObservableCollection<EventReviewRevisionViewModel> Revisions => _readOnlyRevisions;

    public EventReviewRevisionViewModel? LatestRevision => _revisions.FirstOrDefault();

    public bool HasRevisions => _revisions.Count > 0;

    public bool IsLoading => _loadState == EventReviewHistoryLoadState.Loading;

    public bool HasLoadFailure => _loadState == EventReviewHistoryLoadState.Failed;

    public bool IsSubmitting => _isSubmitting;

    public UserEventReviewDisposition? SelectedDisposition
    {
        get => _selectedDisposition;
        set
        {
            if (SetProperty(ref _selectedDisposition, value))
            {
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public string? Note
    {
        get => _note;
        set => SetProperty(ref _note, value);
    }

    public bool CanSubmit => !_isSubmitting && _selectedDisposition is not null;

    public string StatusText
    {
        get
        {
            if (_isSubmitting)
            {
                return "正在保存人工复核…";
            }

            if (_hasSubmissionFailure)
            {
                return "人工复核未保存；原有复核历史保持不变。";
            }

            return _loadState switch
            {
                EventReviewHistoryLoadState.NotLoaded => "人工复核历史尚未读取。",
                EventReviewHistoryLoadState.Loading => "正在读取人工复核历史…",
                EventReviewHistoryLoadState.Failed => "无法读取人工复核历史。",
                EventReviewHistoryLoadState.Loaded when LatestRevision is { } latest =>
                    $"最新用户复核：{latest.DispositionText}（修订 #{latest.RevisionNumber.ToString(CultureInfo.InvariantCulture)}）",
                EventReviewHistoryLoadState.Loaded => "尚未进行人工复核；未将其标记为“不确定”。",
                _ => "人工复核历史状态未知。"
            };
        }
    }

    public long BeginLoad()
    {
        // Wraps from long.MaxValue to 1 instead of overflowing. For example, the load after
        // generation long.MaxValue gets generation 1, and 0 is never reissued.
        _loadGeneration = _loadGeneration == long.MaxValue ? 1 : _loadGeneration + 1;
        // Clearing at load start means revisions from an earlier load are never shown next to the
        // Loading status.
        _revisions.Clear();
        _loadState = EventReviewHistoryLoadState.Loading;
        RaiseHistoryStateChanged();
        return _loadGeneration;
    }

    public bool TryApplyLoaded(long generation, IEnumerable<EventReviewRevision> revisions)
    {
        ArgumentNullException.ThrowIfNull(revisions);
        // A superseded generation, or a second report for the same load, returns false and leaves
        // every field unchanged.
        if (generation != _loadGeneration || _loadState != EventReviewHistoryLoadState.Loading)
        {
            return false;
        }

        // A null entry throws here. Sorting by revision number lets the check below compare each
        // number with its position.
        EventReviewRevision[] ordered = revisions
            .Select(revision => revision ?? throw new ArgumentException("A review history cannot contain null.", nameof(revisions)))
            .OrderBy(static revision => revision.RevisionNumber)
            .ToArray();
        var identifiers = new HashSet<EventReviewRevisionId>();
        for (int index = 0; index < ordered.Length; index++)
        {
            EventReviewRevision revision = ordered[index];
            // Revision numbers must run 1..n, identifiers must be unique and all must belong to
            // this event.
            if (revision.EventId != EventId ||
                revision.RevisionNumber != index + 1 ||
                !identifiers.Add(revision.Id))
            {
                throw new ArgumentException(
                    "Review history must be a unique contiguous sequence for this event.",
                    nameof(revisions));
            }
        }

        // Validation has already passed here. If it throws instead, the state stays Loading, so
        // TryReportLoadFailure with the same generation can still mark the load as failed.
        _revisions.Clear();
        // Reversing gives newest first, which LatestRevision relies on.
        foreach (EventReviewRevision revision in ordered.Reverse())
        {
            _revisions.Add(new EventReviewRevisionViewModel(revision));
        }

        _loadState = EventReviewHistoryLoadState.Loaded;
        RaiseHistoryStateChanged();
        return true;
    }

    public bool TryReportLoadFailure(long generation)
    {
        if (generation != _loadGeneration || _loadState != EventReviewHistoryLoadState.Loading)
        {
            return false;
        }

        _revisions.Clear();
        _loadState = EventReviewHistoryLoadState.Failed;
        RaiseHistoryStateChanged();
        return true;
    }

    /// <summary>
    /// Clearing the failure flag lets StatusText show the saving message again on a retry.
    /// </summary>
    public bool TryBeginSubmission(out EventReviewDraft? draft)
    {
        if (!CanSubmit)
        {
            draft = null;
            return false;
        }

        // CanSubmit has just proven the disposition is non-null.
        draft = new EventReviewDraft(EventId, _selectedDisposition!.Value, _note);
        _isSubmitting = true;
        _hasSubmissionFailure = false;
        RaiseSubmissionStateChanged();
        return true;
    }

    public bool TryCompleteSubmission(EventReviewRevision revision)
    {
        ArgumentNullException.ThrowIfNull(revision);
        // A revision for another event, or one with no submission in progress, is refused. The
        // submission then stays in progress.
        if (!_isSubmitting || revision.EventId != EventId)
        {
            return false;
        }

        // The appended revision goes on top of a loaded history; an unloaded history keeps waiting
        // for its next load, which will include it.
        if (_loadState == EventReviewHistoryLoadState.Loaded)
        {
            // Insert at 0 keeps the list newest first. The appended revision's number is not
            // checked against the loaded ones.
            _revisions.Insert(0, new EventReviewRevisionViewModel(revision));
        }

        _isSubmitting = false;
        // The inputs belong to one submission, so a second click cannot silently repeat the label.
        _selectedDisposition = null;
        _note = null;
        OnPropertyChanged(nameof(SelectedDisposition));
        OnPropertyChanged(nameof(Note));
        RaiseHistoryStateChanged();
        RaiseSubmissionStateChanged();
        return true;
    }

    /// <summary>
    /// Selection and note are kept on failure so the same review can be retried. The loaded history
    /// is not touched.
    /// </summary>
    public bool TryReportSubmissionFailure()
    {
        if (!_isSubmitting)
        {
            return false;
        }

        _isSubmitting = false;
        _hasSubmissionFailure = true;
        RaiseSubmissionStateChanged();
        return true;
    }

    /// <summary>
    /// Every history-derived property is raised together, because they are all computed from
    /// _revisions and _loadState.
    /// </summary>
    private void RaiseHistoryStateChanged()
    {
        OnPropertyChanged(nameof(LoadGeneration));
        OnPropertyChanged(nameof(LoadState));
        OnPropertyChanged(nameof(Revisions));
        OnPropertyChanged(nameof(LatestRevision));
        OnPropertyChanged(nameof(HasRevisions));
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(HasLoadFailure));
        OnPropertyChanged(nameof(StatusText));
    }

    private void RaiseSubmissionStateChanged()
    {
        OnPropertyChanged(nameof(IsSubmitting));
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(StatusText));
    }
}
