/*
 * Drives the monitoring page of the main window: it fits the page content to the scroller's
 * viewport, refreshes a rolling 24-hour summary when it is due, builds the over-threshold trend
 * geometries, auto-saves retention settings and applies the capture threshold after a short pause
 * in typing. Each retention edit raises a request version and restarts a dispatcher timer. The
 * timer's tick runs the save, which checks that version again after each await so that a newer
 * edit leads to a retry instead of saving stale state, and it reschedules itself with backoff.
 * Threshold edits restart a second timer whose tick goes through one lock-guarded in-flight task;
 * that task reconfigures the audio host and records the applied threshold in a volatile field. The
 * `_isClosing` flag and the startup lifetime token end the async paths early on shutdown.
 */
namespace ValdeNo.App.Wpf;

using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ValdeNo.Application.Storage;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.Settings;
using ValdeNo.Presentation.ViewModels;

public partial class MainWindow
{
    /// <summary>
    /// Measures the content at its natural height with normal padding. It pins the height to the
    /// viewport and switches to compact padding only when the content overflows and shrinking the
    /// cards grid to its minimum would remove the overflow; otherwise it restores an unset height
    /// and normal padding so the page scrolls.
    /// </summary>
    private void FitMonitoringPageToViewport()
    {
        // Guards against re-entry while this call itself changes Height and Padding.
        if (_isFittingMonitoringPage)
        {
            return;
        }

        double viewportHeight = this.MonitoringPageScroller.ViewportHeight;
        double viewportWidth = this.MonitoringPageScroller.ViewportWidth;
        // Before the scroller is laid out its viewport is zero, and fitting then would pin the
        // page to a useless height.
        if (viewportHeight <= 0 || viewportWidth <= 0)
        {
            return;
        }

        _isFittingMonitoringPage = true;
        try
        {
            double previousHeight = this.MonitoringPageContent.Height;
            Thickness previousPadding = this.MonitoringPageContent.Padding;
            // Clears the fixed height and applies normal padding so that Measure reports the
            // natural size, then puts the previous values back at once so that only the decisions
            // below change the element.
            this.MonitoringPageContent.Height = double.NaN;
            this.MonitoringPageContent.Padding = MonitoringPagePadding;
            this.MonitoringPageContent.Measure(new Size(viewportWidth, double.PositiveInfinity));
            this.MonitoringPageContent.Height = previousHeight;
            this.MonitoringPageContent.Padding = previousPadding;
            double contentHeight = this.MonitoringPageContent.DesiredSize.Height;
            // This is the height the cards grid can give up before it reaches its minimum. For
            // example, a desired height of 500 with a minimum of 320 gives 180, and a grid already
            // below its minimum gives 0.
            double reducibleHeight = Math.Max(0, this.MonitoringCardsGrid.DesiredSize.Height - MonitoringCardsMinimumHeight);
            // Viewport 600, content 700, reducible 180: 700 > 600.5 and 520 <= 600, so the page is
            // pinned to 600. With content 800 the result is 620 > 600, so the page keeps its
            // natural height and scrolls. The 0.5 absorbs sub-pixel rounding.
            bool shouldFit = contentHeight > viewportHeight + 0.5
                && contentHeight - reducibleHeight <= viewportHeight;
            double height = shouldFit ? Math.Floor(viewportHeight) : double.NaN;
            // Equals is used because NaN.Equals(NaN) is true while == would be false, so an
            // unchanged NaN height is not reassigned and does not invalidate layout.
            if (!height.Equals(this.MonitoringPageContent.Height))
            {
                this.MonitoringPageContent.Height = height;
            }

            Thickness padding = shouldFit ? MonitoringPageCompactPadding : MonitoringPagePadding;
            if (this.MonitoringPageContent.Padding != padding)
            {
                this.MonitoringPageContent.Padding = padding;
            }
        }
        finally
        {
            _isFittingMonitoringPage = false;
        }
    }

    /// <summary>
    /// Refreshes when the dirty flag is set or the refresh interval has passed since the last
    /// refresh. An interlocked flag allows one refresh at a time. The query runs on the thread pool
    /// and the result is applied back on the dispatcher.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshTodaySummaryIfDueAsync()
    {
        MonitoringProductComposition? composition = _composition;
        var reader = _monitoredHighNoiseRangeStatisticsReader;
        // The composition and the reader are read into locals once, so a field cleared later in
        // this call cannot turn null between the check and its use.
        if (_isClosing || composition is null || !composition.IsInitialized || reader is null)
        {
            return;
        }

        DateTimeOffset now = composition.Clock.UtcNow.ToUniversalTime();
        bool refreshDue = Volatile.Read(ref _todaySummaryDirty) == 1
            || now - _todaySummaryLastRefreshUtc >= TodaySummaryRefreshInterval;
        if (!refreshDue)
        {
            return;
        }

        // Exchange returns the previous value, so 1 means a refresh is already running. This call
        // then leaves without clearing the dirty flag, which keeps the request for a later call.
        if (Interlocked.Exchange(ref _todaySummaryRefreshing, 1) == 1)
        {
            return;
        }

        try
        {
            // The dirty flag is cleared and the timestamp is taken before the query. A mark made
            // while the query runs sets the flag again and is picked up next time, and a failed
            // query is not retried until the interval passes or the summary is marked dirty.
            Volatile.Write(ref _todaySummaryDirty, 0);
            _todaySummaryLastRefreshUtc = now;
            // Dropping the cached zone data lets a changed system time zone or rule set take
            // effect when today's local date is computed.
            TimeZoneInfo.ClearCachedData();
            TimeZoneInfo zone = TimeZoneInfo.Local;
            // `today` is the local calendar date of `now` and is handed to Apply, while the query
            // itself covers the rolling window that ends at `now`.
            var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
            // The rolling 24 hours, which the summary's texts name and the free statistics allow.
            var query = this.ResolveStatisticsRefreshQuery(
                "24h",
                now,
                zone,
                null,
                null);
            // When no query is resolved, the summary keeps its previous contents.
            if (query is null)
            {
                return;
            }

            var cancellationToken = _startupLifetime.Token;
            // Task.Run keeps the reader's work off the UI thread, and ConfigureAwait(true) resumes
            // on the dispatcher so that `_todaySummary` is updated on the UI thread.
            global::ValdeNo.Application.Statistics.MonitoredHighNoiseRangeStatisticsSnapshot snapshot =
                await Task.Run(
                        async () => await reader
                            .GetRangeStatisticsAsync(query, cancellationToken)
                            .ConfigureAwait(false),
                        cancellationToken)
                    .ConfigureAwait(true);
            // The window may have started closing during the await, and then the result is
            // dropped.
            if (_isClosing)
            {
                return;
            }

            _todaySummary.Apply(snapshot, _occurrenceSoundTypes, today);
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Other failures are logged under the "today-summary" tag and are not shown;
            // OutOfMemoryException propagates.
            Services.LanlemexUiLog.Write("today-summary", exception.Message);
        }
        finally
        {
            // Released in finally so that a failed or cancelled refresh does not block every later
            // refresh.
            Volatile.Write(ref _todaySummaryRefreshing, 0);
        }
    }
    /// <summary>
    /// Screen Y grows downward, so a point is over the threshold when its Y is smaller than
    /// thresholdY. Each segment is stroked only where it lies above the line, and segments that
    /// cross are cut at the crossing point. Returns null for fewer than two points or when nothing
    /// lies above the threshold; the result is frozen.
    /// </summary>
    private static StreamGeometry? BuildOverThresholdLine(Point[] points, double thresholdY)
    {
        if (points.Length < 2)
        {
            return null;
        }

        var geometry = new StreamGeometry();
        bool hasContent = false;
        using (StreamGeometryContext context = geometry.Open())
        {
            bool open = false;
            for (int index = 1; index < points.Length; index++)
            {
                Point start = points[index - 1];
                Point end = points[index];
                bool startOver = start.Y < thresholdY;
                bool endOver = end.Y < thresholdY;
                if (!startOver && !endOver)
                {
                    open = false;
                    continue;
                }

                Point visibleStart = start;
                Point visibleEnd = end;
                if (startOver != endOver)
                {
                    // Linear interpolation: for start (0,80), end (10,40) and threshold 60,
                    // fraction = (60-80)/(40-80) = 0.5, which gives the crossing point (5,60).
                    // This runs only when exactly one end is over, so end.Y differs from start.Y
                    // and the division is never by zero.
                    double fraction = (thresholdY - start.Y) / (end.Y - start.Y);
                    var intersection = new Point(
                        start.X + ((end.X - start.X) * fraction),
                        thresholdY);
                    if (startOver)
                    {
                        visibleEnd = intersection;
                    }
                    else
                    {
                        visibleStart = intersection;
                    }
                }

                // A new figure starts when none is open or when the segment rises from below,
                // since its visible start is then the crossing point. A segment that continues
                // from an over point extends the current figure.
                if (!open || !startOver)
                {
                    context.BeginFigure(visibleStart, isFilled: false, isClosed: false);
                    open = true;
                }

                context.LineTo(visibleEnd, isStroked: true, isSmoothJoin: true);
                hasContent = true;
                // A segment that ends at or below the threshold closes off the run, so the next
                // rising segment begins a new figure instead of drawing a line back across the
                // gap.
                if (!endOver)
                {
                    open = false;
                }
            }
        }

        if (!hasContent)
        {
            return null;
        }

        // Freezing makes the geometry immutable, so it can be shared and rendered without change
        // tracking.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Builds a closed, filled shape that runs from the baseline at `height` up through every point
    /// and back down to the baseline, with no edges stroked. Points (0,30) and (10,20) with height
    /// 100 give (0,100) → (0,30) → (10,20) → (10,100) → close.
    /// </summary>
    private static StreamGeometry? BuildTrendArea(Point[] points, double height)
    {
        if (points.Length < 2)
        {
            return null;
        }

        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(new Point(points[0].X, height), isFilled: true, isClosed: true);
            foreach (Point point in points)
            {
                context.LineTo(point, isStroked: false, isSmoothJoin: false);
            }

            context.LineTo(new Point(points[^1].X, height), isStroked: false, isSmoothJoin: false);
        }

        geometry.Freeze();
        return geometry;
    }

    private void MarkRetentionSettingsSaveRequested()
    {
        // Checked arithmetic makes an overflow throw instead of wrapping to a value that could
        // equal an older snapshot.
        _retentionSettingsSaveRequestVersion = checked(_retentionSettingsSaveRequestVersion + 1);
    }

    /// <summary>
    /// If there are no unsaved changes but a policy refresh is pending, only the storage admission
    /// is refreshed again. Otherwise the draft is previewed when it tightens limits, permanent
    /// deletions are confirmed, the draft is saved, pushed to the composition and the admission is
    /// refreshed. The finally block reschedules while work remains.
    /// </summary>
    private async Task SaveAndApplyQueuedRetentionSettingsAsync()
    {
        // Only one run at a time is allowed. A call that arrives during a run returns at once, and
        // the running call's finally reschedules if changes remain.
        if (_isClosing || _retentionSettingsSaveInProgress)
        {
            return;
        }

        RetentionSettingsViewModel? settings = _viewModel.RetentionSettings;
        if (settings is null || (!settings.HasUnsavedChanges && !_retentionPolicyRefreshPending))
        {
            return;
        }

        _retentionSettingsSaveInProgress = true;
        _isAutoSavingRetentionSettings = true;
        // This version snapshot is compared after each await to find out whether the user edited
        // again in the meantime.
        long processingVersion = _retentionSettingsSaveRequestVersion;
        bool shouldRetry = false;
        try
        {
            MonitoringProductComposition? composition = _composition;
            if (composition is null || !composition.IsInitialized)
            {
                // The composition is not ready yet, so the request is retried instead of being
                // dropped.
                shouldRetry = true;
                return;
            }

            // Reaching this point with no unsaved changes means only the pending runtime refresh
            // from an earlier run is left.
            if (!settings.HasUnsavedChanges)
            {
                bool refreshed = await this
                    .RefreshStorageAdmissionForAppliedPolicyAsync(composition)
                    .ConfigureAwait(true);
                _retentionPolicyRefreshPending = !refreshed;
                if (refreshed)
                {
                    settings.ReportRuntimePolicyApplied();
                    this.ClearRetentionAutoSaveFailure();
                    _retentionSettingsSaveRetryAttempt = 0;
                }
                else
                {
                    settings.ReportRuntimePolicyRefreshFailure();
                    shouldRetry = true;
                }

                return;
            }

            RetentionSettings? draftSettings = settings.DraftSettings;
            if (draftSettings is null)
            {
                // shouldRetry stays false here, but unsaved changes still exist, so the finally
                // block schedules another attempt.
                _viewModel.ReportOperationalFailure(RetentionSettingsSaveFailureMessage);
                return;
            }

            var requestedPolicy = draftSettings.ToStorageRetentionPolicy();
            // The preview and confirmation happen only for drafts that tighten limits; other
            // drafts go straight to saving.
            if (this.RetentionDraftNeedsDestructivePreview(settings))
            {
                StorageRetentionPlan previewPlan = await composition
                    .PreviewStorageRetentionPolicyAsync(requestedPolicy, _startupLifetime.Token)
                    .ConfigureAwait(true);
                // An edit made during the preview makes the preview stale, so the newer draft is
                // processed on the retry.
                if (processingVersion != _retentionSettingsSaveRequestVersion)
                {
                    shouldRetry = true;
                    return;
                }

                // Only permanent deletions are shown for confirmation; other actions in the plan
                // proceed without asking.
                StorageRetentionAction[] permanentActions = previewPlan.Actions
                    .Where(static action => action.Kind == StorageRetentionActionKind.PermanentlyDelete)
                    .ToArray();
                // When the user declines, the draft is discarded, which leaves no unsaved changes
                // and so no retry.
                if (permanentActions.Length > 0
                    && !this.ConfirmPermanentRetentionCleanup(permanentActions))
                {
                    settings.DiscardDraft("已取消这次调整；原留存规则保持不变。");
                    this.ClearRetentionAutoSaveFailure();
                    return;
                }
            }

            // This check covers both paths just before saving, including the time the confirmation
            // dialog was open.
            if (processingVersion != _retentionSettingsSaveRequestVersion)
            {
                shouldRetry = true;
                return;
            }

            if (!settings.TrySave())
            {
                _viewModel.ReportOperationalFailure(RetentionSettingsSaveFailureMessage);
                shouldRetry = true;
                return;
            }

            // The pending flag is set before the await, so if the refresh throws the flag stays
            // true and the finally block schedules a retry.
            composition.UpdateStorageRetentionPolicy(settings.CurrentSettings.ToStorageRetentionPolicy());
            _retentionPolicyRefreshPending = true;
            bool applied = await this
                .RefreshStorageAdmissionForAppliedPolicyAsync(composition)
                .ConfigureAwait(true);
            _retentionPolicyRefreshPending = !applied;
            if (applied)
            {
                settings.ReportRuntimePolicyApplied();
                this.ClearRetentionAutoSaveFailure();
                _retentionSettingsSaveRetryAttempt = 0;
            }
            else
            {
                settings.ReportRuntimePolicyRefreshFailure();
                shouldRetry = true;
            }
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // After an unexpected failure, the decision to retry is taken from the state that
            // remains rather than being forced.
            _viewModel.ReportOperationalFailure(DescribeFailure("即时应用记录保存设置", exception));
            settings.ReportRuntimePolicyRefreshFailure();
            shouldRetry = settings.HasUnsavedChanges || _retentionPolicyRefreshPending;
        }
        finally
        {
            _isAutoSavingRetentionSettings = false;
            _retentionSettingsSaveInProgress = false;
            // Any remaining work, whether a retry request, unsaved changes or a pending refresh,
            // reschedules the timer unless the window is closing.
            if (!_isClosing
                && (shouldRetry || settings.HasUnsavedChanges || _retentionPolicyRefreshPending))
            {
                this.ScheduleRetentionSettingsRetry();
            }
        }
    }

    /// <summary>
    /// True only when the draft lowers the maximum evidence size or shortens the recycle-bin period
    /// compared with the current policy. The current policy comes from the running composition when
    /// there is one, otherwise from the saved settings.
    /// </summary>
    private bool RetentionDraftNeedsDestructivePreview(RetentionSettingsViewModel settings)
    {
        RetentionSettings? draft = settings.DraftSettings;
        if (draft is null)
        {
            return false;
        }

        StorageRetentionPolicy currentPolicy = _composition?.RetentionExecution.CurrentPolicy
            ?? settings.CurrentSettings.ToStorageRetentionPolicy();
        StorageRetentionPolicy requested = draft.ToStorageRetentionPolicy();
        return requested.MaximumEvidenceBytes < currentPolicy.MaximumEvidenceBytes
            || requested.RecycleBinRetentionPeriod < currentPolicy.RecycleBinRetentionPeriod;
    }

    private bool ConfirmPermanentRetentionCleanup(StorageRetentionAction[] actions)
    {
        // Checked addition throws OverflowException on an overflowing total; the caller's general
        // catch turns that into a reported failure.
        long bytes = actions.Aggregate(
            0L,
            static (total, action) => checked(total + action.ReclaimBytes));
        // Returns true only when the primary button is chosen; every other result counts as
        // declining.
        LanlemexMessageBoxChoice choice = LanlemexMessageBox.Show(
            this,
            string.Concat(
                "将删除 ",
                actions.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                " 段旧录音（约 ",
                FormatStorageBytes(bytes),
                "），记录本身保留。"),
            "删除旧录音？",
            primaryText: "是",
            secondaryText: "否",
            secondaryIsDefault: false);
        return choice == LanlemexMessageBoxChoice.Primary;
    }

    /// <summary>
    /// Without a periodic scheduler the admission is refreshed directly and the result applied
    /// here. With a scheduler it asks for an immediate refresh, retrying while it is preempted: up
    /// to 40 tries spaced 50 ms apart, roughly two seconds. Unavailable, rejected or timed-out
    /// results, or running out of tries, return false, and an unknown status throws.
    /// </summary>
    private async Task<bool> RefreshStorageAdmissionForAppliedPolicyAsync(MonitoringProductComposition composition)
    {
        PeriodicStorageAdmissionRefreshScheduler? scheduler = _storageAdmissionRefreshScheduler;
        if (scheduler is null)
        {
            StorageWriteAdmissionResult admission = await composition
                .RefreshStorageAdmissionAsync(_startupLifetime.Token)
                .ConfigureAwait(true);
            // A successful direct refresh clears any earlier fault flag before the admission is
            // applied.
            _hasStorageAdmissionRefreshFault = false;
            ApplyStorageAdmission(admission);
            _viewModel.EvidenceStorage.ReportPeriodicAdmissionRefreshSucceeded();
            this.UpdateSystemTrayStatus();
            return true;
        }

        for (int attempt = 0; attempt < 40; attempt++)
        {
            StorageAdmissionRefreshAttempt refresh = await scheduler
                .RefreshNowAsync(_startupLifetime.Token)
                .ConfigureAwait(true);
            switch (refresh.Status)
            {
                case StorageAdmissionRefreshAttemptStatus.Applied:
                    return true;
                case StorageAdmissionRefreshAttemptStatus.ApplicationPreempted:
                    await Task.Delay(
                            TimeSpan.FromMilliseconds(50),
                            _startupLifetime.Token)
                        .ConfigureAwait(true);
                    break;
                case StorageAdmissionRefreshAttemptStatus.Unavailable:
                case StorageAdmissionRefreshAttemptStatus.ResultRejected:
                case StorageAdmissionRefreshAttemptStatus.TimedOut:
                    return false;
                default:
                    throw new InvalidOperationException("即时留存评估返回了不受支持的状态。");
            }
        }

        return false;
    }

    private void ScheduleRetentionSettingsRetry()
    {
        // The attempt count is capped at 8, and the delay is 0.35·1.7^n seconds capped at 5.
        // Attempt 1 gives about 0.6 s, 2 gives about 1.0 s, 5 gives about 4.97 s, and 6 or more
        // give 5 s.
        _retentionSettingsSaveRetryAttempt = Math.Min(_retentionSettingsSaveRetryAttempt + 1, 8);
        double delaySeconds = Math.Min(
            5,
            0.35 * Math.Pow(1.7, _retentionSettingsSaveRetryAttempt));
        // Stopping before changing the interval restarts the countdown from zero.
        _retentionSettingsSaveTimer.Stop();
        _retentionSettingsSaveTimer.Interval = TimeSpan.FromSeconds(delaySeconds);
        _retentionSettingsSaveTimer.Start();
    }

    private void ClearRetentionAutoSaveFailure()
    {
        // Only the auto-save's own message is cleared, so other operational errors stay visible.
        if (string.Equals(
            _viewModel.OperationalErrorText,
            RetentionSettingsSaveFailureMessage,
            StringComparison.Ordinal))
        {
            _viewModel.ClearOperationalFailure();
        }
    }

    private static string FormatStorageBytes(long bytes)
    {
        // Values below 1 GiB are shown in MiB and larger ones in GiB, with at most two decimals in
        // the current culture. For example, 1,572,864 gives "1.5 MiB" and 1,610,612,736 gives "1.5
        // GiB".
        if (bytes < 1_073_741_824)
        {
            return $"{bytes / 1_048_576d:0.##} MiB";
        }

        return $"{bytes / 1_073_741_824d:0.##} GiB";
    }

    /// <summary>
    /// Forces a save before a storage restart and waits for any save run in progress by polling
    /// every 50 ms. Returns true when no unsaved changes remain afterwards; a run that ends by
    /// scheduling a retry still leaves changes and gives false.
    /// </summary>
    private async Task<bool> EnsureRetentionSettingsSavedForStorageRestartAsync()
    {
        RetentionSettingsViewModel? settings = _viewModel.RetentionSettings;
        if (settings is null || !settings.HasUnsavedChanges)
        {
            return true;
        }

        this.MarkRetentionSettingsSaveRequested();
        await this.SaveAndApplyQueuedRetentionSettingsAsync().ConfigureAwait(true);
        while (_retentionSettingsSaveInProgress && !_isClosing)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(50)).ConfigureAwait(true);
        }

        return _viewModel.RetentionSettings?.HasUnsavedChanges != true;
    }

    /// <summary>
    /// When the loaded settings hold a confirmed threshold, that threshold is written to the
    /// capture threshold field. A failed read becomes an error load result, and the field keeps its
    /// previous value.
    /// </summary>
    private void LoadSavedThresholdConfirmation(MonitoringProductComposition composition)
    {
        ArgumentNullException.ThrowIfNull(composition);
        try
        {
            _viewModel.ApplyThresholdSettingsLoadResult(composition.UserThresholdSettingsStore.Load());
            if (_viewModel.TryGetConfirmedThreshold(out double thresholdDba))
            {
                Volatile.Write(ref _captureThresholdDba, thresholdDba);
            }
        }
        catch (Exception exception)
        {
            _viewModel.ApplyThresholdSettingsLoadResult(
                UserThresholdSettingsLoadResult.Error(
                    DescribeFailure("读取本机阈值设置", exception)));
        }
    }

    private void OpenSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenLanlemexSettings("general");
    }

    /// <summary>
    /// Typing is debounced: every change stops the timer, and the timer restarts only when the
    /// input is valid and differs from the confirmed threshold by more than 0.0001 dBA, or when a
    /// capture configuration error calls for applying the same value again.
    /// </summary>
    private void ThresholdInput_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_thresholdAutomaticApplyReady
            || _isClosing
            || _composition is null)
        {
            return;
        }

        _thresholdApplyTimer.Stop();
        if (!_viewModel.CanConfirmThreshold)
        {
            return;
        }

        if (_viewModel.TryGetConfirmedThreshold(out double confirmedThresholdDba)
            && Math.Abs(confirmedThresholdDba - _viewModel.ThresholdDba) <= 0.0001
            && !_viewModel.HasCaptureConfigurationError)
        {
            return;
        }

        _thresholdApplyTimer.Start();
    }

    private void ThresholdInput_OnLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        this.RestoreInvalidThresholdDraft();
    }

    private void ThresholdInput_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape && _viewModel.HasThresholdInputError)
        {
            this.RestoreInvalidThresholdDraft();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Replaces invalid input with the threshold currently applied to the capture, or with no
    /// fallback before the composition exists, and moves the caret to the end when the text was
    /// restored.
    /// </summary>
    private void RestoreInvalidThresholdDraft()
    {
        if (_isClosing || !_viewModel.HasThresholdInputError)
        {
            return;
        }

        double? fallbackThresholdDba = _composition is null
            ? null
            : Volatile.Read(ref _captureThresholdDba);
        if (_viewModel.TryRestoreInvalidThresholdDraft(fallbackThresholdDba))
        {
            ThresholdInput.CaretIndex = ThresholdInput.Text.Length;
        }
    }

    private async void ThresholdApplyTimer_OnTick(object? sender, EventArgs e)
    {
        // The timer is stopped first, so each pause in typing triggers one apply.
        _thresholdApplyTimer.Stop();
        await this.ApplyThresholdDraftAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A threshold typed just before exit is still waiting for the apply timer; it is confirmed and
    /// saved now. The timer keeps running: the closing cleanup stops it, and should the exit be
    /// called off, it still applies the threshold to the capture.
    /// </summary>
    private void FlushPendingThresholdConfirmationForExit()
    {
        // A stopped timer means no typed threshold is waiting.
        if (!_thresholdApplyTimer.IsEnabled)
        {
            return;
        }

        _viewModel.TryConfirmThreshold();
    }

    /// <summary>
    /// While an apply is still running, callers get that same task, so applies never overlap. The
    /// lock makes the check and the start one atomic step.
    /// </summary>
    private Task<bool> ApplyThresholdDraftAsync()
    {
        lock (_thresholdApplyTaskSync)
        {
            // 持锁的工作可以同步完成；必须先判断是否已有操作，不能先启动另一份异步流程。
            Task<bool>? existing = _thresholdApplyTask;
            if (existing is { IsCompleted: false })
            {
                return existing;
            }

            _thresholdApplyTask = this.ApplyCaptureThresholdAsync();
            return _thresholdApplyTask;
        }
    }

    private async Task DrainThresholdApplyAsync()
    {
        Task<bool>? pending;
        lock (_thresholdApplyTaskSync)
        {
            pending = _thresholdApplyTask;
        }

        // No apply has ever been started, so there is nothing to wait for.
        if (pending is null)
        {
            return;
        }

        try
        {
            await pending.ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_startupLifetime.IsCancellationRequested)
        {
            // 启动尚未完成时关闭：没有可恢复的会话。
        }
        catch (Exception)
        {
            // 单次应用的失败已经转换为界面反馈，不能阻止退出时解除资源句柄。
        }
    }

    /// <summary>
    /// Reconciles pending audits first. With no capture configuration yet it only records the
    /// threshold. With a generation of zero or less it reports that the configuration is not ready.
    /// Otherwise it supersedes the pending automatic calibration, reconfigures the audio host and
    /// records the threshold. Returns true only when the threshold was recorded, and the refreshing
    /// flag is cleared in finally.
    /// </summary>
    private async Task<bool> ApplyCaptureThresholdConfigurationAsync(
        MonitoringProductComposition composition,
        double thresholdDba)
    {
        _viewModel.SetCaptureConfigurationRefreshing(true);
        try
        {
            await this.ReconcilePendingConfigurationAuditsAsync(
                composition,
                _startupLifetime.Token).ConfigureAwait(true);
            if (_isClosing)
            {
                return false;
            }

            MonitoringCaptureConfiguration? current = _latestCaptureConfiguration;
            long captureAttemptGeneration = Volatile.Read(ref _latestCaptureAttemptGeneration);
            if (current is null)
            {
                Volatile.Write(ref _captureThresholdDba, thresholdDba);
                return true;
            }

            if (captureAttemptGeneration <= 0)
            {
                _viewModel.ReportCaptureConfigurationFailure(
                    "应用阈值失败：当前收音配置尚未准备好，请稍候重试。");
                return false;
            }

            this.SupersedePendingAutomaticCalibrationConfiguration();

            MonitoringCaptureConfiguration replacement = composition.CreateCaptureConfiguration(current.Device, thresholdDba);
            RealtimeAudioInputHostFleet? audioInputHost = _audioInputHost;
            if (audioInputHost is null)
            {
                _latestCaptureConfiguration = replacement;
                Volatile.Write(ref _captureThresholdDba, thresholdDba);
                return true;
            }
            // The host gets a factory, so each committed configuration is rebuilt with its own
            // device and the new threshold.
            await audioInputHost.ReplaceCaptureConfigurationsAsync(
                    committed => composition.CreateCaptureConfiguration(committed.Device, thresholdDba),
                    _startupLifetime.Token)
                .ConfigureAwait(true);
            // The fields change only after the host accepts the change; if the host throws, the
            // catch reports the failure and the old threshold stays recorded.
            _latestCaptureConfiguration = replacement;
            Volatile.Write(ref _captureThresholdDba, thresholdDba);
            await this.AdvanceSoundResponseRuntimeAsync().ConfigureAwait(true);
            return true;
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            _viewModel.ReportCaptureConfigurationFailure(DescribeFailure("应用阈值", exception));
            return false;
        }
        finally
        {
            _viewModel.SetCaptureConfigurationRefreshing(false);
        }
    }

    /// <summary>
    /// Re-applies the previously applied threshold and restores the view model's saved-threshold
    /// state, or its not-found state. It reports a message that depends on whether the capture was
    /// restored, and restarts high-noise recording only when the capture was restored, a resume was
    /// requested, a previous saved threshold exists and the window is not closing.
    /// </summary>
    private async Task RollBackThresholdApplicationAsync(
        MonitoringProductComposition composition,
        double previousAppliedThresholdDba,
        double? previousPersistedThresholdDba,
        string failure,
        bool resumeMonitoring)
    {
        bool captureRestored = await this.ApplyCaptureThresholdConfigurationAsync(
            composition,
            previousAppliedThresholdDba).ConfigureAwait(true);
        _viewModel.ApplyThresholdSettingsLoadResult(
            previousPersistedThresholdDba is { } priorThreshold
                ? UserThresholdSettingsLoadResult.Loaded(priorThreshold, null)
                : UserThresholdSettingsLoadResult.NotFound());
        _viewModel.ReportCaptureConfigurationFailure(
            captureRestored
                ? "新阈值未生效，已恢复原设置：" + failure
                : "新阈值未保存，且设备配置回滚失败：" + failure + " 请刷新设备后重试。");
        if (captureRestored && resumeMonitoring && previousPersistedThresholdDba is not null && !_isClosing)
        {
            await this.StartHighNoiseRecordAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Any failure to read consent is treated as requiring consent again.
    /// </summary>
    private void RefreshEvidenceRetentionConsentRequirement(MonitoringProductComposition composition)
    {
        try
        {
            _viewModel.SetEvidenceRetentionConsentRequired(
                !composition.RetentionConsentStore.HasAcceptedCurrentVersion());
        }
        catch (Exception)
        {
            _viewModel.SetEvidenceRetentionConsentRequired(true);
            _viewModel.ReportOperationalFailure("无法读取本机音频留存同意记录；开启高噪记录前需要重新确认。");
        }
    }

    /// <summary>
    /// Records acceptance at the current UTC time. On failure the consent requirement is left
    /// unchanged and false is returned.
    /// </summary>
    private bool AcceptEvidenceRetentionConsent(MonitoringProductComposition composition)
    {
        try
        {
            composition.RetentionConsentStore.RecordAcceptance(composition.Clock.UtcNow.ToUniversalTime());
            _viewModel.SetEvidenceRetentionConsentRequired(false);
            return true;
        }
        catch (Exception)
        {
            _viewModel.ReportOperationalFailure("无法保存本机音频留存同意；高噪记录未开启，请重试。");
            return false;
        }
    }

    /// <summary>
    /// Host preferences are saved immediately. Changes to retention fields are debounced into the
    /// auto-save. A CurrentSettings change syncs the startup and tray preferences and starts audit
    /// reconciliation.
    /// </summary>
    private void RetentionSettings_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is RetentionSettingsViewModel settings
            && e.PropertyName is nameof(RetentionSettingsViewModel.RequestStartWithWindows)
                or nameof(RetentionSettingsViewModel.RequestBackgroundMonitoring)
            && settings.HasUnsavedChanges)
        {
            // Change notifications that arrive while either save is running are ignored, which
            // keeps the saves from re-entering each other.
            if (_isSavingHostPreferences || _isAutoSavingRetentionSettings)
            {
                return;
            }

            _isSavingHostPreferences = true;
            try
            {
                settings.TrySaveHostPreferencesOnly();
            }
            finally
            {
                _isSavingHostPreferences = false;
            }

            return;
        }

        if (sender is RetentionSettingsViewModel retentionSettings
            && e.PropertyName is nameof(RetentionSettingsViewModel.RetentionDays)
                or nameof(RetentionSettingsViewModel.MaximumEvidenceBytes)
                or nameof(RetentionSettingsViewModel.MinimumFreeDiskBytes)
                or nameof(RetentionSettingsViewModel.RecycleBinRetentionDays)
                or nameof(RetentionSettingsViewModel.EarlyWarningEvidenceBytes)
                or nameof(RetentionSettingsViewModel.EarlyWarningFreeDiskBytes)
                or nameof(RetentionSettingsViewModel.ShowPowerSleepGuidance))
        {
            this.QueueRetentionSettingsSave(retentionSettings);
        }

        if (e.PropertyName == nameof(RetentionSettingsViewModel.CurrentSettings))
        {
            this.SynchronizeWindowsStartupPreference(true);
            this.SynchronizeSystemTrayPreference();
            if (!_isClosing && _composition is { } dailyComposition)
            {
                // Fire-and-forget: nothing here awaits the task or observes its exceptions.
                _ = this.ReconcilePendingConfigurationAuditsAsync(
                    dailyComposition,
                    _startupLifetime.Token);
            }
        }
    }

    private void QueueRetentionSettingsSave(RetentionSettingsViewModel settings)
    {
        // Notifications from a settings instance that the view model no longer holds are ignored.
        if (_isClosing
            || !ReferenceEquals(settings, _viewModel.RetentionSettings)
            || !settings.HasUnsavedChanges)
        {
            return;
        }

        this.MarkRetentionSettingsSaveRequested();
        _retentionSettingsSaveTimer.Stop();
        // Every change restarts a 350 ms countdown, so a burst of edits leads to one save.
        _retentionSettingsSaveTimer.Interval = TimeSpan.FromMilliseconds(350);
        _retentionSettingsSaveTimer.Start();
    }

    private async void RetentionSettingsSaveTimer_OnTick(object? sender, EventArgs e)
    {
        // Stopping first makes each countdown lead to a single save run; later retries restart the
        // timer themselves.
        _retentionSettingsSaveTimer.Stop();
        await this.SaveAndApplyQueuedRetentionSettingsAsync().ConfigureAwait(true);
    }
}
