/*
 * Applies a user's capture-device choice and a new detection threshold to the running monitoring
 * stack. A checked device radio button stages one endpoint, builds a pending selection set and
 * hands it to ApplyCaptureEndpointSelectionAsync. That method refuses while any session or runtime
 * channel is not stopped, then releases the sound-response runtime and swaps the input fleet's
 * endpoints. It updates the primary route identity under _captureFleetStateGate and retires old
 * route channels and workers on a best-effort basis. ApplyCaptureThresholdAsync stops an active
 * recording, applies and commits the candidate threshold, rolls back on either failure and then
 * restarts recording. Every await resumes on the UI thread through ConfigureAwait(true).
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ValdeNo.App.Wpf.SoundResponse;
using ValdeNo.Application.Membership;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Adapters.Wasapi;
using ValdeNo.Core.Devices;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks run in this order: null, closing, selection shape, stopped state, then
    /// CanChangeSelection, and every rejection before BeginSelectionChange returns without a token.
    /// After BeginSelectionChange, each path reports either completion or failure against that
    /// token. fleetApplied separates failures before the endpoint swap from failures after it.
    /// </summary>
    private async Task ApplyCaptureEndpointSelectionAsync(CaptureEndpointSelectionSet selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        if (_isClosing)
        {
            return;
        }

        // A selection that does not follow the system default must name exactly one device. For
        // example, two selected devices produce a validation failure and nothing else changes.
        if (!selection.FollowsSystemDefault)
        {
            IReadOnlyList<AudioDeviceSnapshot> devices = selection.SelectedDevices;
            if (devices.Count != 1)
            {
                _viewModel.DeviceSetup.ReportSelectionValidationFailure("只能选择一个收音设备。");
                return;
            }
        }

        // Because && binds tighter than ||, the composition runtime and channel checks apply only
        // when a composition exists. A view-model run state other than Stopped blocks the change
        // on its own.
        if (_viewModel.RunState != MonitoringRunState.Stopped ||
            _composition is { } existingComposition &&
            (existingComposition.Runtime.State != MonitoringRuntimeState.Stopped ||
             existingComposition.RuntimeChannels.Snapshots.Any(
                 channel => channel.State != MonitoringRuntimeState.Stopped)))
        {
            _viewModel.ReportOperationalFailure(
                "更改收音设备前请先完全停止高噪记录；运行中或暂停中的会话不会热切换设备。");
            return;
        }

        if (!_viewModel.DeviceSetup.CanChangeSelection)
        {
            return;
        }

        // The self-check timer is stopped before the change begins and is not restarted anywhere
        // in this method.
        _deviceSelfCheckTimer.Stop();
        DeviceSetupViewModel deviceSetup = _viewModel.DeviceSetup;
        long token = deviceSetup.BeginSelectionChange(selection);
        RealtimeAudioInputHostFleet? inputFleet = _audioInputHost;
        // A missing fleet still closes out the begun change through ReportSelectionFailure with
        // the same token.
        if (inputFleet is null)
        {
            deviceSetup.ReportSelectionFailure(
                token,
                selection,
                "实时输入尚未启动，无法应用录音设备选择。请先完成麦克风隐私授权并等待本地服务初始化。");
            return;
        }

        bool fleetApplied = false;
        bool responseWasReleasedForCaptureChange = false;
        // Holds the token returned when the re-arm intent was captured, so it can be checked
        // against the current intent after the swap.
        long responseRestoreToken = 0;
        SoundResponseViewModel? responseViewModelAtRelease = null;
        try
        {
            CaptureEndpointSelectionSet previousSelection = inputFleet.Selection;
            // When the target configuration is unchanged, the change is completed and persisted
            // without tearing down the response runtime or the fleet.
            if (previousSelection.TargetsSameConfigurationAs(selection))
            {
                deviceSetup.CompleteSelectionChange(token, selection);
                SaveAppliedCaptureEndpointSelection(selection);
                return;
            }

            // Tearing a worker fleet down rejects concurrent responses and cancels its active monitor.
            // The setup UI has its own explicit completion/cancellation contract.
            if (_soundResponseBundle is not null)
            {
                // The view-model instance is kept so that it can later be compared by reference. A
                // null view model, or a failed capture, leaves responseWasReleasedForCaptureChange
                // false, and the runtime is stopped either way.
                responseViewModelAtRelease = _viewModel.SoundResponse;
                responseWasReleasedForCaptureChange =
                    responseViewModelAtRelease?.TryCaptureAutomaticResponseRestoreIntent(
                        out responseRestoreToken) == true;
                await StopAndDisposeSoundResponseRuntimeAsync(
                        SoundResponseStopReason.UserStop,
                        responseWasReleasedForCaptureChange
                            ? "正在为新的收音设备重建声音响应…"
                            : "收音设备选择已变化：已更新关闭状态下的响应采集上下文。")
                    .ConfigureAwait(true);
                // A released response is reported as closed for the change; otherwise any earlier
                // re-arm recommendation is cleared.
                if (responseWasReleasedForCaptureChange)
                {
                    deviceSetup.ReportResponseClosedForCaptureChange();
                }
                else
                {
                    deviceSetup.ClearResponseRearmRecommendation();
                }
            }

            // Routing is marked suspended before the swap, so any reader of the gate sees the
            // suspended flag for the whole replacement.
            lock (_captureFleetStateGate)
            {
                // The fleet snapshot and app-global conversation identity must move together; a response
                // worker reading between those fields can otherwise compare an old route set against a
                // new primary's evidence history.
                _runtimeRoutingSuspended = true;
            }
            // Cancellation of _startupLifetime during the replace reaches the filtered
            // OperationCanceledException handler with fleetApplied still false.
            await inputFleet
                .ReplaceCaptureEndpointSelectionsAsync(selection, _startupLifetime.Token)
                .ConfigureAwait(true);
            fleetApplied = true;
            // After a successful swap, the new primary identity and the unsuspend are published
            // together under the same lock.
            lock (_captureFleetStateGate)
            {
                _runtimePrimaryRouteIdentity = GetPrimaryRouteIdentity(selection);
                _runtimeRoutingSuspended = false;
            }
            // Completion and persistence happen before cleanup, so cleanup failures below can
            // never revert the selection.
            deviceSetup.CompleteSelectionChange(token, selection);
            SaveAppliedCaptureEndpointSelection(selection);

            // The new audio path has already been atomically installed. Retiring old route-local
            // app-owned resources is best effort and must not roll the selected input back.
            List<Exception> cleanupFailures = [];
            MonitoringProductComposition? productComposition = _composition;
            if (productComposition is not null)
            {
                // The channel for the new primary route is removed too. So are the channel and
                // classification worker of every route that was in the previous selection but not
                // the desired one. For example, previous {A, B} and desired {B} removes B's
                // channel, then A's channel and A's worker.
                string desiredPrimary = GetPrimaryRouteIdentity(selection);
                HashSet<string> previousRoutes =
                    GetSelectionRouteIdentities(previousSelection);
                HashSet<string> desiredRoutes = GetSelectionRouteIdentities(selection);
                try
                {
                    await productComposition.RemoveRuntimeChannelAsync(desiredPrimary)
                        .ConfigureAwait(true);
                }
                catch (Exception exception)
                {
                    // Each removal has its own try, so one failure does not skip later removals;
                    // all exceptions are collected.
                    cleanupFailures.Add(exception);
                }

                foreach (string removedRoute in previousRoutes.Where(route =>
                             !desiredRoutes.Contains(route, StringComparer.Ordinal)))
                {
                    try
                    {
                        await productComposition.RemoveRuntimeChannelAsync(removedRoute)
                            .ConfigureAwait(true);
                    }
                    catch (Exception exception)
                    {
                        cleanupFailures.Add(exception);
                    }

                    try
                    {
                        await productComposition.RemoveLiveClassificationWorkerAsync(removedRoute)
                            .ConfigureAwait(true);
                    }
                    catch (Exception exception)
                    {
                        cleanupFailures.Add(exception);
                    }
                }
            }

            // Collected cleanup failures are reported as one aggregate, and the method goes on to
            // refresh and re-arm.
            if (cleanupFailures.Count > 0)
            {
                AggregateException cleanupException = new(cleanupFailures);
                _viewModel.ReportOperationalFailure(
                    "收音设备选择已经应用，但清理旧收音通道未全部完成；本次仍以新选择为准。" +
                    DescribeFailureDetail(cleanupException));
            }


            // A failure from here on lands in the general catch with fleetApplied true, so the
            // applied selection is still completed.
            await RefreshCaptureDeviceInventoryAsync(_startupLifetime.Token)
                .ConfigureAwait(true);
            // Re-arming happens only if the response was released for this change and the same
            // view-model instance is still current. Its restore token must also still be current.
            // If SetArmedAsync leaves it unarmed, a feature denial is shown instead of clearing
            // the recommendation.
            if (responseWasReleasedForCaptureChange &&
                ReferenceEquals(responseViewModelAtRelease, _viewModel.SoundResponse) &&
                responseViewModelAtRelease?.IsAutomaticResponseRestoreIntentCurrent(
                    responseRestoreToken) == true)
            {
                SoundResponseViewModel? rebuilt = _viewModel.SoundResponse;
                if (rebuilt is not null)
                {
                    await rebuilt.SetArmedAsync(true, _startupLifetime.Token).ConfigureAwait(true);
                    if (rebuilt.IsArmed)
                    {
                        deviceSetup.ClearResponseRearmRecommendation();
                    }
                    else
                    {
                        ShowFeatureDenial(ProductFeatures.SoundResponseAutomation, "声音响应没有开启：");
                    }
                }
            }
            else if (responseWasReleasedForCaptureChange)
            {
                // Released but stale or replaced: the recommendation is cleared without re-arming.
                deviceSetup.ClearResponseRearmRecommendation();
            }
        }
        catch (OperationCanceledException) when (
            _isClosing || _startupLifetime.IsCancellationRequested)
        {
            // On shutdown cancellation before the swap, routing is resynchronised from the fleet's
            // actual selection and unsuspended, with no UI report. Cancellations outside shutdown
            // fall through to the general handler.
            if (!fleetApplied)
            {
                CaptureEndpointSelectionSet applied = inputFleet.Selection;
                lock (_captureFleetStateGate)
                {
                    _runtimePrimaryRouteIdentity = GetPrimaryRouteIdentity(applied);
                    _runtimeRoutingSuspended = false;
                }
            }
        }
        catch (Exception exception)
        {
            // Routing is always resynchronised from the fleet's real selection. After a swap, the
            // change completes with that applied selection rather than the requested one.
            CaptureEndpointSelectionSet applied = inputFleet.Selection;
            lock (_captureFleetStateGate)
            {
                _runtimePrimaryRouteIdentity = GetPrimaryRouteIdentity(applied);
                _runtimeRoutingSuspended = false;
            }
            if (fleetApplied)
            {
                deviceSetup.CompleteSelectionChange(token, applied);
                _viewModel.ReportOperationalFailure(
                    "收音设备选择已经应用，但应用后的界面刷新或资源清理失败；" +
                    "本次仍以新选择为准。" + DescribeFailureDetail(exception));
            }
            else
            {
                deviceSetup.ReportSelectionFailure(
                    token,
                    selection,
                    DescribeFailure("切换录音设备", exception));
            }
        }
    }

    /// <summary>
    /// Returns true only when the candidate is applied and committed and, if recording was active,
    /// recording has resumed. Closing, no composition, an ongoing refresh or a failed preparation
    /// return false before anything changes.
    /// </summary>
    private async Task<bool> ApplyCaptureThresholdAsync()
    {
        // Stopping the apply timer first means every early return also leaves it stopped.
        _thresholdApplyTimer.Stop();
        MonitoringProductComposition? composition = _composition;
        if (_isClosing || composition is null ||
            _viewModel.IsCaptureConfigurationRefreshing)
        {
            return false;
        }

        double normalizedCandidateDetectionDba;
        if (!_viewModel.TryPrepareThresholdApplication(
                out normalizedCandidateDetectionDba))
        {
            return false;
        }
        // The recording flag is captured before stopping. The applied value, read with acquire
        // semantics, and the last persisted display value are what rollback receives.
        bool restoreHighNoiseRecord = _viewModel.RunState == MonitoringRunState.Recording;
        double originalAppliedDetectionDba =
            Volatile.Read(ref _captureThresholdDba);
        Nullable<double> originalDisplayDba = _viewModel.LastPersistedThresholdDba;

        // Persisting monitoring configuration is intentionally partial and an active session cannot
        // be retargeted safely. Stop the old session first; only apply and persist a candidate
        // after that succeeds.
        if (restoreHighNoiseRecord)
        {
            // If stopping does not reach Stopped, the method returns before applying, so the old
            // session keeps its threshold.
            await StopHighNoiseRecordAsync().ConfigureAwait(true);
            if (_isClosing || _viewModel.RunState != MonitoringRunState.Stopped)
            {
                _viewModel.ReportCaptureConfigurationFailure(
                    "应用阈值失败：无法安全结束当前高噪记录，原会话仍保持原阈值。");
                return false;
            }
        }

        // On a configuration failure, the view model's error text, or a fallback, is passed to
        // rollback with the originals and the recording flag.
        if (!await ApplyCaptureThresholdConfigurationAsync(
                    composition,
                    normalizedCandidateDetectionDba)
                .ConfigureAwait(true))
        {
            string error = _viewModel.CaptureConfigurationErrorText ?? "无法更新收音设备配置。";
            await RollBackThresholdApplicationAsync(
                    composition,
                    originalAppliedDetectionDba,
                    originalDisplayDba,
                    error,
                    restoreHighNoiseRecord)
                .ConfigureAwait(true);
            return false;
        }

        // The commit comes after the runtime apply, so a commit failure also rolls back the
        // already applied configuration.
        if (!_viewModel.TryCommitPreparedThreshold(normalizedCandidateDetectionDba))
        {
            string error = _viewModel.ThresholdSettingsErrorText ?? "无法保存 dBA 阈值。";
            await RollBackThresholdApplicationAsync(
                    composition,
                    originalAppliedDetectionDba,
                    originalDisplayDba,
                    error,
                    restoreHighNoiseRecord)
                .ConfigureAwait(true);
            return false;
        }

        // With no recording to restore, or while closing, the committed threshold is a full
        // success.
        if (!restoreHighNoiseRecord || _isClosing)
        {
            return true;
        }

        // If restarting fails, the new threshold stays in place and the method returns false with
        // a specific message.
        await StartHighNoiseRecordAsync().ConfigureAwait(true);
        if (_viewModel.RunState == MonitoringRunState.Recording)
        {
            return true;
        }

        // This is an explicit threshold operation, not startup opt-in. If recording cannot restart
        // after the new threshold is applied, preserve the configuration but do not silently keep
        // recording and do not leave the UI stopped without a precise reason.
        _viewModel.ReportCaptureConfigurationFailure(
            "新阈值已经保存并应用，但高噪记录未能自动恢复；请检查设备状态后重新开启。");
        return false;
    }

    /// <summary>
    /// Only checked events from a radio button bound to a device item proceed. A false return from
    /// StageSingleDeviceSelection ends the handler silently.
    /// </summary>
    private async void CaptureDeviceRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (_isClosing ||
            sender is not RadioButton radioButton ||
            radioButton.DataContext is not CaptureDeviceItemViewModel device ||
            radioButton.IsChecked is not { } isChecked)
        {
            return;
        }

        DeviceSetupViewModel deviceSetup = _viewModel.DeviceSetup;
        if (!isChecked || !deviceSetup.StageSingleDeviceSelection(device.EndpointId))
        {
            return;
        }

        if (!deviceSetup.TryBuildPendingSelection(
                out CaptureEndpointSelectionSet? pendingSelection,
                out string? validationError) ||
            pendingSelection is null)
        {
            // isChecked is true here, so this clears the item's pending flag after a failed build.
            device.IsPendingSelected = !isChecked;
            deviceSetup.ReportSelectionValidationFailure(validationError);
            return;
        }

        // Apply handles its own failures after validation, so this await is the last step of the
        // handler.
        await ApplyCaptureEndpointSelectionAsync(pendingSelection).ConfigureAwait(true);
    }
}
