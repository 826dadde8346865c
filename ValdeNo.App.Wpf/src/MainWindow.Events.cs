/*
 * Each async handler copies _composition to a local, returns early while the window closes or
 * before composition is ready, runs the storage or composition work on the thread pool with
 * Task.Run, and resumes on the UI thread to update view models. Loads and operations open with a
 * Begin or TryBegin call on the view model, and the generation it returns is passed back with the
 * result or with the failure report. Cancellation is silent only when the window is closing or the
 * startup lifetime is cancelled; other exceptions become view-model failure states, status text, a
 * toast or a UI-log entry.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ValdeNo.App.Wpf.Services;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Diagnostics;
using ValdeNo.Application.Export;
using ValdeNo.Application.Review;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Monitoring;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf;

/// <summary>
/// The events list's jobs on the 监测 page: the selected event's classification and review
/// revisions, appending a review, playing its evidence audio, the session's home-activity
/// declaration and the evidence export; and the diagnostics package on the 设置 page.
/// </summary>
public partial class MainWindow
{
    private void EventRecordsList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel.EventRecords.SelectedItem is not { } item)
        {
            // Without a selection only the evidence view is cleared; history lists are left as
            // they are.
            _viewModel.EvidenceStorage.ClearSelectedEvidenceSelection();
            return;
        }

        // Both loads start unawaited and run side by side; each catches every exception itself, so
        // neither discarded task can fault unobserved.
        _ = LoadSelectedEvidenceAsync(item);
        _ = LoadEventHistoriesAsync(item.EventId);
    }

    /// <summary>
    /// Reads the retention state that storage retention records for the selected event, so a
    /// recycled or deleted recording shows as such and is not offered for playback.
    /// </summary>
    private async Task LoadSelectedEvidenceAsync(NoiseEventItemViewModel item)
    {
        // The local copy keeps this load on the composition it began with, whatever the field
        // holds after the await.
        var composition = _composition;
        if (_isClosing || composition is not { IsInitialized: true })
        {
            return;
        }

        var evidence = _viewModel.EvidenceStorage;
        long generation = evidence.BeginSelectedEvidenceLoad(item.EventId, item.TimeRangeText);
        try
        {
            // The repository call runs on the thread pool, and ConfigureAwait(true) brings the
            // result back to the UI thread before the view model is touched.
            evidence.TryApplySelectedEvidence(
                item.EventId,
                generation,
                await Task.Run(() => composition.Repository.GetRetentionEventAsync(item.EventId, _startupLifetime.Token).AsTask()).ConfigureAwait(true));
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Any exception reaches this point, including a cancellation while the window is not
            // closing, and is reported with the load's generation.
            evidence.TryReportSelectedEvidenceLoadFailure(item.EventId, generation);
        }
    }

    /// <summary>
    /// Shows a storage admission; when its automatic retention changed any evidence, the selected
    /// event's evidence is read again, so a recording it just recycled or deleted is no longer
    /// offered for playback.
    /// </summary>
    private void ApplyStorageAdmission(StorageWriteAdmissionResult admission)
    {
        _viewModel.EvidenceStorage.ApplyAdmission(admission);
        // The evidence is read again only when retention executed at least one action and an event
        // is selected; an admission with ExecutedCount 0 changes nothing here.
        if (admission.ExecutionResult is { ExecutedCount: > 0 } && _viewModel.EventRecords.SelectedItem is { } item)
        {
            _ = LoadSelectedEvidenceAsync(item);
        }
    }

    /// <summary>Loads the events listed at start one after another, so every row shows its review state.</summary>
    private async Task LoadListedEventHistoriesAsync()
    {
        // The loop runs over a copy, so rows added or removed during the awaits do not disturb it,
        // and the events load one after another.
        foreach (NoiseEventItemViewModel item in _viewModel.EventRecords.Events.ToArray())
        {
            await LoadEventHistoriesAsync(item.EventId).ConfigureAwait(true);
        }
    }

    private async Task LoadEventHistoriesAsync(NoiseEventId eventId)
    {
        var composition = _composition;
        if (_isClosing || composition is not { IsInitialized: true })
        {
            return;
        }

        // The classification history is awaited first; the review-history load begins only after
        // it has finished.
        await LoadClassificationRevisionsAsync(composition, eventId).ConfigureAwait(true);
        var records = _viewModel.EventRecords;
        // No load starts while a review of the same event is being saved.
        if (!records.TryBeginEventReviewHistoryLoad(eventId, out long generation))
        {
            return;
        }

        try
        {
            records.TryApplyEventReviewHistory(
                eventId,
                generation,
                await Task.Run(() => composition.GetEventReviewRevisionsAsync(eventId, _startupLifetime.Token)).ConfigureAwait(true));
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            records.TryReportEventReviewHistoryLoadFailure(eventId, generation);
        }
    }

    private async Task LoadClassificationRevisionsAsync(MonitoringProductComposition composition, NoiseEventId eventId)
    {
        var records = _viewModel.EventRecords;
        // When the view model refuses to begin, the load is skipped without any report.
        if (!records.TryBeginClassificationRevisionHistoryLoad(eventId, out long generation))
        {
            return;
        }

        try
        {
            records.TryApplyClassificationRevisionHistory(
                eventId,
                generation,
                await Task.Run(() => composition.GetEventClassificationRevisionsAsync(eventId, _startupLifetime.Token)).ConfigureAwait(true));
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            records.TryReportClassificationRevisionHistoryLoadFailure(eventId, generation);
        }
    }

    /// <summary>
    /// Raised on the worker's thread once a revision is stored; the listed event re-reads its
    /// classification history on the UI thread.
    /// </summary>
    private void EventClassificationWorker_OnRevisionAppended(
        object? sender,
        EventClassificationRevisionAppendedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // The worker thread must not touch view models, so the reload is queued to the UI thread,
        // and the composition is read when the action runs rather than when the event fired.
        QueueUiAction(() =>
        {
            if (_composition is { IsInitialized: true } composition)
            {
                _ = LoadClassificationRevisionsAsync(composition, e.Revision.EventId);
            }
        });
    }

    private async void AppendEventReviewButton_OnClick(object sender, RoutedEventArgs e)
    {
        var composition = _composition;
        var records = _viewModel.EventRecords;
        // A refused submission and a null draft both return before anything is saved.
        if (_isClosing || composition is null || records.SelectedItem is not { } item ||
            !records.TryBeginEventReviewSubmission(item.EventId, out EventReviewDraft? draft) ||
            draft is null)
        {
            return;
        }

        try
        {
            // The composition numbers the revision after the stored history and writes it with its
            // audit entry in one transaction.
            EventReviewRevision revision = await Task.Run(() => composition
                    .AppendEventReviewRevisionWithAuditAsync(draft, _startupLifetime.Token)
                    .AsTask())
                .ConfigureAwait(true);
            // A cancellation on close reaches neither the completion nor the failure report, so
            // the submission is left as begun.
            records.TryCompleteEventReviewSubmission(revision);
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            records.TryReportEventReviewSubmissionFailure(item.EventId);
            ShowLanlemexToast(DescribeFailure("保存人工复核", exception), isError: true);
        }
    }

    private async void PlayEvidenceButton_OnClick(object sender, RoutedEventArgs e)
    {
        var composition = _composition;
        // The file to play comes from the DataContext of the clicked element, so each row's button
        // plays its own file.
        if (_isClosing || composition is null || !_viewModel.EvidenceStorage.CanPlaySelectedEvidence ||
            sender is not FrameworkElement { DataContext: EvidenceFileViewModel evidence })
        {
            return;
        }

        try
        {
            // The player plays one file at a time, so a file still playing is stopped first.
            await composition.EvidencePlayer.StopAsync().ConfigureAwait(true);
            Stream stream = await composition.EvidenceStore
                .OpenReadAsync(evidence.Source, _startupLifetime.Token)
                .ConfigureAwait(true);
            // The status text changes only after the stream opened; it changes again once
            // PlayAsync returns.
            EvidencePlaybackStatusText.Text = "正在播放" + evidence.DisplayName;
            await composition.EvidencePlayer.PlayAsync(stream, _startupLifetime.Token).ConfigureAwait(true);
            EvidencePlaybackStatusText.Text = evidence.DisplayName + "播放结束";
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            EvidencePlaybackStatusText.Text = DescribeFailure("播放" + evidence.DisplayName, exception);
        }
    }

    private async void StopEvidenceButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isClosing || _composition is not { } composition)
        {
            return;
        }

        try
        {
            // Stopping has no exception filter, so even a cancellation ends up as status text.
            await composition.EvidencePlayer.StopAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            EvidencePlaybackStatusText.Text = DescribeFailure("停止播放", exception);
        }
    }

    private async void HomeActivityCheckBox_OnClick(object sender, RoutedEventArgs e)
    {
        var composition = _composition;
        // Switching off keeps a saved declaration; only switching on during a recording saves one.
        if (_isClosing || composition is null || !_viewModel.IsHomeActivityMode ||
            _viewModel.IsHomeActivityLatched || !_viewModel.IsHomeActivityDeclarationAvailable ||
            !_viewModel.TryBeginControlOperation())
        {
            return;
        }

        try
        {
            // Every session open at the click is declared; the composition refuses when that set
            // changed before the save.
            await composition
                .EnsureCurrentSessionsHomeActivityDeclarationsAsync(
                    composition.GetCurrentMonitoringSessions(),
                    _startupLifetime.Token)
                .ConfigureAwait(true);
            // The declaration is latched only after the composition saved it; on failure the mode
            // is switched back off and the reason shown.
            _viewModel.LatchHomeActivityDeclaration();
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
            // Returning on close skips the history reload below, but the finally block still
            // completes the control operation.
            return;
        }
        catch (Exception exception)
        {
            _viewModel.IsHomeActivityMode = false;
            _viewModel.ReportHomeActivityDeclarationStatus(DescribeFailure("保存本户活动声明", exception));
        }
        finally
        {
            // Runs on every path after TryBeginControlOperation succeeded, so the control
            // operation never stays open.
            _viewModel.CompleteControlOperation();
        }

        // The declaration adds a review revision to the session's finished events.
        if (_viewModel.EventRecords.SelectedItem is { } item)
        {
            // Runs after a failed save as well as after a successful one.
            await LoadEventHistoriesAsync(item.EventId).ConfigureAwait(true);
        }
    }

    private async void ExportEvidenceButton_OnClick(object sender, RoutedEventArgs e)
    {
        var composition = _composition;
        var export = _viewModel.EvidenceExport;
        if (_isClosing || composition is null || !export.CanExport)
        {
            return;
        }

        // The file name uses local time with the invariant culture, so it always has the fixed
        // yyyyMMdd-HHmmss form.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            AddExtension = true,
            CheckPathExists = true,
            DefaultExt = ".zip",
            FileName = "证据包-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip",
            Filter = "证据包 (*.zip)|*.zip",
            // The export never replaces an existing file, so the dialog does not offer to.
            OverwritePrompt = false,
            Title = "导出证据包"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // TryCreateSubmission reads the path set here, so the assignment must come first; a
        // refusal returns without reporting anything.
        export.DestinationPath = dialog.FileName;
        if (!export.TryCreateSubmission(TimeZoneInfo.Local, out EvidenceExportSubmission? submission) ||
            submission is null)
        {
            return;
        }

        // The package holds raw audio, so every export asks again.
        if (LanlemexMessageBox.Show(
                this,
                export.PrivacyConfirmationText,
                "导出证据包",
                primaryText: "继续导出",
                secondaryText: "取消",
                secondaryIsDefault: true) != LanlemexMessageBoxChoice.Primary)
        {
            export.ReportCancelled();
            return;
        }

        // BeginExport comes after the confirmation, so a refusal there reports a cancelled export,
        // never a started one.
        export.BeginExport();
        try
        {
            // The package is read and written on the thread pool, so the window stays responsive.
            MonitoringExportResult result = await Task.Run(() => composition
                    .ExportAsync(
                        submission.Range,
                        submission.DestinationPath,
                        new SoundResponseHistoryExportOptions
                        {
                            IncludeCompleteHistory = submission.IncludeCompleteSoundResponseHistory,
                            IncludeContentDisplayNames = submission.IncludeSoundResponseContentDisplayNames
                        },
                        _startupLifetime.Token)
                    .AsTask())
                .ConfigureAwait(true);
            ApplyEvidenceExportResult(export, result);
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
            // Unlike the review and evidence loads, an export stopped by closing is reported as
            // cancelled.
            export.ReportCancelled();
        }
        catch (Exception exception)
        {
            export.ReportFailure(DescribeEvidenceExportFailure(exception));
        }
    }

    private async void CreateDiagnosticsPreviewButton_OnClick(object sender, RoutedEventArgs e)
    {
        var composition = _composition;
        var diagnostics = _viewModel.DiagnosticsPackage;
        if (_isClosing || composition is null || !diagnostics.CanCreatePreview)
        {
            return;
        }

        // The preview stays in its begun state if the window closes during it, since that
        // cancellation is swallowed.
        diagnostics.BeginPreview();
        try
        {
            diagnostics.ApplyPreview(
                await Task.Run(() => composition.CreateDiagnosticsPreviewAsync(_startupLifetime.Token).AsTask()).ConfigureAwait(true));
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // The exception message goes only to the UI log; the view model is told just that the
            // preview failed.
            LanlemexUiLog.Write("离线诊断预览", exception.Message);
            diagnostics.ReportPreviewFailure();
        }
    }

    private async void ExportDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
    {
        var composition = _composition;
        var diagnostics = _viewModel.DiagnosticsPackage;
        if (_isClosing || composition is null || !diagnostics.CanGeneratePackage)
        {
            return;
        }

        // The settings window may be borrowing this content, so it owns the dialogs then.
        Window owner = Window.GetWindow((DependencyObject)sender) ?? this;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            AddExtension = true,
            CheckPathExists = true,
            DefaultExt = ".zip",
            FileName = "诊断包-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip",
            Filter = "离线诊断包 (*.zip)|*.zip",
            OverwritePrompt = false,
            Title = "导出离线诊断包"
        };
        // The dialog's owner is the window that holds the clicked button, found above, not always
        // this one.
        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }

        diagnostics.DestinationPath = dialog.FileName;
        // The request is built from the path just chosen; a refusal returns without reporting a
        // cancellation.
        if (!diagnostics.TryCreateRequest(out DiagnosticsPackageRequest? request) || request is null)
        {
            return;
        }

        if (LanlemexMessageBox.Show(
                owner,
                diagnostics.PrivacyConfirmationText,
                "导出离线诊断包",
                primaryText: "生成",
                secondaryText: "取消",
                secondaryIsDefault: true) != LanlemexMessageBoxChoice.Primary)
        {
            diagnostics.ReportCancelled();
            return;
        }

        diagnostics.BeginExport();
        try
        {
            // The value returned by ExportDiagnosticsAsync is handed to the view model as the
            // successful result.
            diagnostics.ReportSuccess(
                await Task.Run(() => composition.ExportDiagnosticsAsync(request, _startupLifetime.Token).AsTask()).ConfigureAwait(true));
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
            diagnostics.ReportCancelled();
        }
        catch (Exception exception)
        {
            // As with the preview, the exception text is logged and the view model gets a failure
            // without a message.
            LanlemexUiLog.Write("导出离线诊断包", exception.Message);
            diagnostics.ReportFailure();
        }
    }
}
