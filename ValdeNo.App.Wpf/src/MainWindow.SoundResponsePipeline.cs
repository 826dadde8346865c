/*
 * Brings the sound-response pipeline up and down alongside monitoring in the main window. Startup
 * builds the runtime bundle on a thread-pool task and installs it as a capture sink on the audio
 * input fleet. It then attaches WPF monitoring isolation, runs either recovery or a fresh
 * bootstrap, and wires the controls, event handlers and window fields, publishing the bundle last.
 * If startup fails, only the steps it recorded as done are undone and the original exception is
 * rethrown. Stopping reads the published bundle, stops and detaches everything, and collects each
 * step's failure so that later steps still run.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using ValdeNo.App.Wpf.SoundResponse;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Application.Statistics;
using ValdeNo.Core;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.ViewModels;
using Microsoft.Win32;

namespace ValdeNo.App.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Requires _soundResponseSessionControl to be set already; otherwise it throws before any side
    /// effect. Returns at once when a bundle is already published.
    /// </summary>
    private async Task InitializeMonitoringRuntimeAsync(
        MonitoringProductComposition composition,
        RealtimeAudioInputHostFleet audioInputFleet,
        RealtimeAudioInputHost audioInputHost,
        MonitoringCaptureConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(composition);
        ArgumentNullException.ThrowIfNull(audioInputFleet);
        ArgumentNullException.ThrowIfNull(audioInputHost);
        ArgumentNullException.ThrowIfNull(configuration);

        if (_soundResponseBundle is not null)
        {
            return;
        }

        var responseControl = _soundResponseSessionControl
            ?? throw new InvalidOperationException("声音响应设置尚未完成本地配置恢复。");
        // The relay is created outside the try so the catch can dispose it. It is stored in
        // _soundResponseIsolationRelay only on success, and the stop method later disposes it from
        // there.
        var relay = new SoundResponseMonitoringIsolationPortRelay();
        SoundResponseProductRuntimeBundle? responseBundle = null;
        SoundResponseProductRuntimeSessionBridge? responseBridge = null;
        // These two flags record which side effects have happened, so the catch undoes only those.
        var installedFleetSink = false;
        var attachedResponseControl = false;

        try
        {
            // Task.Run keeps bundle creation off the calling thread. ConfigureAwait(true) returns
            // to the captured context, so the following steps that touch window fields and view
            // models run there.
            var audioRuntimeTask = Task.Run(() => CreateSoundResponseRuntimeBundleAsync(composition, configuration, relay, cancellationToken), cancellationToken);
            responseBundle = await audioRuntimeTask.ConfigureAwait(true);
            // A newly created runtime must start disarmed. An armed one is rejected before it is
            // installed anywhere, and the catch then disposes it.
            if (responseBundle.Runtime.IsArmed)
            {
                throw new InvalidOperationException(
                    "声音响应启动恢复违反默认关闭边界，已拒绝安装运行时。");
            }

            // ReportSoundResponseFailure is handed over as the sink's failure callback. The host
            // and fleet fields are set right after, so the stop method can find the sink to remove
            // it.
            audioInputFleet.InstallSoundResponseCaptureSink(
                responseBundle,
                ReportSoundResponseFailure);
            _soundResponseCaptureHost = audioInputHost;
            _soundResponseCaptureFleet = audioInputFleet;
            installedFleetSink = true;
            var wpfContextProvider = new RealtimeAudioInputHostSoundResponseContextProvider(
                audioInputHost,
                _soundResponseInputSessionId);

            await responseBundle.AttachWpfMonitoringIsolationAsync(
                new WpfResponseMonitoringIsolationDependencies(
                    audioInputHost,
                    composition.Runtime,
                    composition.EventClassificationWorker,
                    composition.CreateSessionStartRequest,
                    wpfContextProvider,
                    audioInputFleet,
                    composition.RuntimeChannels),
                cancellationToken).ConfigureAwait(true);

            // Recovery and bootstrap are alternatives chosen by HasRecoveryUncertainty. Both run
            // only after WPF isolation is attached, and both finish before secondary inputs
            // restart and the session bridge is created.
            if (responseBundle.HasRecoveryUncertainty)
            {
                await responseBundle.RecoverAfterVerifiedWpfContinuityAsync(cancellationToken)
                    .ConfigureAwait(true);
            }
            else
            {
                await responseBundle.BootstrapVerifiedWpfCandidateAdmissionAsync(cancellationToken)
                    .ConfigureAwait(true);
            }
            await audioInputFleet.RestartSecondaryInputsForSoundResponseAsync(cancellationToken)
                .ConfigureAwait(true);
            responseBridge = responseBundle.CreateSessionBridge(
                wpfContextProvider);
            _soundResponseManualTestRequest?.Attach(responseBundle);
            _soundResponseCaptureProfileControl?.Attach(responseBundle);
            _viewModel.SoundResponse?.RefreshCaptureProfileFromControl();
            responseControl.Attach(responseBridge);
            attachedResponseControl = true;
            _soundResponseIsolationRelay = relay;
            _soundResponseSessionBridge = responseBridge;
            composition.SetContaminationQualificationExportGate(responseBundle.ContaminationExportGate);
            responseBundle.Runtime.StatusChanged += SoundResponseRuntime_OnStatusChanged;
            responseBundle.CandidatePump.ResponseDecisionDropped += SoundResponsePump_OnDecisionDropped;
            // The bundle is published last, so a reader using Volatile.Read, such as the stop
            // method, sees it only after all wiring above is in place.
            Volatile.Write(ref _soundResponseBundle, responseBundle);

            // The drop handler was attached only at this point, so drops counted during startup
            // are pushed to the UI once here.
            if (responseBundle.CandidatePump.DropDiagnostics.TotalCount > 0)
            {
                _soundResponseUiUpdates.PublishDropDiagnostic(
                    responseBundle.CandidatePump,
                    responseBundle.CandidatePump.DropDiagnostics);
            }

            _hasSoundResponseMaintenanceFault = false;
            var soundResponseViewModel = _viewModel.SoundResponse;
            if (soundResponseViewModel is not null)
            {
                await soundResponseViewModel.ReportExternallyDisarmedAsync(
                    "麦克风录音输入已验证；声音响应仍默认关闭，需由用户手动开启。")
                    .ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            // Each undo step swallows InvalidOperationException, so one failing detach does not
            // skip the rest. Disposal below swallows any exception.
            if (attachedResponseControl && responseBridge is not null)
            {
                try
                {
                    responseControl.Detach(responseBridge);
                }
                catch (InvalidOperationException)
                {
                }
            }

            if (responseBundle is not null)
            {
                responseBundle.Runtime.StatusChanged -= SoundResponseRuntime_OnStatusChanged;
                responseBundle.CandidatePump.ResponseDecisionDropped -= SoundResponsePump_OnDecisionDropped;
                // The field is cleared only when it still holds this bundle. That is only the case
                // when the failure came after the publish, for example from the drop diagnostic or
                // the disarm report.
                Interlocked.CompareExchange(ref _soundResponseBundle, null, responseBundle);
                try
                {
                    _soundResponseManualTestRequest?.Detach(responseBundle);
                }
                catch (InvalidOperationException)
                {
                }
                try
                {
                    _soundResponseCaptureProfileControl?.Detach(responseBundle);
                    _viewModel.SoundResponse?.RefreshCaptureProfileFromControl();
                }
                catch (InvalidOperationException)
                {
                }
            }

            // The host and fleet fields are cleared only when removing the sink succeeds.
            if (installedFleetSink && responseBundle is not null)
            {
                try
                {
                    audioInputFleet.RemoveSoundResponseCaptureSink(responseBundle);
                    _soundResponseCaptureHost = null;
                    _soundResponseCaptureFleet = null;
                }
                catch (InvalidOperationException)
                {
                }
            }

            if (responseBundle is not null)
            {
                try
                {
                    await responseBundle.DisposeAsync().ConfigureAwait(true);
                }
                catch (Exception)
                {
                }
            }

            relay.Dispose();
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace. Exceptions
            // swallowed during cleanup are not surfaced.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    private async Task StopSoundResponsePipelineForMonitoringStopAsync(
        string statusText,
        SoundResponseStopReason reason)
    {
        // With no published bundle there is nothing to tear down, so only the disarmed status is
        // reported.
        var bundle = Volatile.Read(ref _soundResponseBundle);
        if (bundle is null)
        {
            var idleSoundResponseViewModel = _viewModel.SoundResponse;
            if (idleSoundResponseViewModel is not null)
            {
                await idleSoundResponseViewModel.ReportExternallyDisarmedAsync(statusText).ConfigureAwait(true);
            }
            return;
        }

        // Failures from the teardown steps are gathered here instead of being thrown, so every
        // later step still runs and they are reported together at the end.
        var stopFailures = new List<Exception>();
        try
        {
            // CancellationToken.None stops the shutdown from being cut short by cancellation.
            await bundle.StopAllAsync(
                reason,
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            stopFailures.Add(exception);
        }

        // The bundle is unpublished whether or not StopAllAsync succeeded.
        Interlocked.CompareExchange(ref _soundResponseBundle, null, bundle);
        bundle.Runtime.StatusChanged -= SoundResponseRuntime_OnStatusChanged;
        bundle.CandidatePump.ResponseDecisionDropped -= SoundResponsePump_OnDecisionDropped;
        // Both fields are read and cleared before removal, so they end up null even if removal
        // throws.
        var captureHost = _soundResponseCaptureHost;
        var captureFleet = _soundResponseCaptureFleet;
        _soundResponseCaptureHost = null;
        _soundResponseCaptureFleet = null;
        // The fleet is preferred. The host is used only when no fleet was recorded.
        if (captureFleet is not null)
        {
            try
            {
                captureFleet.RemoveSoundResponseCaptureSink(bundle);
            }
            catch (InvalidOperationException exception)
            {
                stopFailures.Add(exception);
            }
        }
        else if (captureHost is not null)
        {
            try
            {
                captureHost.RemoveSoundResponseCaptureSink(bundle);
            }
            catch (InvalidOperationException exception)
            {
                stopFailures.Add(exception);
            }
        }
        // The bridge field is cleared before detaching, so a failed detach does not leave a stale
        // bridge behind.
        var sessionBridge = _soundResponseSessionBridge;
        _soundResponseSessionBridge = null;
        if (sessionBridge is not null && _soundResponseSessionControl is { } responseControl)
        {
            try
            {
                responseControl.Detach(sessionBridge);
            }
            catch (InvalidOperationException exception)
            {
                stopFailures.Add(exception);
            }
        }
        try
        {
            _soundResponseManualTestRequest?.Detach(bundle);
        }
        catch (InvalidOperationException exception)
        {
            stopFailures.Add(exception);
        }
        try
        {
            _soundResponseCaptureProfileControl?.Detach(bundle);
            _viewModel.SoundResponse?.RefreshCaptureProfileFromControl();
        }
        catch (InvalidOperationException exception)
        {
            stopFailures.Add(exception);
        }

        try
        {
            // Disposal comes after every detach, so no attached control still refers to a bundle
            // that is being disposed.
            await bundle.DisposeAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            stopFailures.Add(exception);
        }

        // The relay is disposed after the bundle it was passed to at creation.
        var relay = _soundResponseIsolationRelay;
        _soundResponseIsolationRelay = null;
        relay?.Dispose();

        var soundResponseViewModel = _viewModel.SoundResponse;
        if (soundResponseViewModel is not null)
        {
            await soundResponseViewModel.ReportExternallyDisarmedAsync(statusText).ConfigureAwait(true);
        }

        // Only the count and the first failure's detail are shown. For example, if removing the
        // sink and disposing both fail, the message reports 2 and describes the sink failure,
        // since it was added first.
        if (stopFailures.Count > 0)
        {
            _viewModel.ReportOperationalFailure(
                $"声音响应已请求停止并关闭，但 {stopFailures.Count} 个收尾步骤需要检查：{DescribeFailureDetail(stopFailures[0])}");
        }
    }
}
