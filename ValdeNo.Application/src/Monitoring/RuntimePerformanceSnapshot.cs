using ValdeNo.Dsp;

namespace ValdeNo.Application.Monitoring;

/// <summary>Summarizes one runtime's bounded duration observations.</summary>
public sealed record RuntimeDurationSnapshot(
    bool Observed,
    int NonEmptyBucketCount,
    long TotalSampleCount,
    int BucketCount,
    TimeSpan? P99UpperBound,
    TimeSpan? MaximumUpperBound);

/// <summary>Normalizes one process-local latency and model status view.</summary>
public sealed record RuntimePerformanceSnapshot(
    RuntimeDurationSnapshot CaptureCallbackDuration,
    RuntimeDurationSnapshot AnalysisLatency,
    RuntimeDurationSnapshot DisplayLatency,
    double? FirstDba,
    TimeSpan? FirstDbaSourceObservedAt,
    TimeSpan? FirstDbaDisplayLatency,
    TimeSpan? FirstDbaAttemptToDisplayLatency,
    RuntimeModelAvailabilityStatus ModelStatus,
    RuntimeModelUnavailableReason ModelUnavailableReason);
