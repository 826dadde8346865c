/*
 * Turns a high-noise statistics snapshot into display strings for the Home summary and notifies
 * WPF bindings of changes. Apply rebuilds the count, rounded average and latest occurrence's time
 * and detail; each setter notifies only when its text changes, while the computed automation text
 * is notified on every Apply.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using ValdeNo.Application.Statistics;

namespace ValdeNo.App.Wpf;

/// <summary>首页今日高噪摘要 / Home summary of recent high-noise occurrences.</summary>
internal sealed class TodayHighNoiseSummary : INotifyPropertyChanged
{
    /// <summary>
    /// These dash placeholders show until Apply runs, and LastAutomationText checks for the exact
    /// dash time to choose its empty message.
    /// </summary>
    private string _countText = "— 次";
    private string _averageText = "— dBA";
    private string _lastTimeText = "—";
    private string _lastDetailText = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string CountText
    {
        get => _countText;
        private set => Set(ref _countText, value);
    }

    public string AverageText
    {
        get => _averageText;
        private set => Set(ref _averageText, value);
    }

    public string LastTimeText
    {
        get => _lastTimeText;
        private set => Set(ref _lastTimeText, value);
    }

    public string LastDetailText
    {
        get => _lastDetailText;
        private set => Set(ref _lastDetailText, value);
    }

    public string LastAutomationText => LastTimeText == "—"
        ? "最近一次高噪：最近 24 小时还没有"
        : "最近一次高噪：" + LastTimeText + LastDetailText;

    public void Apply(
        MonitoredHighNoiseRangeStatisticsSnapshot snapshot,
        IReadOnlyDictionary<Guid, string> soundTypes,
        DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        CountText = string.Create(CultureInfo.InvariantCulture, $"{snapshot.RangeTotalCount} 次");
        // Math.Round uses banker's rounding here, so 62.5 shows as 62 and 63.5 as 64.
        AverageText = snapshot.AverageMonitoredDecibelsA is double average
            ? string.Create(CultureInfo.InvariantCulture, $"{Math.Round(average):0} dBA")
            : "— dBA";

        // Latest is chosen by UTC instant, not local time; a default or empty array leaves it
        // null.
        var latest = snapshot.Occurrences.IsDefaultOrEmpty
            ? null
            : snapshot.Occurrences.MaxBy(occurrence => occurrence.DetectedAtUtc);

        if (latest is null)
        {
            LastTimeText = "—";
            LastDetailText = string.Empty;
        }
        else
        {
            var time = latest.DetectedAtLocal.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Compares local calendar dates, so an occurrence at 23:40 on the day before today
            // shows as 昨天 23:40, as does any earlier date.
            LastTimeText = DateOnly.FromDateTime(latest.DetectedAtLocal.DateTime) < today
                ? "昨天 " + time
                : time;

            var details = new List<string>(2);
            if (soundTypes.TryGetValue(latest.OccurrenceId, out var soundType))
            {
                details.Add(soundType);
            }

            // Peak level is preferred, and the trigger level is used only when peak is null.
            if ((latest.PeakDecibelsA ?? latest.TriggerDecibelsA) is double decibels)
            {
                details.Add(string.Create(CultureInfo.InvariantCulture, $"{Math.Round(decibels):0} dBA"));
            }

            LastDetailText = details.Count == 0 ? string.Empty : "  " + string.Join(" · ", details);
        }

        // LastAutomationText is computed, so it gets its own notification, raised even when
        // nothing changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastAutomationText)));
    }

    private void Set(ref string field, string value, [CallerMemberName] string? name = null)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
