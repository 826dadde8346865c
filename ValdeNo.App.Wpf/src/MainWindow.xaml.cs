/*
 * Manages the microphone side of the main window: it starts capture input, keeps the capture
 * device list current, routes per-device capture configuration onto the view model, and saves or
 * restores which endpoint is used. Background work reaches the UI through QueueUiAction or
 * Dispatcher.InvokeAsync, and handlers that run off the Dispatcher re-enter themselves there
 * before they touch view-model state. Per-route publications and the routing role are guarded by
 * _captureFleetStateGate. Watcher and debounce fields are guarded by
 * _captureDeviceInventoryWatchSync. Selection and refresh generations let stale results be
 * dropped. The Drain methods let a shutdown path await outstanding tasks while swallowing
 * cancellation and failures that race closing.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ValdeNo.Adapters.Onnx;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Adapters.Wasapi;
using ValdeNo.Application.Calibration;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Diagnostics;
using ValdeNo.App.Wpf.Services;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Levels;
using ValdeNo.Core.Ports;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Brings the microphone online in a fixed order: refresh the inventory, restore the saved
    /// endpoint selection, start the audio host, then enable runtime controls. Any exception on
    /// that path is turned into an unavailable snapshot and a disabled-controls state, so the UI
    /// shows a fault rather than a silent input.
    /// </summary>
    private async Task StartMicrophoneInputCoreAsync(MonitoringProductComposition composition)
    {
        // Yielding first hands the caller a task before any device work runs, so the close check
        // that follows also catches a close that happened during that hand-off.
        await Task.Yield();
        if (_isClosing)
        {
            return;
        }

        try
        {
            await RefreshCaptureDeviceInventoryAsync(_startupLifetime.Token).ConfigureAwait(true);
            // The refresh can finish after close or after startup cancellation, so the method
            // stops here instead of restoring a selection or starting a host that would
            // immediately be torn down.
            if (_isClosing || _startupLifetime.IsCancellationRequested)
            {
                return;
            }

            // This must follow the refresh, because restoration resolves the saved selection
            // against the available items in DeviceSetup.Devices, and those items are filled by
            // the refresh.
            RestoreSavedCaptureEndpointSelection();
            StartAudioInputHost(composition);
            _viewModel.SetRuntimeControlAvailability(
                isAvailable: true,
                unavailableReason: null);
            // This clears only the failure token recorded by ReportMicrophoneOperationalFailure,
            // so other operational failures stay visible.
            ClearMicrophoneOperationalFailure();
        }
        catch (Exception)
        {
            // The StreamFault reason keeps a startup failure distinct from a quiet input, as the
            // message text also states to the user.
            ApplyLiveSnapshot(LiveInputSnapshotMapper.CreateUnavailableSnapshot(
                InputUnavailableReason.StreamFault,
                "默认录音设备",
                "无法启动默认录音设备连接；不会把故障当作安静输入",
                null,
                72d,
                false,
                null));
            _viewModel.SetRuntimeControlAvailability(
                isAvailable: false,
                unavailableReason: "麦克风暂时无法启动；程序会自动重连。若持续失败，请检查 Windows 麦克风权限或前往设备页。");
            // Storing the returned token lets a later successful start remove exactly this
            // message.
            ReportMicrophoneOperationalFailure("麦克风暂时无法启动；程序会自动重连。若持续失败，请检查 Windows 麦克风权限或前往设备页。");
        }
    }

    /// <summary>
    /// Awaits the microphone start task, if any, during shutdown. Cancellation is swallowed only
    /// once the startup lifetime is cancelled, and other exceptions only while closing, so a
    /// failure outside shutdown still propagates to the caller.
    /// </summary>
    private async Task DrainMicrophoneStartAsync()
    {
        Task? startTask;
        // The task reference is read under _microphoneStartTaskSync, so the drain awaits whichever
        // task was last stored under that lock.
        lock (_microphoneStartTaskSync)
        {
            startTask = _microphoneStartTask;
        }

        if (startTask is null)
        {
            return;
        }

        try
        {
            // ConfigureAwait(true) keeps the continuation on the Dispatcher context, so the
            // shutdown sequence that awaits this drain resumes on the UI thread.
            await startTask.ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_startupLifetime.IsCancellationRequested)
        {
            // Close requested cancellation of the async startup phase.
        }
        catch (Exception) when (_isClosing)
        {
            // The startup phase has already reported its failure to the Dispatcher-owned view model.
            // Close must continue to stop owned infrastructure even if that failure raced shutdown.
        }
    }

    /// <summary>
    /// Mirrors DrainMicrophoneStartAsync for the output device recovery task: it reads the task
    /// under its own lock, awaits it on the UI context, and swallows only shutdown-related
    /// failures.
    /// </summary>
    private async Task DrainOutputDeviceRecoveryAsync()
    {
        Task? recoveryTask;
        lock (_outputDeviceRecoveryTaskSync)
        {
            recoveryTask = _outputDeviceRecoveryTask;
        }

        if (recoveryTask is null)
        {
            return;
        }

        try
        {
            await recoveryTask.ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_startupLifetime.IsCancellationRequested)
        {
            // Close-requested cancellation is expected during orderly shutdown.
        }
        catch (Exception) when (_isClosing)
        {
            // The operation has already reported its failure from the Dispatcher-owned control model.
        }
    }

    /// <summary>
    /// Records the latest publication for a route and then acts on it according to that route's
    /// role. While routing is suspended, nothing else happens. A non-primary route only ensures
    /// that the composition has a runtime channel for it. The primary route, or any route when no
    /// composition exists, passes its device endpoint to the sound-response ingress, which is
    /// skipped when the composition is null.
    /// </summary>
    private void ApplyLaneCaptureConfiguration(
        string routeIdentity,
        CaptureConfigurationPublication publication)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        ArgumentNullException.ThrowIfNull(publication);
        bool suspended;
        bool isPrimary;
        // The publication is stored and the suspension flag and primary route are read in one
        // critical section, so the role decision matches the state at the moment of recording.
        // Route identities are compared ordinally, so case differences count as different routes.
        lock (_captureFleetStateGate)
        {
            // Assigning through the indexer replaces any earlier publication for the same route,
            // so only the newest one is kept.
            _captureConfigurationsByRoute[routeIdentity] = publication;
            suspended = _runtimeRoutingSuspended;
            isPrimary = !suspended &&
                string.Equals(
                    _runtimePrimaryRouteIdentity,
                    routeIdentity,
                    StringComparison.Ordinal);
        }

        if (suspended)
        {
            // While routing is suspended the publication is only recorded; it is not applied yet.
            return;
        }

        var composition = _composition;
        if (composition is not null && !isPrimary)
        {
            composition.EnsureRuntimeChannel(routeIdentity);
            return;
        }

        // For example, when route "A" is the primary route and a publication for "A" arrives, the
        // ingress primary endpoint becomes publication.Configuration.Device.EndpointId.
        composition?.SoundResponseCandidateIngress.SetPrimaryEndpointIdentity(
            publication.Configuration.Device.EndpointId);
    }

    /// <summary>
    /// Applies a lane state snapshot to the device setup view model on the Dispatcher. Before
    /// applying, it replaces the snapshot's primary flag with the live answer from the current
    /// audio host.
    /// </summary>
    private void ApplyCaptureLaneSnapshot(CaptureEndpointLaneSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (_isClosing)
        {
            return;
        }

        // A call from a capture thread re-enters itself through the UI queue, so the host lookup
        // and the view-model update below always run on the Dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            QueueUiAction(() => ApplyCaptureLaneSnapshot(snapshot));
            return;
        }

        // The primary role is reread on the Dispatcher, so an obsolete enqueue cannot override the role
        // written by the current primary selection.
        var currentHost = _audioInputHost;
        if (currentHost is not null)
        {
            bool isCurrentPrimary;
            try
            {
                // The host can be disposed between the field read and this call. In that case the
                // snapshot is dropped rather than applied against a host that is going away.
                isCurrentPrimary = currentHost.IsPrimaryRoute(snapshot.RouteIdentity);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // The with expression yields a snapshot whose IsPrimary comes from the host at apply
            // time rather than from the value captured when the snapshot was queued.
            snapshot = snapshot with { IsPrimary = isCurrentPrimary };
        }

        // A disabled lane loses its recorded publication. Remove on a route that was never
        // recorded does nothing.
        if (snapshot.State == CaptureEndpointLaneState.Disabled)
        {
            lock (_captureFleetStateGate)
            {
                _captureConfigurationsByRoute.Remove(snapshot.RouteIdentity);
            }
        }

        _viewModel.DeviceSetup.ApplyLaneSnapshot(snapshot);
    }

    /// <summary>
    /// Marshals a per-lane failure message to the view model. The message says that only the same
    /// device will be retried and that no other microphone will be used instead.
    /// </summary>
    private void ReportCaptureLaneFailure(string routeIdentity, Exception exception)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        ArgumentNullException.ThrowIfNull(exception);
        QueueUiAction(() =>
            _viewModel.ReportOperationalFailure(
                $"收音设备 {routeIdentity} 异常：{DescribeFailureDetail(exception)}；将只重试同一设备，不会切换其他麦克风。"));
    }

    /// <summary>
    /// Applies a capture configuration to the UI only if the host still reports this route and
    /// selection generation as the current primary projection. A publication tagged with an older
    /// generation, or one arriving when no host exists, is discarded.
    /// </summary>
    private void ApplyPrimaryCaptureConfiguration(
        string routeIdentity,
        long selectionGeneration,
        CaptureConfigurationPublication publication)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        ArgumentNullException.ThrowIfNull(publication);
        if (!Dispatcher.CheckAccess())
        {
            QueueUiAction(() =>
                ApplyPrimaryCaptureConfiguration(routeIdentity, selectionGeneration, publication));
            return;
        }

        // The != true comparison treats a null host the same as a false answer, so both cases
        // return early.
        if (_audioInputHost?.IsCurrentPrimaryProjection(routeIdentity, selectionGeneration) != true)
        {
            return;
        }

        ApplyCaptureConfiguration(publication, selectionGeneration);
    }

    /// <summary>
    /// Reverses the effects of ApplyCaptureConfiguration for the current primary projection: the
    /// latest configuration and both generation fields are reset, the active calibration device is
    /// cleared, and a disconnected snapshot is shown. It uses the same generation guard, so a stale
    /// clear cannot wipe a newer configuration.
    /// </summary>
    private void ClearPrimaryCaptureProjection(string routeIdentity, long selectionGeneration)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        if (!Dispatcher.CheckAccess())
        {
            QueueUiAction(() => ClearPrimaryCaptureProjection(routeIdentity, selectionGeneration));
            return;
        }

        var currentHost = _audioInputHost;
        if (currentHost?.IsCurrentPrimaryProjection(routeIdentity, selectionGeneration) != true)
        {
            return;
        }

        _latestCaptureConfiguration = null;
        // Interlocked.Exchange makes the reset values visible atomically to any reader that uses
        // interlocked or volatile access on these fields.
        Interlocked.Exchange(ref _latestCaptureAttemptGeneration, 0);
        Interlocked.Exchange(ref _latestCaptureSelectionGeneration, -1);
        _viewModel.CalibrationSettings.ClearActiveDevice();
        var outputDevice = currentHost.Selection.PrimaryDevice?.DisplayName;
        // The snapshot is labelled with the selection's primary device name, which may be null,
        // and uses the current threshold read with Volatile.Read.
        ApplyLiveSnapshot(LiveInputSnapshotMapper.CreateUnavailableSnapshot(
            InputUnavailableReason.DeviceDisconnected,
            outputDevice,
            "主收音设备尚未产生有效音频；仪表、校准和声音响应保持不可用。",
            null,
            Volatile.Read(in _captureThresholdDba),
            false,
            null));
    }

    /// <summary>
    /// Makes a published configuration the active one. It stores the configuration and both
    /// generations, lets the reference calibration observations see the device, and pushes the
    /// device and its calibration resolution into the calibration and device setup view models. It
    /// may then start the automatic self-check timer, and finally queues automatic calibration for
    /// this publication. The default selection generation of 0 is used when the caller has no
    /// selection context.
    /// </summary>
    private void ApplyCaptureConfiguration(
        CaptureConfigurationPublication publication,
        long selectionGeneration = 0)
    {
        ArgumentNullException.ThrowIfNull(publication);
        var configuration = publication.Configuration;
        ArgumentNullException.ThrowIfNull(configuration);
        if (_isClosing)
        {
            return;
        }

        // These fields are written before the view-model updates and before the automatic
        // calibration queue that follow.
        _latestCaptureConfiguration = configuration;
        Interlocked.Exchange(ref _latestCaptureAttemptGeneration, publication.AttemptGeneration);
        Interlocked.Exchange(ref _latestCaptureSelectionGeneration, selectionGeneration);

        _referenceCalibrationObservations.ObserveDevice(configuration.Device);
        // A missing availability value is treated as a store read failure, so the calibration
        // profile shows as unavailable rather than as assumed usable.
        var calibrationAvailability = configuration.CalibrationAvailability
            ?? CalibrationProfileAvailability.Unavailable(CalibrationProfileAvailabilityReason.StoreReadFailed);

        _viewModel.CalibrationSettings.ApplyActiveDevice(
            configuration.Device,
            new CalibrationProfileResolution(configuration.Calibration, null, calibrationAvailability));

        var setup = _viewModel.DeviceSetup;
        setup.ApplyActiveDevice(configuration.Device);
        // The self-check timer starts only when a composition exists and BeginAutomaticSelfCheck
        // accepts the current monotonic time. Otherwise no timer is started for this
        // configuration.
        if (_composition is { } composition &&
            setup.BeginAutomaticSelfCheck(composition.Clock.MonotonicNow.Elapsed))
        {
            _deviceSelfCheckTimer.Start();
        }

        QueueAutomaticCalibrationAfterConfigurationPublication(publication, selectionGeneration);
    }

    /// <summary>
    /// The refresh handles failures raised inside its own try block, which keeps most errors from
    /// escaping this async void handler onto the Dispatcher.
    /// </summary>
    private async void RefreshCaptureDevicesButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        await RefreshCaptureDeviceInventoryAsync(_startupLifetime.Token).ConfigureAwait(true);
    }

    /// <summary>
    /// Reacts to a playback device checkbox. It proceeds only when the bound option already
    /// reflects the click. If the pending set cannot be applied, it reverts an attempt to uncheck
    /// the last device. Otherwise it applies the pending selection through the section's command.
    /// </summary>
    private void PlaybackDeviceEnabledSwitch_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isClosing ||
            sender is not CheckBox { DataContext: SoundResponseOutputDeviceOption device, IsChecked: { } enabled } ||
            _viewModel.SoundResponse?.OutputDevices is not { } section)
        {
            return;
        }

        // If the option's pending flag disagrees with the checkbox, the binding has not recorded
        // this click, so nothing is applied.
        if (device.IsPendingSelected != enabled)
        {
            return;
        }

        if (!section.CanApplySelectedEndpoints)
        {
            // The last confirmed playback route stays active; clearing the final device is reverted.
            if (!enabled && section.PendingSelectedEndpointCount == 0)
            {
                // For example, with one device selected, unchecking it leaves a pending count of
                // 0, so the option is re-checked and the routing stays unchanged.
                device.IsPendingSelected = true;
                section.ReportSelectionValidationFailure("至少保留一个播放设备；当前播放路由未改变。");
            }

            return;
        }

        section.ApplySelectedEndpointsCommand.Execute(null);
    }

    private async void RetryPlaybackDevicesButton_OnClick(object sender, RoutedEventArgs e)
    {
        var composition = _composition;
        // The retry runs only when a composition exists and the view model currently allows a
        // playback configuration retry.
        if (_isClosing || composition is null || !_viewModel.CanRetryPlaybackDeviceConfiguration)
        {
            return;
        }

        await RetrySoundResponseOutputDevicesAsync(composition, _startupLifetime.Token).ConfigureAwait(true);
    }

    /// <summary>
    /// Starts the background device-change watcher at most once at a time. A new watcher is started
    /// only when none exists or the previous one has completed.
    /// </summary>
    private void StartCaptureDeviceInventoryWatcher(MonitoringProductComposition composition)
    {
        ArgumentNullException.ThrowIfNull(composition);
        lock (_captureDeviceInventoryWatchSync)
        {
            if (_captureDeviceInventoryWatchTask is not null &&
                !_captureDeviceInventoryWatchTask.IsCompleted)
            {
                return;
            }

            // Task.Run moves the watcher loop off the Dispatcher. It runs until the startup
            // lifetime token is cancelled.
            _captureDeviceInventoryWatchTask = Task.Run(
                () => WatchCaptureDeviceInventoryAsync(composition, _startupLifetime.Token));
        }
    }

    /// <summary>
    /// Subscribes to capture device change notifications and resubscribes after every failure. Each
    /// notification schedules a debounced inventory refresh. A stream that ends without
    /// cancellation counts as a failure, every failure is reported to the UI, and each pass waits
    /// for a delay from the retry schedule before subscribing again. Cancellation at any point ends
    /// the loop quietly.
    /// </summary>
    private async Task WatchCaptureDeviceInventoryAsync(
        MonitoringProductComposition composition,
        CancellationToken cancellationToken)
    {
        var retrySchedule = new ReconnectRetrySchedule();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                Exception? failure = null;
                try
                {
                    await foreach (var _ in composition.AudioDeviceCatalog
                        .WatchCaptureDeviceChangesAsync(cancellationToken)
                        .ConfigureAwait(false))
                    {
                        // Each delivered event resets the schedule, so the delay after a later
                        // failure starts from a fresh schedule.
                        retrySchedule.Reset();
                        // Windows can emit a burst of endpoint notifications; they are coalesced into
                        // one refresh.
                        QueueAutomaticCaptureDeviceInventoryRefresh();
                    }

                    // The change stream is expected to last until cancellation, so a normal end
                    // without cancellation becomes a failure that is reported and then retried.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        failure = new InvalidOperationException("设备自动更新监听意外结束；正在重新连接。");
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    failure = exception;
                }

                if (failure is not null)
                {
                    await ReportCaptureDeviceInventoryWatchFailureAsync(failure, cancellationToken)
                        .ConfigureAwait(false);
                }

                // Cancellation during this wait throws OperationCanceledException, which the outer
                // handler catches to end the watcher.
                await Task.Delay(retrySchedule.RegisterFailure(), cancellationToken).ConfigureAwait(false);
                failure = null;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Close stops the watcher; no shutdown diagnostic is useful here.
        }
    }

    /// <summary>
    /// Shows a watcher failure in the device setup view at Background priority. Cancellation that
    /// races the Dispatcher during shutdown is swallowed.
    /// </summary>
    private async Task ReportCaptureDeviceInventoryWatchFailureAsync(
        Exception exception,
        CancellationToken cancellationToken)
    {
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (_isClosing)
                {
                    return;
                }

                var setup = _viewModel.DeviceSetup;
                // ReportInventoryFailure needs a refresh generation, so a new one is started to
                // carry this failure.
                var generation = setup.BeginInventoryRefresh();
                setup.ReportInventoryFailure(
                    generation,
                    CaptureDeviceInventoryState.Unavailable,
                    "设备自动更新暂时不可用；正在自动重连，也可点击“重试”立即重新读取。" +
                        DescribeFailureDetail(exception));
            }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Close can race the Dispatcher during shutdown.
        }
    }

    /// <summary>
    /// Debounces device notifications. Each call cancels the pending refresh and schedules a new
    /// one linked to the startup lifetime. For example, three notifications arriving within 400 ms
    /// cancel the first two delays, and only the third causes a refresh.
    /// </summary>
    private void QueueAutomaticCaptureDeviceInventoryRefresh()
    {
        lock (_captureDeviceInventoryWatchSync)
        {
            _captureDeviceInventoryRefreshDebounce?.Cancel();
            var debounce = CancellationTokenSource.CreateLinkedTokenSource(_startupLifetime.Token);
            _captureDeviceInventoryRefreshDebounce = debounce;
            // The task is stored under the same lock, so DrainCaptureDeviceInventoryWatcherAsync
            // sees the latest scheduled refresh.
            _captureDeviceInventoryRefreshTask = RunAutomaticCaptureDeviceInventoryRefreshAsync(debounce);
        }
    }

    /// <summary>
    /// Waits out the debounce delay, then runs the inventory refresh on the Dispatcher with the
    /// debounce token. A cancellation caused by a newer notification or by closing is swallowed.
    /// </summary>
    private async Task RunAutomaticCaptureDeviceInventoryRefreshAsync(
        CancellationTokenSource debounce)
    {
        try
        {
            await Task
                .Delay(TimeSpan.FromMilliseconds(400), debounce.Token)
                .ConfigureAwait(false);

            // InvokeAsync with an async delegate yields an operation whose Task wraps the refresh
            // task. Unwrap makes this await cover the refresh itself, not just its start.
            await Dispatcher.InvokeAsync(
                    () => RefreshCaptureDeviceInventoryAsync(debounce.Token),
                    System.Windows.Threading.DispatcherPriority.Background,
                    debounce.Token)
                .Task.Unwrap()
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (debounce.IsCancellationRequested)
        {
            // A later endpoint event owns refresh. Close owns final shutdown.
        }
        finally
        {
            // The field is cleared only if it still refers to this source, so a newer debounce is
            // not cleared by an older run. Each source is disposed by the run that owns it.
            lock (_captureDeviceInventoryWatchSync)
            {
                if (ReferenceEquals(_captureDeviceInventoryRefreshDebounce, debounce))
                {
                    _captureDeviceInventoryRefreshDebounce = null;
                }
            }

            debounce.Dispose();
        }
    }

    /// <summary>
    /// Cancels any pending debounce, then awaits both the watcher and the latest refresh task.
    /// Every failure is swallowed so that shutdown can continue.
    /// </summary>
    private async Task DrainCaptureDeviceInventoryWatcherAsync()
    {
        Task? watchTask;
        Task? refreshTask;
        lock (_captureDeviceInventoryWatchSync)
        {
            _captureDeviceInventoryRefreshDebounce?.Cancel();
            watchTask = _captureDeviceInventoryWatchTask;
            refreshTask = _captureDeviceInventoryRefreshTask;
        }

        // OfType<Task> drops whichever of the two tasks was never started.
        foreach (var task in new[] { watchTask, refreshTask }.OfType<Task>())
        {
            try
            {
                await task.ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (_startupLifetime.IsCancellationRequested)
            {
                // Close requested cancellation.
            }
            catch (Exception)
            {
                // The background task handles watcher failures and publishes them on the Dispatcher. Close
                // must still continue when it races the final UI marshal.
            }
        }
    }

    /// <summary>
    /// Reloads the capture device list into the device setup view model under a new refresh
    /// generation. The device list and the Windows default device are queried separately. A failed
    /// default query only becomes a warning. A failed list query is classified as a permission
    /// problem or as general unavailability.
    /// </summary>
    private async Task RefreshCaptureDeviceInventoryAsync(CancellationToken cancellationToken)
    {
        var composition = _composition;
        if (_isClosing || composition is null)
        {
            return;
        }

        var setup = _viewModel.DeviceSetup;
        var generation = setup.BeginInventoryRefresh();
        try
        {
            var devices = await composition.AudioDeviceCatalog
                .GetCaptureDevicesAsync(cancellationToken)
                .ConfigureAwait(true);
            AudioDeviceSnapshot? systemDefaultDevice = null;
            string? defaultWarning = null;
            try
            {
                systemDefaultDevice = await composition.AudioDeviceCatalog
                    .GetDefaultCaptureDeviceAsync(cancellationToken)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (_isClosing || cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception defaultException)
            {
                // Endpoint enumeration and the Windows default-role query are separate backend calls.
                // A default-role failure must not hide usable devices or prevent the user from choosing
                // one explicitly.
                defaultWarning = DescribeFailureDetail(defaultException);
            }

            // The warning is passed only when at least one device was found. An empty list is
            // applied with a null warning.
            setup.ApplyInventory(
                generation,
                devices,
                systemDefaultDevice,
                devices.Length == 0 ? null : defaultWarning);
        }
        catch (OperationCanceledException) when (_isClosing || cancellationToken.IsCancellationRequested)
        {
            // Close canceled the manual refresh.
        }
        catch (Exception exception)
        {
            // For example, a WasapiCaptureException whose failure reason is PermissionDenied
            // yields PermissionRequired together with the message pointing to the Windows
            // microphone settings.
            var state = IsCapturePermissionFailure(exception)
                ? CaptureDeviceInventoryState.PermissionRequired
                : CaptureDeviceInventoryState.Unavailable;
            var defaultMessage = state == CaptureDeviceInventoryState.PermissionRequired
                ? "无法读取录音设备：Windows 麦克风权限被拒绝。请在系统设置中允许桌面应用访问麦克风。"
                : "无法读取 Windows 录音设备。";
            setup.ReportInventoryFailure(generation, state, defaultMessage + " " + DescribeFailureDetail(exception));
        }
    }

    /// <summary>
    /// Builds the set of route identities for a selection. Following the system default yields the
    /// single fixed identity "windows-default-capture". Otherwise the set holds the selected
    /// endpoint IDs, compared ordinally, with duplicates collapsed.
    /// </summary>
    private static HashSet<string> GetSelectionRouteIdentities(CaptureEndpointSelectionSet selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        return selection.FollowsSystemDefault
            ? new HashSet<string>(["windows-default-capture"], StringComparer.Ordinal)
            : selection.SelectedDevices.Select(device => device.EndpointId).ToHashSet(StringComparer.Ordinal);
    }

    private static void EnsureSingleCaptureEndpointSelection(
        CaptureEndpointSelectionSet selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Any explicit selection other than exactly one device throws, including an empty one.
        // Following the system default always passes.
        if (!selection.FollowsSystemDefault && selection.SelectedDevices.Length != 1)
        {
            throw new InvalidOperationException(
                "运行时只能打开一个收音设备。");
        }
    }

    private static bool IsCapturePermissionFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Only the exception itself and its direct inner exception are inspected. An access
        // failure nested deeper is not classified as a permission problem.
        if (exception is UnauthorizedAccessException ||
            exception is WasapiCaptureException { Failure.UnavailableReason: InputUnavailableReason.PermissionDenied } ||
            exception.InnerException is UnauthorizedAccessException)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Restores the saved endpoint selection once per window, after the inventory has been loaded.
    /// If nothing saved resolves, it pins the current available Windows default device. It then
    /// picks a status message, applies the selection, and either reports a persistence problem,
    /// saves the pinned default, or confirms the saved state.
    /// </summary>
    private void RestoreSavedCaptureEndpointSelection()
    {
        var store = _captureEndpointSettingsStore;
        if (store is null || _captureEndpointSettingsRestored)
        {
            return;
        }

        try
        {
            var loadResult = store.Load();
            // Only available devices are offered to Resolve, so a saved endpoint that is currently
            // unavailable cannot be resolved.
            var resolved = loadResult.Resolve(_viewModel.DeviceSetup.Devices
                .Where(item => item.IsAvailable)
                .Select(item => item.Device));
            var usedSystemDefaultAsInitial = false;
            if (resolved.FollowsSystemDefault)
            {
                // No saved endpoint applies: pin the current, available Windows default endpoint so
                // only that device is reconnected afterwards.
                var defaultDevice = _viewModel.DeviceSetup.Devices.FirstOrDefault(item =>
                    item.IsAvailable && item.IsSystemDefault);
                if (defaultDevice is not null)
                {
                    // The pinned selection holds exactly the default device, so
                    // resolved.PrimaryDevice is non-null in the messages that use it below.
                    resolved = CaptureEndpointSelectionSet.ForEndpoints([defaultDevice.Device], defaultDevice.EndpointId);
                    usedSystemDefaultAsInitial = true;
                }
            }

            string? restorationMessage;
            switch (loadResult.Status)
            {
                case CaptureEndpointSettingsLoadStatus.Invalid:
                case CaptureEndpointSettingsLoadStatus.Unavailable:
                    restorationMessage = usedSystemDefaultAsInitial
                        ? loadResult.Detail + " 本次已固定为 " +
                            resolved.PrimaryDevice!.DisplayName + "；之后只重连该设备。"
                        : loadResult.Detail;
                    break;
                case CaptureEndpointSettingsLoadStatus.NotFound:
                    restorationMessage = usedSystemDefaultAsInitial
                        ? "已选择当前 Windows 默认收音设备 " + resolved.PrimaryDevice!.DisplayName +
                            "；之后只重连该设备。"
                        : "尚未保存收音设备选择；等待 Windows 提供默认录音设备。";
                    break;
                // Loaded without pinning falls through to the default branch, which leaves the
                // message null.
                case CaptureEndpointSettingsLoadStatus.Loaded when usedSystemDefaultAsInitial:
                    restorationMessage = "已将 Windows 默认收音设备固定为 " +
                        resolved.PrimaryDevice!.DisplayName + "；之后只重连该设备。";
                    break;
                default:
                    restorationMessage = null;
                    break;
            }

            _viewModel.DeviceSetup.RestoreAppliedSelection(resolved, restorationMessage);
            // Invalid and Unavailable skip saving even when a default was pinned, so the
            // unreadable settings file is not rewritten here.
            if (loadResult.Status is CaptureEndpointSettingsLoadStatus.Invalid or CaptureEndpointSettingsLoadStatus.Unavailable)
            {
                // An unreadable or invalid settings file is reported so the selection can be saved again.
                _viewModel.DeviceSetup.ReportSelectionPersistenceFailure(
                    restorationMessage ?? "收音设备设置需要重新保存；当前仍使用安全的系统默认选择。");
            }
            else if (usedSystemDefaultAsInitial)
            {
                // Persist the pinned default so later launches reconnect to the same device.
                _ = SaveAppliedCaptureEndpointSelection(resolved);
            }
            else
            {
                // This branch covers Loaded without pinning, and NotFound when no available
                // default device existed.
                _viewModel.DeviceSetup.ConfirmSelectionPersisted();
            }
        }
        catch
        {
            // A malformed or stale setting must not prevent app startup; fall back to the current Windows
            // default without rewriting the settings file.
            var systemDefault = _viewModel.DeviceSetup.Devices.FirstOrDefault(item =>
                item.IsAvailable && item.IsSystemDefault);
            // The fallback pins the available default device when one exists and otherwise follows
            // the system default. The settings file is not written in either case.
            var resolved = systemDefault is not null
                ? CaptureEndpointSelectionSet.ForEndpoints([systemDefault.Device], systemDefault.EndpointId)
                : CaptureEndpointSelectionSet.FollowSystemDefault();
            var message = systemDefault is not null
                ? "无法恢复收音设备选择；本次已固定为 " + systemDefault.DisplayName +
                    "，之后只重连该设备，未改写原设置文件。"
                : "无法恢复收音设备选择；等待 Windows 提供默认录音设备，未改写原设置文件。";
            _viewModel.DeviceSetup.RestoreAppliedSelection(resolved, message);
            _viewModel.DeviceSetup.ReportSelectionPersistenceFailure(
                systemDefault is not null
                    ? "无法恢复收音设备选择；当前运行不会切换到其他麦克风。重新选择当前设备可重试保存。"
                    : "无法恢复收音设备选择；等待 Windows 提供默认录音设备。");
        }
        finally
        {
            // Setting the flag in finally makes every later call return at the top, whether
            // restoration succeeded or fell back.
            _captureEndpointSettingsRestored = true;
        }
    }

    /// <summary>
    /// Saves the applied selection and confirms persistence. It returns true when no store is
    /// configured or the save succeeds. On IO, access, security or argument failures it reports the
    /// problem to both the device setup and the global failure display and returns false. Other
    /// exceptions propagate.
    /// </summary>
    private bool SaveAppliedCaptureEndpointSelection(CaptureEndpointSelectionSet selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        var store = _captureEndpointSettingsStore;
        if (store is null)
        {
            return true;
        }

        try
        {
            store.Save(selection);
            _viewModel.DeviceSetup.ConfirmSelectionPersisted();
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            _viewModel.DeviceSetup.ReportSelectionPersistenceFailure(
                "收音设备选择已经应用，但未能保存到本机；重新打开软件后会恢复此前成功保存的选择。当前运行不会退回系统默认设备；点击“应用选择”可重试保存。");
            _viewModel.ReportOperationalFailure(
                "收音设备选择已经应用，但未能保存到本机；重新打开软件后会恢复此前成功保存的选择。当前运行不会退回系统默认设备；点击“应用选择”可重试保存。");
            return false;
        }
    }

    private void ReportMicrophoneOperationalFailure(string message)
    {
        // The token returned by the view model is kept so that ClearMicrophoneOperationalFailure
        // can remove this specific message later.
        _microphoneOperationalFailureToken = _viewModel.ReportOperationalFailure(message);
    }

    private void ClearMicrophoneOperationalFailure()
    {
        // The field is passed by reference, which lets the helper update the stored token.
        ClearOwnedOperationalFailure(ref _microphoneOperationalFailureToken);
    }

}
