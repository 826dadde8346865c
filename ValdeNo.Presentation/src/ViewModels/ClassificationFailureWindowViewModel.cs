/*
 * Turns one failed classification frame into display strings, and DetailText joins them into a
 * multi-line summary. The constructor rejects null, so every getter can read _failure directly.
 * The coverage and model lines reuse the static formatting helpers on
 * ClassificationRevisionViewModel.
 */
using System;
using System.Globalization;
using ValdeNo.Application.Classification;

namespace ValdeNo.Presentation.ViewModels;

public sealed class ClassificationFailureWindowViewModel
{
    private readonly ClassificationFrameFailure _failure;

    public ClassificationFailureWindowViewModel(ClassificationFrameFailure failure)
    {
        _failure = failure ?? throw new ArgumentNullException(nameof(failure));
    }

    public string FrameId => _failure.FrameId;

    /// <summary>
    /// The time is converted to UTC and formatted to milliseconds with the invariant culture, so
    /// the text does not change with the machine's culture settings.
    /// </summary>
    public string ObservedAtText => "锚点（UTC）：" + _failure.ObservedAtUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'", CultureInfo.InvariantCulture);

    public string CoverageText => ClassificationRevisionViewModel.FormatCoverage(
        _failure.SourceCoverageStartUtc,
        _failure.SourceCoverageStart,
        _failure.SourceCoverageEndExclusiveUtc,
        _failure.SourceCoverageEndExclusive);

    public string ModelText => "模型 " + ClassificationRevisionViewModel.DisplaySingleLine(_failure.ModelVersion) + " · 推理来源 " + ClassificationRevisionViewModel.DisplaySingleLine(_failure.InferenceProvenance);

    /// <summary>
    /// This is the raw reason, and it never reaches DetailText.
    /// </summary>
    public string SourceFailureReason => _failure.FailureReason;

    /// <summary>
    /// A null, empty or whitespace-only reason picks the "no details" message. Any other reason
    /// only says that details are kept locally and never shows the reason itself.
    /// </summary>
    public string FailureReasonText => string.IsNullOrWhiteSpace(_failure.FailureReason)
        ? "模型推理失败；本次失败没有附带原始详情。"
        : "模型推理失败；详细原因已保留在本机诊断记录中。";

    /// <summary>
    /// Four lines are joined with the platform newline: a header with the frame id and anchor time,
    /// then coverage, then model, then the failure message.
    /// </summary>
    public string DetailText =>
        string.Join(
            Environment.NewLine,
            "失败窗 " + FrameId + " · " + ObservedAtText,
            CoverageText,
            ModelText,
            "失败原因：" + FailureReasonText);
}
