/*
 * Covers the evidence export stage plan and the export view model's states. Optional stages are
 * added ahead of a fixed tail of stages, and cancellation is refused once the archive is being
 * created. Bad dates or destinations fail validation and produce no submission. A failure or
 * cancellation after BeginExport leaves the view model ready to export again.
 */
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.Tests.Presentation;

public sealed class EvidenceExportViewModelTests
{
    /// <summary>
    /// The base plan has 5 stages, and each optional stage adds one, giving 6 or 7.
    /// </summary>
    [Theory]
    [InlineData(false, false, 5)]
    [InlineData(true, false, 6)]
    [InlineData(false, true, 6)]
    [InlineData(true, true, 7)]
    public void Stage_plan_adds_optional_stages_without_reordering(bool history, bool preparing, int expectedCount)
    {
        var plan = new EvidenceExportStagePlan(history, preparing);

        Assert.Equal(expectedCount, plan.Stages.Count);
        // The last three stages are always CreatingArchive, SavingPackage and Verifying, so
        // PreparingPackage is fourth from the end whichever optional stages are present.
        Assert.Equal(EvidenceExportProgressStage.PreparingPackage, plan.Stages[^4]);
        Assert.Equal(
            [EvidenceExportProgressStage.CreatingArchive, EvidenceExportProgressStage.SavingPackage, EvidenceExportProgressStage.Verifying],
            plan.Stages.Skip(plan.Stages.Count - 3));
        Assert.Equal(history, plan.Stages.Contains(EvidenceExportProgressStage.ReadingSoundResponseHistory));
    }

    [Fact]
    public void Cancellation_stops_being_allowed_once_the_package_is_written()
    {
        var plan = new EvidenceExportStagePlan(true, true);

        // Cancellation is still allowed at PreparingPackage but not from CreatingArchive onward.
        Assert.True(plan.IsCancellationAllowed(EvidenceExportProgressStage.PreparingPackage));
        Assert.False(plan.IsCancellationAllowed(EvidenceExportProgressStage.CreatingArchive));
        Assert.False(plan.IsCancellationAllowed(EvidenceExportProgressStage.Verifying));
    }

    [Fact]
    public void Reversed_date_range_is_a_validation_failure_and_builds_no_submission()
    {
        var viewModel = new EvidenceExportViewModel
        {
            StartDate = new DateTime(2024, 3, 2),
            EndDate = new DateTime(2024, 3, 1),
            DestinationPath = Path.Combine(Path.GetTempPath(), "export.zip")
        };

        // A failed attempt returns false, sets the submission to null, and moves State to
        // ValidationFailed with a message naming the reversed dates.
        Assert.False(viewModel.TryCreateSubmission(TimeZoneInfo.Utc, out var submission));
        Assert.Null(submission);
        Assert.Equal(EvidenceExportUiState.ValidationFailed, viewModel.State);
        Assert.Contains("结束日期不能早于开始日期", viewModel.StatusText);
    }

    /// <summary>
    /// One destination is relative and the other is rooted but ends in .txt. Both must fail, so a
    /// destination needs to be a full path ending in .zip.
    /// </summary>
    [Theory]
    [InlineData("relative.zip")]
    [InlineData("/tmp/export.txt")]
    public void Destination_must_be_a_full_zip_path(string destination)
    {
        var viewModel = new EvidenceExportViewModel { DestinationPath = destination };

        Assert.False(viewModel.TryCreateSubmission(TimeZoneInfo.Utc, out _));
        Assert.Equal(EvidenceExportUiState.ValidationFailed, viewModel.State);
    }

    [Fact]
    public void Failure_after_begin_ends_busy_state_and_keeps_the_reason()
    {
        var viewModel = new EvidenceExportViewModel();
        viewModel.BeginExport();
        Assert.False(viewModel.CanExport);
        // Calling BeginExport again while busy throws, so two exports cannot run at once.
        Assert.Throws<InvalidOperationException>(viewModel.BeginExport);

        // The failure reason is trimmed of surrounding spaces before it becomes StatusText.
        viewModel.ReportFailure("  磁盘已满  ");

        Assert.Equal(EvidenceExportUiState.Failed, viewModel.State);
        Assert.True(viewModel.CanExport);
        Assert.Equal("磁盘已满", viewModel.StatusText);
    }

    [Fact]
    public void Cancelled_export_reports_that_no_audit_is_written()
    {
        var viewModel = new EvidenceExportViewModel();
        viewModel.BeginExport();

        viewModel.ReportCancelled();

        Assert.Equal(EvidenceExportUiState.Cancelled, viewModel.State);
        Assert.Contains("不会写入导出审计", viewModel.StatusText);
    }
}
