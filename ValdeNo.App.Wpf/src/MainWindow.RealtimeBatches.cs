/*
 * Carries live audio capture output from a fleet of per-route input hosts into the window's view
 * model on the WPF dispatcher. Snapshots from the primary route are applied only while the fleet
 * confirms the route and selection generation are still current. Each applied snapshot can also
 * start a delayed, heartbeat-counted promotion of a healthy live route into the capture selection.
 * Analysis batches run through the aggregate runtime for the primary route and through a
 * per-channel runtime for any other route. Their results are coalesced under a lock so one
 * dispatcher pass applies only the newest result while terminal persistences accumulate.
 * Persistence failures pass through epoch tickets so failures from a session or channel that has
 * since changed are not shown, and each failure kind clears only the message whose token it owns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using Microsoft.Win32;
using ValdeNo.Adapters.Wasapi;
using ValdeNo.Application.Events;
using ValdeNo.Application.Diagnostics;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.Monitoring;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Devices;
using ValdeNo.Presentation.Models;

namespace ValdeNo.App.Wpf;

/// <summary>
/// Ordinal WPF coordinator for the single observational Windows shell.
/// Product truth remains in Application and Presentation; this file owns only
/// window-scoped lifetime, native owner coordination and strict UI event pumping.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Measurements come from the capture snapshot, but run state, threshold, recording flag and
    /// elapsed time are taken from the view model, so a capture snapshot never overrides what the
    /// window already holds for those fields; the same merged snapshot is then given to device
    /// setup.
    /// </summary>
    private void ApplyLiveSnapshot(MonitoringSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Once closing starts, late snapshots are dropped instead of touching a view model that is
        // being torn down.
        if (_isClosing)
        {
            return;
        }

        var displaySnapshot = snapshot with
        {
            RunState = _viewModel.RunState,
            ThresholdDba = _viewModel.ThresholdDba,
            IsRecording = _viewModel.IsRuntimeRecordingActive,
            RecordingElapsed = _viewModel.RecordingElapsed
        };
        _viewModel.ApplySnapshot(displaySnapshot);
        // The calibration reference is refreshed only after a capture configuration has been seen,
        // and is looked up by that configuration's device.
        if (_latestCaptureConfiguration is { } configuration)
        {
            _viewModel.CalibrationSettings.ApplyReferenceObservation(
                _referenceCalibrationObservations.GetSnapshot(configuration.Device));
        }

        // The field is read once into a local, so the clock used below belongs to the same
        // composition instance that was null-checked.
        if (_composition is var composition && composition is not null)
        {
            _viewModel.DeviceSetup.ObserveLiveSnapshot(displaySnapshot, composition.Clock.MonotonicNow.Elapsed);
        }
    }

    /// <summary>
    /// May be called from a capture thread. It re-posts itself with the same arguments to the UI
    /// thread. There it drops any snapshot whose route and generation the fleet no longer reports
    /// as the current live projection; for example, a snapshot from generation 3 that arrives after
    /// the selection moved to 4 is ignored. An accepted snapshot is applied and then counts toward
    /// a possible promotion.
    /// </summary>
    private void ApplyPrimaryLiveSnapshot(
        string routeIdentity,
        long selectionGeneration,
        MonitoringSnapshot snapshot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!Dispatcher.CheckAccess())
        {
            QueueUiAction(() => ApplyPrimaryLiveSnapshot(
                routeIdentity,
                selectionGeneration,
                snapshot));
            return;
        }

        // Comparing with true also returns when no fleet exists, because the null-conditional call
        // then yields null.
        if (_audioInputHost?.IsCurrentLiveProjection(routeIdentity, selectionGeneration) != true)
        {
            return;
        }

        ApplyLiveSnapshot(snapshot);
        // Fire-and-forget is acceptable here because the promotion method catches and reports its
        // own exceptions.
        _ = PromoteHealthyLiveProjectionIfSafeAsync(routeIdentity, selectionGeneration);
    }

    /// <summary>
    /// Debounces automatic adoption of a healthy live route. Every accepted snapshot for a route
    /// and generation bumps a shared heartbeat. The first caller that finds no promotion pending
    /// becomes the owner, waits HealthyCapturePrimaryPromotionDelay, and then requires at least 5
    /// further heartbeats plus an unchanged fleet, route and generation. Example: the owner starts
    /// at heartbeat 1 and only 4 snapshots arrive during the delay, so the counter is 5, 5 - 1 = 4
    /// &lt; 5, and the attempt is abandoned; the next snapshot may start a new one.
    /// </summary>
    private async Task PromoteHealthyLiveProjectionIfSafeAsync(
        string routeIdentity,
        long selectionGeneration)
    {
        // Declared outside the try so the ObjectDisposedException filter can tell whether the
        // disposed fleet is one that has since been replaced.
        RealtimeAudioInputHostFleet? observedFleet = null;
        // Only the caller that set the pending flag may clear it in finally; callers that stop at
        // the pending check must leave the owner's flag alone.
        var ownsPromotionOperation = false;
        try
        {
            RealtimeAudioInputHostFleet fleet;
            CaptureEndpointSelectionSet promotedSelection;
            // Promotion is considered only when the window is Ready, no sound response stop is
            // offered, device setup allows changes, and the fleet offers a promotion whose primary
            // endpoint is this exact route.
            if (
                _isClosing ||
                _viewModel.RunState != MonitoringRunState.Ready ||
                _viewModel.SoundResponse?.ShouldOfferResponseStop == true ||
                _viewModel.DeviceSetup.CanChangeSelection != true ||
                _audioInputHost is not { } liveFleet ||
                !liveFleet.TryCreateHealthyLiveProjectionPromotion(
                    out var liveSelection) ||
                liveSelection is null ||
                !string.Equals(
                    liveSelection.PrimaryEndpointIdentity,
                    routeIdentity,
                    StringComparison.Ordinal))
            {
                return;
            }

            fleet = liveFleet;
            promotedSelection = liveSelection;
            observedFleet = fleet;
            // A different route or generation restarts the heartbeat count at 0, so snapshots from
            // an earlier selection never count toward this one.
            if (!string.Equals(
                    _healthyCapturePromotionRouteIdentity,
                    routeIdentity,
                    StringComparison.Ordinal) ||
                _healthyCapturePromotionSelectionGeneration !=
                selectionGeneration)
            {
                _healthyCapturePromotionRouteIdentity = routeIdentity;
                _healthyCapturePromotionSelectionGeneration = selectionGeneration;
                _healthyCapturePromotionHeartbeat = 0;
            }

            // checked makes an overflow throw; the general catch below then reports it instead of
            // letting the counter wrap.
            var startingHeartbeat = checked(++_healthyCapturePromotionHeartbeat);
            // While another owner is waiting, this call only contributes its heartbeat.
            if (_isHealthyCapturePrimaryPromotionPending)
            {
                return;
            }

            _isHealthyCapturePrimaryPromotionPending = true;
            ownsPromotionOperation = true;
            // Cancelled through the startup lifetime; ConfigureAwait(true) resumes on the UI
            // thread, which the field reads and writes below depend on.
            await Task.Delay(
                HealthyCapturePrimaryPromotionDelay,
                _startupLifetime.Token).ConfigureAwait(true);
            // Every precondition is checked again because any of them may have changed during the
            // delay. The unchecked difference counts the heartbeats that arrived since this owner
            // started.
            if (
                _isClosing ||
                _viewModel.RunState != MonitoringRunState.Ready ||
                _viewModel.SoundResponse?.ShouldOfferResponseStop == true ||
                !ReferenceEquals(fleet, _audioInputHost) ||
                !string.Equals(
                    _healthyCapturePromotionRouteIdentity,
                    routeIdentity,
                    StringComparison.Ordinal) ||
                _healthyCapturePromotionSelectionGeneration !=
                selectionGeneration ||
                unchecked(
                    _healthyCapturePromotionHeartbeat - startingHeartbeat) < 5 ||
                !fleet.TryCreateHealthyLiveProjectionPromotion(out var currentSelection) ||
                currentSelection is null ||
                !currentSelection.TargetsSameConfigurationAs(promotedSelection))
            {
                return;
            }

            // The freshly created selection is applied, not the one captured before the delay; the
            // check above only confirmed that both target the same configuration.
            await ApplyCaptureEndpointSelectionAsync(currentSelection).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
            when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException)
            when (_isClosing || !ReferenceEquals(observedFleet, _audioInputHost))
        {
        }
        catch (Exception exception)
        {
            if (!_isClosing)
            {
                _viewModel.ReportOperationalFailure(
                    "自动采用可用收音设备失败：" +
                    DescribeFailureDetail(exception));
            }
        }
        finally
        {
            if (ownsPromotionOperation)
            {
                _isHealthyCapturePrimaryPromotionPending = false;
            }
        }
    }

    /// <summary>
    /// Does nothing if a fleet already exists. The requested selection is validated first. The
    /// primary route is recorded and routing unsuspended under the fleet gate before construction,
    /// so the first batches already have a primary route to compare against.
    /// </summary>
    private void StartAudioInputHost(MonitoringProductComposition composition)
    {
        ArgumentNullException.ThrowIfNull(composition);
        if (_audioInputHost is not null)
        {
            return;
        }

        var selection = _viewModel.DeviceSetup.RequestedSelectionSet;
        EnsureSingleCaptureEndpointSelection(selection);
        lock (_captureFleetStateGate)
        {
            _runtimePrimaryRouteIdentity =
                GetPrimaryRouteIdentity(selection);
            _runtimeRoutingSuspended = false;
        }

        // Each lane host gets callbacks tagged with its own route identity. The capture
        // configuration factory reads the current threshold with Volatile.Read whenever a
        // configuration is created, so threshold changes reach new configurations without locking.
        var audioInputHost = new RealtimeAudioInputHostFleet(
            selection,
            createLaneHost: (
                routeIdentity,
                route,
                applySnapshot,
                applyConfiguration,
                reportFailure) => new RealtimeAudioInputHost(
                composition.AudioInputFactory,
                composition.AudioDeviceCatalog,
                composition.Clock,
                route,
                Dispatcher,
                applySnapshot,
                device => composition.CreateCaptureConfiguration(
                    device,
                    Volatile.Read(ref _captureThresholdDba)),
                applyConfiguration,
                (configuration, batch, cancellationToken) =>
                    ProcessRealtimeBatchAsync(
                        routeIdentity,
                        configuration,
                        batch,
                        cancellationToken),
                exception => ReportBatchConsumptionFailure(
                    routeIdentity,
                    exception),
                exception => ReportDeviceWatchFailure(
                    routeIdentity,
                    exception),
                new WindowsSystemPowerTransitionSource(composition.Clock),
                RememberedSoundTypeLimit,
                composition.RuntimePerformance,
                composition.GetOrCreateLiveClassificationWorker(
                    routeIdentity),
                onSoundResponseInputBoundary: (boundary, cancellationToken) =>
                    HandleSoundResponseInputBoundaryAsync(
                        routeIdentity,
                        boundary,
                        cancellationToken),
                observeMonitoredHighNoiseBatch: (configuration, batch) =>
                    ObserveMonitoredHighNoiseBatch(
                        routeIdentity,
                        configuration,
                        batch),
                endMonitoredHighNoiseRoute: () =>
                    EndMonitoredHighNoiseRoute(routeIdentity),
                reportMonitoredHighNoiseTrackingFailure:
                    ReportMonitoredHighNoiseTrackingFailure),
            applyPrimaryLiveSnapshot: ApplyPrimaryLiveSnapshot,
            applyLaneCaptureConfiguration: ApplyLaneCaptureConfiguration,
            applyPrimaryCaptureConfiguration: ApplyPrimaryCaptureConfiguration,
            applyCaptureLaneSnapshot: ApplyCaptureLaneSnapshot,
            reportCaptureLaneFailure: ReportCaptureLaneFailure,
            clearPrimaryProjectionForPromotion: ClearPrimaryCaptureProjection);
        // The field is assigned before Start, so snapshot callbacks raised once the fleet runs
        // find it through _audioInputHost.
        _audioInputHost = audioInputHost;
        RefreshLiveMonitoringDisplayDemand();
        audioInputHost.Start();
        StartCaptureDeviceInventoryWatcher(composition);
    }

    /// <summary>
    /// A selection that follows the system default maps to one fixed route identity; any other
    /// selection uses its primary endpoint identity. ProcessRealtimeBatchAsync compares this value
    /// ordinally with each batch's route.
    /// </summary>
    private static string GetPrimaryRouteIdentity(
        CaptureEndpointSelectionSet selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        return selection.FollowsSystemDefault
            ? "windows-default-capture"
            : selection.PrimaryEndpointIdentity;
    }

    /// <summary>
    /// Runs off the UI thread. A batch is dropped when routing is suspended or no primary route is
    /// set. The primary route goes to the aggregate runtime, and any other route goes to the
    /// per-channel runtime under its own identity. Either way the result is handed to the UI queue.
    /// </summary>
    private async ValueTask ProcessRealtimeBatchAsync(
        string routeIdentity,
        MonitoringCaptureConfiguration configuration,
        AudioAnalysisBatch batch,
        CancellationToken cancellationToken)
    {
        if (_composition is not { } composition || _isClosing)
        {
            return;
        }

        // The calibration observation is recorded before the routing checks, so calibration still
        // sees batches while routing is suspended.
        _referenceCalibrationObservations.Observe(configuration.Device, batch);
        var useAggregateRuntime = false;
        // Only the decision is made under the gate; the await happens outside it, because a lock
        // cannot be held across an await.
        lock (_captureFleetStateGate)
        {
            if (_runtimeRoutingSuspended || _runtimePrimaryRouteIdentity is null)
            {
                return;
            }

            useAggregateRuntime = string.Equals(
                _runtimePrimaryRouteIdentity,
                routeIdentity,
                StringComparison.Ordinal);
        }

        var runtimeResult = useAggregateRuntime
            ? await composition.ProcessAsync(
                configuration,
                batch,
                cancellationToken).ConfigureAwait(false)
            : await composition.ProcessChannelAsync(
                routeIdentity,
                configuration,
                batch,
                cancellationToken).ConfigureAwait(false);
        await ApplyRuntimeBatchResultAsync(
            composition,
            runtimeResult,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only enqueues the result, so the caller's await completes without waiting for the UI to
    /// apply it.
    /// </summary>
    private Task ApplyRuntimeBatchResultAsync(
        MonitoringProductComposition composition,
        MonitoringRuntimeResult result,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(composition);
        ArgumentNullException.ThrowIfNull(result);
        QueueLatestRuntimeBatchResult(composition, result);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Coalesces results for the UI. If R1, R2 and R3 arrive before the dispatcher runs, only R3's
    /// recording state is applied, but the terminal persistences of all three stay in the list.
    /// Only the caller that flips the scheduled flag posts a dispatch.
    /// </summary>
    private void QueueLatestRuntimeBatchResult(
        MonitoringProductComposition composition,
        MonitoringRuntimeResult result)
    {
        ArgumentNullException.ThrowIfNull(composition);
        ArgumentNullException.ThrowIfNull(result);
        if (_isClosing || Dispatcher.HasShutdownStarted ||
            Dispatcher.HasShutdownFinished)
        {
            return;
        }

        var schedule = false;
        lock (_runtimeBatchApplyGate)
        {
            _runtimeBatchApplyComposition = composition;
            _latestPendingRuntimeBatchResult = result;
            // IsDefaultOrEmpty also covers a default ImmutableArray, which could not be enumerated
            // by AddRange.
            if (!result.TerminalEventPersistences.IsDefaultOrEmpty)
            {
                _pendingRuntimeTerminalPersistences ??= [];
                _pendingRuntimeTerminalPersistences.AddRange(
                    result.TerminalEventPersistences);
            }

            schedule = !_runtimeBatchApplyScheduled;
            _runtimeBatchApplyScheduled = true;
        }

        if (!schedule)
        {
            return;
        }

        try
        {
            // If posting fails during shutdown, all pending state is cleared so no stale result or
            // persistence stays behind.
            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.DataBind,
                new Action(DispatchLatestRuntimeBatchResult));
        }
        catch (InvalidOperationException)
            when (Dispatcher.HasShutdownStarted ||
                  Dispatcher.HasShutdownFinished)
        {
            lock (_runtimeBatchApplyGate)
            {
                _runtimeBatchApplyScheduled = false;
                _runtimeBatchApplyComposition = null;
                _latestPendingRuntimeBatchResult = null;
                _pendingRuntimeTerminalPersistences = null;
            }
        }
    }

    /// <summary>
    /// Takes the pending state under the lock and applies it outside the lock, so producers are not
    /// blocked while the UI updates.
    /// </summary>
    private void DispatchLatestRuntimeBatchResult()
    {
        MonitoringProductComposition? composition;
        MonitoringRuntimeResult? result;
        List<EventPersistenceResult>? terminalPersistences;
        lock (_runtimeBatchApplyGate)
        {
            composition = _runtimeBatchApplyComposition;
            result = _latestPendingRuntimeBatchResult;
            terminalPersistences = _pendingRuntimeTerminalPersistences;
            _runtimeBatchApplyComposition = null;
            _latestPendingRuntimeBatchResult = null;
            _pendingRuntimeTerminalPersistences = null;
        }

        if (!_isClosing && composition is not null && result is not null)
        {
            _viewModel.ApplyConfirmedRuntimeRecordingState(
                result.IsEventRecording,
                CalculateRecordingElapsed(composition, result));
            if (terminalPersistences is { Count: > 0 })
            {
                // Each terminal event is shown without its own acknowledgement; the outbox is then
                // acknowledged once for all their ids.
                foreach (var terminal in terminalPersistences)
                {
                    // acknowledgeOutbox is false here because the outbox acknowledgement below
                    // records these events as a batch.
                    ApplyTerminalEventPersistenceToUi(terminal, acknowledgeOutbox: false);
                }

                BeginAcknowledgeLoadedEventOutbox(
                    terminalPersistences.Select(terminal =>
                        terminal.PersistedEvent.Id));
            }
        }

        // The check for a newer result and the clearing of the scheduled flag share one lock. A
        // result queued at the same time is therefore either picked up by the re-post below or
        // schedules its own dispatch, and none is stranded.
        bool hasMore;
        lock (_runtimeBatchApplyGate)
        {
            hasMore = !_isClosing &&
                      _latestPendingRuntimeBatchResult is not null &&
                      !Dispatcher.HasShutdownStarted &&
                      !Dispatcher.HasShutdownFinished;
            if (!hasMore)
            {
                _runtimeBatchApplyScheduled = false;
            }
        }

        if (!hasMore)
        {
            return;
        }

        try
        {
            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.DataBind,
                new Action(DispatchLatestRuntimeBatchResult));
        }
        catch (InvalidOperationException)
            when (Dispatcher.HasShutdownStarted ||
                  Dispatcher.HasShutdownFinished)
        {
            lock (_runtimeBatchApplyGate)
            {
                _runtimeBatchApplyScheduled = false;
                _runtimeBatchApplyComposition = null;
                _latestPendingRuntimeBatchResult = null;
                _pendingRuntimeTerminalPersistences = null;
            }
        }
    }

    /// <summary>
    /// Handles a failure of the aggregate detection batch. It marshals to the UI thread, reconciles
    /// runtime state, and marks detection consumption faulted with a flag that is true when the run
    /// state is not Ready. It then reports the message under the detection token.
    /// </summary>
    private void ReportBatchConsumptionFailure(
        Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (_isClosing)
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            QueueUiAction(() => ReportBatchConsumptionFailure(exception));
            return;
        }

        ReconcileRuntimeStateAfterBatchFailure();
        SetDetectionConsumptionFaulted(_viewModel.RunState != MonitoringRunState.Ready);
        ReportDetectionOperationalFailure(
            DescribeFailure("事件检测批处理", exception) +
            "。已停止继续事件检测；实时仪表仍会显示。点击“恢复高噪记录”可安全建立新会话。");
    }

    /// <summary>
    /// The returned token is kept so the detection failure message can later be cleared without
    /// touching messages from other sources.
    /// </summary>
    private void ReportDetectionOperationalFailure(string message)
    {
        _detectionOperationalFailureToken =
            _viewModel.ReportOperationalFailure(message);
    }

    private void ReportControlOperationalFailure(string message)
    {
        _controlOperationalFailureToken =
            _viewModel.ReportOperationalFailure(message);
    }

    private void ClearDetectionOperationalFailure()
    {
        ClearOwnedOperationalFailure(ref _detectionOperationalFailureToken);
    }

    private void ClearControlOperationalFailure()
    {
        ClearOwnedOperationalFailure(ref _controlOperationalFailureToken);
    }

    /// <summary>
    /// The token is cleared before the view model call, so a repeated clear does nothing.
    /// </summary>
    private void ClearOwnedOperationalFailure(ref long? ownedToken)
    {
        var token = ownedToken;
        ownedToken = null;
        if (token is { } currentToken)
        {
            _viewModel.ClearOperationalFailure(currentToken);
        }
    }

    /// <summary>
    /// Route-scoped failure: unlike the aggregate overload, it neither reconciles runtime state nor
    /// marks consumption faulted; it only reports a message naming the route.
    /// </summary>
    private void ReportBatchConsumptionFailure(
        string routeIdentity,
        Exception exception)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        ArgumentNullException.ThrowIfNull(exception);
        if (_isClosing)
        {
            return;
        }

        if (ShouldQueueRouteBatchConsumptionFailure(Dispatcher))
        {
            QueueUiAction(() => ReportBatchConsumptionFailure(
                routeIdentity,
                exception));
            return;
        }

        ReportDetectionOperationalFailure(
            $"收音通道 {routeIdentity} 的事件检测批处理失败：" +
            $"{DescribeFailureDetail(exception)}。" +
            "仅当前设备的检测已暂停；重新选择该设备时会建立新通道。");
    }

    /// <summary>
    /// True whenever the caller is not on the dispatcher's thread.
    /// </summary>
    internal static bool ShouldQueueRouteBatchConsumptionFailure(
        Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        return !dispatcher.CheckAccess();
    }

    /// <summary>
    /// Asks the reconciler for a confirmed state based on the runtime's state and whether it still
    /// has a session. The state is applied only when the reconciler both asks for it and supplies
    /// one, and the fleet's detection failure latch is reset only when the reconciler requests
    /// that.
    /// </summary>
    private void ReconcileRuntimeStateAfterBatchFailure()
    {
        var composition = _composition;
        if (composition is null || _isClosing)
        {
            return;
        }

        var reconciliation = MonitoringRuntimeFailureReconciler.Resolve(
            ToPresentationRunState(composition.Runtime.State),
            composition.Runtime.CurrentSession is not null);
        if (!reconciliation.ShouldApplyConfirmedState ||
            reconciliation.ConfirmedRunState is not { } confirmedState)
        {
            return;
        }

        _viewModel.ApplyConfirmedRuntimeState(confirmedState);

        if (reconciliation.ShouldResetDetectionFailureLatch)
        {
            _audioInputHost?.ResetDetectionFailureAfterStop();
        }
    }

    /// <summary>
    /// The ticket records the session and endpoint when the event is raised. It is checked once
    /// before the fleet latches the failure for that endpoint, and again on the UI thread, because
    /// the channel's session may change before the dispatcher runs the message.
    /// </summary>
    private void RuntimeChannels_OnEventPersistenceFailed(
        object? sender,
        MonitoringChannelEventPersistenceFailedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var ticket = _detectionFailurePresentationEpoch.Capture(
            e.EventArgs.SessionId,
            e.EndpointIdentity);
        if (!IsCurrentChannelDetectionFailure(ticket))
        {
            return;
        }

        _audioInputHost?.LatchDetectionFailure(
            e.EndpointIdentity,
            e.EventArgs.Exception);
        QueueUiAction(() =>
        {
            if (!IsCurrentChannelDetectionFailure(ticket))
            {
                return;
            }

            var description = DescribeFailure(
                $"收音通道 {e.EndpointIdentity} 的事件 {e.EventArgs.EventId.Value:N} 证据写入",
                e.EventArgs.Exception);
            ReportDetectionOperationalFailure(
                $"{description}。仅该收音通道已停止继续事件检测；" +
                "其他设备继续运行。重新选择该设备时会自动建立新通道。");
        });
    }

    /// <summary>
    /// Channel audit failures reuse the single-runtime handler with the inner arguments.
    /// </summary>
    private void RuntimeChannels_OnEventRecordedAuditFailed(
        object? sender,
        MonitoringChannelEventRecordedAuditFailedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        Runtime_OnEventRecordedAuditFailed(sender, e.EventArgs);
    }

    /// <summary>
    /// Persisted events raised here are acknowledged one by one, unlike the batched acknowledgement
    /// in the dispatch path.
    /// </summary>
    private void Runtime_OnEventPersisted(
        object? sender,
        MonitoringEventPersistedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        QueueUiAction(() => ApplyTerminalEventPersistenceToUi(
            e.Result,
            acknowledgeOutbox: true));
    }

    /// <summary>
    /// Same two-step ticket check as the channel handler, but with no endpoint; the fleet-wide
    /// latch is set right away on the raising thread, while the fault flag and message wait for the
    /// UI thread.
    /// </summary>
    private void Runtime_OnEventPersistenceFailed(
        object? sender,
        MonitoringEventPersistenceFailedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var ticket = _detectionFailurePresentationEpoch.Capture(
            e.SessionId,
            endpointIdentity: null);
        if (!IsCurrentPrimaryDetectionFailure(ticket))
        {
            return;
        }

        _audioInputHost?.LatchDetectionFailure(e.Exception);
        QueueUiAction(() =>
        {
            if (!IsCurrentPrimaryDetectionFailure(ticket))
            {
                return;
            }

            SetDetectionConsumptionFaulted(_viewModel.RunState != MonitoringRunState.Ready);
            var description = DescribeFailure(
                $"事件 {e.EventId.Value:N} 的证据写入",
                e.Exception);
            ReportDetectionOperationalFailure(
                description + "。已停止继续事件检测；实时仪表仍会显示。点击“恢复高噪记录”可安全建立新会话。");
        });
    }

    /// <summary>
    /// Current only while the ticket matches the aggregate runtime's present session id.
    /// </summary>
    private bool IsCurrentPrimaryDetectionFailure(
        DetectionFailurePresentationTicket ticket)
    {
        return _detectionFailurePresentationEpoch.IsCurrent(
            ticket,
            _composition?.Runtime.CurrentSession?.Id,
            endpointIdentity: null);
    }

    /// <summary>
    /// The session id comes from the runtime channel snapshot for the ticket's endpoint; when no
    /// snapshot is found, null is passed to the epoch check.
    /// </summary>
    private bool IsCurrentChannelDetectionFailure(
        DetectionFailurePresentationTicket ticket)
    {
        MonitoringSessionId? sessionId = null;
        if (ticket.EndpointIdentity is { } endpointIdentity &&
            _composition?.RuntimeChannels.TryGetSnapshot(
                endpointIdentity,
                out var snapshot) == true)
        {
            sessionId = snapshot?.CurrentSession?.Id;
        }

        return _detectionFailurePresentationEpoch.IsCurrent(
            ticket,
            sessionId,
            ticket.EndpointIdentity);
    }

    /// <summary>
    /// Silently drops actions once closing or dispatcher shutdown has begun. It uses DataBind
    /// priority, the same priority as the batch dispatch.
    /// </summary>
    private void QueueUiAction(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (_isClosing || Dispatcher.HasShutdownStarted ||
            Dispatcher.HasShutdownFinished)
        {
            return;
        }

        try
        {
            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.DataBind,
                action);
        }
        catch (InvalidOperationException)
            when (Dispatcher.HasShutdownStarted ||
                  Dispatcher.HasShutdownFinished)
        {
        }
    }

    /// <summary>
    /// Wraps the value in quotes and doubles each embedded quote, so a"b becomes "a""b".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        return $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }


    /// <summary>
    /// The guard returns early when retry is not currently offered, so extra clicks while it is
    /// unavailable do nothing.
    /// </summary>
    private async void RetryProductInitializationButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        if (_isClosing || !_viewModel.CanRetryProductInitialization)
        {
            return;
        }

        await InitializeProductAndMicrophoneAsync().ConfigureAwait(true);
    }

    private void MinimizeWindowButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }

    /// <summary>
    /// Restores a maximized window and maximizes it in any other state.
    /// </summary>
    private void ToggleMaximizeWindowButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(this);
            return;
        }

        SystemCommands.MaximizeWindow(this);
    }

    private void CloseWindowButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Opens the help tooltip when the button gets keyboard focus; this applies only when ToolTip
    /// holds a ToolTip object, not plain content.
    /// </summary>
    private void ContextHelpButton_OnGotKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        if (sender is not FrameworkElement button ||
            button.ToolTip is not global::System.Windows.Controls.ToolTip toolTip)
        {
            return;
        }

        toolTip.PlacementTarget = button;
        toolTip.IsOpen = true;
    }

    private void ContextHelpButton_OnLostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        if (sender is FrameworkElement button &&
            button.ToolTip is global::System.Windows.Controls.ToolTip toolTip)
        {
            toolTip.IsOpen = false;
        }
    }

    /// <summary>
    /// Drops the prerelease suffix and adds a V prefix, e.g. 1.4.2-beta.3 becomes V1.4.2. Requiring
    /// the separator index to be above 0 keeps a string starting with '-' unchanged.
    /// </summary>
    private static string ResolveDisplayVersion()
    {
        var version = ResolveInternalVersion();
        var releaseSeparator = version.IndexOf('-', StringComparison.Ordinal);
        if (releaseSeparator > 0)
        {
            version = version[..releaseSeparator];
        }

        return $"V{version}";
    }

    /// <summary>
    /// Uses the informational version with build metadata after '+' removed, e.g. 1.4.2-beta.3+abc
    /// becomes 1.4.2-beta.3. If that attribute is empty, it falls back to the first three assembly
    /// version fields, or unknown.
    /// </summary>
    private static string ResolveInternalVersion()
    {
        var assembly = typeof(MainWindow).Assembly;
        var version = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(version))
        {
            version = assembly.GetName().Version?.ToString(3) ?? "unknown";
        }

        var buildMetadataSeparator = version.IndexOf('+', StringComparison.Ordinal);
        return buildMetadataSeparator >= 0
            ? version[..buildMetadataSeparator]
            : version;
    }

    /// <summary>
    /// Reads the release date from assembly metadata, parses it strictly as yyyy-MM-dd in the
    /// invariant culture and re-formats it. A missing or malformed value falls back to today's
    /// local date, so the shown date then depends on the day the app runs.
    /// </summary>
    private static string ResolveReleaseDate()
    {
        var releaseDate = typeof(MainWindow).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "LanlemexReleaseDate")
            ?.Value;
        return DateOnly.TryParseExact(
            releaseDate,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var date)
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

}
