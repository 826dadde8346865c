/*
 * Holds the statistics filter criteria that the UI edits through bindings, and turns them into a
 * NoiseEventFilter. Every stored criterion is written through SetFilterProperty. When a value
 * really changes, it raises notifications for the derived summary and validity properties. The
 * DateTime date bridges and the four boolean trigger toggles hold no state of their own: they read
 * and write the DateOnly dates and the TriggerReasons flags. BuildFilter takes a snapshot of the
 * current values, and Clear sends the defaults back through the same setters. FilterSummaryText
 * puts together one Chinese label per criterion.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using ValdeNo.Application.Statistics;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.Presentation.Statistics;

public sealed class NoiseEventFilterViewModel : ObservableObject
{
    private DateOnly? _startDateInclusive;
    private DateOnly? _endDateInclusive;
    private LoudnessTriggerReason _triggerReasons;
    private TriggerReasonMatchMode _triggerReasonMatchMode;
    private EventIntegrityFilter _integrity;
    private CalibrationStatus? _calibrationStatus;
    private UserEventReviewFilter _review;
    private int? _calendarHour;

    /// <summary>
    /// The first included local calendar day. The control intentionally exposes
    /// DateOnly rather than DateTime so serialization and query code can preserve
    /// the inclusive daily contract without reinterpreting midnight in a timezone.
    /// </summary>
    public DateOnly? StartDateInclusive
    {
        get => _startDateInclusive;
        set
        {
            // StartDate is only a view of this field, so it is re-notified only when the stored
            // day actually changed.
            if (SetFilterProperty(ref _startDateInclusive, value))
            {
                OnPropertyChanged(nameof(StartDate));
            }
        }
    }

    /// <summary>
    /// The last included local calendar day.
    /// </summary>
    public DateOnly? EndDateInclusive
    {
        get => _endDateInclusive;
        set
        {
            if (SetFilterProperty(ref _endDateInclusive, value))
            {
                OnPropertyChanged(nameof(EndDate));
            }
        }
    }

    /// <summary>
    /// A WPF DatePicker-compatible bridge. Setting it discards any time-of-day
    /// component and stores only the local calendar day used by the analysis.
    /// </summary>
    public DateTime? StartDate
    {
        // Reads back as midnight of the stored day, so a day picked at 18:30 returns at 00:00.
        get => StartDateInclusive?.ToDateTime(TimeOnly.MinValue);
        // DateOnly.FromDateTime keeps only the date part and does no time-zone conversion, so the
        // picked day is stored exactly as shown.
        set => StartDateInclusive = value is { } dateTime
            ? DateOnly.FromDateTime(dateTime)
            : null;
    }

    /// <summary>
    /// A WPF DatePicker-compatible bridge. Setting it discards any time-of-day
    /// component and stores only the local calendar day used by the analysis.
    /// </summary>
    public DateTime? EndDate
    {
        get => EndDateInclusive?.ToDateTime(TimeOnly.MinValue);
        set => EndDateInclusive = value is { } dateTime
            ? DateOnly.FromDateTime(dateTime)
            : null;
    }

    public LoudnessTriggerReason TriggerReasons
    {
        get => _triggerReasons;
        set
        {
            // The four Include* booleans are computed from these flags, so any change to the flags
            // must refresh all of them for bound checkboxes.
            if (SetFilterProperty(ref _triggerReasons, value))
            {
                OnPropertyChanged(nameof(IncludeSustainedLoudness));
                OnPropertyChanged(nameof(IncludeRepeatingImpulses));
                OnPropertyChanged(nameof(IncludeStrongImpulse));
                OnPropertyChanged(nameof(IncludeSemanticRetention));
            }
        }
    }

    public bool IncludeSustainedLoudness
    {
        get => TriggerReasons.HasFlag(LoudnessTriggerReason.SustainedLoudness);
        // Writes go through TriggerReasons rather than the field, so the change notifications for
        // the flags and the summary still fire.
        set => SetTriggerReasonFlag(LoudnessTriggerReason.SustainedLoudness, value);
    }

    public bool IncludeRepeatingImpulses
    {
        get => TriggerReasons.HasFlag(LoudnessTriggerReason.RepeatingImpulses);
        set => SetTriggerReasonFlag(LoudnessTriggerReason.RepeatingImpulses, value);
    }

    public bool IncludeStrongImpulse
    {
        get => TriggerReasons.HasFlag(LoudnessTriggerReason.StrongImpulse);
        set => SetTriggerReasonFlag(LoudnessTriggerReason.StrongImpulse, value);
    }

    public bool IncludeSemanticRetention
    {
        get => TriggerReasons.HasFlag(LoudnessTriggerReason.SemanticRetention);
        set => SetTriggerReasonFlag(LoudnessTriggerReason.SemanticRetention, value);
    }

    public TriggerReasonMatchMode TriggerReasonMatchMode
    {
        get => _triggerReasonMatchMode;
        set => SetFilterProperty(ref _triggerReasonMatchMode, value);
    }

    public EventIntegrityFilter Integrity
    {
        get => _integrity;
        set => SetFilterProperty(ref _integrity, value);
    }

    public CalibrationStatus? CalibrationStatus
    {
        get => _calibrationStatus;
        set => SetFilterProperty(ref _calibrationStatus, value);
    }

    public UserEventReviewFilter Review
    {
        get => _review;
        set => SetFilterProperty(ref _review, value);
    }

    /// <summary>
    /// A local hour of day from 0..23. The event's CreatedAt is a start instant,
    /// not a complete duration, so the application layer applies this control to
    /// local events overlapping that hour rather than only their stored start.
    /// </summary>
    public int? CalendarHour
    {
        get => _calendarHour;
        set => SetFilterProperty(ref _calendarHour, value);
    }

    /// <summary>
    /// Valid when either bound is missing. Only a start later than the end gives false. The setters
    /// do not reject an inverted range; this flag is how callers detect one.
    /// </summary>
    public bool HasValidDateRange
        => StartDateInclusive is not { } start
        || EndDateInclusive is not { } end
        || start.CompareTo(end) <= 0;

    public string DateRangeSummaryText => FormatDateRange();

    /// <summary>
    /// Always six parts in a fixed order, each from its own formatter, joined with " · ". It
    /// refreshes after any filter change through SetFilterProperty.
    /// </summary>
    public string FilterSummaryText
        => string.Join(" · ", new[]
        {
            FormatDateRange(),
            FormatTriggerReasons(),
            FormatIntegrity(),
            FormatCalibration(),
            FormatReview(),
            FormatCalendarHour()
        });

    /// <summary>
    /// Arguments are positional, so their order must match the NoiseEventFilter constructor. Each
    /// call makes a separate snapshot of the current values.
    /// </summary>
    public NoiseEventFilter BuildFilter()
        => new(
            StartDateInclusive,
            EndDateInclusive,
            TriggerReasons,
            TriggerReasonMatchMode,
            Integrity,
            CalibrationStatus,
            Review,
            CalendarHour);

    /// <summary>
    /// Each reset runs through its public setter. A criterion that changes raises its own
    /// notifications, and one already at its default raises nothing.
    /// </summary>
    public void Clear()
    {
        StartDateInclusive = null;
        EndDateInclusive = null;
        TriggerReasons = LoudnessTriggerReason.None;
        TriggerReasonMatchMode = TriggerReasonMatchMode.Any;
        Integrity = EventIntegrityFilter.Any;
        CalibrationStatus = null;
        Review = UserEventReviewFilter.Any;
        CalendarHour = null;
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name. On a real change the three derived
    /// properties are notified too. HasValidDateRange depends only on the dates but is refreshed
    /// for every criterion. The bool result lets callers add their own dependent notifications.
    /// </summary>
    private bool SetFilterProperty<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        bool changed = SetProperty(ref field, value, propertyName);
        if (changed)
        {
            OnPropertyChanged(nameof(HasValidDateRange));
            OnPropertyChanged(nameof(DateRangeSummaryText));
            OnPropertyChanged(nameof(FilterSummaryText));
        }

        return changed;
    }

    /// <summary>
    /// OR adds a bit and AND-NOT removes it. For example, SustainedLoudness|StrongImpulse with
    /// StrongImpulse cleared gives SustainedLoudness. Other bits are never touched.
    /// </summary>
    private void SetTriggerReasonFlag(
        LoudnessTriggerReason reason,
        bool isIncluded)
    {
        LoudnessTriggerReason reasons = isIncluded
            ? TriggerReasons | reason
            : TriggerReasons & ~reason;
        TriggerReasons = reasons;
    }

    /// <summary>
    /// Four cases: both bounds, start only, end only, or neither. The order of the checks matters,
    /// because the first branch needs both values.
    /// </summary>
    private string FormatDateRange()
    {
        if (StartDateInclusive is { } start && EndDateInclusive is { } end)
        {
            return $"日期 {FormatDate(start)} 至 {FormatDate(end)}";
        }

        if (StartDateInclusive is { } startOnly)
        {
            return $"日期自 {FormatDate(startOnly)}";
        }

        if (EndDateInclusive is { } endOnly)
        {
            return $"日期至 {FormatDate(endOnly)}";
        }

        return "日期不限";
    }

    private string FormatTriggerReasons()
    {
        // No flags means no restriction, so no match-mode wording is shown.
        if (TriggerReasons == LoudnessTriggerReason.None)
        {
            return "触发原因不限";
        }

        // One label for each of the four known flags, listed in a fixed order whatever order they
        // were set in.
        List<string> reasons = new(4);
        if (TriggerReasons.HasFlag(LoudnessTriggerReason.SustainedLoudness))
        {
            reasons.Add("持续声");
        }

        if (TriggerReasons.HasFlag(LoudnessTriggerReason.RepeatingImpulses))
        {
            reasons.Add("重复冲击");
        }

        if (TriggerReasons.HasFlag(LoudnessTriggerReason.StrongImpulse))
        {
            reasons.Add("强冲击");
        }

        if (TriggerReasons.HasFlag(LoudnessTriggerReason.SemanticRetention))
        {
            reasons.Add("语义保留");
        }

        // Any mode other than RequireAll is labelled as "any".
        string matchMode = TriggerReasonMatchMode == TriggerReasonMatchMode.RequireAll
            ? "全部"
            : "任一";
        return $"触发原因（{matchMode}）：{string.Join("、", reasons)}";
    }

    /// <summary>
    /// Values outside the listed members fall to a generic label instead of throwing.
    /// </summary>
    private string FormatIntegrity()
        => Integrity switch
        {
            EventIntegrityFilter.Any => "完整性不限",
            EventIntegrityFilter.CompleteOnly => "完整性：无已知限制",
            EventIntegrityFilter.RestrictedOnly => "完整性：有已知限制",
            EventIntegrityFilter.LegacyUnrestrictedUnknown => "完整性：旧记录未提供",
            _ => "完整性：未识别筛选值"
        };

    /// <summary>
    /// The enum members are fully qualified because, inside this class, the property named
    /// CalibrationStatus has the same name as its type. Null means no calibration restriction.
    /// </summary>
    private string FormatCalibration()
        => CalibrationStatus switch
        {
            null => "校准状态不限",
            ValdeNo.Core.Calibration.CalibrationStatus.Uncalibrated
                => "校准：未校准",
            ValdeNo.Core.Calibration.CalibrationStatus.DeviceAutoCalibrated
                => "校准：设备自动校准",
            ValdeNo.Core.Calibration.CalibrationStatus.ReferenceCalibrated
                => "校准：参考校准",
            _ => "校准：未识别筛选值"
        };

    /// <summary>
    /// Values outside the listed members fall to a generic label, the same as the other formatters.
    /// </summary>
    private string FormatReview()
        => Review switch
        {
            UserEventReviewFilter.Any => "人工复核不限",
            UserEventReviewFilter.NotReviewed => "人工复核：未复核",
            UserEventReviewFilter.ConfirmedFromUnit => "人工复核：本户活动",
            UserEventReviewFilter.ConfirmedExternal => "人工复核：邻里可能（疑似外部）",
            UserEventReviewFilter.Unsure => "人工复核：不确定",
            UserEventReviewFilter.FalsePositive => "人工复核：误报",
            _ => "人工复核：未识别筛选值"
        };

    /// <summary>
    /// The end hour wraps modulo 24, so hour 23 shows as 23:00—00:00.
    /// </summary>
    private string FormatCalendarHour()
        => CalendarHour is not { } hour
            ? "时段不限"
            : $"重叠时段 {hour.ToString("D2", CultureInfo.InvariantCulture)}:00—{((hour + 1) % 24).ToString("D2", CultureInfo.InvariantCulture)}:00";

    /// <summary>
    /// Invariant yyyy-MM-dd keeps the summary dates the same whatever the current culture.
    /// </summary>
    private static string FormatDate(DateOnly value)
        => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
