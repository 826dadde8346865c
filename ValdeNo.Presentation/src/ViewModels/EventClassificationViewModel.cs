/*
 * Wraps one persisted sound classification and derives read-only display strings from it. Unknown
 * results skip the label catalog entirely and use a fixed text. Known results go through the
 * catalog lookup and user formatting. The detail line is composed from the other text properties.
 */
using System.Globalization;

using ValdeNo.Core.Monitoring;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Read-only one-best candidate. Persisted Unknown is shown as Chinese text.
/// </summary>
public sealed class EventClassificationViewModel
{
    private readonly SoundClassification _classification;

    public EventClassificationViewModel(SoundClassification classification)
    {
        _classification = classification ?? throw new ArgumentNullException(nameof(classification));
    }

    /// <summary>
    /// Known labels are first mapped through the catalog, which falls back when there is no legacy
    /// entry, then formatted by ForUser.
    /// </summary>
    public string Label => IsUnknown
        ? "未知杂音"
        : SoundClassificationDisplayLabel.ForUser(
            Application.Classification.YamNetChineseDisplayLabelCatalog.GetLegacyChineseLabelOrFallback(_classification.Label));

    public string SourceLabel => _classification.Label;

    public double Confidence => _classification.Confidence;

    public bool IsUnknown => _classification.IsUnknown;

    public string ModelVersion => _classification.ModelVersion;

    /// <summary>
    /// Unknown reuses Label's fixed text without the prefix, so it is never prefixed twice.
    /// </summary>
    public string DisplayText => IsUnknown ? "未知杂音" : "疑似" + Label;

    /// <summary>
    /// Invariant "P0" scales by 100 and rounds to a whole percent, so 0.876 becomes "88 %".
    /// </summary>
    public string ConfidenceText => Confidence.ToString("P0", CultureInfo.InvariantCulture);

    public string DetailText => $"{DisplayText} · {ConfidenceText} · 模型 {ModelVersion}";
}
