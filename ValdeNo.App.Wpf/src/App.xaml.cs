/*
 * Starts the WPF application and, when asked, relaunches it after it exits. OnStartup resolves the
 * launch profile and claims the single instance. It then builds the storage store and feature
 * gate, and hands them to CreateAndShowNormalProductWindowAsync. That method runs
 * CreateNormalProductStartupAsync, so pending storage migration finishes and is checked before the
 * monitoring composition or any window exists. Any startup exception becomes a failure window.
 * TryScheduleRestartAfterShutdown only records a start request and a recovery callback in shared
 * fields; OnExit consumes them after releasing the single-instance service.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using ValdeNo.App.Wpf.Membership;
using ValdeNo.App.Wpf.Services;
using ValdeNo.Application.Membership;
using ValdeNo.Application.Storage;

namespace ValdeNo.App.Wpf;

/// <summary>正式安装必须先确认存储目录已稳定提交，再创建进程内核。</summary>
internal sealed record NormalProductStartup(
    StorageLocationStore StorageLocationStore,
    StorageDirectoryMigrationResult StorageDirectoryMigrationResult,
    MonitoringProductComposition Composition);

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Disposed in OnExit before any scheduled restart is started.
    /// </summary>
    private SingleInstanceActivationService? _singleInstanceActivation;
    /// <summary>
    /// Set only by TryScheduleRestartAfterShutdown, together with the recovery field below, and
    /// read and cleared by OnExit. While it is non-null, further scheduling calls succeed without
    /// replacing it.
    /// </summary>
    private ProcessStartInfo? _restartAfterShutdown;
    private Action? _restartFailureRecovery;
    /// <summary>
    /// Runs in a fixed order: migrate, re-read the location, check the journal when blocked, then
    /// compose. Nothing is created before the composition, so a throw here leaves nothing to
    /// release; exceptions reach the caller unchanged.
    /// </summary>
    internal static async Task<NormalProductStartup> CreateNormalProductStartupAsync(
        StorageLocationStore storageLocationStore,
        IStorageDirectoryMigrationService storageDirectoryMigrationService,
        Func<string, Task<MonitoringProductComposition>> createCompositionAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(storageLocationStore);
        ArgumentNullException.ThrowIfNull(storageDirectoryMigrationService);
        ArgumentNullException.ThrowIfNull(createCompositionAsync);

        // ConfigureAwait(true) resumes on the caller's context, which is the UI thread when called
        // from OnStartup.
        StorageDirectoryMigrationResult migrationResult =
            await storageDirectoryMigrationService.MigratePendingAsync(cancellationToken)
                .ConfigureAwait(true);
        // Re-reading after migration catches control data that changed since migration finished.
        // The paths are compared ignoring case, so D:\Data against d:\data passes, while any other
        // directory throws before storage is opened.
        StorageLocationLoadResult locationAfterMigration = storageLocationStore.Load();
        if (!string.Equals(
                locationAfterMigration.ActiveDataDirectory,
                migrationResult.ActiveDataDirectory,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "存储位置控制信息在启动迁移完成后发生变化；为避免打开错误的数据目录，本次不会创建本地高噪记录服务。");
        }

        // A blocked move that is still pending is allowed to continue only when the migration
        // journal loads. Without a readable journal, creating writable storage could change the
        // source data and make the recovery list stale.
        if (migrationResult.Status == StorageDirectoryMigrationStatus.Blocked &&
            locationAfterMigration.PendingMigration is not null)
        {
            // If the journal loads, startup continues even though the migration reported Blocked.
            StorageDirectoryMigrationJournalLoadResult journal =
                storageLocationStore.LoadMigrationJournal();
            if (journal.Status != StorageDirectoryMigrationJournalLoadStatus.Loaded)
            {
                // The migration's message takes precedence over the journal's, and the fixed text
                // is used only when both are null.
                string detail = migrationResult.UserVisibleMessage
                    ?? journal.UserVisibleMessage
                    ?? "已开始的迁移日志尚未完成。";
                throw new InvalidOperationException(
                    "存储目录迁移仍需恢复：" + detail +
                    " 请移除目标目录中的外来内容或恢复目标目录可用性后重启重试；" +
                    "为防止源数据继续变化使恢复清单失效，本次不会创建可写本地存储。");
            }
        }

        // The directory is the migration result's, which the check above proved equal to the
        // store's current one.
        MonitoringProductComposition composition =
            await createCompositionAsync(migrationResult.ActiveDataDirectory)
                .ConfigureAwait(true);
        return new NormalProductStartup(storageLocationStore, migrationResult, composition);
    }

    /// <summary>正式 UI 必须在存储组合完成后才创建；创建或显示前失败时释放已创建资源。</summary>
    internal static async Task<TWindow> CreateAndShowNormalProductWindowAsync<TWindow>(
        StorageLocationStore storageLocationStore,
        IStorageDirectoryMigrationService storageDirectoryMigrationService,
        Func<string, Task<MonitoringProductComposition>> createCompositionAsync,
        Func<NormalProductStartup, TWindow> createWindow,
        Action<TWindow> showWindow,
        CancellationToken cancellationToken = default)
        where TWindow : class
    {
        ArgumentNullException.ThrowIfNull(createWindow);
        ArgumentNullException.ThrowIfNull(showWindow);

        // Ownership of the composition moves to the window once it is shown, and nulling startup
        // records that move. The catch disposes the composition only while this method still owns
        // it. If startup creation itself throws, startup stays null and nothing is disposed.
        NormalProductStartup? startup = null;
        try
        {
            startup = await CreateNormalProductStartupAsync(
                storageLocationStore,
                storageDirectoryMigrationService,
                createCompositionAsync,
                cancellationToken).ConfigureAwait(true);
            TWindow window = createWindow(startup);
            showWindow(window);
            startup = null;
            return window;
        }
        catch
        {
            if (startup is not null)
            {
                try
                {
                    // The continuation may resume off the UI thread; only the rethrow follows it.
                    await startup.Composition.DisposeAsync().ConfigureAwait(false);
                }
                catch
                {
                    // 启动失败按用户改正路径发布；释放残留错误不能隐藏原始失败。
                }
            }

            // A bare throw keeps the original exception and stack trace. Disposal errors were
            // already swallowed so they cannot replace it.
            throw;
        }
    }

    /// <summary>
    /// async void, so every awaited step sits inside try blocks that turn exceptions into a failure
    /// window instead of letting them escape. A bad launch profile is shown the same way, before
    /// any single-instance claim.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ApplicationLaunchProfile launchProfile;
        try
        {
            launchProfile = ApplicationLaunchProfile.ResolveCurrentAssembly();
        }
        catch (Exception exception)
        {
            MainWindow malformedPreviewWindow = ValdeNo.App.Wpf.MainWindow.CreateStartupFailure(exception);
            MainWindow = malformedPreviewWindow;
            malformedPreviewWindow.Show();
            return;
        }

        // RequestMainWindowActivation is the callback that surfaces this instance's window. When
        // another instance already exists, this process shuts down without showing anything.
        _singleInstanceActivation = SingleInstanceActivationService.TryStart(
            launchProfile.ApplicationId,
            RequestMainWindowActivation,
            out SingleInstanceActivationOutcome activationOutcome);
        if (activationOutcome == SingleInstanceActivationOutcome.ExistingInstance)
        {
            Shutdown();
            return;
        }

        if (IsDemoRequested(e.Args))
        {
            var demoWindow = new MainWindow(useDemoInput: true);
            MainWindow = demoWindow;
            demoWindow.Show();
            return;
        }

        try
        {
            // A preview profile that is not isolated bootstraps from the current user's production
            // store. This happens before the profile's own store is created below.
            if (launchProfile.IsPreview && !launchProfile.IsLanlemexIsolated)
            {
                PreviewConfigurationBootstrapper.BootstrapFromProduction(
                    launchProfile,
                    StorageLocationStore.CreateForCurrentUser());
            }
            StorageLocationStore storageLocationStore = launchProfile.CreateStorageLocationStore();
            // In membership preview no bridge gate is built and a mutable gate stands in.
            // Otherwise the gate's refresh is started and not awaited, so startup does not wait on
            // it.
            var gate = MembershipPreviewRuntime.IsRequested ? null : new NoiseResponseGate(MembershipBridgeClient.Shared);
            _ = gate?.RefreshAsync();
            IProductFeatureGate membershipFeatureGate = MembershipPreviewRuntime.IsRequested
                ? new MutableProductFeatureGate()
                : gate!;
            MainWindow normalWindow = await CreateAndShowNormalProductWindowAsync(
                storageLocationStore,
                new StorageDirectoryMigrationService(storageLocationStore),
                activeDataDirectory => MonitoringProductComposition.CreateAsync(
                    activeDataDirectory,
                    featureGate: membershipFeatureGate),
                startup => new MainWindow(
                    startup.Composition,
                    startup.StorageLocationStore,
                    startup.StorageDirectoryMigrationResult,
                    launchProfile.AllowWindowsStartupRegistration),
                normalWindow =>
                {
                    // MainWindow is assigned before Show, so activation requests queued from here
                    // on find the window.
                    MainWindow = normalWindow;
                    normalWindow.Show();
                }).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // Failures from bootstrap, store creation, migration checks, composition or window
            // creation all end here. The exception, including the migration messages above, goes
            // to the failure window.
            MainWindow startupFailureWindow = ValdeNo.App.Wpf.MainWindow.CreateStartupFailure(exception);
            MainWindow = startupFailureWindow;
            startupFailureWindow.Show();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstanceActivation?.Dispose();
        _singleInstanceActivation = null;
        // The fields are copied and cleared before the launch, so a scheduled restart is attempted
        // at most once.
        ProcessStartInfo? restart = _restartAfterShutdown;
        Action? restartRecovery = _restartFailureRecovery;
        _restartAfterShutdown = null;
        _restartFailureRecovery = null;
        if (restart is not null)
        {
            try
            {
                using Process? replacement = Process.Start(restart);
                if (replacement is null)
                {
                    throw new IOException("操作系统未创建新的应用进程。");
                }
            }
            catch (Exception exception) when (
                exception is IOException or
                UnauthorizedAccessException or
                InvalidOperationException or
                System.ComponentModel.Win32Exception)
            {
                try
                {
                    // Errors from the recovery callback are ignored so the log entry and message
                    // box still happen.
                    restartRecovery?.Invoke();
                }
                catch { }
                LanlemexUiLog.Write("没能自动重新打开", exception.Message);
                System.Windows.MessageBox.Show(
                    "没能自动重新打开。请手动打开软件，保存位置不变。",
                    "Lanlemex 噪音监测",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        base.OnExit(e);
    }

    /// <summary>当前进程退出后再启动新进程；最终写入方必须等待本方法返回。</summary>
    internal bool TryScheduleRestartAfterShutdown(
        Action recoverLaunchFailure,
        out string? failure)
    {
        // A second call while a restart is pending reports success and keeps the first recovery
        // callback; the new recoverLaunchFailure is not stored.
        if (_restartAfterShutdown is not null)
        {
            failure = null;
            return true;
        }

        // The path must be non-blank, fully qualified and existing, or nothing is scheduled and
        // false is returned with a message.
        string? executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath) ||
            !Path.IsPathFullyQualified(executablePath) ||
            !File.Exists(executablePath))
        {
            failure = "无法确定当前应用程序的完整路径，存储位置未更改。";
            return false;
        }

        // The working directory is the executable's folder, falling back to the current directory
        // when GetDirectoryName returns null.
        string normalizedExecutable = Path.GetFullPath(executablePath);
        var startInfo = new ProcessStartInfo(normalizedExecutable)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(normalizedExecutable) ?? Environment.CurrentDirectory
        };
        // The first command-line element is the program itself and is skipped. The rest go through
        // ArgumentList, so each is passed as its own argument.
        foreach (string argument in Environment.GetCommandLineArgs().Skip(1))
        {
            startInfo.ArgumentList.Add(argument);
        }

        _restartAfterShutdown = startInfo;
        _restartFailureRecovery = recoverLaunchFailure;
        failure = null;
        return true;
    }

    /// <summary>
    /// Ignored once dispatcher shutdown has begun. Otherwise the work is queued with BeginInvoke,
    /// so the caller does not wait for the UI thread.
    /// </summary>
    private void RequestMainWindowActivation()
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            // Acts only when the current MainWindow is this app's MainWindow type; the normal,
            // demo and failure windows all are.
            if (MainWindow is MainWindow window)
            {
                window.ShowAndActivateFromExternalRequest();
            }
        });
    }

    private static bool IsDemoRequested(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        return false;
    }
}
