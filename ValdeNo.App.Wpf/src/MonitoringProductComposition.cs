/*
 * Builds and owns the whole local monitoring stack for one data directory. CreateAsync checks
 * paths, takes an exclusive lease file and migrates the evidence layout, then wires the SQLite
 * repository, evidence store, retention and storage-admission services, persistence and
 * classification workers, the optional YamNet model and the WASAPI audio objects into one
 * instance. InitializeAndLoadEventsAsync must succeed before the runtime-facing methods run, since
 * they call EnsureReadyForRuntime and throw until _initialized is set. Monitoring, review,
 * home-activity declarations, diagnostics, calibration and export then all share one repository
 * and clock, with semaphores serializing review appends and calibration audits. DisposeAsync tears
 * the graph down with producers first and storage near the end, then rethrows the failures it
 * collected along the way.
 */
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using ValdeNo.Adapters.Evidence;
using ValdeNo.Adapters.Onnx;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Adapters.Wasapi;
using ValdeNo.App.Wpf.Services;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Diagnostics;
using ValdeNo.Application.Events;
using ValdeNo.Application.Calibration;
using ValdeNo.Application.Export;
using ValdeNo.Application.Membership;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Review;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.SoundResponse.Candidates;
using ValdeNo.Application.SoundResponse.History;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.Storage;
using ValdeNo.Application.Time;
using ValdeNo.Core.Calibration;
using ValdeNo.Core.Devices;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Presentation.Models;
using ValdeNo.Presentation.Retention;
using ValdeNo.Presentation.Settings;

namespace ValdeNo.App.Wpf;

/// <summary>
/// Composes the concrete local adapters behind product-level presentation services.
/// </summary>
internal sealed class MonitoringProductComposition : IAsyncDisposable, IStorageAdmissionRefreshTarget
{
    /// <summary>
    /// Database file name, combined with the normalized data directory in CreateAsync;
    /// EnsureSafeDataFilePath rejects it if that path is already a directory or a reparse point.
    /// </summary>
    private const string DatabaseFileName = "monitoring.sqlite3";
    /// <summary>
    /// Evidence root for new writes, created under the data directory; the
    /// SqliteEvidenceLayoutMigrationService run earlier in CreateAsync moves older files toward
    /// this layout.
    /// </summary>
    private const string EvidenceDirectoryName = "已保存的高噪记录";
    /// <summary>
    /// Older evidence root, passed to FileEvidenceStore as a second location so files the migration
    /// deferred, blocked or has not cleaned up can still be read.
    /// </summary>
    private const string LegacyEvidenceDirectoryName = "evidence";
    /// <summary>
    /// Lease file opened with FileShare.None and kept open for the lifetime of the composition, so
    /// a second process pointed at the same data directory fails to open it and does not start.
    /// </summary>
    private const string InstanceLeaseFileName = "monitoring.instance.lock";
    /// <summary>
    /// The JSON settings and consent files below all live directly in the normalized data
    /// directory, each owned by its own store object.
    /// </summary>
    private const string RetentionConsentFileName = "event-retention-consent.json";
    private const string UserThresholdSettingsFileName = "user-threshold-settings.json";
    private const string RetentionSettingsFileName = "retention-settings.json";
    private const string CalibrationProfilesFileName = "calibration-profiles.json";
    /// <summary>
    /// Subdirectory under the resource root's models folder, used only when CreateAsync receives no
    /// explicit model directory.
    /// </summary>
    private const string YamNetModelDirectoryName = "yamnet";
    /// <summary>
    /// Passed with the model directory into YamNetOnnxRuntimeAdapterOptions; a
    /// YamNetModelAssetValidationException thrown during creation is caught and only marks the
    /// model unavailable, so startup goes on without classification.
    /// </summary>
    private const string YamNetManifestSha256 =
        "BBAC8727EB94C2779136EE974D742968A688FE40AB8CA6E52D650781EF65764B";
    /// <summary>
    /// Shared by the adapter options and every LiveYamNetClassificationWorker, so the model and the
    /// live workers use the same top-K count.
    /// </summary>
    private const int YamNetRawTopK = 32;
    /// <summary>
    /// Caps the event identifiers per contamination query when building statistics, and export
    /// rejects any snapshot holding more events than this.
    /// </summary>
    private const int MaximumStatisticsContaminationBatchEventIds = 256;
    /// <summary>
    /// Caps the contamination records one query may return; export requires events plus evidence
    /// segments plus classification revisions to fit. For example, 100 events with 3 segments each
    /// and 50 revisions need 450 records and pass, while 4 segments each would need 550 and throw.
    /// </summary>
    private const int MaximumStatisticsContaminationBatchRecords = 512;
    /// <summary>
    /// Version tag written into automatic calibration profile definitions built from Windows
    /// sensitivity metadata.
    /// </summary>
    private const string WindowsSensitivityAutomaticProfileVersion = "windows-sensitivity-metadata-v1";
    /// <summary>
    /// Owned lease handle; it is disposed only in DisposeAsync or, on failed startup, in
    /// DisposePartiallyCreatedAsync.
    /// </summary>
    private readonly FileStream _singleInstanceLease;
    /// <summary>
    /// Despite its name, this gate serializes both review appends and home-activity declaration
    /// batches, so each append reads the history and writes under one hold within this process.
    /// </summary>
    private readonly SemaphoreSlim _eventReviewAppendGate = new(1, 1);
    private readonly DiagnosticsPackageService _diagnosticsPackageService;
    private readonly EvidenceExportPackageService _evidenceExportPackageService;
    /// <summary>
    /// Same object as Repository, kept as a separate field for the operation-key audit lookups done
    /// while the calibration audit gate is held.
    /// </summary>
    private readonly SqliteMonitoringRepository _auditOperationLookup;
    /// <summary>
    /// Lock object guarding _liveClassificationWorkers; it is taken only for dictionary access,
    /// never across an await.
    /// </summary>
    private readonly object _liveClassificationWorkersGate = new();
    /// <summary>
    /// Live workers keyed by route identity with ordinal comparison, so identities that differ only
    /// in letter case map to different workers.
    /// </summary>
    private readonly Dictionary<string, LiveYamNetClassificationWorker> _liveClassificationWorkers =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Spans the audit lookup and the append in AppendCalibrationChangedAuditAsync; disposed in
    /// DisposeAsync along with the review gate.
    /// </summary>
    private readonly SemaphoreSlim _calibrationAuditReconciliationGate = new(1, 1);
    /// <summary>
    /// 0 until DisposeAsync swaps it to 1 with Interlocked.Exchange; ThrowIfDisposed reads it with
    /// Volatile.Read, so every guarded method fails once disposal has begun.
    /// </summary>
    private int _disposeStarted;
    /// <summary>
    /// True only after every step of InitializeAndLoadEventsAsync has succeeded; it is cleared at
    /// the start of that method and again on any failure.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Latest admission result from startup, a refresh or RecordStorageAdmission; null makes
    /// diagnostics report the storage capacity as not measured.
    /// </summary>
    private StorageWriteAdmissionResult? _lastStorageAdmission;
    private HomeActivityReconciliationResult? _lastHomeActivityReconciliation;
    /// <summary>
    /// Optional gate installed through SetContaminationQualificationExportGate and read with
    /// Volatile.Read in ExportAsync; while it is null the qualification preflight is skipped.
    /// </summary>
    private MonitoringContaminationQualificationExportGate? _contaminationQualificationExportGate;

    /// <summary>
    /// Private constructor reached only from CreateAsync after every part has been built; it stores
    /// them and creates the diagnostics and evidence export services itself.
    /// </summary>
    private MonitoringProductComposition(
        string dataDirectory,
        string databasePath,
        string evidenceDirectory,
        FileStream singleInstanceLease,
        SystemClock clock,
        SqliteMonitoringRepository repository,
        FileEvidenceStore evidenceStore,
        WasapiEvidencePlayer evidencePlayer,
        EventPersistenceWorker eventPersistenceWorker,
        EventClassificationWorker eventClassificationWorker,
        LiveYamNetClassificationWorker liveClassificationWorker,
        SoundResponseCandidateIngress soundResponseCandidateIngress,
        YamNetOnnxRuntimeFrameAdapter? yamNetClassifier,
        MonitoringSessionRuntime runtime,
        StorageRetentionExecutionService retentionExecution,
        StorageWriteAdmissionService storageAdmission,
        RuntimePerformanceProbe runtimePerformanceProbe,
        WasapiAudioInputFactory audioInputFactory,
        WasapiAudioDeviceCatalog audioDeviceCatalog,
        EvidenceRetentionConsentStore retentionConsentStore,
        UserThresholdSettingsStore userThresholdSettingsStore,
        RetentionSettingsStore retentionSettingsStore,
        RetentionSettingsLoadResult retentionSettingsLoadResult,
        CalibrationProfileStore calibrationProfileStore,
        CalibrationProfileStoreLoadResult calibrationProfileStoreLoadResult,
        CalibrationProfileService calibrationProfiles,
        IProductFeatureGate featureGate)
    {
        DataDirectory = dataDirectory;
        DatabasePath = databasePath;
        EvidenceDirectory = evidenceDirectory;
        // Ownership of the open lease moves here; a null lease would mean no exclusivity, so
        // construction fails instead.
        _singleInstanceLease = singleInstanceLease ?? throw new ArgumentNullException(nameof(singleInstanceLease));
        Clock = clock;
        Repository = repository;
        // Aliases the repository for audit lookups; both fields are disposed together through
        // Repository.
        _auditOperationLookup = repository;
        EvidenceStore = evidenceStore;
        _diagnosticsPackageService = new DiagnosticsPackageService();
        // The export package service reads audio through the same evidence store that persistence
        // writes to.
        _evidenceExportPackageService = new EvidenceExportPackageService(EvidenceStore);
        EvidencePlayer = evidencePlayer;
        EventPersistenceWorker = eventPersistenceWorker;
        EventClassificationWorker = eventClassificationWorker;
        LiveClassificationWorker = liveClassificationWorker;
        SoundResponseCandidateIngress = soundResponseCandidateIngress ??
            throw new ArgumentNullException(nameof(soundResponseCandidateIngress));
        YamNetClassifier = yamNetClassifier;
        Runtime = runtime;
        // Each channel in the fleet gets its own MonitoringSessionRuntime that shares the clock,
        // repository, persistence worker, classification worker (null when the model is
        // unavailable) and feature gate; the factory ignores its argument.
        RuntimeChannels = new MonitoringChannelRuntimeFleet(
            _ => new MonitoringSessionRuntime(
                clock,
                repository,
                eventPersistenceWorker,
                eventClassificationWorker,
                featureGate));
        RetentionExecution = retentionExecution;
        StorageAdmission = storageAdmission;
        RuntimePerformance = runtimePerformanceProbe;
        AudioInputFactory = audioInputFactory;
        AudioDeviceCatalog = audioDeviceCatalog;
        RetentionConsentStore = retentionConsentStore;
        UserThresholdSettingsStore = userThresholdSettingsStore;
        RetentionSettingsStore = retentionSettingsStore;
        RetentionSettingsLoadResult = retentionSettingsLoadResult;
        CalibrationProfileStore = calibrationProfileStore;
        CalibrationProfileStoreLoadResult = calibrationProfileStoreLoadResult;
        CalibrationProfiles = calibrationProfiles;
        FeatureGate = featureGate;
        // Resolved once here, so sessions and diagnostics report the same version string for the
        // lifetime of the instance.
        ApplicationVersion = ResolveApplicationVersion();
    }

    public string DataDirectory { get; }
    public string DatabasePath { get; }
    public string EvidenceDirectory { get; }
    public string ApplicationVersion { get; }
    internal IProductFeatureGate FeatureGate { get; }
    public SystemClock Clock { get; }
    public SqliteMonitoringRepository Repository { get; }
    public FileEvidenceStore EvidenceStore { get; }
    public WasapiEvidencePlayer EvidencePlayer { get; }
    public EventPersistenceWorker EventPersistenceWorker { get; }
    public EventClassificationWorker EventClassificationWorker { get; }
    public LiveYamNetClassificationWorker LiveClassificationWorker { get; }
    /// <summary>
    /// Returns null when no model was loaded; otherwise one worker per route identity, created
    /// under the lock so concurrent callers for the same route receive the same instance, which
    /// feeds the shared sound-response ingress.
    /// </summary>
    public LiveYamNetClassificationWorker? GetOrCreateLiveClassificationWorker(string routeIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        // The disposal check comes before the lock, but a worker added after DisposeAsync has
        // copied the dictionary would not be disposed by it.
        ThrowIfDisposed();
        if (YamNetClassifier is null)
        {
            return null;
        }

        lock (_liveClassificationWorkersGate)
        {
            if (_liveClassificationWorkers.TryGetValue(routeIdentity, out LiveYamNetClassificationWorker? existing))
            {
                return existing;
            }

            var worker = new LiveYamNetClassificationWorker(
                YamNetClassifier,
                Clock,
                YamNetRawTopK,
                new UnifiedSoundResponseCandidateIngressAdapter(SoundResponseCandidateIngress));
            // Same availability wiring as the startup worker: Unavailable records an inference
            // failure, Classified or Unknown marks the model available, and any other state leaves
            // the probe unchanged.
            worker.Updated += update =>
            {
                if (update.State == LiveYamNetClassificationState.Unavailable)
                {
                    RuntimePerformance.MarkModelNotAvailable(RuntimeModelUnavailableReason.InferenceFailed);
                }
                else if (update.State is LiveYamNetClassificationState.Classified or LiveYamNetClassificationState.Unknown)
                {
                    RuntimePerformance.MarkModelAvailable();
                }
            };
            // Add cannot collide here, because TryGetValue and Add run under the same lock.
            _liveClassificationWorkers.Add(routeIdentity, worker);
            return worker;
        }
    }

    /// <summary>
    /// Removes the route's worker under the lock and disposes it outside the lock, since an await
    /// cannot run inside a lock block; returns false for an unknown route, including after
    /// DisposeAsync has cleared the dictionary.
    /// </summary>
    public async ValueTask<bool> RemoveLiveClassificationWorkerAsync(string routeIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeIdentity);
        LiveYamNetClassificationWorker? worker;
        lock (_liveClassificationWorkersGate)
        {
            if (!_liveClassificationWorkers.Remove(routeIdentity, out worker))
            {
                return false;
            }
        }

        await worker.DisposeAsync().ConfigureAwait(false);
        return true;
    }
    public SoundResponseCandidateIngress SoundResponseCandidateIngress { get; }
    public YamNetOnnxRuntimeFrameAdapter? YamNetClassifier { get; }
    public StorageRetentionExecutionService RetentionExecution { get; }
    public StorageWriteAdmissionService StorageAdmission { get; }
    public RuntimePerformanceProbe RuntimePerformance { get; }
    public StorageWriteAdmissionResult? LastStorageAdmission => _lastStorageAdmission;
    public HomeActivityReconciliationResult? LastHomeActivityReconciliation => _lastHomeActivityReconciliation;
    public MonitoringSessionRuntime Runtime { get; }
    public MonitoringChannelRuntimeFleet RuntimeChannels { get; }
    public WasapiAudioInputFactory AudioInputFactory { get; }
    public WasapiAudioDeviceCatalog AudioDeviceCatalog { get; }
    public EvidenceRetentionConsentStore RetentionConsentStore { get; }
    public UserThresholdSettingsStore UserThresholdSettingsStore { get; }
    public RetentionSettingsStore RetentionSettingsStore { get; }
    public RetentionSettingsLoadResult RetentionSettingsLoadResult { get; }
    public CalibrationProfileStore CalibrationProfileStore { get; }
    public CalibrationProfileStoreLoadResult CalibrationProfileStoreLoadResult { get; }
    public CalibrationProfileService CalibrationProfiles { get; }
    public bool IsInitialized => _initialized;

    /// <summary>
    /// The nullable locals record how far construction got, so the catch block disposes exactly the
    /// parts that exist; the optional arguments replace the drive probe, the model directory and
    /// the allow-all feature gate.
    /// </summary>
    internal static async Task<MonitoringProductComposition> CreateAsync(
        string dataDirectory,
        IStorageSpaceProbe? storageSpaceProbe = null,
        string? yamNetModelDirectory = null,
        IProductFeatureGate? featureGate = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        SqliteMonitoringRepository? repository = null;
        WasapiEvidencePlayer? evidencePlayer = null;
        EventPersistenceWorker? eventPersistenceWorker = null;
        EventClassificationWorker? eventClassificationWorker = null;
        LiveYamNetClassificationWorker? liveClassificationWorker = null;
        SoundResponseCandidateIngress? soundResponseCandidateIngress = null;
        YamNetOnnxRuntimeFrameAdapter? yamNetClassifier = null;
        MonitoringSessionRuntime? runtime = null;
        FileStream? singleInstanceLease = null;
        try
        {
            var paths = new StorageDirectoryPathPolicy();
            // Every later check and every file path uses the normalized absolute form, so relative
            // input cannot change where data lands.
            string normalizedDataDirectory = paths.NormalizeAbsoluteLocalDirectory(dataDirectory, nameof(dataDirectory));
            // Runs before CreateDirectory so the directory is never created through a
            // reparse-point ancestor or over an existing file.
            EnsureSafeDataDirectory(paths, normalizedDataDirectory, nameof(dataDirectory));
            Directory.CreateDirectory(normalizedDataDirectory);
            // Repeated after creation because the directory now exists and must itself not be a
            // reparse point.
            paths.EnsureExistingPathIsNotReparsePoint(normalizedDataDirectory, nameof(dataDirectory));
            paths.EnsureNoReparsePointInExistingAncestors(normalizedDataDirectory, nameof(dataDirectory));
            // The lease is taken before migration and before the database opens, so a second
            // instance fails here without touching either.
            singleInstanceLease = AcquireSingleInstanceLease(normalizedDataDirectory, paths);
            // The migration works on the normalized data directory and verifies file fingerprints
            // through LocalEvidenceFingerprintVerifier.
            SqliteEvidenceLayoutMigrationResult evidenceLayoutMigration = await new SqliteEvidenceLayoutMigrationService(new LocalEvidenceFingerprintVerifier())
                .MigrateAsync(normalizedDataDirectory)
                .ConfigureAwait(false);
            // A failed evidence-layout migration stops startup instead of opening the store with a
            // half-moved layout. Every other status leaves committed paths the store can read:
            // files still waiting (deferred, blocked or not yet cleaned up) are found through its
            // legacy root.
            if (evidenceLayoutMigration.Status == SqliteEvidenceLayoutMigrationStatus.ApplyFailed)
            {
                throw new IOException(
                    evidenceLayoutMigration.UserVisibleMessage ??
                    "旧高噪录音无法安全迁移到新的日期目录，软件未打开数据写入。请检查本地存储目录后重试。");
            }
            // Paths are built only after migration has left the layout in a readable state.
            string evidenceDirectory = Path.Combine(normalizedDataDirectory, EvidenceDirectoryName);
            string legacyEvidenceDirectory = Path.Combine(normalizedDataDirectory, LegacyEvidenceDirectoryName);
            string databasePath = Path.Combine(normalizedDataDirectory, DatabaseFileName);
            // Same check, create and re-check sequence as for the data directory, applied to the
            // evidence root.
            EnsureSafeDataDirectory(paths, evidenceDirectory, nameof(evidenceDirectory));
            Directory.CreateDirectory(evidenceDirectory);
            paths.EnsureExistingPathIsNotReparsePoint(evidenceDirectory, nameof(evidenceDirectory));
            paths.EnsureNoReparsePointInExistingAncestors(evidenceDirectory, nameof(evidenceDirectory));
            // Only checked here; the repository creates the file later, during InitializeAsync or
            // on first use.
            EnsureSafeDataFilePath(paths, databasePath, nameof(databasePath));
            var clock = new SystemClock();
            repository = new SqliteMonitoringRepository(databasePath);
            var evidenceStore = new FileEvidenceStore(evidenceDirectory, legacyEvidenceDirectory);
            evidencePlayer = new WasapiEvidencePlayer();
            var retentionSettingsStore = new RetentionSettingsStore(Path.Combine(normalizedDataDirectory, RetentionSettingsFileName));
            // The retention planner starts from the persisted settings;
            // UpdateStorageRetentionPolicy can replace the policy later at run time.
            RetentionSettingsLoadResult retentionSettingsLoadResult = retentionSettingsStore.Load();
            var retentionPlanner = new StorageRetentionPlanner(retentionSettingsLoadResult.Settings.ToStorageRetentionPolicy());
            var retentionExecution = new StorageRetentionExecutionService(repository, evidenceStore, clock, retentionPlanner);
            // Free space is measured on the drive that holds the evidence directory unless a
            // caller supplies its own probe.
            IStorageSpaceProbe capacityProbe = storageSpaceProbe ??
                new DriveInfoStorageSpaceProbe(evidenceDirectory);
            var storageAdmission = new StorageWriteAdmissionService(capacityProbe, retentionExecution);
            // The persistence worker drives EventPersistenceService, whose writes pass through
            // storage admission and so obey the capacity and retention rules.
            var worker = new EventPersistenceWorker(
                new EventPersistenceService(repository, evidenceStore, storageAdmission),
                16);
            // Stored in the nullable local at once, so a failure in any later step still disposes
            // the worker.
            eventPersistenceWorker = worker;
            var runtimePerformanceProbe = new RuntimePerformanceProbe(18);
            var soundResponseIngress = new SoundResponseCandidateIngress(128);
            soundResponseCandidateIngress = soundResponseIngress;
            // Only model asset failures and native or assembly load failures are absorbed here;
            // they leave both classification workers null, while any other exception reaches the
            // outer catch and aborts startup.
            try
            {
                // An explicit model directory wins; otherwise the model is looked for under the
                // resource root's models folder.
                yamNetClassifier = await YamNetOnnxRuntimeFrameAdapter.CreateAsync(new YamNetOnnxRuntimeAdapterOptions(
                            yamNetModelDirectory ?? Path.Combine(LanlemexLaunchOptions.ResourceRoot, "models", YamNetModelDirectoryName),
                            YamNetManifestSha256,
                            YamNetRawTopK))
                    .ConfigureAwait(false);
                var classificationPipeline = new EventYamNetClassificationPipeline(yamNetClassifier, clock, null);
                eventClassificationWorker = new EventClassificationWorker(
                    classificationPipeline,
                    repository,
                    4);
                liveClassificationWorker = new LiveYamNetClassificationWorker(
                    yamNetClassifier,
                    clock,
                    YamNetRawTopK,
                    new UnifiedSoundResponseCandidateIngressAdapter(soundResponseIngress));
                // Lets the startup worker's updates move the performance probe between available
                // and inference-failed as frames are classified.
                liveClassificationWorker.Updated += update =>
                {
                    if (update.State == LiveYamNetClassificationState.Unavailable)
                    {
                        runtimePerformanceProbe.MarkModelNotAvailable(RuntimeModelUnavailableReason.InferenceFailed);
                    }
                    else if (update.State is LiveYamNetClassificationState.Classified or LiveYamNetClassificationState.Unknown)
                    {
                        runtimePerformanceProbe.MarkModelAvailable();
                    }
                };
                // Reached only when the adapter and both workers were created without throwing.
                runtimePerformanceProbe.MarkModelAvailable();
            }
            catch (YamNetModelAssetValidationException exception)
            {
                // The failure kind is mapped to an unavailability reason so diagnostics can tell
                // missing assets from other initialization failures.
                runtimePerformanceProbe.MarkModelNotAvailable(MapModelAssetFailure(exception.Failure));
            }
            catch (Exception exception) when (
                exception is DllNotFoundException or
                BadImageFormatException or
                FileLoadException or
                FileNotFoundException or
                TypeLoadException)
            {
                runtimePerformanceProbe.MarkModelNotAvailable(RuntimeModelUnavailableReason.DependencyUnavailable);
            }
            // Without a caller-supplied gate every product feature is allowed.
            IProductFeatureGate productFeatureGate = featureGate ?? AllowAllProductFeatureGate.Instance;
            // The single-session runtime receives the classification worker, which may be null, in
            // the same way as the channel runtimes built by the fleet.
            runtime = new MonitoringSessionRuntime(
                clock,
                repository,
                worker,
                eventClassificationWorker,
                productFeatureGate);
            // One capture backend is shared by the input factory and the device catalog, and
            // reports to the same performance probe.
            var sharedAudioBackend = new NAudioWasapiCaptureBackend(
                clock,
                runtimePerformanceProbe,
                100);
            var audioInputFactory = new WasapiAudioInputFactory(
                sharedAudioBackend,
                clock);
            var audioDeviceCatalog = new WasapiAudioDeviceCatalog(
                sharedAudioBackend,
                clock);
            var retentionConsentStore = new EvidenceRetentionConsentStore(
                Path.Combine(normalizedDataDirectory, RetentionConsentFileName));
            var userThresholdSettingsStore = new UserThresholdSettingsStore(
                Path.Combine(normalizedDataDirectory, UserThresholdSettingsFileName));
            var calibrationProfileStore = new CalibrationProfileStore(
                Path.Combine(normalizedDataDirectory, CalibrationProfilesFileName));
            // The load result is kept so the UI can show load problems; the service works from the
            // store itself.
            CalibrationProfileStoreLoadResult calibrationProfileLoadResult = calibrationProfileStore.Load();
            var calibrationProfileService = new CalibrationProfileService(calibrationProfileStore);
            // From here the instance owns everything; if the constructor throws, the catch below
            // still disposes the partial parts.
            return new MonitoringProductComposition(
                normalizedDataDirectory,
                databasePath,
                evidenceDirectory,
                singleInstanceLease,
                clock,
                repository,
                evidenceStore,
                evidencePlayer,
                worker,
                eventClassificationWorker,
                liveClassificationWorker,
                soundResponseIngress,
                yamNetClassifier,
                runtime,
                retentionExecution,
                storageAdmission,
                runtimePerformanceProbe,
                audioInputFactory,
                audioDeviceCatalog,
                retentionConsentStore,
                userThresholdSettingsStore,
                retentionSettingsStore,
                retentionSettingsLoadResult,
                calibrationProfileStore,
                calibrationProfileLoadResult,
                calibrationProfileService,
                productFeatureGate);
        }
        catch
        {
            // Cleanup failures are collected but not thrown, so the caller sees the original
            // startup exception from the rethrow below.
            await DisposePartiallyCreatedAsync(
                    singleInstanceLease,
                    evidencePlayer,
                    runtime,
                    eventPersistenceWorker,
                    eventClassificationWorker,
                    liveClassificationWorker,
                    soundResponseCandidateIngress,
                    yamNetClassifier,
                    repository)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Resets readiness first, so a failed re-initialization leaves the instance unusable for
    /// runtime calls. It then initializes the schema, runs startup recovery, loads sessions and
    /// events, recovers pending events, reconciles home-activity declarations, reloads, and
    /// evaluates storage admission; the returned list is the reloaded one.
    /// </summary>
    public async Task<IReadOnlyList<NoiseEvent>> InitializeAndLoadEventsAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        _initialized = false;
        _lastStorageAdmission = null;
        _lastHomeActivityReconciliation = null;
        try
        {
            await Repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
            // Recovery is stamped with wall-clock UTC, the monotonic reading and its epoch, plus a
            // fixed source tag for this startup path.
            await new MonitoringStartupRecoveryService(Repository).RecoverAsync(
                    new MonitoringStartupRecoveryRequest(
                        Clock.UtcNow.ToUniversalTime(),
                        Clock.MonotonicNow,
                        Clock.MonotonicEpoch,
                        "wpf-startup-recovery"),
                    cancellationToken)
                .ConfigureAwait(false);
            List<MonitoringSession> sessions = await LoadSessionsAsync(cancellationToken).ConfigureAwait(false);
            List<NoiseEvent> events = await LoadEventsAsync(sessions, cancellationToken).ConfigureAwait(false);
            // Pending-event recovery works on the events loaded before reconciliation; its writes
            // show up only in the reload below.
            var recovery = new PendingEventRecoveryService(Repository, EvidenceStore, null);
            await recovery.RecoverAsync(events)
                .ConfigureAwait(false);

            // The result is kept for LastHomeActivityReconciliation but published only if the
            // remaining steps also succeed.
            HomeActivityReconciliationResult homeActivityReconciliation = await Repository
                .ReconcileHomeActivityDeclarationsAsync(cancellationToken)
                .ConfigureAwait(false);

            // Reloaded because recovery and reconciliation may have changed stored rows, and
            // callers must see the post-recovery state.
            List<MonitoringSession> reconciledSessions = await LoadSessionsAsync(cancellationToken).ConfigureAwait(false);
            List<NoiseEvent> recoveredEvents = await LoadEventsAsync(reconciledSessions, cancellationToken).ConfigureAwait(false);
            StorageWriteAdmissionResult storageAdmission = await StorageAdmission
                .EvaluateAtStartupAsync(cancellationToken)
                .ConfigureAwait(false);
            // State is published only after every step has succeeded, so a failure never leaves a
            // half-initialized ready state behind.
            _lastStorageAdmission = storageAdmission;
            _lastHomeActivityReconciliation = homeActivityReconciliation;
            _initialized = true;
            return recoveredEvents;
        }
        catch
        {
            // Clears whatever was set before the failure, so the readiness flag and both cached
            // results stay consistent with each other.
            _initialized = false;
            _lastStorageAdmission = null;
            _lastHomeActivityReconciliation = null;
            throw;
        }
    }

    /// <summary>
    /// Reuses the startup evaluation on demand and caches the result for diagnostics and
    /// LastStorageAdmission.
    /// </summary>
    public async ValueTask<StorageWriteAdmissionResult> RefreshStorageAdmissionAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        StorageWriteAdmissionResult admission = await StorageAdmission
            .EvaluateAtStartupAsync(cancellationToken)
            .ConfigureAwait(false);
        _lastStorageAdmission = admission;
        return admission;
    }

    /// <summary>
    /// Computes what the given policy would remove without applying it.
    /// </summary>
    public ValueTask<StorageRetentionPlan> PreviewStorageRetentionPolicyAsync(
        StorageRetentionPolicy policy,
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        return StorageAdmission.PreviewPolicyAsync(policy, cancellationToken);
    }

    /// <summary>
    /// Swaps the policy RetentionExecution plans with; RetentionSettingsStore is not touched here.
    /// </summary>
    public void UpdateStorageRetentionPolicy(StorageRetentionPolicy policy)
    {
        EnsureReadyForRuntime();
        RetentionExecution.UpdatePolicy(policy);
    }

    /// <summary>
    /// Needs only a live instance, not initialization; a null result is ignored, so the last known
    /// admission remains.
    /// </summary>
    public void RecordStorageAdmission(StorageWriteAdmissionResult admission)
    {
        ThrowIfDisposed();
        if (admission is not null)
        {
            _lastStorageAdmission = admission;
        }
    }

    /// <summary>
    /// Materializes the repository's async stream so callers get a stable list to pass back into
    /// AcknowledgeLoadedEventOutboxAsync.
    /// </summary>
    public async Task<IReadOnlyList<EventOutboxItem>> GetPendingEventOutboxAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        var pending = new List<EventOutboxItem>();
        await foreach (EventOutboxItem item in Repository
            .GetPendingEventOutboxAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            pending.Add(item);
        }

        return pending;
    }

    public async Task<IReadOnlyList<EventClassificationRevision>> GetEventClassificationRevisionsAsync(
        NoiseEventId eventId,
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        // An empty Guid identifies no event and is rejected before any storage read.
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A classification revision read requires a non-empty event identifier.",
                nameof(eventId));
        }

        IEventClassificationRevisionRepository reviewRepository = Repository ??
            throw new InvalidOperationException(
                "本机事件存储未提供只读分类修订历史；不会推断、启动模型或改写事件。");
        var revisions = new List<EventClassificationRevision>();
        await foreach (EventClassificationRevision revision in reviewRepository
                           .GetEventClassificationRevisionsAsync(eventId, cancellationToken)
                           .ConfigureAwait(false))
        {
            revisions.Add(revision);
        }

        return revisions;
    }

    /// <summary>
    /// Reads one event's review revisions and rejects the whole history unless it is a gap-free,
    /// duplicate-free sequence that starts at 1.
    /// </summary>
    public async Task<IReadOnlyList<EventReviewRevision>> GetEventReviewRevisionsAsync(
        NoiseEventId eventId,
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "A review-history read requires a non-empty event identifier.",
                nameof(eventId));
        }

        SqliteMonitoringRepository reviewRepository = GetEventReviewRepository();
        var revisions = new List<EventReviewRevision>();
        await foreach (EventReviewRevision revision in reviewRepository
                           .GetEventReviewRevisionsAsync(eventId, cancellationToken)
                           .ConfigureAwait(false))
        {
            revisions.Add(revision);
        }

        ValidateEventReviewHistory(eventId, revisions);
        return revisions;
    }

    /// <summary>
    /// Loads every session and event, then issues one review-history query and one
    /// classification-history query per event, checks each event's review history, and adds
    /// contamination data fetched in batches; cost grows linearly with the number of stored events.
    /// </summary>
    public async Task<MonitoringReviewStatisticsSnapshot> LoadReviewStatisticsSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        var sessions = await LoadSessionsAsync(cancellationToken).ConfigureAwait(false);
        var events = await LoadEventsAsync(sessions, cancellationToken).ConfigureAwait(false);
        SqliteMonitoringRepository reviewRepository = GetEventReviewRepository();
        var allRevisions = new List<EventReviewRevision>();
        var allClassificationRevisions = new List<EventClassificationRevision>();
        SqliteMonitoringRepository classificationRepository = Repository;
        foreach (NoiseEvent noiseEvent in events)
        {
            await foreach (EventReviewRevision revision in reviewRepository
                               .GetEventReviewRevisionsAsync(noiseEvent.Id, cancellationToken)
                               .ConfigureAwait(false))
            {
                allRevisions.Add(revision);
            }

            await foreach (EventClassificationRevision revision in classificationRepository
                               .GetEventClassificationRevisionsAsync(noiseEvent.Id, cancellationToken)
                               .ConfigureAwait(false))
            {
                allClassificationRevisions.Add(revision);
            }
        }

        // Grouping by event lets each history be checked on its own; events without review
        // revisions produce no group and need no check.
        foreach (IGrouping<NoiseEventId, EventReviewRevision> eventHistory in allRevisions
                     .GroupBy(revision => revision.EventId))
        {
            ValidateEventReviewHistory(eventHistory.Key, eventHistory);
        }

        // Fetched after the revision reads, so it covers the same event list these histories came
        // from.
        IReadOnlyList<NoiseEventContaminationSnapshot> eventContamination =
            await LoadStatisticsEventContaminationAsync(events, cancellationToken).ConfigureAwait(false);

        return new MonitoringReviewStatisticsSnapshot(
            events,
            allRevisions,
            allClassificationRevisions,
            eventContamination);
    }

    /// <summary>
    /// Splits the ids into batches of at most 256; for example 600 events give batches of 256, 256
    /// and 88, appended in order. An empty list returns at once without a query.
    /// </summary>
    private async Task<IReadOnlyList<NoiseEventContaminationSnapshot>> LoadStatisticsEventContaminationAsync(
        List<NoiseEvent> events,
        CancellationToken cancellationToken)
    {
        if (events.Count == 0)
        {
            return [];
        }

        NoiseEventId[] eventIds = events.Select(static noiseEvent => noiseEvent.Id).ToArray();
        var results = new List<NoiseEventContaminationSnapshot>();
        for (int offset = 0; offset < eventIds.Length; offset += MaximumStatisticsContaminationBatchEventIds)
        {
            int count = Math.Min(MaximumStatisticsContaminationBatchEventIds, eventIds.Length - offset);
            // Copies the slice so each batch owns an array that the recursive splitting below can
            // cut further.
            NoiseEventId[] batch = eventIds.AsSpan(offset, count).ToArray();
            await AppendStatisticsEventContaminationBatchAsync(batch, results, cancellationToken)
                .ConfigureAwait(false);
        }

        return results;
    }

    /// <summary>
    /// Appends one batch's contamination rows to results; an InvalidDataException for a batch of
    /// more than one id splits it in half and retries each half, while for a single id the
    /// exception propagates.
    /// </summary>
    private async Task AppendStatisticsEventContaminationBatchAsync(
        NoiseEventId[] eventIds,
        List<NoiseEventContaminationSnapshot> results,
        CancellationToken cancellationToken)
    {
        try
        {
            MonitoringExportContaminationSnapshot snapshot = await Repository
                .GetExportContaminationSnapshotAsync(
                    eventIds,
                    MaximumStatisticsContaminationBatchRecords,
                    cancellationToken)
                .ConfigureAwait(false);
            results.AddRange(snapshot.Events);
        }
        catch (InvalidDataException) when (eventIds.Length > 1)
        {
            // For example 5 ids split into the first 2 and the last 3; splitting continues until a
            // batch succeeds or a single id fails.
            int midpoint = eventIds.Length / 2;
            await AppendStatisticsEventContaminationBatchAsync(eventIds[..midpoint], results, cancellationToken)
                .ConfigureAwait(false);
            await AppendStatisticsEventContaminationBatchAsync(eventIds[midpoint..], results, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Under the gate it checks that the event exists, reads and validates its review history,
    /// numbers the new revision one past the history, and appends the revision together with its
    /// audit entry, so two concurrent appends in this process cannot pick the same number.
    /// </summary>
    public async ValueTask<EventReviewRevision> AppendEventReviewRevisionWithAuditAsync(
        EventReviewDraft draft,
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        ArgumentNullException.ThrowIfNull(draft);

        await _eventReviewAppendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, so a cancellation requested while queued stops before
            // any read.
            cancellationToken.ThrowIfCancellationRequested();
            var sessions = await LoadSessionsAsync(cancellationToken).ConfigureAwait(false);
            var events = await LoadEventsAsync(sessions, cancellationToken).ConfigureAwait(false);
            // Checks against all stored events so a review cannot be written for an event removed
            // since the UI loaded it.
            if (!events.Any(noiseEvent => noiseEvent.Id == draft.EventId))
            {
                throw new InvalidOperationException(
                    "所选事件已不存在；不会为未知事件写入人工复核。请刷新事件列表后重试。");
            }

            // Reuses the public reader, which repeats the readiness check and rejects a broken
            // history before a new number is derived from it.
            IReadOnlyList<EventReviewRevision> history = await GetEventReviewRevisionsAsync(
                    draft.EventId,
                    cancellationToken)
                .ConfigureAwait(false);
            // With a valid history of 3 revisions the new one is number 4; checked makes an
            // overflow throw instead of wrapping.
            var revision = new EventReviewRevision(
                EventReviewRevisionId.New(),
                draft.EventId,
                checked(history.Count + 1),
                Clock.UtcNow.ToUniversalTime(),
                draft.Disposition,
                draft.Note);
            // The audit built from the revision is appended in the same repository call, so the
            // revision and its audit are written together.
            AuditEntry audit = EventReviewAuditOperation.CreateAudit(
                revision,
                "local-user");

            await GetEventReviewRepository()
                .AppendEventReviewRevisionWithAuditAsync(revision, audit, cancellationToken)
                .ConfigureAwait(false);
            return revision;
        }
        finally
        {
            _eventReviewAppendGate.Release();
        }
    }

    /// <summary>
    /// Wraps the batch path for one session and returns the only result of the batch.
    /// </summary>
    public async ValueTask<HomeActivityDeclarationEnsureResult> EnsureCurrentSessionHomeActivityDeclarationAsync(
        MonitoringSession expectedSession,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expectedSession);
        HomeActivityDeclarationBatchEnsureResult result = await EnsureCurrentSessionsHomeActivityDeclarationsAsync(
                [expectedSession],
                cancellationToken)
            .ConfigureAwait(false);
        return result.Results[0];
    }

    /// <summary>
    /// Validates the caller's captured sessions, then under the review gate requires them to match
    /// the sessions running now and to share the clock's current monotonic epoch before writing one
    /// declaration per session in identifier order.
    /// </summary>
    public async ValueTask<HomeActivityDeclarationBatchEnsureResult> EnsureCurrentSessionsHomeActivityDeclarationsAsync(
        IEnumerable<MonitoringSession> expectedSessions,
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        ArgumentNullException.ThrowIfNull(expectedSessions);
        ImmutableArray<MonitoringSession> expected = expectedSessions.ToImmutableArray();
        // Covers both a default ImmutableArray and an empty sequence.
        if (expected.IsDefaultOrEmpty)
        {
            throw new ArgumentException(
                "本次记录至少需要一个当前活动会话。",
                nameof(expectedSessions));
        }

        var expectedIds = new HashSet<MonitoringSessionId>();
        foreach (MonitoringSession session in expected)
        {
            ArgumentNullException.ThrowIfNull(session, nameof(expectedSessions));
            // HashSet.Add returns false on a repeated id, so duplicates are rejected before the
            // gate is taken.
            if (!expectedIds.Add(session.Id))
            {
                throw new ArgumentException(
                    "本次记录的活动会话集合不能包含重复会话。",
                    nameof(expectedSessions));
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        await _eventReviewAppendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ImmutableArray<MonitoringSession> activeSessions = GetCurrentMonitoringSessions();
            // Fails when the number of running sessions differs or a running session was not
            // captured by the caller.
            if (activeSessions.Length != expected.Length ||
                activeSessions.Any(session => !expectedIds.Contains(session.Id)))
            {
                throw new InvalidOperationException(
                    "仅用户点击时捕获的全部当前活动会话可以保存本户活动声明；会话集合已经变化，本次不会锁存界面状态。");
            }

            foreach (MonitoringSession session in expected)
            {
                // Each captured session must still be open, carry a known epoch equal to the
                // clock's current one, and compare equal to its running counterpart; a session
                // from before a monotonic epoch change is rejected.
                if (!session.IsOpen ||
                    session.MonotonicEpoch.IsUnknown ||
                    session.MonotonicEpoch != Clock.MonotonicEpoch ||
                    !activeSessions.Any(active =>
                        active.Id == session.Id && active == session))
                {
                    throw new InvalidOperationException(
                        "当前会话与声明时钟或活动会话快照不一致；为保护历史顺序，本次不会保存声明。");
                }
            }

            // Sorting by Guid gives a stable write order; the lambda reads the clock once per
            // session, so timestamps within one batch may differ slightly.
            var orderedDeclarations = expected
                .OrderBy(static item => item.Id.Value)
                .Select(session => new HomeActivityDeclaration(
                    HomeActivityDeclarationId.New(),
                    session.Id,
                    Clock.UtcNow.ToUniversalTime(),
                    Clock.MonotonicNow,
                    session.MonotonicEpoch,
                    HomeActivityDeclarationScopeKind.ExistingOpenSession,
                    "wpf-user"))
                .ToImmutableArray();
            var batch = await Repository
                .EnsureSessionHomeActivityDeclarationsAsync(orderedDeclarations, cancellationToken)
                .ConfigureAwait(false);
            return new HomeActivityDeclarationBatchEnsureResult(batch);
        }
        finally
        {
            _eventReviewAppendGate.Release();
        }
    }

    /// <summary>
    /// Combines the single-session runtime's open session, when it is running, with the open
    /// session of each running channel, sorted by Guid so callers compare snapshots in a stable
    /// order.
    /// </summary>
    public ImmutableArray<MonitoringSession> GetCurrentMonitoringSessions()
    {
        EnsureReadyForRuntime();

        var result = ImmutableArray.CreateBuilder<MonitoringSession>();
        if (Runtime.State == MonitoringRuntimeState.Running &&
            Runtime.CurrentSession is { IsOpen: true } legacySession)
        {
            result.Add(legacySession);
        }

        foreach (MonitoringChannelRuntimeSnapshot channel in RuntimeChannels.Snapshots)
        {
            if (channel.State != MonitoringRuntimeState.Running ||
                channel.CurrentSession is not { IsOpen: true } session)
            {
                continue;
            }

            result.Add(session);
        }

        return result
            .OrderBy(static session => session.Id.Value)
            .ToImmutableArray();
    }

    /// <summary>
    /// Builds a fresh diagnostics snapshot from storage and runtime state for each preview.
    /// </summary>
    public async ValueTask<DiagnosticsPreview> CreateDiagnosticsPreviewAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        DiagnosticsSnapshot snapshot = await CreateDiagnosticsSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
        return _diagnosticsPackageService.CreatePreview(snapshot);
    }

    /// <summary>
    /// Passes the request straight to the package service; no snapshot is built here.
    /// </summary>
    public ValueTask<DiagnosticsPackageResult> ExportDiagnosticsAsync(
        DiagnosticsPackageRequest request,
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        ArgumentNullException.ThrowIfNull(request);
        return _diagnosticsPackageService.ExportAsync(request, cancellationToken);
    }

    /// <summary>
    /// Acknowledges only pending items whose event is among the loaded ids, once per operation key,
    /// and counts the acknowledgments the repository confirms. For example, item A pending and
    /// loaded, A again, and B not loaded make a single repository call and return 1 if it succeeds.
    /// </summary>
    public async ValueTask<int> AcknowledgeLoadedEventOutboxAsync(
        IEnumerable<EventOutboxItem> pendingItems,
        IEnumerable<NoiseEventId> loadedEventIds,
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        ArgumentNullException.ThrowIfNull(pendingItems);
        ArgumentNullException.ThrowIfNull(loadedEventIds);
        var loadedIds = new HashSet<NoiseEventId>(loadedEventIds);
        var acknowledgedOperationKeys = new HashSet<string>(StringComparer.Ordinal);
        var acknowledgedCount = 0;

        foreach (EventOutboxItem item in pendingItems)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(pendingItems));
            cancellationToken.ThrowIfCancellationRequested();

            if (item.State != EventOutboxDeliveryState.Pending ||
                !loadedIds.Contains(item.EventId) ||
                !acknowledgedOperationKeys.Add(item.OperationKey))
            {
                continue;
            }

            if (await Repository.AcknowledgeEventOutboxAsync(
                    item.OperationKey,
                    Clock.UtcNow.ToUniversalTime(),
                    cancellationToken).ConfigureAwait(false))
            {
                acknowledgedCount++;
            }
        }

        return acknowledgedCount;
    }

    /// <summary>
    /// Needs only a live instance; profile resolution does not touch the event store.
    /// </summary>
    public CalibrationProfileResolution ResolveCalibrationProfile(AudioDeviceSnapshot device)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(device);
        return CalibrationProfiles.Resolve(device);
    }

    /// <summary>
    /// Runs two gates before writing: the device chain must pass automatic eligibility, and the
    /// device must report sensitivity metadata. Either failure returns an Unavailable result
    /// without creating or overwriting a profile.
    /// </summary>
    private CalibrationProfileSaveResult TryAutoCalibrateCurrentDevice(AudioDeviceSnapshot device)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(device);

        CalibrationProfileAvailability gate =
            CalibrationProfileEligibility.EvaluateAutomaticDeviceChain(device);
        if (!gate.IsAvailable)
        {
            return new CalibrationProfileSaveResult(
                CalibrationProfileSaveStatus.Unavailable,
                Profile: null,
                gate,
                null,
                UserVisibleMessage: "当前设备未满足严格自动校准链路资格；不会创建或覆盖本机自动校准档案。");
        }

        if (!device.SensitivityInDbfs2.HasValue)
        {
            return new CalibrationProfileSaveResult(
                CalibrationProfileSaveStatus.Unavailable,
                Profile: null,
                CalibrationProfileAvailability.Unavailable(
                    CalibrationProfileAvailabilityReason.SensitivityMetadataUnavailableOrChanged),
                null,
                UserVisibleMessage: "当前设备未提供可验证的 Windows 麦克风灵敏度元数据；不会创建或覆盖本机自动校准档案。");
        }

        // The definition is derived from the device's sensitivity metadata and stamped with the
        // fixed profile version and the current UTC time.
        AutomaticCalibrationProfileDefinition definition =
            AutomaticCalibrationProfileDefinition.FromWindowsSensitivityMetadata(
                device,
                WindowsSensitivityAutomaticProfileVersion,
                Clock.UtcNow.ToUniversalTime(),
                "Windows 麦克风灵敏度元数据（待本机处理链资格检查）");
        return CalibrationProfiles.SaveAutomatic(device, definition);
    }

    /// <summary>
    /// The profile is saved first; the audit step then reports, but does not undo, the saved state.
    /// </summary>
    public async ValueTask<CalibrationProfileChangeCommitResult> SaveReferenceCalibrationWithAuditAsync(
        AudioDeviceSnapshot device,
        ReferenceCalibrationRequest request,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(request);
        CalibrationProfileSaveResult saved = CalibrationProfiles.SaveReference(device, request);
        return await AppendCalibrationChangedAuditAsync(saved, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the automatic path and then the same audit reconciliation as a reference calibration.
    /// </summary>
    public async ValueTask<CalibrationProfileChangeCommitResult> TryAutoCalibrateCurrentDeviceAsync(
        AudioDeviceSnapshot device,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(device);
        CalibrationProfileSaveResult saved = TryAutoCalibrateCurrentDevice(device);
        return await AppendCalibrationChangedAuditAsync(saved, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Freezes the product defaults for the device and the confirmed threshold using the resolved
    /// calibration, then overrides the availability with the resolution's, so the configuration
    /// records why calibration may be limited.
    /// </summary>
    public MonitoringCaptureConfiguration CreateCaptureConfiguration(
        AudioDeviceSnapshot device,
        double confirmedThresholdDba)
    {
        ThrowIfDisposed();

        CalibrationProfileResolution resolution = ResolveCalibrationProfile(device);
        return MonitoringProductDefaults.FreezeFor(device, confirmedThresholdDba, resolution.Calibration) with
        {
            CalibrationAvailability = resolution.Availability
        };
    }

    /// <summary>
    /// Builds the same start request as CreateSessionStartRequest and starts the single-session
    /// runtime.
    /// </summary>
    public ValueTask<MonitoringRuntimeResult> StartAsync(
        MonitoringCaptureConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        ArgumentNullException.ThrowIfNull(configuration);

        return Runtime.StartAsync(new MonitoringSessionStartRequest(
            configuration.Device,
            configuration.Calibration,
            configuration.Rules,
            configuration.Estimation,
            ApplicationVersion,
            "wpf-user"), cancellationToken);
    }

    /// <summary>
    /// Checks only disposal, not initialization; a ConfigurationMismatch status becomes an
    /// exception, while every other status is returned to the caller.
    /// </summary>
    public async ValueTask<MonitoringRuntimeResult> ProcessAsync(
        MonitoringCaptureConfiguration configuration,
        AudioAnalysisBatch batch,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(batch);

        MonitoringRuntimeResult result = await Runtime.ProcessAsync(
            new MonitoringProcessRequest(
                configuration.Device,
                configuration.Calibration,
                configuration.Estimation,
                batch),
            cancellationToken).ConfigureAwait(false);

        if (result.Status == MonitoringRuntimeOperationStatus.ConfigurationMismatch)
        {
            throw new InvalidOperationException(
                "当前音频批次与已冻结的高噪记录配置不兼容，已停止事件检测以保护记录完整性。");
        }

        return result;
    }

    /// <summary>
    /// Creates or returns the runtime for one endpoint identity in the fleet.
    /// </summary>
    public MonitoringChannelRuntimeSnapshot EnsureRuntimeChannel(string endpointIdentity)
    {
        EnsureReadyForRuntime();
        return RuntimeChannels.EnsureChannel(endpointIdentity);
    }

    /// <summary>
    /// Builds every start request before calling the fleet, so a null configuration throws before
    /// any channel starts.
    /// </summary>
    public ValueTask<MonitoringChannelFleetOperationResult> StartChannelsAsync(
        IEnumerable<KeyValuePair<string, MonitoringCaptureConfiguration>> configurations,
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        ArgumentNullException.ThrowIfNull(configurations);
        KeyValuePair<string, MonitoringSessionStartRequest>[] requests = configurations
            .Select(pair => new KeyValuePair<string, MonitoringSessionStartRequest>(
                pair.Key,
                CreateSessionStartRequest(pair.Value)))
            .ToArray();
        return RuntimeChannels.StartAsync(requests, cancellationToken);
    }

    /// <summary>
    /// Same as ProcessAsync but routed to one endpoint's runtime; a ConfigurationMismatch throws
    /// and affects only that channel.
    /// </summary>
    public async ValueTask<MonitoringRuntimeResult> ProcessChannelAsync(
        string endpointIdentity,
        MonitoringCaptureConfiguration configuration,
        AudioAnalysisBatch batch,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointIdentity);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(batch);

        MonitoringRuntimeResult result = await RuntimeChannels
            .ProcessAsync(
                endpointIdentity,
                new MonitoringProcessRequest(
                    configuration.Device,
                    configuration.Calibration,
                    configuration.Estimation,
                    batch),
                cancellationToken)
            .ConfigureAwait(false);

        if (result.Status == MonitoringRuntimeOperationStatus.ConfigurationMismatch)
        {
            throw new InvalidOperationException(
                "当前音频批次与其独立收音通道的高噪记录配置不兼容；仅该通道已停止接受事件检测。");
        }

        return result;
    }

    public ValueTask<MonitoringChannelFleetOperationResult> PauseChannelsAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        return RuntimeChannels.PauseAllAsync(cancellationToken);
    }

    public ValueTask<MonitoringChannelFleetOperationResult> StopChannelsAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        return RuntimeChannels.StopAllAsync(cancellationToken);
    }

    /// <summary>
    /// Carries no readiness or disposal check and defers entirely to the fleet.
    /// </summary>
    public ValueTask<bool> RemoveRuntimeChannelAsync(string endpointIdentity)
    {
        return RuntimeChannels.RemoveChannelAsync(endpointIdentity);
    }

    public ValueTask<MonitoringRuntimeResult> PauseAsync(CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        return Runtime.PauseAsync(cancellationToken);
    }

    public ValueTask<MonitoringRuntimeResult> StopAsync(CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        return Runtime.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Waits for queued persistence work and carries no readiness check.
    /// </summary>
    public ValueTask DrainAsync(CancellationToken cancellationToken = default)
    {
        return EventPersistenceWorker.DrainAsync(cancellationToken);
    }

    /// <summary>
    /// Exports without the complete sound-response history by passing default options.
    /// </summary>
    public async ValueTask<MonitoringExportResult> ExportAsync(
        ExportSnapshotRange range,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        return await ExportAsync(
                range,
                destinationPath,
                new SoundResponseHistoryExportOptions(),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks its inputs and that the repository can take consistent snapshots. If a qualification
    /// gate is set, it runs a preflight: reconcile missing qualifications for the range, resolve
    /// each event and classification key, fully reconcile if the gate still asks, and require the
    /// gate to be exportable. It then optionally builds sound-response history and exports from a
    /// fresh snapshot.
    /// </summary>
    public async ValueTask<MonitoringExportResult> ExportAsync(
        ExportSnapshotRange range,
        string destinationPath,
        SoundResponseHistoryExportOptions soundResponseHistoryOptions,
        CancellationToken cancellationToken = default)
    {
        EnsureReadyForRuntime();
        ArgumentNullException.ThrowIfNull(range);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(soundResponseHistoryOptions);
        soundResponseHistoryOptions.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        SoundResponseHistoryExportPayload? soundResponseHistoryExport = null;
        SqliteMonitoringRepository repository = Repository;
        // Without snapshot support the export stops instead of mixing data read at different
        // times.
        if (repository is not IExportSnapshotRepository snapshotRepository)
        {
            throw new InvalidOperationException(
                "本机事件存储尚未提供一致导出快照能力；为避免混合不同时间点的数据，本次不会导出。");
        }

        MonitoringContaminationQualificationExportGate? qualificationGate =
            Volatile.Read(in _contaminationQualificationExportGate);
        if (qualificationGate is not null)
        {
            ExportSnapshot preflight = await snapshotRepository.GetExportSnapshotAsync(range, cancellationToken)
                .ConfigureAwait(false);
            // Throws InvalidDataException for a range that is too large before any reconciliation
            // or file is written.
            int maximumRecords = GetContaminationRecordLimit(preflight);
            await Repository.ReconcileMissingContaminationQualificationsAsync(
                    preflight.Events.Select(item => item.Id).ToArray(),
                    maximumRecords,
                    Clock.UtcNow.ToUniversalTime(),
                    cancellationToken)
                .ConfigureAwait(false);
            foreach (NoiseEvent noiseEvent in preflight.Events)
            {
                // Keys use the Guid "N" format, 32 hex digits without hyphens, prefixed by the
                // record kind.
                qualificationGate.Resolve($"event:{noiseEvent.Id.Value:N}");
            }

            foreach (EventClassificationRevision revision in preflight.ClassificationRevisions)
            {
                qualificationGate.Resolve($"classification:{revision.Id.Value:N}");
            }

            if (qualificationGate.Snapshot().RequiresFullReconciliation)
            {
                // An empty id list asks the repository for a reconciliation not limited to the
                // listed events, bounded by the per-batch record cap.
                await Repository.ReconcileMissingContaminationQualificationsAsync(
                        Array.Empty<NoiseEventId>(),
                        MaximumStatisticsContaminationBatchRecords,
                        Clock.UtcNow.ToUniversalTime(),
                        cancellationToken)
                    .ConfigureAwait(false);
                qualificationGate.ResolveAllAfterFullDurableReconciliation();
            }

            qualificationGate.EnsureExportable();
        }

        if (soundResponseHistoryOptions.IncludeCompleteHistory)
        {
            // The query starts at the range's inclusive start, and the exclusive end is passed
            // separately, so the history covers the same half-open range as the export.
            var history = new SoundResponseHistoryService(Repository, null);
            soundResponseHistoryExport = await history.CreateExportPayloadAsync(
                    new SoundResponseHistoryQuery(range.FromInclusiveUtc, 0, 50),
                    range.ToExclusiveUtc,
                    soundResponseHistoryOptions,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Passing Repository as the contamination repository makes the snapshot path reconcile
        // again and verify the full qualification graph for the snapshot it actually packages.
        return await ExportFromSnapshotAsync(
                snapshotRepository,
                Repository,
                _evidenceExportPackageService,
                Clock,
                (entry, postPublicationToken) => Repository.AppendAuditAsync(entry, postPublicationToken),
                range,
                destinationPath,
                soundResponseHistoryExport,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Volatile write, paired with the Volatile.Read in ExportAsync, so an export on another thread
    /// sees the newly set gate.
    /// </summary>
    internal void SetContaminationQualificationExportGate(
        MonitoringContaminationQualificationExportGate exportGate)
    {
        Volatile.Write(ref _contaminationQualificationExportGate, exportGate);
    }

    /// <summary>
    /// Overload with no contamination check and no sound-response history.
    /// </summary>
    internal static async ValueTask<MonitoringExportResult> ExportFromSnapshotAsync(
        IExportSnapshotRepository snapshotRepository,
        EvidenceExportPackageService evidenceExportPackageService,
        IClock clock,
        Func<AuditEntry, CancellationToken, ValueTask> appendAuditAsync,
        ExportSnapshotRange range,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        return await ExportFromSnapshotAsync(
                snapshotRepository,
                null,
                evidenceExportPackageService,
                clock,
                appendAuditAsync,
                range,
                destinationPath,
                null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Overload with an optional contamination check and no sound-response history.
    /// </summary>
    internal static async ValueTask<MonitoringExportResult> ExportFromSnapshotAsync(
        IExportSnapshotRepository snapshotRepository,
        IMonitoringContaminationPersistenceRepository? contaminationRepository,
        EvidenceExportPackageService evidenceExportPackageService,
        IClock clock,
        Func<AuditEntry, CancellationToken, ValueTask> appendAuditAsync,
        ExportSnapshotRange range,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        return await ExportFromSnapshotAsync(
                snapshotRepository,
                contaminationRepository,
                evidenceExportPackageService,
                clock,
                appendAuditAsync,
                range,
                destinationPath,
                soundResponseHistory: null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Takes one snapshot, reconciles and reads contamination for it when a repository is given,
    /// writes the package, and only then builds and appends the audit, whose failure does not undo
    /// the published package.
    /// </summary>
    internal static async ValueTask<MonitoringExportResult> ExportFromSnapshotAsync(
        IExportSnapshotRepository snapshotRepository,
        IMonitoringContaminationPersistenceRepository? contaminationRepository,
        EvidenceExportPackageService evidenceExportPackageService,
        IClock clock,
        Func<AuditEntry, CancellationToken, ValueTask> appendAuditAsync,
        ExportSnapshotRange range,
        string destinationPath,
        SoundResponseHistoryExportPayload? soundResponseHistory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshotRepository);
        ArgumentNullException.ThrowIfNull(evidenceExportPackageService);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(appendAuditAsync);
        ArgumentNullException.ThrowIfNull(range);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        cancellationToken.ThrowIfCancellationRequested();

        ExportSnapshot snapshot = await snapshotRepository
            .GetExportSnapshotAsync(range, cancellationToken)
            .ConfigureAwait(false);
        MonitoringExportContaminationSnapshot? contamination = null;
        if (contaminationRepository is not null)
        {
            // The limit also rejects over-large snapshots here, before reconciliation writes
            // anything.
            int maximumRecords = GetContaminationRecordLimit(snapshot);
            await contaminationRepository.ReconcileMissingContaminationQualificationsAsync(
                    snapshot.Events.Select(item => item.Id).ToArray(),
                    maximumRecords,
                    clock.UtcNow.ToUniversalTime(),
                    cancellationToken)
                .ConfigureAwait(false);
            contamination = await contaminationRepository.GetExportContaminationSnapshotAsync(
                    snapshot.Events.Select(item => item.Id).ToArray(),
                    Math.Max(1, maximumRecords),
                    cancellationToken)
                .ConfigureAwait(false);
            // The package is not written unless every event, segment and classification revision
            // in the snapshot has a matching contamination record.
            EnsureCompleteContaminationQualificationGraph(snapshot, contamination);
        }

        var request = new ExportPackageRequest(destinationPath, snapshot)
        {
            MonitoringContamination = contamination,
            SoundResponseHistory = soundResponseHistory
        };
        ExportPackageResult package = await evidenceExportPackageService
            .ExportAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // Built from the published package, so the audit carries the actual ZIP hash and counts.
        AuditEntry exportAudit = CreateExportAudit(package, range, clock);

        return await FinalizePublishedExportAsync(
                package,
                postPublicationToken => appendAuditAsync(exportAudit, postPublicationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Requires the contamination sets to match the snapshot in count and membership: events by id,
    /// segments by evidence id in "N" format compared case-insensitively, and classifications by
    /// event plus revision number. For example, 2 events with 3 segments in total need exactly 2
    /// event and 3 segment records.
    /// </summary>
    private static void EnsureCompleteContaminationQualificationGraph(
        ExportSnapshot snapshot,
        MonitoringExportContaminationSnapshot contamination)
    {
        var expectedEvents = snapshot.Events.Select(item => item.Id).ToHashSet();
        var expectedSegments = snapshot.Events
            .SelectMany(item => item.Evidence)
            .Select(item => item.Id.Value.ToString("N"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var expectedClassifications = snapshot.ClassificationRevisions
            .Select(item => (item.EventId, item.RevisionNumber))
            .ToHashSet();
        bool eventsComplete = contamination.Events.Length == expectedEvents.Count &&
            contamination.Events.All(item => expectedEvents.Contains(item.EventId));
        bool segmentsComplete = contamination.Segments.Length == expectedSegments.Count &&
            contamination.Segments.All(item => expectedSegments.Contains(item.SegmentId));
        bool classificationsComplete = contamination.Classifications.Length == expectedClassifications.Count &&
            contamination.Classifications.All(item => expectedClassifications.Contains((item.EventId, item.ClassificationOrdinal)));
        if (!eventsComplete || !segmentsComplete || !classificationsComplete)
        {
            throw new InvalidDataException(
                "导出范围内有记录缺少本机播放影响信息或来源关联；为避免误把已知的本机播放当作外部声音，本次不会生成证据包。");
        }
    }

    /// <summary>
    /// Sums events, evidence segments and classification revisions with checked arithmetic, so an
    /// overflow throws. Above 512 records or 256 events it throws; an empty snapshot gives 0,
    /// returned as 1 so the query limit is always positive.
    /// </summary>
    private static int GetContaminationRecordLimit(ExportSnapshot snapshot)
    {
        int requiredRecords = checked(
            snapshot.Events.Length +
            snapshot.Events.Sum(item => item.Evidence.Length) +
            snapshot.ClassificationRevisions.Length);
        if (requiredRecords > MaximumStatisticsContaminationBatchRecords)
        {
            throw new InvalidDataException(
                "导出范围内的本机播放影响关联过多，超出本次可安全核对的范围；不会截断关联或生成不完整结果。");
        }

        if (snapshot.Events.Length > MaximumStatisticsContaminationBatchEventIds)
        {
            throw new InvalidDataException(
                "导出的事件过多，超出本次可安全核对本机播放影响的范围；不会生成不完整的证据包。");
        }

        return Math.Max(1, requiredRecords);
    }

    /// <summary>
    /// An audit failure is turned into a PublishedWithoutAudit result with a readable reason
    /// instead of an exception, because the ZIP already exists and the caller must still learn
    /// where it is.
    /// </summary>
    internal static async ValueTask<MonitoringExportResult> FinalizePublishedExportAsync(
        ExportPackageResult package,
        Func<CancellationToken, ValueTask> appendAuditAsync)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(appendAuditAsync);
        try
        {
            // The package is already published, so the audit append receives a
            // non-cancelable token and shutdown cancellation cannot erase the result.
            await appendAuditAsync(CancellationToken.None).ConfigureAwait(false);
            return MonitoringExportResult.Audited(package);
        }
        catch (Exception exception)
        {
            return MonitoringExportResult.PublishedWithoutAudit(
                package,
                DescribeExportAuditFailure(exception));
        }
    }

    /// <summary>
    /// Stops producers first (player, channel fleet, single runtime), drains persistence and
    /// classification before disposing them, then the live workers, the ingress and the model, and
    /// closes the repository and the lease near the end; awaited cleanup failures are collected so
    /// one failure does not stop the rest.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once, and every guarded method
        // throws from this point on.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        var failures = new List<Exception>();
        await CaptureCleanupFailureAsync(EvidencePlayer.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        await CaptureCleanupFailureAsync(RuntimeChannels.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        await CaptureCleanupFailureAsync(Runtime.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        // Drained before the repository closes so queued events still get written.
        await CaptureCleanupFailureAsync(EventPersistenceWorker.DrainAsync().AsTask(), failures).ConfigureAwait(false);
        // Null when the model was unavailable at startup.
        if (EventClassificationWorker is not null)
        {
            await CaptureCleanupFailureAsync(EventClassificationWorker.DrainAsync().AsTask(), failures).ConfigureAwait(false);
            await CaptureCleanupFailureAsync(EventClassificationWorker.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        await CaptureCleanupFailureAsync(EventPersistenceWorker.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        LiveYamNetClassificationWorker[] liveWorkers;
        // The workers are copied and cleared under the lock and disposed outside it;
        // RemoveLiveClassificationWorkerAsync returns false after this point.
        lock (_liveClassificationWorkersGate)
        {
            liveWorkers = _liveClassificationWorkers.Values.ToArray();
            _liveClassificationWorkers.Clear();
        }

        foreach (LiveYamNetClassificationWorker worker in liveWorkers)
        {
            await CaptureCleanupFailureAsync(worker.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        if (LiveClassificationWorker is not null)
        {
            await CaptureCleanupFailureAsync(LiveClassificationWorker.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        // Completed before disposal, once no worker that feeds it is left running.
        SoundResponseCandidateIngress.Complete();
        SoundResponseCandidateIngress.Dispose();
        if (YamNetClassifier is not null)
        {
            await CaptureCleanupFailureAsync(YamNetClassifier.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        // Closed after every worker that writes through it.
        await CaptureCleanupFailureAsync(Repository.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        await CaptureCleanupFailureAsync(_singleInstanceLease.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        _eventReviewAppendGate.Dispose();
        _calibrationAuditReconciliationGate.Dispose();
        // Throws the single failure with its original stack, or an AggregateException for several.
        ThrowCleanupFailures(failures);
    }

    /// <summary>
    /// Reports NoChange without a current profile and Failed when the save lacks a profile or
    /// availability. Otherwise it looks up the audit by operation key under the gate: a matching
    /// entry gives AlreadyPresent, a conflicting one Failed, and none leads to an append reported
    /// as Appended for a new save or BindingRecovered otherwise.
    /// </summary>
    private async ValueTask<CalibrationProfileChangeCommitResult> AppendCalibrationChangedAuditAsync(
        CalibrationProfileSaveResult saved,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(saved);
        if (!saved.HasCurrentProfile)
        {
            return new CalibrationProfileChangeCommitResult(
                saved,
                CalibrationProfileAuditCommitStatus.NoChange);
        }

        if (saved.Profile is null || saved.Availability is null)
        {
            return new CalibrationProfileChangeCommitResult(
                saved,
                CalibrationProfileAuditCommitStatus.Failed,
                "校准档案已写入，但缺少可验证的审计摘要；不会将该操作显示为已审计。");
        }

        try
        {
            // The gate spans the lookup and the append, otherwise two concurrent
            // calibration passes could both observe the same missing key and race
            // at the database uniqueness constraint.
            AuditEntry audit = CreateCalibrationChangedAudit(
                saved.Profile,
                saved.Availability,
                Clock);
            await _calibrationAuditReconciliationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                AuditEntry? existing = await _auditOperationLookup.GetAuditByOperationKeyAsync(
                    audit.OperationKey,
                    cancellationToken).ConfigureAwait(false);
                if (existing is not null)
                {
                    if (!IsMatchingCalibrationChangedAudit(existing, audit))
                    {
                        return new CalibrationProfileChangeCommitResult(
                            saved,
                            CalibrationProfileAuditCommitStatus.Failed,
                            "检测到同一校准操作键对应的审计记录不一致；不会追加或伪造 CalibrationChanged 审计。");
                    }

                    // Re-running an idempotent profile write is not a second adjustment
                    // and therefore must neither inflate the audit trail nor look failed.
                    return new CalibrationProfileChangeCommitResult(
                        saved,
                        CalibrationProfileAuditCommitStatus.AlreadyPresent);
                }

                await Repository.AppendAuditAsync(audit, cancellationToken).ConfigureAwait(false);
                return new CalibrationProfileChangeCommitResult(
                    saved,
                    saved.IsSaved
                        ? CalibrationProfileAuditCommitStatus.Appended
                        : CalibrationProfileAuditCommitStatus.BindingRecovered);
            }
            finally
            {
                _calibrationAuditReconciliationGate.Release();
            }
        }
        catch (Exception)
        {
            return new CalibrationProfileChangeCommitResult(
                saved,
                CalibrationProfileAuditCommitStatus.Failed,
                "校准档案已写入，但 CalibrationChanged 审计未写入；此操作不可作为已审计记录使用。");
        }
    }

    /// <summary>
    /// Compares every field except the entry id and the timestamps, which naturally differ when the
    /// same change is audited again; the action must be CalibrationChanged.
    /// </summary>
    internal static bool IsMatchingCalibrationChangedAudit(
        AuditEntry existing,
        AuditEntry expected)
    {
        return existing.OperationKey == expected.OperationKey &&
               existing.Action == AuditAction.CalibrationChanged &&
               existing.SubjectType == expected.SubjectType &&
               existing.SubjectId == expected.SubjectId &&
               existing.Detail == expected.Detail &&
               existing.Actor == expected.Actor;
    }

    /// <summary>
    /// The detail string records the profile id, format version, a fixed payload version, the
    /// payload hash, the device-chain fingerprint, the status and the processing limitations,
    /// joined with "; ". The operation key is built from the profile id alone, so the same profile
    /// always yields the same key.
    /// </summary>
    internal static AuditEntry CreateCalibrationChangedAudit(
        CalibrationProfile profile,
        CalibrationProfileAvailability availability,
        IClock clock)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(availability);
        ArgumentNullException.ThrowIfNull(clock);

        string detail = string.Join(
            "; ",
            $"profileId={profile.Id:D}",
            $"profileFormatVersion={profile.ProfileFormatVersion}",
            "profilePayloadVersion=1",
            "profilePayloadSha256=" + profile.CanonicalPayloadSha256,
            "deviceChainFingerprint=" + profile.DeviceChainFingerprint.Value,
            $"calibrationStatus={profile.Record.Status}",
            $"processingLimitations={availability.Limitations}");
        return new AuditEntry(
            AuditEntryId.New(),
            clock.UtcNow.ToUniversalTime(),
            clock.MonotonicNow,
            clock.MonotonicEpoch,
            AuditAction.CalibrationChanged,
            "calibration-profile",
            profile.Id.ToString("D"),
            detail,
            "wpf-user",
            $"calibration-changed:{profile.Id:N}");
    }

    /// <summary>
    /// The lowercased ZIP hash is both the audit subject and part of the detail; the range is
    /// written as a half-open interval in round-trip format. The operation key comes from a fresh
    /// entry id, so every export gets its own audit.
    /// </summary>
    private static AuditEntry CreateExportAudit(
        ExportPackageResult package,
        ExportSnapshotRange range,
        IClock clock)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(clock);

        string zipSha256 = package.Sha256.ToLowerInvariant();
        AuditEntryId id = AuditEntryId.New();
        string detail = string.Join(
            "; ",
            "zipSha256=" + zipSha256,
            $"zipBytes={package.ByteLength}",
            "fileName=" + Path.GetFileName(package.DestinationPath),
            $"range=[{range.FromInclusiveUtc:O},{range.ToExclusiveUtc:O})",
            $"sessions={package.SessionCount}",
            $"events={package.EventCount}",
            $"gaps={package.SystemGapCount}",
            $"audioFiles={package.AudioFileCount}",
            $"analysisRevisions={package.ClassificationRevisionCount}",
            $"reviewRevisions={package.ReviewRevisionCount}");
        return new AuditEntry(
            id,
            clock.UtcNow.ToUniversalTime(),
            clock.MonotonicNow,
            clock.MonotonicEpoch,
            AuditAction.EventExported,
            "export-package",
            zipSha256,
            detail,
            "wpf-user",
            "event-exported:" + id.Value.ToString("N"));
    }

    /// <summary>
    /// Uses the exception type name when the message is empty, so the reason is never blank.
    /// </summary>
    private static string DescribeExportAuditFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        string reason = string.IsNullOrWhiteSpace(exception.Message)
            ? exception.GetType().Name
            : exception.Message;
        return "导出 ZIP 已生成，但 EventExported 审计未写入：" + reason;
    }

    /// <summary>
    /// Collects every stored session into a list, in repository order.
    /// </summary>
    private static async Task<List<MonitoringSession>> LoadSessionsAsync(
        SqliteMonitoringRepository repository,
        CancellationToken cancellationToken)
    {
        var sessions = new List<MonitoringSession>();
        await foreach (MonitoringSession session in repository.GetSessionsAsync(cancellationToken))
        {
            sessions.Add(session);
        }

        return sessions;
    }

    private async Task<List<MonitoringSession>> LoadSessionsAsync(CancellationToken cancellationToken)
    {
        return await LoadSessionsAsync(Repository, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the shared repository, which also stores review revisions.
    /// </summary>
    private SqliteMonitoringRepository GetEventReviewRepository()
    {
        return Repository;
    }

    /// <summary>
    /// Sorts by revision number and requires the revision at index i to be number i + 1, to belong
    /// to the event and to have an unseen id. For example, numbers 1, 2, 4 fail at index 2, which
    /// expects 3; an empty history passes.
    /// </summary>
    private static void ValidateEventReviewHistory(
        NoiseEventId eventId,
        IEnumerable<EventReviewRevision> revisions)
    {
        EventReviewRevision[] ordered = revisions.OrderBy(static revision => revision.RevisionNumber).ToArray();
        var ids = new HashSet<EventReviewRevisionId>();
        for (int index = 0; index < ordered.Length; index++)
        {
            EventReviewRevision revision = ordered[index];
            if (revision.EventId != eventId ||
                revision.RevisionNumber != index + 1 ||
                !ids.Add(revision.Id))
            {
                throw new InvalidDataException(
                    "本地人工复核历史不是连续且唯一的追加序列；为避免覆盖或猜测，本次操作已停止。");
            }
        }
    }

    /// <summary>
    /// Reads events one session at a time, so the list is grouped by session in the given session
    /// order.
    /// </summary>
    private async Task<List<NoiseEvent>> LoadEventsAsync(
        IEnumerable<MonitoringSession> sessions,
        CancellationToken cancellationToken)
    {
        var events = new List<NoiseEvent>();
        foreach (MonitoringSession session in sessions)
        {
            await foreach (NoiseEvent noiseEvent in Repository.GetEventsAsync(session.Id, cancellationToken))
            {
                events.Add(noiseEvent);
            }
        }

        return events;
    }

    /// <summary>
    /// Builds the diagnostics snapshot from the schema version, a representative session, system
    /// gaps from the last seven days, platform details, the runtime state, the cached storage
    /// admission and the performance probe.
    /// </summary>
    private async Task<DiagnosticsSnapshot> CreateDiagnosticsSnapshotAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        DateTimeOffset generatedAtUtc = Clock.UtcNow.ToUniversalTime();
        int schemaVersion = await Repository.GetSchemaVersionAsync(cancellationToken).ConfigureAwait(false);
        List<MonitoringSession> sessions = await LoadSessionsAsync(cancellationToken).ConfigureAwait(false);

        // Prefers the running session; otherwise the latest-started stored session, with ties
        // broken by the larger Guid.
        MonitoringSession? representativeSession =
            Runtime.CurrentSession ??
            sessions
                .OrderByDescending(static session => session.StartedAtUtc)
                .ThenByDescending(static session => session.Id.Value)
                .FirstOrDefault();

        var issueCounts = new Dictionary<DiagnosticsSystemIssueCategory, int>();
        var observedGapIds = new HashSet<SystemGapId>();
        // Only gaps that started within seven days before generation time are counted.
        DateTimeOffset recentStartUtc = generatedAtUtc.AddDays(-7);
        foreach (MonitoringSession session in sessions)
        {
            await foreach (SystemGap gap in Repository.GetSystemGapsAsync(session.Id, cancellationToken)
                               .ConfigureAwait(false))
            {
                // observedGapIds counts each gap id once, even if it is returned under more than
                // one session.
                if (gap.StartedAtUtc >= recentStartUtc && observedGapIds.Add(gap.Id))
                {
                    AddDiagnosticIssue(issueCounts, gap.Kind);
                }
            }
        }

        // The runtime's open gap is added unless it was already counted from storage, covering a
        // gap not yet persisted.
        SystemGap? openGap = Runtime.OpenGap;
        if (openGap is not null && openGap.StartedAtUtc >= recentStartUtc && observedGapIds.Add(openGap.Id))
        {
            AddDiagnosticIssue(issueCounts, openGap.Kind);
        }

        // Categories are ordered by enum value so the output is stable between runs.
        IReadOnlyList<DiagnosticsSystemIssueCount> systemIssues = issueCounts
            .OrderBy(static pair => pair.Key)
            .Select(static pair => new DiagnosticsSystemIssueCount(pair.Key, pair.Value))
            .ToArray();

        var platform = new DiagnosticsPlatformInfo(
            ApplicationVersion,
            Environment.OSVersion.Version.ToString(),
            Environment.Version.ToString(),
            MapArchitecture(RuntimeInformation.ProcessArchitecture),
            MapArchitecture(RuntimeInformation.OSArchitecture));

        return new DiagnosticsSnapshot(
            platform,
            schemaVersion,
            MapRuntimeState(Runtime.State),
            representativeSession is null
                ? DiagnosticsDeviceCapabilityCategory.Unknown
                : MapDeviceCapability(representativeSession.Device.Kind),
            representativeSession is null
                ? DiagnosticsCalibrationStatus.Unknown
                : MapCalibrationStatus(representativeSession.Calibration.Status),
            MapStorageCapacityStatus(_lastStorageAdmission),
            systemIssues,
            generatedAtUtc,
            RuntimePerformance.Snapshot());
    }

    /// <summary>
    /// Maps a gap kind to its issue category and increments its count; an unknown kind throws
    /// rather than being miscounted, and checked arithmetic throws on overflow.
    /// </summary>
    private static void AddDiagnosticIssue(
        Dictionary<DiagnosticsSystemIssueCategory, int> issueCounts,
        SystemGapKind kind)
    {
        ArgumentNullException.ThrowIfNull(issueCounts);

        DiagnosticsSystemIssueCategory category = kind switch
        {
            SystemGapKind.DeviceDisconnected => DiagnosticsSystemIssueCategory.DeviceConnection,
            SystemGapKind.CapturePermissionDenied => DiagnosticsSystemIssueCategory.CapturePermission,
            SystemGapKind.InputMuted => DiagnosticsSystemIssueCategory.InputSignal,
            SystemGapKind.InputStreamFault => DiagnosticsSystemIssueCategory.InputStream,
            SystemGapKind.SystemSleeping => DiagnosticsSystemIssueCategory.SystemSleep,
            SystemGapKind.DroppedFrames => DiagnosticsSystemIssueCategory.DroppedFrames,
            SystemGapKind.DiskWriteFailure => DiagnosticsSystemIssueCategory.StorageWrite,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown system gap kind.")
        };
        issueCounts[category] = issueCounts.TryGetValue(category, out int count) ? checked(count + 1) : 1;
    }

    /// <summary>
    /// An unknown runtime state throws instead of being reported under a wrong label.
    /// </summary>
    private static DiagnosticsRuntimeState MapRuntimeState(MonitoringRuntimeState state)
    {
        return state switch
        {
            MonitoringRuntimeState.Idle => DiagnosticsRuntimeState.Stopped,
            MonitoringRuntimeState.Running => DiagnosticsRuntimeState.Monitoring,
            MonitoringRuntimeState.Paused => DiagnosticsRuntimeState.Paused,
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown monitoring runtime state.")
        };
    }

    /// <summary>
    /// An unknown device kind value throws; the defined Unknown kind maps to its own category.
    /// </summary>
    private static DiagnosticsDeviceCapabilityCategory MapDeviceCapability(AudioDeviceKind kind)
    {
        return kind switch
        {
            AudioDeviceKind.BuiltIn => DiagnosticsDeviceCapabilityCategory.BuiltIn,
            AudioDeviceKind.Usb => DiagnosticsDeviceCapabilityCategory.Usb,
            AudioDeviceKind.Analog => DiagnosticsDeviceCapabilityCategory.Analog,
            AudioDeviceKind.Bluetooth => DiagnosticsDeviceCapabilityCategory.Bluetooth,
            AudioDeviceKind.Virtual => DiagnosticsDeviceCapabilityCategory.Virtual,
            AudioDeviceKind.Unknown => DiagnosticsDeviceCapabilityCategory.Unknown,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown audio-device kind.")
        };
    }

    /// <summary>
    /// An unknown calibration status throws.
    /// </summary>
    private static DiagnosticsCalibrationStatus MapCalibrationStatus(CalibrationStatus status)
    {
        return status switch
        {
            CalibrationStatus.Reference => DiagnosticsCalibrationStatus.Reference,
            CalibrationStatus.Automatic => DiagnosticsCalibrationStatus.Automatic,
            CalibrationStatus.Uncalibrated => DiagnosticsCalibrationStatus.Uncalibrated,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown calibration status.")
        };
    }

    /// <summary>
    /// Checked in priority order: not measured, blocked, warning, then Normal when new audio writes
    /// are allowed and Unavailable otherwise.
    /// </summary>
    private static DiagnosticsStorageCapacityStatus MapStorageCapacityStatus(
        StorageWriteAdmissionResult? admission)
    {
        if (admission is null)
        {
            return DiagnosticsStorageCapacityStatus.NotMeasured;
        }

        if (admission.IsBlocked)
        {
            return DiagnosticsStorageCapacityStatus.NewAudioWritesBlocked;
        }

        if (admission.RequiresWarning)
        {
            return DiagnosticsStorageCapacityStatus.Warning;
        }

        return admission.NewAudioEvidenceWritesAllowed
            ? DiagnosticsStorageCapacityStatus.Normal
            : DiagnosticsStorageCapacityStatus.Unavailable;
    }

    /// <summary>
    /// Unlike the other mappings, any other architecture maps to Unknown instead of throwing.
    /// </summary>
    private static DiagnosticsArchitecture MapArchitecture(Architecture architecture)
    {
        return architecture switch
        {
            Architecture.X86 => DiagnosticsArchitecture.X86,
            Architecture.X64 => DiagnosticsArchitecture.X64,
            Architecture.Arm => DiagnosticsArchitecture.Arm,
            Architecture.Arm64 => DiagnosticsArchitecture.Arm64,
            _ => DiagnosticsArchitecture.Unknown
        };
    }

    /// <summary>
    /// Disposes only the parts that were created, in the same relative order as DisposeAsync but
    /// without draining; the collected failures are dropped so the caller's original exception
    /// stays the one reported.
    /// </summary>
    private static async Task DisposePartiallyCreatedAsync(
        FileStream? singleInstanceLease,
        WasapiEvidencePlayer? evidencePlayer,
        MonitoringSessionRuntime? runtime,
        EventPersistenceWorker? eventPersistenceWorker,
        EventClassificationWorker? eventClassificationWorker,
        LiveYamNetClassificationWorker? liveClassificationWorker,
        SoundResponseCandidateIngress? soundResponseCandidateIngress,
        YamNetOnnxRuntimeFrameAdapter? yamNetClassifier,
        SqliteMonitoringRepository? repository)
    {
        var failures = new List<Exception>();
        if (evidencePlayer is not null)
        {
            await CaptureCleanupFailureAsync(evidencePlayer.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        if (runtime is not null)
        {
            await CaptureCleanupFailureAsync(runtime.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        if (eventPersistenceWorker is not null)
        {
            await CaptureCleanupFailureAsync(eventPersistenceWorker.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        if (eventClassificationWorker is not null)
        {
            await CaptureCleanupFailureAsync(eventClassificationWorker.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        if (liveClassificationWorker is not null)
        {
            await CaptureCleanupFailureAsync(liveClassificationWorker.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        if (soundResponseCandidateIngress is not null)
        {
            soundResponseCandidateIngress.Complete();
            soundResponseCandidateIngress.Dispose();
        }

        if (yamNetClassifier is not null)
        {
            await CaptureCleanupFailureAsync(yamNetClassifier.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        if (repository is not null)
        {
            await CaptureCleanupFailureAsync(repository.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }

        if (singleInstanceLease is not null)
        {
            await CaptureCleanupFailureAsync(singleInstanceLease.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Missing manifest or assets map to AssetMissing; an invalid package and every other failure
    /// map to InitializationFailed.
    /// </summary>
    private static RuntimeModelUnavailableReason MapModelAssetFailure(
        YamNetModelAssetFailure failure)
    {
        return failure switch
        {
            YamNetModelAssetFailure.ManifestMissing or YamNetModelAssetFailure.ReferencedAssetMissing =>
                RuntimeModelUnavailableReason.AssetMissing,
            YamNetModelAssetFailure.ModelPackageInvalid =>
                RuntimeModelUnavailableReason.InitializationFailed,
            _ => RuntimeModelUnavailableReason.InitializationFailed
        };
    }

    private static string ResolveApplicationVersion()
    {
        string? informational = typeof(MonitoringProductComposition).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            return informational;
        }

        return typeof(MonitoringProductComposition).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    }

    /// <summary>
    /// Checks the ancestors first; an existing file at the path throws, an existing directory must
    /// not be a reparse point, and a missing path passes so the caller can create it.
    /// </summary>
    private static void EnsureSafeDataDirectory(
        StorageDirectoryPathPolicy paths,
        string directory,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(paths);
        paths.EnsureNoReparsePointInExistingAncestors(directory, parameterName);
        if (File.Exists(directory) && !Directory.Exists(directory))
        {
            paths.EnsureExistingPathIsNotReparsePoint(directory, parameterName);
            throw new IOException("本地高噪记录数据目录路径已经是文件，不能安全启动。");
        }

        if (Directory.Exists(directory))
        {
            paths.EnsureExistingPathIsNotReparsePoint(directory, parameterName);
        }
    }

    /// <summary>
    /// Mirrors the directory check for a file path: an existing directory throws, an existing file
    /// must not be a reparse point, and a missing file passes.
    /// </summary>
    private static void EnsureSafeDataFilePath(
        StorageDirectoryPathPolicy paths,
        string filePath,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(paths);
        paths.EnsureNoReparsePointInExistingAncestors(filePath, parameterName);
        if (Directory.Exists(filePath))
        {
            paths.EnsureExistingPathIsNotReparsePoint(filePath, parameterName);
            throw new IOException("本地 SQLite 数据库路径意外成为目录，不能安全启动。");
        }

        if (File.Exists(filePath))
        {
            paths.EnsureExistingPathIsNotReparsePoint(filePath, parameterName);
        }
    }

    /// <summary>
    /// Checks the directory and the lease path, then opens the lease with exclusive sharing; an
    /// IOException from the open, such as another instance holding it, becomes an
    /// InvalidOperationException, while the IOException for a path that is a directory is thrown
    /// before the try and is not wrapped.
    /// </summary>
    private static FileStream AcquireSingleInstanceLease(
        string dataDirectory,
        StorageDirectoryPathPolicy paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        paths.EnsureNoReparsePointInExistingAncestors(dataDirectory, nameof(dataDirectory));
        paths.EnsureExistingPathIsNotReparsePoint(dataDirectory, nameof(dataDirectory));
        string leasePath = Path.Combine(dataDirectory, InstanceLeaseFileName);
        paths.EnsureNoReparsePointInExistingAncestors(leasePath, "leasePath");
        if (Directory.Exists(leasePath))
        {
            paths.EnsureExistingPathIsNotReparsePoint(leasePath, "leasePath");
            throw new IOException("本机单实例租约路径意外成为目录，不能安全启动。");
        }

        if (File.Exists(leasePath))
        {
            paths.EnsureExistingPathIsNotReparsePoint(leasePath, "leasePath");
        }

        try
        {
            var lease = new FileStream(
                leasePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            try
            {
                // Re-checks the lease path for a reparse point once the exclusive
                // handle is held.
                paths.EnsureExistingPathIsNotReparsePoint(leasePath, "leasePath");
                return lease;
            }
            catch
            {
                // Releases the handle if the re-check fails, so a rejected lease is not left held.
                lease.Dispose();
                throw;
            }
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException(
                "另一实例正在使用此本地数据目录；为避免并发数据库恢复或麦克风采集，第二实例不会启动。",
                exception);
        }
    }

    /// <summary>
    /// Awaits one cleanup task and records its exception instead of throwing, so the remaining
    /// cleanup steps still run.
    /// </summary>
    private static async Task CaptureCleanupFailureAsync(Task task, List<Exception> failures)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failures.Add(exception);
        }
    }

    /// <summary>
    /// Does nothing when there are no failures; one failure is rethrown through
    /// ExceptionDispatchInfo to keep its original stack, and several are wrapped in an
    /// AggregateException.
    /// </summary>
    private static void ThrowCleanupFailures(List<Exception> failures)
    {
        if (failures.Count == 0)
        {
            return;
        }

        if (failures.Count == 1)
        {
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }

        throw new AggregateException(failures);
    }

    /// <summary>
    /// Guard for the runtime-facing methods: the instance must be alive and
    /// InitializeAndLoadEventsAsync must have completed.
    /// </summary>
    private void EnsureReadyForRuntime()
    {
        ThrowIfDisposed();
        if (!_initialized)
        {
            throw new InvalidOperationException("本地事件存储尚未初始化，不能开始或处理高噪记录。");
        }
    }

    /// <summary>
    /// Used by StartChannelsAsync so each channel starts with the same version and actor as
    /// StartAsync.
    /// </summary>
    internal MonitoringSessionStartRequest CreateSessionStartRequest(
        MonitoringCaptureConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return new MonitoringSessionStartRequest(
            configuration.Device,
            configuration.Calibration,
            configuration.Rules,
            configuration.Estimation,
            ApplicationVersion,
            "wpf-user");
    }

    /// <summary>
    /// Throws ObjectDisposedException as soon as DisposeAsync has begun, not only once it has
    /// finished.
    /// </summary>
    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeStarted) != 0, this);
    }
}
