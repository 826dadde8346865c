using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using ValdeNo.App.Wpf.Services;
using ValdeNo.App.Wpf.SoundResponse;
using ValdeNo.Application.Detection;
using ValdeNo.Application.Membership;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.App.Wpf;

/// <summary>
/// Sound-response wiring of the main window: the presentation and its deferred controls, the
/// runtime bundle started on the first arm, UI updates from the runtime, and its advance and stop,
/// and the 响应 page's handlers: rules, their editor and tests, arming and device test tones.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Order matters: the view model is installed and subscribed before anything loads, so load
    /// failures still leave a usable page. A failure in loading rules or seeding propagates to the
    /// caller, while a failure in reading output settings is only reported.
    /// </summary>
    private async Task ConfigureSoundResponsePresentationAsync(
        MonitoringProductComposition composition,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(composition);
        // A retried initialization keeps the presentation configured by the first one.
        if (_viewModel.SoundResponse is not null)
        {
            return;
        }

        var configuration = new SoundResponseConfigurationService(
            composition.Repository,
            () => composition.Clock.UtcNow);
        var assetStore = new WindowsSoundResponseAssetStoreOwner(composition.DataDirectory);
        var assets = new SoundResponseAssetConfigurationService(
            composition.Repository,
            assetStore.Store,
            () => composition.Clock.UtcNow);
        // The ??= keeps the instances an earlier call already made, so the deferred controls and
        // the output configuration are created once per window.
        _soundResponseOutputConfiguration ??= new SoundResponseOutputDeviceConfiguration(composition.DataDirectory);
        _soundResponseOutputDeviceTestPlayer ??= new WpfSoundResponseOutputDeviceTestPlayer();
        // The runtime start is handed over as a callback and the window's lifetime token goes with
        // it; nothing starts running here.
        _soundResponseSessionControl ??= new DeferredSoundResponseSessionControl(
            EnsureSoundResponseRuntimeAsync,
            _startupLifetime.Token);
        _soundResponseManualTestRequest ??= new DeferredSoundResponseManualTestRequest();
        _soundResponseCaptureProfileControl ??= new DeferredSoundResponseCaptureProfileControl();

        var outputDevices = new SoundResponseOutputDevicesViewModel(
            _soundResponseOutputConfiguration,
            _soundResponseOutputDeviceTestPlayer);
        var picker = new WpfSoundResponseLocalAssetPicker();
        var soundResponse = new SoundResponseViewModel(
            configuration,
            _soundResponseSessionControl,
            (identities, changed) => new SoundResponseAssetLibraryViewModel(assets, picker, identities, changed),
            _soundResponseCaptureProfileControl,
            outputDevices,
            _soundResponseManualTestRequest);
        _viewModel.ConfigureSoundResponse(soundResponse);
        soundResponse.PropertyChanged += SoundResponse_OnPropertyChanged;
        // The refresh is queued through QueueUiAction with the window's lifetime token, not the
        // initialization token, because topology changes can arrive long after this call has
        // finished.
        _soundResponseOutputConfiguration.TopologyChanged += (_, _) =>
            QueueUiAction(() => _ = RefreshSoundResponseOutputDevicesAsync(_startupLifetime.Token));

        // Seeding comes after the rules load and before the asset refresh, so the asset list read
        // next already contains the shipped audio.
        await soundResponse.LoadRulesAsync(cancellationToken).ConfigureAwait(true);
        await SeedSoundResponseAssetsAsync(assets, cancellationToken).ConfigureAwait(true);
        await soundResponse.RefreshAssetsAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            // Cancellation is excluded from the catch and propagates; any other load failure is
            // reported, and the device list below is still refreshed.
            await _soundResponseOutputConfiguration.LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _viewModel.ReportPlaybackDeviceConfigurationFailure(
                DescribeFailure("读取播放设备设置", exception));
        }

        await RefreshSoundResponseOutputDevicesAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Imports the initial response audio shipped under the resource root; a missing or damaged
    /// pack is reported and the page still opens.
    /// </summary>
    private async Task SeedSoundResponseAssetsAsync(
        ISoundResponseAssetConfigurationService assets,
        CancellationToken cancellationToken)
    {
        try
        {
            // The pack is read from sound-response/initial under the launch resource root.
            var seeded = await new SoundResponseBundledAssetSeeder(assets)
                .SeedAsync(Path.Combine(LanlemexLaunchOptions.ResourceRoot, "sound-response", "initial"), cancellationToken)
                .ConfigureAwait(true);
            // The seeded identities become the default playback assets for rules created later; if
            // no view model is installed, the assignment is skipped.
            _viewModel.SoundResponse?.NewRulePlaybackLibraryAssetIdentities = seeded.AssetIdentities;
            if (seeded.Notices.Count > 0)
            {
                // Only the first notice is shown, prefixed so the banner names the feature.
                _viewModel.ReportOperationalFailure("响应" + seeded.Notices[0]);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _viewModel.ReportOperationalFailure(DescribeFailure("读取响应初始音频", exception));
        }
    }

    /// <summary>
    /// Refreshes the output device list for the page. A successful refresh clears an earlier device
    /// failure banner. Cancellation is silent only when the window is closing or the given token
    /// was cancelled; any other failure, including a stray cancellation, is reported.
    /// </summary>
    private async Task RefreshSoundResponseOutputDevicesAsync(CancellationToken cancellationToken)
    {
        if (_isClosing || _viewModel.SoundResponse?.OutputDevices is not { } outputDevices)
        {
            return;
        }

        try
        {
            await outputDevices.RefreshAsync(cancellationToken).ConfigureAwait(true);
            _viewModel.ClearPlaybackDeviceConfigurationFailure();
        }
        catch (OperationCanceledException) when (_isClosing || cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _viewModel.ReportPlaybackDeviceConfigurationFailure(
                DescribeFailure("读取播放设备", exception));
        }
    }

    /// <summary>
    /// The lock makes the check and the store atomic. A finished retry is replaced, so a later call
    /// reconnects again. A caller that joins a running retry gets that retry's cancellation token,
    /// not its own.
    /// </summary>
    private Task RetrySoundResponseOutputDevicesAsync(
        MonitoringProductComposition composition,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(composition);
        lock (_outputDeviceRecoveryTaskSync)
        {
            // A retry already running is reused rather than reconnecting twice.
            if (_outputDeviceRecoveryTask is { IsCompleted: false } current)
            {
                return current;
            }

            // The core method runs synchronously up to its first pending await, so the retry
            // banner is set while the lock is still held.
            _outputDeviceRecoveryTask = RetrySoundResponseOutputDevicesCoreAsync(composition, cancellationToken);
            return _outputDeviceRecoveryTask;
        }
    }

    private async Task RetrySoundResponseOutputDevicesCoreAsync(
        MonitoringProductComposition composition,
        CancellationToken cancellationToken)
    {
        _viewModel.BeginPlaybackDeviceConfigurationRetry();
        // The presentation was never configured, so the full configuration runs; it loads the
        // settings and refreshes the devices itself.
        if (_viewModel.SoundResponse is null)
        {
            await ConfigureSoundResponsePresentationAsync(composition, cancellationToken).ConfigureAwait(true);
            return;
        }

        if (_soundResponseOutputConfiguration is { } outputConfiguration)
        {
            try
            {
                await outputConfiguration.LoadAsync(cancellationToken).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // When reloading the settings fails, the device refresh is skipped so the reported
                // failure is not cleared by it.
                _viewModel.ReportPlaybackDeviceConfigurationFailure(
                    DescribeFailure("重新连接播放设备", exception));
                return;
            }
        }

        await RefreshSoundResponseOutputDevicesAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Starts the sound-response runtime for the current primary capture when the user first arms;
    /// a start already running is awaited instead of starting a second one.
    /// </summary>
    private async ValueTask EnsureSoundResponseRuntimeAsync(CancellationToken cancellationToken)
    {
        // The start runs on the UI thread, and the awaited dispatcher operation yields the start's
        // Task. WaitAsync lets this caller stop waiting on its own token without cancelling the
        // start, which runs under the window's lifetime token.
        Task initialization = await Dispatcher.InvokeAsync(StartSoundResponseInitialization);
        await initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a running start, a completed task when a bundle is already installed, a faulted task
    /// when capture is not ready, or a newly started initialization. Its caller runs it through the
    /// dispatcher, so the check and the later store both happen on the UI thread.
    /// </summary>
    private Task StartSoundResponseInitialization()
    {
        lock (_soundResponseInitializationTaskSync)
        {
            if (_soundResponseInitializationTask is { IsCompleted: false } running)
            {
                return running;
            }
        }

        // An installed bundle means there is nothing to start.
        if (Volatile.Read(ref _soundResponseBundle) is not null)
        {
            return Task.CompletedTask;
        }

        // Local copies ensure the null checks and the call below see the same values.
        var composition = _composition;
        var audioInputFleet = _audioInputHost;
        var configuration = _latestCaptureConfiguration;
        if (_isClosing || composition is null || audioInputFleet is null || configuration is null)
        {
            // The failure is returned as a faulted task rather than thrown, so it reaches the
            // awaiting arm request with its user-facing text.
            return Task.FromException(new InvalidOperationException(
                "麦克风录音输入尚未就绪；请等待设备连接后再开启声音响应。"));
        }

        // The runtime is built over the fleet's primary realtime host and the latest capture
        // configuration.
        var initialization = InitializeMonitoringRuntimeAsync(
            composition,
            audioInputFleet,
            audioInputFleet.PrimaryRealtimeHost,
            configuration,
            _startupLifetime.Token);
        lock (_soundResponseInitializationTaskSync)
        {
            // The task is stored even after it completes, so DrainSoundResponseInitializationAsync
            // can still await the last start.
            _soundResponseInitializationTask = initialization;
        }

        return initialization;
    }

    /// <summary>
    /// Waits for the last recorded start so shutdown does not race it. A failure outside the two
    /// guarded cases propagates to the caller.
    /// </summary>
    private async Task DrainSoundResponseInitializationAsync()
    {
        Task? initialization;
        lock (_soundResponseInitializationTaskSync)
        {
            initialization = _soundResponseInitializationTask;
        }

        if (initialization is null)
        {
            return;
        }

        try
        {
            await initialization.ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_startupLifetime.IsCancellationRequested)
        {
            // Close cancelled the start.
        }
        catch (Exception) when (_isClosing)
        {
            // The arm request that started the runtime has already reported the failure.
        }
    }

    /// <summary>
    /// Builds the runtime bundle over the shared render broker, with the relay as its monitoring
    /// isolation port until the WPF port is attached.
    /// </summary>
    private async Task<SoundResponseProductRuntimeBundle> CreateSoundResponseRuntimeBundleAsync(
        MonitoringProductComposition composition,
        MonitoringCaptureConfiguration configuration,
        SoundResponseMonitoringIsolationPortRelay relay,
        CancellationToken cancellationToken)
    {
        // The shared broker can be null. In that case OwnRenderBroker is true and the bundle gets
        // its own broker. The repository fills two separate store roles, and the configured rules
        // are converted from their snapshot.
        var renderBroker = _soundResponseOutputConfiguration?.RenderBroker;
        return await SoundResponseProductRuntimeBundle.CreateAsync(
            new SoundResponseProductRuntimeBundleOptions(
                composition.Clock,
                composition.Repository,
                composition.Repository,
                composition.DataDirectory,
                _soundResponseInputSessionId,
                composition.SoundResponseCandidateIngress,
                TriggerRuleSet.FromSnapshot(configuration.Rules),
                MonitoringIsolationPort: relay,
                RenderBroker: renderBroker,
                MonitoringRuntime: composition.Runtime,
                EventClassificationWorker: composition.EventClassificationWorker,
                ContaminationPersistence: composition.Repository,
                OwnRenderBroker: renderBroker is null,
                FeatureGate: composition.FeatureGate),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes the reason and text to the monitoring-stop pipeline, with the arguments in the other
    /// order.
    /// </summary>
    private Task StopAndDisposeSoundResponseRuntimeAsync(
        SoundResponseStopReason reason,
        string statusText) =>
        StopSoundResponsePipelineForMonitoringStopAsync(statusText, reason);

    /// <summary>
    /// Runs one maintenance step of the installed bundle. A success clears the fault banner raised
    /// earlier. Cancellation during close and disposal during stop are ignored.
    /// </summary>
    private async Task AdvanceSoundResponseRuntimeAsync()
    {
        var bundle = Volatile.Read(ref _soundResponseBundle);
        if (_isClosing || bundle is null)
        {
            return;
        }

        // One advance at a time; a tick arriving while one runs is skipped.
        if (Interlocked.Exchange(ref _soundResponseAdvancePending, 1) != 0)
        {
            // Exchange sets the flag and returns its old value, so only the caller that saw 0
            // proceeds. A second caller sees 1 and returns.
            return;
        }

        try
        {
            await bundle.AdvanceAsync(_startupLifetime.Token).ConfigureAwait(true);
            // The banner token is cleared only after a recovery, so successful ticks do not clear
            // someone else's report.
            if (_hasSoundResponseMaintenanceFault)
            {
                _hasSoundResponseMaintenanceFault = false;
                ClearOwnedOperationalFailure(ref _soundResponseOperationalFailureToken);
            }
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException)
        {
            // The bundle was stopped and disposed while this advance was queued.
        }
        catch (Exception exception)
        {
            // A lasting fault is reported once, not on every tick.
            if (!_hasSoundResponseMaintenanceFault)
            {
                _hasSoundResponseMaintenanceFault = true;
                _soundResponseOperationalFailureToken = _viewModel.ReportOperationalFailure(
                    DescribeFailure("声音响应维护", exception));
            }
        }
        finally
        {
            // Reset in finally, so a faulted advance does not block later ones.
            Volatile.Write(ref _soundResponseAdvancePending, 0);
        }
    }

    /// <summary>
    /// Stops all responses when a capture route reports an input boundary. The stop continues off
    /// the UI thread, and the user message is queued back to it. Exceptions other than disposal
    /// propagate to the caller.
    /// </summary>
    private async ValueTask HandleSoundResponseInputBoundaryAsync(
        string routeIdentity,
        SoundResponseInputBoundary boundary,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        var bundle = Volatile.Read(ref _soundResponseBundle);
        if (bundle is null || _isClosing)
        {
            return;
        }

        // Lost input ends every response; the user arms again once the input is back.
        try
        {
            await bundle.StopAllAsync(SoundResponseStopReason.InputDisconnected, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // The bundle was disposed by a concurrent stop, so there is nothing to report.
            return;
        }

        QueueUiAction(() => _ = _viewModel.SoundResponse?.ReportExternallyDisarmedAsync(
            $"收音设备 {routeIdentity} 输入中断：声音响应已停止，恢复后需手动重新开启。"));
    }

    /// <summary>
    /// Both the report and the token assignment run inside the queued UI action. The token is
    /// overwritten, so it refers to the most recent report.
    /// </summary>
    private void ReportSoundResponseFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        QueueUiAction(() =>
            _soundResponseOperationalFailureToken = _viewModel.ReportOperationalFailure(
                $"声音响应采集处理异常：{DescribeFailureDetail(exception)}"));
    }

    /// <summary>
    /// Returns false when the update cannot be dispatched any more, so the caller knows it was
    /// dropped. Otherwise it is posted at DataBind priority without waiting for it.
    /// </summary>
    private bool TryScheduleSoundResponseUiUpdate(Action update)
    {
        ArgumentNullException.ThrowIfNull(update);
        if (_isClosing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return false;
        }

        _ = Dispatcher.BeginInvoke(DispatcherPriority.DataBind, update);
        return true;
    }

    /// <summary>
    /// Completes synchronously. The page shows playing while any projected operation is in the
    /// Rendering state.
    /// </summary>
    private ValueTask ApplySoundResponseRuntimeStatusAsync(
        object source,
        SoundResponseRuntimeStatusSnapshot snapshot)
    {
        var bundle = Volatile.Read(ref _soundResponseBundle);
        // Updates from a runtime that is no longer installed are dropped.
        if (_isClosing || bundle is null || !ReferenceEquals(source, bundle.Runtime))
        {
            return ValueTask.CompletedTask;
        }

        var projected = bundle.ProjectPresentationStatus(snapshot);
        _viewModel.SoundResponse?.ReportResponsePlaying(projected.CurrentOperations.Any(
            operation => operation.State == SoundResponseOperationState.Rendering));
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Reports only drops from the current bundle's candidate pump with a positive count. The count
    /// is shown in the banner text.
    /// </summary>
    private ValueTask ApplySoundResponseDropDiagnosticAsync(
        object source,
        ResponseDecisionDroppedSnapshot snapshot)
    {
        var bundle = Volatile.Read(ref _soundResponseBundle);
        if (_isClosing || bundle is null || !ReferenceEquals(source, bundle.CandidatePump) || snapshot.TotalCount <= 0)
        {
            return ValueTask.CompletedTask;
        }

        _soundResponseOperationalFailureToken = _viewModel.ReportOperationalFailure(
            $"声音响应处理繁忙：已有 {snapshot.TotalCount} 个检测结果未能排队，期间的声音可能没有得到响应。");
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The sender is passed along so the apply step can compare it with the installed runtime. An
    /// event without a sender is dropped.
    /// </summary>
    private void SoundResponseRuntime_OnStatusChanged(object? sender, SoundResponseRuntimeStatusChangedEventArgs e)
    {
        if (sender is not null)
        {
            _soundResponseUiUpdates.PublishStatus(sender, e.Snapshot);
        }
    }

    /// <summary>
    /// The same sender forwarding as for status changes, here for the candidate pump.
    /// </summary>
    private void SoundResponsePump_OnDecisionDropped(object? sender, ResponseDecisionDroppedEventArgs e)
    {
        if (sender is not null)
        {
            _soundResponseUiUpdates.PublishDropDiagnostic(sender, e.Snapshot);
        }
    }

    private void SoundResponse_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change of the arming switch advances the runtime at once instead of at the next tick.
        if (e.PropertyName == nameof(SoundResponseViewModel.IsArmed))
        {
            // Fire and forget. An advance already running makes this one return at once.
            _ = AdvanceSoundResponseRuntimeAsync();
        }
    }

    private async void SoundResponseArmedSwitch_OnClick(object sender, RoutedEventArgs e)
    {
        // An indeterminate toggle, where IsChecked is null, is ignored.
        if (_isClosing ||
            sender is not System.Windows.Controls.Primitives.ToggleButton { IsChecked: { } armed } ||
            _viewModel.SoundResponse is not { } soundResponse)
        {
            return;
        }

        await soundResponse.SetArmedAsync(armed, _startupLifetime.Token).ConfigureAwait(true);
        // When the request was to arm but the model stayed disarmed, the refusal is shown as a
        // feature denial.
        if (armed && !soundResponse.IsArmed)
        {
            ShowFeatureDenial(ProductFeatures.SoundResponseAutomation, "声音响应没有开启：");
        }
    }

    private void NewSoundResponseRuleButton_OnClick(object sender, RoutedEventArgs e) =>
        OpenSoundResponseRuleEditor(null);

    /// <summary>
    /// The clicked button's DataContext is the rule row it sits in.
    /// </summary>
    private void EditSoundResponseRuleButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SoundResponseRuleListItemViewModel rule })
        {
            OpenSoundResponseRuleEditor(rule);
        }
    }

    /// <summary>
    /// The editor is modal over the main window and edits through the page's view model; a null
    /// rule opens a new one.
    /// </summary>
    private void OpenSoundResponseRuleEditor(SoundResponseRuleListItemViewModel? rule)
    {
        if (_isClosing || _viewModel.SoundResponse is not { } soundResponse)
        {
            return;
        }

        // The view model is prepared first, because the dialog binds to it directly. ShowDialog
        // blocks until the editor closes.
        soundResponse.OpenEditor(rule);
        new SoundResponseRuleEditorWindow { Owner = this, DataContext = soundResponse }.ShowDialog();
    }

    private async void ToggleSoundResponseRuleEnabledButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isClosing ||
            sender is not FrameworkElement { DataContext: SoundResponseRuleListItemViewModel rule } ||
            _viewModel.SoundResponse is not { } soundResponse)
        {
            return;
        }

        // Flips the rule's current enabled state.
        await soundResponse.SetRuleEnabledAsync(rule, !rule.IsEnabled, _startupLifetime.Token).ConfigureAwait(true);
    }

    private async void DeleteSoundResponseRuleButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isClosing ||
            sender is not FrameworkElement { DataContext: SoundResponseRuleListItemViewModel rule } ||
            _viewModel.SoundResponse is not { } soundResponse)
        {
            return;
        }

        await soundResponse.DeleteRuleAsync(rule, _startupLifetime.Token).ConfigureAwait(true);
    }

    private async void TestSoundResponseRuleButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isClosing ||
            sender is not FrameworkElement { DataContext: SoundResponseRuleListItemViewModel rule } ||
            _viewModel.SoundResponse is not { } soundResponse)
        {
            return;
        }

        await soundResponse.RequestManualTestAsync(rule, _startupLifetime.Token).ConfigureAwait(true);
    }

    /// <summary>
    /// The test tone goes to the device option bound to the clicked row.
    /// </summary>
    private async void PlaybackDeviceTestButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_isClosing ||
            sender is not FrameworkElement { DataContext: SoundResponseOutputDeviceOption device } ||
            _viewModel.SoundResponse?.OutputDevices is not { } section)
        {
            return;
        }

        await section.PlayTestToneAsync(device, _startupLifetime.Token).ConfigureAwait(true);
    }
}
