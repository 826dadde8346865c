/*
 * Declares evidence segment states with explicit values and a source that reports whether a clock
 * anomaly was detected.
 */
namespace ValdeNo.Application.Events;

public enum EvidenceJournalSegmentState
{
    Planned = 0,
    PreparedForPublish = 1,
    AttemptFailed = 2
}

public interface IClockAnomalySource
{
    bool HasDetectedClockAnomaly { get; }
}
