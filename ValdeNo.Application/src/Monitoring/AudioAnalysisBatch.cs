/*
 * Holds the outcome of analysing one input signal: the retimed source block when audio arrived,
 * the level windows computed from it, and an unavailable reading when input was missing or frame
 * continuity broke.
 */
using System.Collections.Immutable;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Levels;

namespace ValdeNo.Application.Monitoring;

/// <summary>音频输入的批量分析结果或不可用原因。</summary>
public sealed record AudioAnalysisBatch(
    AudioBlock? SourceBlock,
    ImmutableArray<AnalyzedLevelWindow> Windows,
    LevelReading? UnavailableReading,
    bool StartsNewContinuitySegment,
    Guid? MonitoredHighNoiseOccurrenceId = null)
{
    public bool HasAudio => SourceBlock is not null;

    public InputUnavailableReason? UnavailableReason => UnavailableReading?.UnavailableReason;
}
