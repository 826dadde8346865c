/*
 * Starts and stops the high-noise record, subscribes the window to runtime and channel events, and
 * turns each admitted audio batch into high-noise occurrence statistics and ordinary-monitoring
 * level minutes. Per batch, ObserveMonitoredHighNoiseBatch hands new occurrences to a persistence
 * worker and merges changed level minutes into _pendingMonitoredLevelMinutes under
 * _monitoredLevelPendingGate. PersistPendingMonitoredLevelMinutesAsync later takes due minutes out
 * of that map under _monitoredLevelPersistenceGate, writes them and puts back any that were not
 * written. Stopping fences batch admission first, then closes the primary and secondary sessions.
 * Repeated background failures are reported once through interlocked 0/1 latches.
 */
using System.Windows;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.Statistics;
using ValdeNo.Presentation.Models;

namespace ValdeNo.App.Wpf;

/// <summary>
/// Monitoring-runtime wiring of the main window: high-noise record start/stop, runtime event
/// subscriptions, detection fault latch, capture-thread callbacks for the monitored high-noise
/// statistics and the persistence of ordinary-monitoring level minutes.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// 0/1 latch for persistence failures: the first failure sets it to 1 and is shown, later ones
    /// are dropped, and a successful persisted callback writes 0 so a new failure after a success
    /// is shown again.
    /// </summary>
    private int _monitoredHighNoisePersistenceFaultReported;
    /// <summary>
    /// 0/1 latch set by the first tracking failure; while it is 1,
    /// ReportMonitoredHighNoiseTrackingFailure returns without reporting.
    /// </summary>
    private int _monitoredHighNoiseTrackingFaultReported;

    private async void HighNoiseRecordToggleButton_OnClick(object sender, RoutedEventArgs e)
    {
        // _isWaitingForHighNoiseRecordStart stays true through threshold apply and readiness
        // polling, so a second click during that wait does nothing.
        if (_isClosing || _isWaitingForHighNoiseRecordStart || !_viewModel.CanToggleHighNoiseRecord)
        {
            return;
        }

        if (_viewModel.IsHighNoiseRecordOpen)
        {
            // "恢复高噪记录" closes the faulted session and then starts a fresh one; the plain
            // toggle only closes.
            bool recover = _viewModel.IsHighNoiseRecoveryRecommended;
            await StopHighNoiseRecordAsync().ConfigureAwait(true);
            // The start path continues only for a recovery, and only when the stop really left the
            // run state Stopped; a failed or ignored stop in another state ends the click here.
            if (!recover || _isClosing || _viewModel.RunState != MonitoringRunState.Stopped)
            {
                return;
            }
        }

        // Set before the first await, so clicks that arrive while this click is suspended are
        // refused; the finally clears it on every exit, including the early returns.
        _isWaitingForHighNoiseRecordStart = true;
        try
        {
            // A valid unconfirmed draft is confirmed and applied first; the start then waits until
            // the capture configuration carries the confirmed threshold.
            if (!_viewModel.CanStart && _viewModel.CanConfirmThreshold &&
                !await ApplyThresholdDraftAsync().ConfigureAwait(true))
            {
                return;
            }

            // Checks readiness every 100 ms until HighNoiseRecordStartReadinessTimeout; a false
            // result is reported as the device not having applied the current threshold yet.
            if (!await PollUntilAsync(
                    IsReadyToStartHighNoiseRecord,
                    HighNoiseRecordStartReadinessTimeout,
                    TimeSpan.FromMilliseconds(100),
                    _startupLifetime.Token).ConfigureAwait(true))
            {
                ReportControlOperationalFailure("开始高噪记录失败：收音设备尚未应用当前阈值，请稍候重试。");
                return;
            }

            // Reached only after any draft threshold was applied and the capture configuration was
            // found ready.
            await StartHighNoiseRecordAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        finally
        {
            _isWaitingForHighNoiseRecordStart = false;
        }
    }

    private async Task StopHighNoiseRecordAsync()
    {
        if (_composition is not { } composition || _isClosing)
        {
            return;
        }

        // Refused while another control operation runs; this return comes before the try, so
        // CompleteControlOperation in the finally only runs for an operation that actually began.
        if (!_viewModel.TryBeginControlOperation())
        {
            return;
        }

        try
        {
            IAsyncDisposable? batchFence = null;
            if (_audioInputHost is { } audioInputHost)
            {
                // No new batch is admitted while both sessions close; the returned handle is
                // disposed when the try block ends, whether it completes or throws.
                batchFence = await audioInputHost.FenceRuntimeBatchAdmissionAndDrainAsync(_startupLifetime.Token)
                    .ConfigureAwait(true);
            }

            // Without an audio input host, a no-op disposable keeps the same await using shape.
            await using var batchAdmission = (batchFence ?? NoOpAsyncDisposable.Instance).ConfigureAwait(true);

            // Primary and secondary sessions are both asked to close even when one of them fails,
            // so no channel keeps recording behind a failed primary stop.
            MonitoringRuntimeResult? primaryResult = null;
            Exception? primaryFailure = null;
            try
            {
                // CancellationToken.None cannot be cancelled, so cancelling _startupLifetime while
                // the window closes cannot abort the stop halfway.
                primaryResult = await composition.StopAsync(CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                primaryFailure = exception;
            }

            MonitoringChannelFleetOperationResult? secondaryResult = null;
            Exception? secondaryFailure = null;
            try
            {
                secondaryResult = await composition.StopChannelsAsync(CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                secondaryFailure = exception;
            }

            // Terminal persistences from whichever stop succeeded reach the UI before any failure
            // is rethrown, so events closed by one side are not lost when the other side failed.
            if (primaryResult is not null)
            {
                ApplyTerminalEventPersistences(primaryResult);
            }

            if (secondaryResult is not null)
            {
                ApplyFleetTerminalEventPersistences(secondaryResult);
                // Expected count is the number of outcomes, so this reports only when some outcome
                // failed or the fleet result is marked unsuccessful.
                ReportPartialFleetOperation(
                    "关闭副收音通道高噪记录",
                    secondaryResult.Outcomes.Length,
                    secondaryResult,
                    secondaryResult.Outcomes.Count(outcome => outcome.Succeeded));
            }

            // When both stops failed, the primary exception is thrown and the secondary one is
            // dropped; either one lands in the outer catch.
            if (primaryFailure is not null)
            {
                throw primaryFailure;
            }

            if (secondaryFailure is not null)
            {
                throw secondaryFailure;
            }

            // Stopping an already stopped runtime is ignored, which still leaves it closed.
            if (primaryResult!.Status != MonitoringRuntimeOperationStatus.Ignored)
            {
                // Any status other than Applied or Ignored makes EnsureApplied throw into the
                // outer catch.
                EnsureApplied(primaryResult, "关闭高噪记录");
            }

            // The UI follows the runtime's actual state after the stop rather than assuming
            // Stopped.
            _viewModel.ApplyConfirmedRuntimeState(ToPresentationRunState(composition.Runtime.State));
            if (composition.Runtime.State == MonitoringRuntimeState.Stopped)
            {
                // A closed session ends the detection fault; the next start builds a new session.
                SetDetectionConsumptionFaulted(false);
                _audioInputHost?.ResetDetectionFailureAfterStop();
                ClearDetectionOperationalFailure();
            }

            ClearControlOperationalFailure();
        }
        catch (Exception exception)
        {
            // On failure, the view model is brought back in line with the runtime before the
            // failure is shown.
            ReconcileRuntimeStateAfterBatchFailure();
            ReportControlOperationalFailure(DescribeFailure("关闭高噪记录", exception));
        }
        finally
        {
            _viewModel.CompleteControlOperation();
        }
    }

    /// <summary>
    /// The exception message carries the result's status and current state, so a refused request
    /// shows why it was refused.
    /// </summary>
    private static void EnsureApplied(MonitoringRuntimeResult result, string operation)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Status != MonitoringRuntimeOperationStatus.Applied)
        {
            throw new InvalidOperationException(
                $"{operation}未被高噪记录服务接受（{result.Status}，当前状态 {result.State}）。");
        }
    }

    /// <summary>
    /// The published real-PCM configuration of every selected device that has one, in selection
    /// order, keyed by route identity.
    /// </summary>
    private KeyValuePair<string, MonitoringCaptureConfiguration>[] GetAvailableExplicitCaptureConfigurations(
        CaptureEndpointSelectionSet selection)
    {
        // A selected device without a published configuration is skipped, so the array can be
        // shorter than the selection.
        ArgumentNullException.ThrowIfNull(selection);
        var configurations = new List<KeyValuePair<string, MonitoringCaptureConfiguration>>();
        // Reads _captureConfigurationsByRoute under _captureFleetStateGate, the same gate that
        // guards _runtimePrimaryRouteIdentity.
        lock (_captureFleetStateGate)
        {
            foreach (var device in selection.SelectedDevices)
            {
                if (_captureConfigurationsByRoute.TryGetValue(device.EndpointId, out var publication))
                {
                    configurations.Add(new(device.EndpointId, publication.Configuration));
                }
            }
        }

        return configurations.ToArray();
    }

    /// <summary>
    /// Reports nothing only when succeededCount reaches expectedCount and the result itself
    /// succeeded. Example: 3 expected and 2 succeeded gives "2/3" plus the first failed channel's
    /// exception detail. When no outcome failed but fewer than expected succeeded, the detail names
    /// the channels that published no configuration.
    /// </summary>
    private void ReportPartialFleetOperation(
        string operation,
        int expectedCount,
        MonitoringChannelFleetOperationResult result,
        int succeededCount)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (succeededCount >= expectedCount && result.Succeeded)
        {
            return;
        }

        var failure = result.Outcomes.FirstOrDefault(outcome => !outcome.Succeeded);
        var detail = failure?.Failure is { } exception
            ? $"收音通道 {failure.EndpointIdentity}：{DescribeFailureDetail(exception)}"
            : failure is not null
                ? $"收音通道 {failure.EndpointIdentity} 未被接受"
                : "其余收音通道尚未发布可用配置";
        ReportControlOperationalFailure(
            $"{operation}仅部分完成：{succeededCount}/{expectedCount} 个收音通道成功；{detail}。");
    }

    private static MonitoringRunState ToPresentationRunState(MonitoringRuntimeState state)
    {
        // An unknown runtime state throws instead of falling back to a default run state.
        return state switch
        {
            MonitoringRuntimeState.Stopped => MonitoringRunState.Stopped,
            MonitoringRuntimeState.Monitoring => MonitoringRunState.Monitoring,
            MonitoringRuntimeState.Paused => MonitoringRunState.Paused,
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown monitoring runtime state.")
        };
    }

    /// <summary>
    /// While set, a new start is refused and the toggle offers "恢复高噪记录" (close and start a
    /// fresh session).
    /// </summary>
    private void SetDetectionConsumptionFaulted(bool faulted)
    {
        // The field and the view model flag are set together, so the refused start and the
        // recovery toggle text stay in step.
        _isDetectionConsumptionFaulted = faulted;
        _viewModel.SetHighNoiseRecoveryRecommended(faulted);
    }

    private void SubscribeRuntimeEvents(MonitoringProductComposition composition)
    {
        ArgumentNullException.ThrowIfNull(composition);
        // Calling it again while subscribed returns early, so handlers are never attached twice.
        if (_runtimeEventsSubscribed)
        {
            return;
        }

        composition.Runtime.EventPersisted += Runtime_OnEventPersisted;
        composition.Runtime.EventPersistenceFailed += Runtime_OnEventPersistenceFailed;
        composition.Runtime.EventRecordedAuditFailed += Runtime_OnEventRecordedAuditFailed;
        composition.RuntimeChannels.EventPersisted += RuntimeChannels_OnEventPersisted;
        composition.RuntimeChannels.EventPersistenceFailed += RuntimeChannels_OnEventPersistenceFailed;
        composition.RuntimeChannels.EventRecordedAuditFailed += RuntimeChannels_OnEventRecordedAuditFailed;
        // The classification worker is optional; without one, revision events are not subscribed.
        if (composition.EventClassificationWorker is { } classificationWorker)
        {
            classificationWorker.RevisionAppended += EventClassificationWorker_OnRevisionAppended;
        }

        _runtimeEventsSubscribed = true;
    }

    private void UnsubscribeRuntimeEvents()
    {
        // Unsubscribes from the composition held now in _composition and returns early if nothing
        // was subscribed.
        if (!_runtimeEventsSubscribed || _composition is not { } composition)
        {
            return;
        }

        composition.Runtime.EventPersisted -= Runtime_OnEventPersisted;
        composition.Runtime.EventPersistenceFailed -= Runtime_OnEventPersistenceFailed;
        composition.Runtime.EventRecordedAuditFailed -= Runtime_OnEventRecordedAuditFailed;
        composition.RuntimeChannels.EventPersisted -= RuntimeChannels_OnEventPersisted;
        composition.RuntimeChannels.EventPersistenceFailed -= RuntimeChannels_OnEventPersistenceFailed;
        composition.RuntimeChannels.EventRecordedAuditFailed -= RuntimeChannels_OnEventRecordedAuditFailed;
        if (composition.EventClassificationWorker is { } classificationWorker)
        {
            classificationWorker.RevisionAppended -= EventClassificationWorker_OnRevisionAppended;
        }

        _runtimeEventsSubscribed = false;
    }

    private void RuntimeChannels_OnEventPersisted(
        object? sender,
        MonitoringChannelEventPersistedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Channel events are unwrapped and routed through the primary handler, so both kinds reach
        // the UI the same way.
        Runtime_OnEventPersisted(sender, e.EventArgs);
    }

    private void Runtime_OnEventRecordedAuditFailed(
        object? sender,
        MonitoringEventRecordedAuditFailedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // The event and its evidence are committed; only its audit entry is missing, so the event
        // is still shown.
        QueueUiAction(() =>
        {
            // The event is applied to the UI first, then the missing audit entry is reported.
            ApplyTerminalEventPersistenceToUi(e.Result);
            _viewModel.ReportOperationalFailure(
                DescribeFailure($"事件 {e.Result.PersistedEvent.Id.Value:N} 的记录审计", e.Exception) +
                "。事件与证据已保存，但审计记录未写入。");
        });
    }

    private void ReportDeviceWatchFailure(string routeIdentity, Exception exception)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        ArgumentNullException.ThrowIfNull(exception);
        if (_isClosing)
        {
            return;
        }

        // The exception is projected to a user-facing message before it is queued onto the UI.
        var presented = CaptureInputFailurePresentation.ProjectDeviceWatchFailure(exception);
        QueueUiAction(() => ReportMicrophoneOperationalFailure(
            $"收音设备 {routeIdentity}：{presented.Message}；将自动重试同一设备。"));
    }

    /// <summary>
    /// Runs on capture threads for every batch admitted to the runtime: new high-noise episodes are
    /// queued for the statistics store and the primary route's level windows are added to the
    /// ordinary-monitoring minutes. Returns the batch correlated with its high-noise occurrence.
    /// </summary>
    private AudioAnalysisBatch ObserveMonitoredHighNoiseBatch(
        string routeIdentity,
        MonitoringCaptureConfiguration configuration,
        AudioAnalysisBatch batch)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(batch);
        // While closing or without a tracker, the batch goes back with no occurrence correlation
        // and no level minutes are counted.
        if (_isClosing || _monitoredHighNoiseEpisodeTracker is not { } tracker)
        {
            return batch;
        }

        var tracking = tracker.ProcessWithCorrelation(routeIdentity, configuration.Rules, batch);
        // A record copy carries the correlation id; the incoming batch itself is left unchanged
        // and is the one fed to the level accumulator.
        var correlatedBatch = batch with { MonitoredHighNoiseOccurrenceId = tracking.RecordingCorrelationOccurrenceId };
        foreach (var occurrence in tracking.NewOccurrences)
        {
            // A null worker also fails this check (null != true), so an occurrence without a retry
            // buffer is reported and its sound type is not remembered.
            if (_monitoredHighNoisePersistenceWorker?.TryEnqueue(occurrence) != true)
            {
                QueueUiAction(ReportHighNoiseCountRetryBufferUnavailable);
                continue;
            }

            RememberOccurrenceSoundType(occurrence.OccurrenceId);
        }

        string? primaryRouteIdentity;
        lock (_captureFleetStateGate)
        {
            // Read under _captureFleetStateGate, the same gate used when reading the published
            // configurations.
            primaryRouteIdentity = _runtimePrimaryRouteIdentity;
        }

        // Without a primary route or an accumulator, level minutes are skipped but the correlated
        // batch is still returned.
        if (primaryRouteIdentity is null || _monitoredLevelMinuteAccumulator is not { } accumulator)
        {
            return correlatedBatch;
        }

        var changedMinutes = accumulator.Observe(
            routeIdentity,
            primaryRouteIdentity,
            configuration.Rules,
            batch);
        // Changed minutes merge into the pending map by revision, so a newer snapshot already
        // waiting is never replaced by an older one.
        lock (_monitoredLevelPendingGate)
        {
            foreach (var minute in changedMinutes)
            {
                AddPendingMonitoredLevelMinuteLocked(minute);
            }
        }

        return correlatedBatch;
    }

    private void EndMonitoredHighNoiseRoute(string routeIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        // With no tracker, nothing happens.
        _monitoredHighNoiseEpisodeTracker?.EndRoute(routeIdentity);
    }

    private void ReportMonitoredHighNoiseTrackingFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Tracking runs per batch, so a lasting fault is shown once rather than every batch.
        if (Interlocked.Exchange(ref _monitoredHighNoiseTrackingFaultReported, 1) != 0)
        {
            return;
        }

        QueueUiAction(() => _viewModel.ReportOperationalFailure(
            DescribeFailure("高噪次数统计", exception) + "。实时仪表和高噪记录不受影响。"));
    }

    private void OnMonitoredHighNoiseOccurrencePersisted(
        MonitoredHighNoiseOccurrenceRecord occurrence,
        bool inserted)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        // Any successful write resets the failure latch, whether or not a record was newly
        // inserted.
        Volatile.Write(ref _monitoredHighNoisePersistenceFaultReported, 0);
        // When the record was not newly inserted, the summary is not marked dirty and no refresh
        // is queued.
        if (!inserted)
        {
            return;
        }

        MarkTodaySummaryDirty();
        QueueUiAction(() => _ = RefreshStatisticsAsync());
    }

    private void OnMonitoredHighNoiseOccurrencePersistenceFailed(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The worker keeps the record and retries, so only the first failure of a run is shown.
        if (Interlocked.Exchange(ref _monitoredHighNoisePersistenceFaultReported, 1) != 0)
        {
            return;
        }

        QueueUiAction(() => _viewModel.ReportOperationalFailure(
            DescribeFailure("保存高噪次数统计", exception) + "。记录会保留并自动重试。"));
    }

    private void RefreshLiveMonitoringDisplayDemand()
    {
        var fleet = _audioInputHost;
        if (fleet is null)
        {
            return;
        }

        // The live meter is computed only while the window can be seen.
        bool requested = !_isClosing &&
                         !_isHiddenToTray &&
                         IsVisible &&
                         WindowState != WindowState.Minimized;
        // A fleet that is already disposed is ignored.
        try
        {
            fleet.SetLiveMonitoringDisplayRequested(requested);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Writes changed ordinary-monitoring level minutes to the statistics store. Completed minutes
    /// are written unless includeCurrentMinute also asks for the partial current one; force
    /// refreshes the shown statistics after a write; with requireRetentionCleanupSuccess a failure
    /// is thrown to the caller and a running write is waited for, otherwise the pass is skipped
    /// while another runs and a failure is reported once and retried on a later pass.
    /// </summary>
    private async Task PersistPendingMonitoredLevelMinutesAsync(
        bool force,
        bool includeCurrentMinute = false,
        CancellationToken cancellationToken = default,
        bool requireRetentionCleanupSuccess = false)
    {
        // Fields are copied into locals once, so the whole pass works with the same accumulator
        // and repository.
        var accumulator = _monitoredLevelMinuteAccumulator;
        var repository = _monitoredLevelStatisticsRepository;
        if (accumulator is null || repository is null ||
            _composition is not { IsInitialized: true } composition)
        {
            return;
        }

        if (requireRetentionCleanupSuccess)
        {
            // In strict mode the pass waits for a running write; otherwise WaitAsync(0) returns
            // false at once when the gate is held, and the pass is skipped.
            await _monitoredLevelPersistenceGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        }
        else if (!await _monitoredLevelPersistenceGate.WaitAsync(0, cancellationToken).ConfigureAwait(true))
        {
            return;
        }

        var written = 0;
        MonitoredLevelMinuteAggregateSnapshot[] due = [];
        try
        {
            var nowUtc = composition.Clock.UtcNow.ToUniversalTime();
            // Floors the current time to its minute. Example: 10:07:42.5 UTC gives 10:07:00, so
            // only minutes that started before 10:07:00 are due unless includeCurrentMinute is
            // set.
            var currentMinuteStartUtc = new DateTimeOffset(
                nowUtc.Ticks - (nowUtc.Ticks % TimeSpan.TicksPerMinute),
                TimeSpan.Zero);
            lock (_monitoredLevelPendingGate)
            {
                // Due minutes are taken out of the map before writing, so a batch arriving
                // meanwhile can add a newer revision of the same minute without it being removed
                // afterwards.
                due = _pendingMonitoredLevelMinutes.Values
                    .Where(minute => includeCurrentMinute || minute.MinuteStartUtc < currentMinuteStartUtc)
                    .OrderBy(minute => minute.MinuteStartUtc)
                    .ToArray();
                foreach (var minute in due)
                {
                    _pendingMonitoredLevelMinutes.Remove(minute.MinuteStartUtc);
                }
            }

            foreach (var minute in due)
            {
                // Minutes are written oldest first; written counts only completed upserts, so
                // Skip(written) later requeues just the unwritten ones.
                await repository.UpsertMonitoredLevelMinuteAggregateAsync(minute, cancellationToken)
                    .ConfigureAwait(true);
                accumulator.AcknowledgePersisted(minute);
                written++;
            }

            // A full pass without failure resets the latch, so a later failure is reported again.
            Volatile.Write(ref _monitoredLevelPersistenceFaultReported, 0);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancelled pass keeps the unwritten minutes and returns quietly without reporting.
            RequeueMonitoredLevelMinutes(due.Skip(written));
            return;
        }
        catch (Exception exception) when (!requireRetentionCleanupSuccess)
        {
            RequeueMonitoredLevelMinutes(due.Skip(written));
            // Only the first failure since the last full pass is shown, and none while closing.
            if (Interlocked.Exchange(ref _monitoredLevelPersistenceFaultReported, 1) == 0 && !_isClosing)
            {
                _viewModel.ReportOperationalFailure(
                    DescribeFailure("保存普通监测统计", exception) + "。稍后会自动重试。");
            }

            return;
        }
        catch
        {
            // In strict mode the unwritten minutes are still requeued before the exception reaches
            // the caller.
            RequeueMonitoredLevelMinutes(due.Skip(written));
            throw;
        }
        finally
        {
            // Released on every path, including early returns and rethrows.
            _monitoredLevelPersistenceGate.Release();
        }

        // Runs after the gate is released, so a refresh never holds up the next persistence pass.
        if (force && written > 0 && !_isClosing)
        {
            await RefreshStatisticsAsync().ConfigureAwait(true);
        }
    }

    private void RequeueMonitoredLevelMinutes(IEnumerable<MonitoredLevelMinuteAggregateSnapshot> minutes)
    {
        // Requeued minutes go through the same revision check, so an older unwritten snapshot
        // cannot replace a newer one added during the write.
        lock (_monitoredLevelPendingGate)
        {
            foreach (var minute in minutes)
            {
                AddPendingMonitoredLevelMinuteLocked(minute);
            }
        }
    }

    /// <summary>
    /// Keeps the newest revision of each minute; an older snapshot never replaces a newer one.
    /// </summary>
    private void AddPendingMonitoredLevelMinuteLocked(MonitoredLevelMinuteAggregateSnapshot minute)
    {
        // Example: with revision 5 pending, a requeued revision 4 is dropped and an incoming
        // revision 6 replaces it; an equal revision keeps the existing entry.
        if (!_pendingMonitoredLevelMinutes.TryGetValue(minute.MinuteStartUtc, out var pending) ||
            pending.Revision < minute.Revision)
        {
            _pendingMonitoredLevelMinutes[minute.MinuteStartUtc] = minute;
        }
    }
}
