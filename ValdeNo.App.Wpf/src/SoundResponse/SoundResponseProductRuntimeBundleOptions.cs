using System;
using System.Threading;
using System.Threading.Tasks;
using ValdeNo.Adapters.Onnx;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.Adapters.Wasapi;
using ValdeNo.Adapters.Wasapi.SoundResponse;
using ValdeNo.Application.Classification;
using ValdeNo.Application.Detection;
using ValdeNo.Application.Membership;
using ValdeNo.Application.Monitoring;
using ValdeNo.Application.Runtime.Monitoring;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponse.Candidates;
using ValdeNo.Application.SoundResponse.Isolation;
using ValdeNo.Application.SoundResponse.Persistence;
using ValdeNo.Application.SoundResponse.Runtime;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Dsp;

namespace ValdeNo.App.Wpf.SoundResponse;

/// <summary>Real WPF-process composition dependencies. No UI event, automation, or process-supervision dependency enters the runtime.</summary>
public sealed record SoundResponseProductRuntimeBundleOptions(
    IClock Clock,
    ISoundResponsePersistenceRepository Persistence,
    ISoundResponseDailyLimitLedger DailyLimitLedger,
    string DataRoot,
    MonitoringSessionId InputSessionId,
    SoundResponseCandidateIngress CandidateIngress,
    TriggerRuleSet FastDspRules,
    IResponseMonitoringIsolationPort? MonitoringIsolationPort = null,
    WasapiSoundResponseRenderBroker? RenderBroker = null,
    SoundResponseRuntimeOptions? RuntimeOptions = null,
    MonitoringSessionRuntime? MonitoringRuntime = null,
    EventClassificationWorker? EventClassificationWorker = null,
    IMonitoringContaminationPersistenceRepository? ContaminationPersistence = null,
    int RuntimeCandidateQueueCapacity = 64,
    bool OwnRenderBroker = true,
    IProductFeatureGate? FeatureGate = null)
{
    /// <summary>
    /// Validates the options against the isolation mode and throws on the first missing or
    /// conflicting dependency.
    /// </summary>
    internal void Validate(bool hasWpfIsolation)
    {
        ArgumentNullException.ThrowIfNull(Clock);
        ArgumentNullException.ThrowIfNull(Persistence);
        ArgumentNullException.ThrowIfNull(DailyLimitLedger);
        ArgumentException.ThrowIfNullOrWhiteSpace(DataRoot);
        // An empty Guid counts as a missing process-local identity.
        if (InputSessionId.Value == Guid.Empty) throw new ArgumentException("A process-local response-input identity is required.");
        ArgumentNullException.ThrowIfNull(CandidateIngress);
        ArgumentNullException.ThrowIfNull(FastDspRules);
        // The candidate queue must hold at least one entry; the default is 64.
        ArgumentOutOfRangeException.ThrowIfLessThan(RuntimeCandidateQueueCapacity, 1);
        // Exactly one isolation source must exist: either a supplied port or the WPF dependencies
        // to build one. Both or neither is rejected, because the condition throws whenever the
        // flag equals "port present".
        if (hasWpfIsolation == (MonitoringIsolationPort is not null)) throw new ArgumentException("Provide exactly one real monitoring-isolation port or the dependencies required to create the WPF port.");
        // Contamination sidecars rely on persisted-event notifications, so they need either a
        // monitoring runtime or the WPF isolation path to supply them.
        if (ContaminationPersistence is not null && MonitoringRuntime is null && !hasWpfIsolation) throw new ArgumentException("Contamination sidecars require the durable monitoring runtime that raises persisted-event notifications.");
    }
}

/// <summary>One explicit manual-listening authority. The global master switch is never consumed by this bridge.</summary>
public sealed class SoundResponseProductRuntimeSessionBridge : ISoundResponseSessionControl, ISoundResponseStopAllPort
{
    private readonly SoundResponseProductRuntimeBundle _bundle;
    private readonly ISoundResponseManualArmContextProvider _contexts;

    internal SoundResponseProductRuntimeSessionBridge(SoundResponseProductRuntimeBundle bundle, ISoundResponseManualArmContextProvider contexts)
    {
        _bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
        _contexts = contexts ?? throw new ArgumentNullException(nameof(contexts));
    }

    public bool IsArmed => _bundle.IsUserEnabled;

    public async ValueTask ArmAsync(CancellationToken cancellationToken = default)
    {
        // The order matters: recovery runs first, then admission is rebuilt, and the manual arm is
        // attempted only after both.
        if (_bundle.HasRecoveryUncertainty) await _bundle.RecoverAfterVerifiedWpfContinuityAsync(cancellationToken).ConfigureAwait(false);
        if (_bundle.RequiresCandidateAdmissionRebuild()) await _bundle.BootstrapVerifiedWpfCandidateAdmissionAsync(cancellationToken).ConfigureAwait(false);
        // A false result leaves the response disarmed and throws; the user-enabled flag is set
        // only after the arm from the current capture is confirmed.
        if (!await _bundle.ManualArmFromCurrentCaptureAsync(_contexts, cancellationToken).ConfigureAwait(false)) throw new InvalidOperationException("声音响应仍未开启：当前录音尝试、连续性或隔离身份尚未得到完整确认。");
        _bundle.SetUserEnabled(true);
    }

    /// <summary>
    /// Disarming stops everything at once, not just the flag, and it records the reason as
    /// UserStop.
    /// </summary>
    public ValueTask DisarmAsync(CancellationToken cancellationToken = default)
        => _bundle.StopAllAsync(SoundResponseStopReason.UserStop, cancellationToken);

    /// <summary>
    /// Stop-all uses the same UserStop reason as a manual disarm, so both paths behave
    /// identically.
    /// </summary>
    public ValueTask StopAllAsync(CancellationToken cancellationToken = default)
        => _bundle.StopAllAsync(SoundResponseStopReason.UserStop, cancellationToken);
}
