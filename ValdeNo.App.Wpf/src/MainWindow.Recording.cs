/*
 * Starts high-noise recording from the main window and feeds each start result back into the view
 * model. A start is refused unless the frozen capture configuration's trigger threshold equals the
 * confirmed dBA threshold. It then fences the audio host's runtime batch admission and starts
 * either one default-device session or a primary session followed by the secondary channels. Each
 * result's terminal event persistences are pushed into the UI, and their ids are acknowledged
 * against the durable event outbox in the background. The same partial also drives the recording
 * timer, the trend chart's recording marks, the statistics bars and heat grid, and a bounded
 * sound-type map kept in a JSON file.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValdeNo.App.Wpf.Services;
using ValdeNo.App.Wpf.Theme;
using ValdeNo.Application.Events;
using ValdeNo.Application.Export;
using ValdeNo.Application.Membership;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.Statistics;
using ValdeNo.Presentation.ViewModels;
using WindowPoint = System.Windows.Point;

namespace ValdeNo.App.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// A closing window counts as ready, which skips every other check. Otherwise readiness needs
    /// the view model to allow a start, a frozen capture configuration and a confirmed threshold.
    /// </summary>
    private bool IsReadyToStartHighNoiseRecord()
    {
        if (_isClosing)
        {
            return true;
        }

        if (!_viewModel.CanStart || _latestCaptureConfiguration is not { } configuration ||
            !_viewModel.TryGetConfirmedThreshold(out var confirmedThresholdDba))
        {
            return false;
        }

        // Exact equality: a configuration frozen at 70 with a confirmed 70 is ready, but one still
        // at 65 is not.
        return configuration.Rules.TriggerThresholdDecibelsA == confirmedThresholdDba;
    }

    /// <summary>
    /// The condition is evaluated before each delay, so it runs at least once even with a zero
    /// timeout. With a 1 s timeout and 200 ms interval, checks happen at about 0, 0.2, … 1.0 s, and
    /// the last one returns false only if the condition still fails. The deadline uses wall-clock
    /// UTC time, so system clock changes move it.
    /// </summary>
    internal static async Task<bool> PollUntilAsync(
        Func<bool> condition,
        TimeSpan timeout,
        TimeSpan interval,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(condition);
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (condition())
            {
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            // Resuming on the captured context keeps each condition call on the same thread as the
            // caller. Cancellation surfaces as an exception from the delay rather than as a false
            // result.
            await Task.Delay(interval, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// The guards run in a fixed order, and each one returns before the control operation is
    /// claimed. Only after TryBeginControlOperation succeeds does the finally block release it.
    /// </summary>
    private async Task StartHighNoiseRecordAsync()
    {
        if (_composition is null || !_viewModel.CanStart || _isClosing)
        {
            return;
        }

        // While detection or evidence consumption is faulted, no new session starts. The user is
        // pointed to the recovery action instead.
        if (_isDetectionConsumptionFaulted)
        {
            ReportDetectionOperationalFailure("事件检测或证据写入已暂停；点击“恢复高噪记录”可安全建立新会话。");
            return;
        }

        if (_latestCaptureConfiguration is not { } configuration)
        {
            ReportControlOperationalFailure("开始高噪记录失败：尚未获得当前录音设备的冻结配置。");
            return;
        }

        // This repeats the readiness comparison so that a threshold changed since the button was
        // enabled blocks the start.
        if (!_viewModel.TryGetConfirmedThreshold(out var confirmedThresholdDba) ||
            configuration.Rules.TriggerThresholdDecibelsA != confirmedThresholdDba)
        {
            _viewModel.ReportCaptureConfigurationFailure(
                "开始高噪记录不可用：当前收音设备尚未应用设定阈值，请稍候重试。");
            return;
        }

        // Declining consent leaves without touching the control-operation flag.
        if (_viewModel.IsEvidenceRetentionConsentRequired && !AcceptEvidenceRetentionConsent(_composition))
        {
            return;
        }

        // This acts as a reentrancy guard: a second click while a start is in flight returns here.
        if (!_viewModel.TryBeginControlOperation())
        {
            return;
        }

        try
        {
            // Batch admission and the initialized-runtime snapshot must be one
            // fleet operation.  Do not re-enter under the event consumer's
            // lifecycle/storage barriers; fencing prevents ABA, and the fleet
            // serializer prevents a shared endpoint from being started twice.
            IAsyncDisposable? batchFence = null;
            // Waiting for the fence uses the startup lifetime token, so shutdown cancels the wait.
            // The resulting exception is reported through the catch below.
            if (_audioInputHost is { } audioInputHost)
            {
                batchFence = await audioInputHost.FenceRuntimeBatchAdmissionAndDrainAsync(_startupLifetime.Token)
                    .ConfigureAwait(true);
            }

            await using var batchAdmission = (batchFence ?? NoOpAsyncDisposable.Instance).ConfigureAwait(false);

            // Without an audio host, the start falls back to following the system default device.
            var resolvedSelection = _audioInputHost?.Selection ?? CaptureEndpointSelectionSet.FollowSystemDefault();
            if (resolvedSelection.FollowsSystemDefault)
            {
                // This path passes no cancellation token, so once called it runs to completion
                // even if startup is cancelled.
                var result = await _composition.StartAsync(configuration, CancellationToken.None)
                    .ConfigureAwait(true);
                EnsureApplied(result, "开始高噪记录");
                if (result.Session is { } startedSession)
                {
                    // Continuity tracking restarts from the new session's start time.
                    _audioInputHost?.ResetRuntimeContinuityAtOrAfter(startedSession.StartedAt);
                }
                // Elapsed time counts from the confirmed start of event recording, not from
                // session start.
                _viewModel.ApplyConfirmedRuntimeRecordingState(
                    result.IsEventRecording,
                    CalculateRecordingElapsed(_composition, result));
                ApplyTerminalEventPersistences(result);
            }
            else
            {
                // Each pair is keyed by endpoint identity. Only endpoints that currently publish a
                // configuration are included.
                var confirmedConfigurations = GetAvailableExplicitCaptureConfigurations(resolvedSelection);
                if (confirmedConfigurations.Length == 0)
                {
                    throw new InvalidOperationException(
                        "所选收音设备当前都未发布可用的真实 PCM 配置，无法开始高噪记录。");
                }

                // Starting under the shared dBA gate provides a second local
                // typed-validation race check without requiring another driver
                // enumeration cycle.
                if (confirmedConfigurations.Any(pair =>
                        pair.Value.Rules.TriggerThresholdDecibelsA != confirmedThresholdDba))
                {
                    throw new InvalidOperationException(
                        "至少一个可用收音通道尚未应用当前 dBA 阈值，请稍候重试。");
                }

                // The primary is chosen by identity from the selection, never by position among
                // the available pairs.
                var primaryRouteIdentity = resolvedSelection.PrimaryEndpointIdentity;
                var primaryConfiguration = confirmedConfigurations.FirstOrDefault(pair =>
                    string.Equals(pair.Key, primaryRouteIdentity, StringComparison.Ordinal));
                // FirstOrDefault on key/value pairs yields a default pair with a null key when the
                // primary is absent, hence this key check.
                if (string.IsNullOrEmpty(primaryConfiguration.Key))
                {
                    throw new InvalidOperationException(
                        "主收音设备当前未发布可用配置，无法建立主记录会话；其他设备不会冒充主设备。");
                }

                // The primary starts first. If it throws, the catch reports the failure and no
                // secondary channel is started.
                var primaryResult = await _composition.StartAsync(primaryConfiguration.Value, _startupLifetime.Token)
                    .ConfigureAwait(true);
                EnsureApplied(primaryResult, "开始主收音通道高噪记录");
                ApplyTerminalEventPersistences(primaryResult);
                if (primaryResult.Session is { } primarySession)
                {
                    _audioInputHost?.ResetRuntimeContinuityAtOrAfter(primaryRouteIdentity!, primarySession.StartedAt);
                }

                // Ordinal comparison excludes the primary by exact identity, leaving only
                // secondaries.
                var secondaryConfigurations = confirmedConfigurations
                    .Where(pair => !string.Equals(pair.Key, primaryRouteIdentity, StringComparison.Ordinal))
                    .ToArray();
                var secondaryResult = await _composition.StartChannelsAsync(secondaryConfigurations, _startupLifetime.Token)
                    .ConfigureAwait(true);
                // Only applied outcomes get their persistences applied and continuity reset. With
                // three selected endpoints, two secondaries are expected, and if only one applies,
                // the partial report receives 2 expected and 1 started.
                var startedSecondaryOutcomes = secondaryResult.Outcomes
                    .Where(outcome => outcome.Result?.IsApplied == true)
                    .ToArray();
                foreach (var outcome in startedSecondaryOutcomes)
                {
                    var channelResult = outcome.Result!;
                    ApplyTerminalEventPersistences(channelResult);
                    if (channelResult.Session is { } channelSession)
                    {
                        _audioInputHost?.ResetRuntimeContinuityAtOrAfter(
                            outcome.EndpointIdentity, channelSession.StartedAt);
                    }
                }

                // Later successes must still be recorded and acknowledged even
                // when another selected secondary endpoint fails.
                ReportPartialFleetOperation(
                    "开始副收音通道高噪记录",
                    resolvedSelection.Count - 1,
                    secondaryResult,
                    startedSecondaryOutcomes.Length);

                // Fleet start cannot publish an exact multichannel excess
                // interval across per-endpoint cadences.  Preserve the fleet's
                // duration; suppress the primary's narrower elapsed value to
                // prevent coupled Home/statistics claims.
                _viewModel.ApplyConfirmedRuntimeRecordingState(false, TimeSpan.Zero);
            }

            // Resume monitoring also means a fresh coarse activity observation.
            // Do not let a drawer declaration from the previous idle interval
            // suppress the first new-session high-noise record unexpectedly.
            _viewModel.ClearHomeActivityDeclaration();

            // Runtime facts were applied first.  A detection/evidence quarantine
            // is deliberately not copied into this start result.
            _viewModel.ApplyConfirmedRuntimeState(MonitoringRunState.Monitoring);
            // A previous control failure message is cleared only after the whole start succeeded.
            ClearControlOperationalFailure();
            // Without the licence grant the runtime skips every event, so the user is told why.
            ShowFeatureDenial(ProductFeatures.AutomaticRecording, "高噪记录已开始，但暂不保存录音：");
        }
        catch (Exception exception)
        {
            // Any exception from the fence, the guards or the starts becomes a single control
            // failure message.
            ReportControlOperationalFailure(DescribeFailure("开始高噪记录", exception));
        }
        finally
        {
            // This always releases the claim taken by TryBeginControlOperation, so later control
            // operations are not locked out.
            _viewModel.CompleteControlOperation();
        }
    }

    /// <summary>
    /// Shows the licence gate's own denial text when it refuses the feature; false when the feature
    /// is granted or the gate gives no reason.
    /// </summary>
    private bool ShowFeatureDenial(string featureCode, string refusedText)
    {
        // A gate that does not implement the denial-reason interface shows nothing, even when it
        // refuses the feature.
        if (_composition?.FeatureGate is not IProductFeatureDenialReason reason ||
            _composition.FeatureGate.Allows(featureCode))
        {
            return false;
        }

        // The caller's prefix and the gate's reason form one error toast that stays up for eight
        // seconds.
        ShowLanlemexToast(refusedText + reason.DescribeDenial(featureCode), isError: true, seconds: 8);
        return true;
    }

    /// <summary>
    /// An unaudited result still passes its package, so the view can show that the package exists
    /// while its audit entry failed.
    /// </summary>
    internal static void ApplyEvidenceExportResult(
        EvidenceExportViewModel export,
        MonitoringExportResult result)
    {
        ArgumentNullException.ThrowIfNull(export);
        ArgumentNullException.ThrowIfNull(result);

        if (result.IsAudited)
        {
            export.ReportSuccess(result.Package);
            return;
        }

        export.ReportAuditFailure(result.Package, result.AuditFailureDetail);
    }

    /// <summary>
    /// Known export exceptions get specific messages and anything else falls back to the generic
    /// description. The first matching arm wins. Ids are formatted with "N", which gives 32 hex
    /// digits without hyphens. The evidence id part is included only when present.
    /// </summary>
    internal static string DescribeEvidenceExportFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return exception switch
        {
            EvidenceExportUnavailableException unavailable => string.Concat(
                "无法导出完整证据包：事件 ",
                unavailable.EventId.Value.ToString("N"),
                unavailable.EvidenceId is { } evidenceId ? " 的证据 " + evidenceId.Value.ToString("N") : string.Empty,
                " 的原始音频不完整（",
                unavailable.Reason,
                "）。不会生成仅含元数据的伪完整包。"),
            EvidenceExportIntegrityException =>
                "无法导出完整证据包：原始 WAV 的长度或 SHA-256 校验不匹配，文件可能已被改动。" +
                "不会发布 ZIP，也不会写入 EventExported 审计。",
            FileNotFoundException =>
                "无法导出完整证据包：至少一段原始 WAV 已缺失或可能已被永久删除。" +
                "不会生成仅含元数据的伪完整包。",
            _ => DescribeFailure("导出完整证据包", exception)
        };
    }

    /// <summary>
    /// Persistences are applied without per-event acknowledgement, then all ids go in one batched
    /// acknowledgement. An empty result leads to an empty list, which the acknowledgement step
    /// ignores.
    /// </summary>
    private void ApplyTerminalEventPersistences(MonitoringRuntimeResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var loadedEventIds = new List<NoiseEventId>();
        foreach (var terminal in result.TerminalEventPersistences)
        {
            ApplyTerminalEventPersistenceToUi(terminal, acknowledgeOutbox: false);
            loadedEventIds.Add(terminal.PersistedEvent.Id);
        }

        BeginAcknowledgeLoadedEventOutbox(loadedEventIds);
    }

    private void ApplyTerminalEventPersistenceToUi(
        EventPersistenceResult terminal,
        bool acknowledgeOutbox = true)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        // The committed terminal outcome is already probable knowledge.  A
        // later UI/presentation exception must not retain it indefinitely
        // waiting for some other background retry to discover the event.
        _viewModel.AddOrUpdateEvent(terminal.PersistedEvent);
        // History loading is fire-and-forget, so the event is already shown before its histories
        // arrive.
        _ = LoadEventHistoriesAsync(terminal.PersistedEvent.Id);
        // A storage admission is recorded in the composition first and then reflected in the UI.
        if (terminal.StorageWriteAdmission is { } terminalAdmission)
        {
            _composition?.RecordStorageAdmission(terminalAdmission);
            ApplyStorageAdmission(terminalAdmission);
        }
        // Callers that batch acknowledgements pass false and acknowledge all ids afterwards.
        if (acknowledgeOutbox)
        {
            BeginAcknowledgeLoadedEventOutbox([terminal.PersistedEvent.Id]);
        }
    }

    /// <summary>
    /// Nothing is acknowledged while the window is closing or before the composition is
    /// initialized.
    /// </summary>
    private void BeginAcknowledgeLoadedEventOutbox(IEnumerable<NoiseEventId> loadedEventIds)
    {
        if (_isClosing || _composition is not { IsInitialized: true } composition)
        {
            return;
        }

        // Duplicates are removed, so [a, a, b] becomes [a, b], and an empty set returns without
        // starting work.
        var ids = loadedEventIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            return;
        }

        // The acknowledgement is fire-and-forget and bound to the startup lifetime, so shutdown
        // cancels it.
        _ = AcknowledgeLoadedEventOutboxAsync(composition, ids, _startupLifetime.Token);
    }

    private async Task AcknowledgeLoadedEventOutboxAsync(
        MonitoringProductComposition composition,
        IEnumerable<NoiseEventId> loadedEventIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(composition);
        ArgumentNullException.ThrowIfNull(loadedEventIds);
        // Deduplication is repeated because this method takes any sequence, not only the
        // pre-filtered array.
        var loadedIds = loadedEventIds.Distinct().ToArray();
        if (loadedIds.Length == 0)
        {
            return;
        }

        try
        {
            // Re-read the durable marks under the single modify/advance lock.
            // This also covers a terminal persisted by a doorbell that could
            // not be surfaced immediately because the WPF dispatcher was
            // closing or was rebuilding the event list.
            var currentOutbox = await composition.GetPendingEventOutboxAsync(cancellationToken)
                .ConfigureAwait(true);
            // The freshly read outbox is handed over together with the ids to acknowledge against
            // it.
            await composition.AcknowledgeLoadedEventOutboxAsync(
                currentOutbox,
                loadedIds,
                cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_isClosing || _startupLifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // A cancellation while closing is swallowed above. Any other failure is reported,
            // unless the window is already closing.
            if (!_isClosing)
            {
                // The committed event is already monotonic Home evidence;
                // failing to mark its local durable delivery as loaded is an
                // operational/journal failure, not detection loss.
                _viewModel.ReportOperationalFailure(DescribeFailure(
                    "确认已加载事件的本地投递",
                    exception));
            }
        }
    }

    /// <summary>
    /// Passing null throws despite the nullable parameter. Every outcome that carries a result is
    /// applied, and outcomes without one are skipped.
    /// </summary>
    private void ApplyFleetTerminalEventPersistences(
        MonitoringChannelFleetOperationResult? fleetResult)
    {
        ArgumentNullException.ThrowIfNull(fleetResult);

        foreach (var result in fleetResult.Outcomes
            .Where(outcome => outcome.Result is not null)
            .Select(outcome => outcome.Result!))
        {
            ApplyTerminalEventPersistences(result);
        }
    }

    /// <summary>
    /// The elapsed time is zero unless event recording is on and its confirmation time is known.
    /// The difference uses the composition's monotonic clock and is clamped at zero: now 125 s with
    /// confirmation at 100 s gives 25 s, while confirmation at 130 s gives zero.
    /// </summary>
    private static TimeSpan CalculateRecordingElapsed(
        MonitoringProductComposition composition,
        MonitoringRuntimeResult result)
    {
        ArgumentNullException.ThrowIfNull(composition);
        ArgumentNullException.ThrowIfNull(result);
        MonotonicTimestamp? startedAt = result.IsEventRecording && result.EventRecordingConfirmedAt is { } confirmedAt
            ? confirmedAt
            : null;
        if (startedAt is null)
        {
            return TimeSpan.Zero;
        }

        var elapsed = composition.Clock.MonotonicNow.Elapsed - startedAt.Value.Elapsed;
        return elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero;
    }

    private void SystemParameters_OnStaticPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to high contrast or client-area animation re-apply the accessibility theme.
        if (e.PropertyName is nameof(SystemParameters.HighContrast) or nameof(SystemParameters.ClientAreaAnimation))
        {
            ApplyAccessibilityTheme();
        }
    }

    /// <summary>
    /// Each tick adds a fixed one second to the recording time rather than measuring the real time
    /// elapsed. It also advances the sound response runtime and persists finished monitored-level
    /// minutes, passing whether navigation index 2 is selected.
    /// </summary>
    private void RecordingTimer_OnTick(object? sender, EventArgs e)
    {
        _viewModel.AdvanceRecording(TimeSpan.FromSeconds(1));
        AdvanceSoundResponseRuntimeAsync();
        // Completed elapsed minutes are monitored statistics, not a millisecond heartbeat.
        _ = PersistPendingMonitoredLevelMinutesAsync(
            _viewModel.SelectedNavigationIndex == 2,
            includeCurrentMinute: false,
            _startupLifetime.Token);
        RefreshTodaySummaryIfDueAsync();
    }

    private static StreamGeometry? BuildRecordingSegments(
        IReadOnlyList<TrendSample> samples,
        double width,
        double height)
    {
        // Samples are ordered oldest first (largest SecondsAgo) before drawing.
        var recordingSamples = samples
            .Where(sample => sample.IsRecording)
            .OrderByDescending(sample => sample.SecondsAgo)
            .ToArray();
        // No recording samples yields null instead of an empty geometry.
        if (recordingSamples.Length == 0)
        {
            return null;
        }

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            foreach (var sample in recordingSamples)
            {
                var x = MapToX(sample.SecondsAgo, width);
                // Each recording sample becomes an unfilled, open vertical stroke 5 units tall at
                // the bottom edge. When height is below 5, the top is clamped to 0.
                context.BeginFigure(new WindowPoint(x, Math.Max(0, height - 5)), false, false);
                context.LineTo(new WindowPoint(x, height), true, false);
            }
        }

        // Freezing makes the geometry read-only so it can be shared and rendered without change
        // tracking.
        geometry.Freeze();
        return geometry;
    }

    private void InitializeRedesign()
    {
        // A flag makes repeated calls no-ops, so the handler below is subscribed only once.
        if (_redesignInitialized)
        {
            return;
        }

        _redesignInitialized = true;
        LoadRememberedSoundTypes();
        TodaySummaryPanel.DataContext = _todaySummary;

        // The brush order maps heat levels 0 to 4 to brushes by index.
        StatisticsHeatGrid.LevelBrushes =
        [
            (Brush)FindResource("LanlemexHeat0Brush"),
            (Brush)FindResource("LanlemexHeat1Brush"),
            (Brush)FindResource("LanlemexHeat2Brush"),
            (Brush)FindResource("LanlemexHeat3Brush"),
            (Brush)FindResource("LanlemexHeat4Brush")
        ];
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(RealtimeMonitoringViewModel.MonitoredStatistics))
            {
                ApplyRedesignedStatistics(_viewModel.MonitoredStatistics);
            }
        };
        // The handler covers later changes, and this call paints the statistics present right now.
        ApplyRedesignedStatistics(_viewModel.MonitoredStatistics);
    }

    private void ApplyRedesignedStatistics(MonitoredHighNoiseStatisticsViewModel statistics)
    {
        var range = statistics.Source;
        StatisticsDayBars.Days = range.DailyCounts.IsDefaultOrEmpty
            ? []
            : range.DailyCounts.Select(day => new LanlemexDayBar(day.Date, day.OccurrenceCount)).ToArray();
        // 168 cells are 7 weekdays × 24 hours. A default or empty occurrence list gives all zeros.
        StatisticsHeatGrid.Counts = range.Occurrences.IsDefaultOrEmpty
            ? new int[168]
            : LanlemexStatisticsShapes.CountByWeekdayAndHour(
                range.Occurrences.Select(occurrence => occurrence.DetectedAtLocal));
    }

    private void RememberOccurrenceSoundType(Guid occurrenceId)
    {
        QueueUiAction(() =>
        {
            // Placeholder labels for an unknown or unrecognizable sound are not remembered.
            var soundType = LanlemexSoundTypeLabel.NameOf(_viewModel.SoundTypeText);
            if (string.IsNullOrWhiteSpace(soundType) || soundType == "—" ||
                soundType == "暂时无法识别")
            {
                return;
            }

            // The file is saved only when a new id was added. The summary is marked dirty in
            // either case.
            if (AddRememberedSoundType(occurrenceId, soundType))
            {
                SaveRememberedSoundTypes();
            }

            System.Threading.Volatile.Write(ref _todaySummaryDirty, 1);
        });
    }

    /// <summary>
    /// Bounded remembered-sound mapping. Returns false when the id is already
    /// present. When the map is full, the oldest mapping is dropped.
    /// </summary>
    private bool AddRememberedSoundType(Guid occurrenceId, string soundType)
    {
        // A duplicate id returns false and leaves both the map and the eviction order unchanged.
        if (!_occurrenceSoundTypes.TryAdd(occurrenceId, soundType))
        {
            return false;
        }

        _occurrenceSoundTypeOrder.Enqueue(occurrenceId);
        // Eviction is first in, first out: with a limit of N, adding entry N+1 drops the earliest
        // remembered id.
        while (_occurrenceSoundTypeOrder.Count > RememberedSoundTypeLimit &&
               _occurrenceSoundTypeOrder.TryDequeue(out var evictedOccurrenceId))
        {
            _occurrenceSoundTypes.TryRemove(evictedOccurrenceId, out _);
        }

        return true;
    }

    private static string RememberedSoundTypesPath =>
        Path.Combine(LanlemexLaunchOptions.DataRoot, "lanlemex-high-noise-sound-types.json");

    private void LoadRememberedSoundTypes()
    {
        try
        {
            var path = RememberedSoundTypesPath;
            if (!File.Exists(path))
            {
                return;
            }

            // Entries with an empty id, a blank type or more than 32 characters are skipped. Types
            // are trimmed after the length check. File order becomes eviction order, so the limit
            // keeps the last entries read.
            foreach (var entry in JsonSerializer.Deserialize<RememberedSoundType[]>(File.ReadAllText(path)) ?? [])
            {
                if (entry.Id != Guid.Empty && !string.IsNullOrWhiteSpace(entry.Type) &&
                    entry.Type.Length <= 32)
                {
                    AddRememberedSoundType(entry.Id, entry.Type.Trim());
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            // Only I/O, access, JSON and not-supported errors are logged. Other exceptions
            // propagate to the caller.
            LanlemexUiLog.Write("sound-types", $"读取最近高噪的疑似声音失败：{exception.Message}");
        }
    }

    private void SaveRememberedSoundTypes()
    {
        // The snapshot is taken on the calling thread in eviction order. Any queued id missing
        // from the map is left out.
        var items = _occurrenceSoundTypeOrder
            .Where(_occurrenceSoundTypes.ContainsKey)
            .Select(id => new RememberedSoundType(id, _occurrenceSoundTypes[id]))
            .ToArray();
        var path = RememberedSoundTypesPath;
        // The version is taken before the background write. If versions 5 and 6 are queued and 6
        // writes first, then 5 sees 5 < 6 and skips.
        var version = Interlocked.Increment(ref _rememberedSoundTypesVersion);
        _ = Task.Run(() =>
        {
            lock (RememberedSoundTypesFileGate)
            {
                // A lock winner may be older; never let a stale snapshot replace a newer one.
                if (version < _rememberedSoundTypesWrittenVersion)
                {
                    return;
                }

                _rememberedSoundTypesWrittenVersion = version;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // Writing to a temporary file and then moving it over the target means the
                    // target holds either the old content or the full new content. The text is
                    // UTF-8 without a byte-order mark.
                    var temporaryPath = path + ".tmp";
                    File.WriteAllText(temporaryPath,
                        JsonSerializer.Serialize(items), new System.Text.UTF8Encoding(false));
                    File.Move(temporaryPath, path, overwrite: true);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    LanlemexUiLog.Write("sound-types", $"保存最近高噪的疑似声音失败：{exception.Message}");
                }
            }
        });
    }

    private void MarkTodaySummaryDirty()
    {
        // A volatile write makes the flag visible to threads that read it later.
        Volatile.Write(ref _todaySummaryDirty, 1);
    }

    private void MonitoringPageScroller_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only size changes refit the page. Pure scroll-offset changes are ignored.
        if (e.ViewportHeightChange != 0 || e.ExtentHeightChange != 0 || e.ViewportWidthChange != 0)
        {
            FitMonitoringPageToViewport();
        }
    }
}
