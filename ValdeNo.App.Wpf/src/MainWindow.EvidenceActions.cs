using System.Windows;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.App.Wpf;

/// <summary>
/// The selected event's audio evidence on the 监测 page: lock, unlock, recycle bin, restore and
/// permanent delete, applied through storage retention with their audit entries. The event's
/// record stays in every case.
/// </summary>
public partial class MainWindow
{
    private async void LockSelectedEvidenceButton_OnClick(object sender, RoutedEventArgs e)
    {
        await ApplySelectedEvidenceActionAsync(
                "锁定该记录的音频证据",
                _viewModel.EvidenceStorage.CanLockSelectedEvidence,
                (composition, eventId, token) => composition.RetentionExecution.SetEvidenceLockAsync(eventId, true, token))
            .ConfigureAwait(true);
    }

    private async void UnlockSelectedEvidenceButton_OnClick(object sender, RoutedEventArgs e)
    {
        await ApplySelectedEvidenceActionAsync(
                "解除该记录音频证据的锁定",
                _viewModel.EvidenceStorage.CanUnlockSelectedEvidence,
                (composition, eventId, token) => composition.RetentionExecution.SetEvidenceLockAsync(eventId, false, token))
            .ConfigureAwait(true);
    }

    private async void RecycleSelectedEvidenceButton_OnClick(object sender, RoutedEventArgs e)
    {
        await ApplySelectedEvidenceActionAsync(
                "将该记录的音频证据移入回收站",
                _viewModel.EvidenceStorage.CanMoveSelectedEvidenceToRecycleBin,
                (composition, eventId, token) => composition.RetentionExecution.MoveEvidenceToRecycleBinAsync(eventId, token))
            .ConfigureAwait(true);
    }

    private async void RestoreSelectedEvidenceButton_OnClick(object sender, RoutedEventArgs e)
    {
        await ApplySelectedEvidenceActionAsync(
                "从回收站恢复该记录的音频证据",
                _viewModel.EvidenceStorage.CanRestoreSelectedEvidence,
                (composition, eventId, token) => composition.RetentionExecution.RestoreEvidenceAsync(eventId, token))
            .ConfigureAwait(true);
    }

    private async void PermanentlyDeleteSelectedEvidenceButton_OnClick(object sender, RoutedEventArgs e)
    {
        var evidence = _viewModel.EvidenceStorage;
        if (_isClosing || _composition is null || !evidence.CanPermanentlyDeleteSelectedEvidence)
        {
            return;
        }

        // The audio cannot be recovered afterwards, so every permanent delete asks first.
        if (LanlemexMessageBox.Show(
                this,
                evidence.PermanentDeleteConfirmationText,
                "永久删除音频证据",
                primaryText: "永久删除",
                secondaryText: "取消",
                secondaryIsDefault: true) != LanlemexMessageBoxChoice.Primary)
        {
            return;
        }

        await ApplySelectedEvidenceActionAsync(
                "永久删除该记录的音频证据",
                evidence.CanPermanentlyDeleteSelectedEvidence,
                (composition, eventId, token) => composition.RetentionExecution.PermanentlyDeleteEvidenceAsync(eventId, token))
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Applies one action to the selected event's evidence on the thread pool, then re-reads that
    /// evidence so the state text and the buttons follow. Re-reading clears the result text, so
    /// the outcome is reported after it, while the same event is still selected.
    /// </summary>
    private async Task ApplySelectedEvidenceActionAsync(
        string actionText,
        bool canApply,
        Func<MonitoringProductComposition, NoiseEventId, CancellationToken, ValueTask<bool>> apply)
    {
        var composition = _composition;
        var evidence = _viewModel.EvidenceStorage;
        if (_isClosing || composition is not { IsInitialized: true } || !canApply ||
            _viewModel.EventRecords.SelectedItem is not { } item || evidence.SelectedEvidenceEventId != item.EventId)
        {
            return;
        }

        evidence.SetSelectedEvidenceActionPending(true);
        bool succeeded;
        try
        {
            succeeded = await Task.Run(() => apply(composition, item.EventId, _startupLifetime.Token).AsTask())
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            succeeded = false;
            ShowLanlemexToast(DescribeFailure(actionText, exception), isError: true);
        }
        finally
        {
            evidence.SetSelectedEvidenceActionPending(false);
        }

        if (_viewModel.EventRecords.SelectedItem is { } selected)
        {
            await LoadSelectedEvidenceAsync(selected).ConfigureAwait(true);
        }

        if (evidence.SelectedEvidenceEventId == item.EventId)
        {
            evidence.ReportSelectedEvidenceActionResult(actionText, succeeded);
        }
    }
}
