/*
 * Formats one successful raw classification frame for display: anchor time, coverage, model, and
 * the top-ranked raw class scores. DetailText joins these into a multi-line summary. The time,
 * coverage and model lines follow the same formatting as the failure window view model, and the
 * class labels use the same catalog fallback and ForUser path.
 */
using System;
using System.Globalization;
using System.Linq;
using ValdeNo.Application.Classification;

namespace ValdeNo.Presentation.ViewModels;

public sealed class ClassificationRawWindowViewModel
{
    private readonly RawClassificationFrame _frame;

    public ClassificationRawWindowViewModel(RawClassificationFrame frame)
    {
        _frame = frame ?? throw new ArgumentNullException(nameof(frame));
    }

    public string FrameId => _frame.FrameId;

    /// <summary>
    /// The time is converted to UTC before invariant-culture formatting to milliseconds.
    /// </summary>
    public string ObservedAtText => "锚点（UTC）：" + _frame.ObservedAtUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'", CultureInfo.InvariantCulture);

    public string CoverageText => ClassificationRevisionViewModel.FormatCoverage(
        _frame.SourceCoverageStartUtc,
        _frame.SourceCoverageStart,
        _frame.SourceCoverageEndExclusiveUtc,
        _frame.SourceCoverageEndExclusive);

    public string ModelText => "模型 " + ClassificationRevisionViewModel.DisplaySingleLine(_frame.ModelVersion) + " · 推理来源 " + ClassificationRevisionViewModel.DisplaySingleLine(_frame.InferenceProvenance);

    /// <summary>
    /// Each score becomes "#index label percent" and the scores are joined with a full-width
    /// semicolon in RawTopK order. A confidence of 0.873 formats as "87 %" under the invariant P0
    /// format. An empty RawTopK yields an empty string.
    /// </summary>
    public string RawTopKText => string.Join("；", _frame.RawTopK.Select(score => "#" + score.SourceClassIndex.ToString(CultureInfo.InvariantCulture) + " " + ClassificationRevisionViewModel.DisplaySingleLine(SoundClassificationDisplayLabel.ForUser(YamNetChineseDisplayLabelCatalog.GetChineseLabelOrFallback(score))) + " " + score.Confidence.ToString("P0", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Unlike the failure view, the header and last line describe a successful frame.
    /// </summary>
    public string DetailText =>
        string.Join(
            Environment.NewLine,
            "成功窗 " + FrameId + " · " + ObservedAtText,
            CoverageText,
            ModelText,
            "原始前排候选：" + RawTopKText);
}
