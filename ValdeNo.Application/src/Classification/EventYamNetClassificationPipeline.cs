using System.Collections.Immutable;
using ValdeNo.Application.Events;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;
using ValdeNo.Dsp.ClassificationInput;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Classifies the persisted evidence audio of one finalized event window by window and builds its
/// first classification revision.
/// </summary>
public sealed class EventYamNetClassificationPipeline
{
    private readonly IYamNetFrameClassifier _classifier;
    private readonly ValdeNo.Core.Ports.IClock _clock;
    private readonly ClassificationAggregationPolicy _policy;

    /// <summary>
    /// A null policy falls back to ClassificationAggregationPolicy.Default.
    /// </summary>
    public EventYamNetClassificationPipeline(
        IYamNetFrameClassifier classifier,
        ValdeNo.Core.Ports.IClock clock,
        ClassificationAggregationPolicy? policy)
    {
        ArgumentNullException.ThrowIfNull(classifier);
        ArgumentNullException.ThrowIfNull(clock);
        _classifier = classifier;
        _clock = clock;
        _policy = policy ?? ClassificationAggregationPolicy.Default;
    }

    /// <summary>
    /// Inference failures in a single window become Unavailable frames instead of exceptions. Only
    /// a null draft, a missing identity, cancellation of the caller's token, or evidence too short
    /// for one window throws.
    /// </summary>
    public async ValueTask<EventClassificationRevision> AnalyzeAndCreateInitialRevisionAsync(
        EventRecordingDraft draft,
        MonotonicEpochId sourceMonotonicEpoch,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        YamNetFrameClassifierIdentity identity = _classifier.Identity
            ?? throw new InvalidOperationException("The YAMNet frame classifier returned no identity.");

        // Monotonic window times are projected onto the wall clock through the event's start point.
        EventTimePoint anchor = draft.Timeline.Started;
        var outcomes = ImmutableArray.CreateBuilder<ClassificationFrameOutcome>();
        // The ordinal keeps counting across segments, so frame ids stay unique within the event.
        // D6 pads to six digits, and wider numbers print in full.
        int ordinal = 0;
        foreach (EvidenceSegment segment in draft.EvidenceSegments)
        {
            // Each segment is its own continuous PCM run, so no window bridges two segments.
            var preprocessor = new YamNetInputPreprocessor();
            var windows = new List<YamNetInputWindow>();
            foreach (AudioBlock block in segment.Blocks)
            {
                windows.AddRange(preprocessor.Process(block));
            }

            // Complete is called once per segment, after all of that segment's blocks, before the
            // preprocessor is discarded.
            windows.AddRange(preprocessor.Complete());
            foreach (YamNetInputWindow window in windows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string frameId = $"event-yamnet-{draft.Id.Value:N}-{ordinal++:D6}";
                DateTimeOffset startUtc = ProjectUtc(anchor, window.StartedAt);
                DateTimeOffset endUtc = ProjectUtc(anchor, window.EndedAt);
                string? failureReason;
                try
                {
                    YamNetFrameClassificationResult result = await _classifier
                        .ClassifyAsync(window, cancellationToken)
                        .ConfigureAwait(false);
                    // A null result is caught below and recorded as "inference-failed:
                    // ArgumentNullException".
                    ArgumentNullException.ThrowIfNull(result);
                    if (result.Identity.HasSameSnapshotAs(identity))
                    {
                        outcomes.Add(ClassificationFrameOutcome.Available(new RawClassificationFrame(
                            frameId,
                            startUtc,
                            window.StartedAt,
                            startUtc,
                            window.StartedAt,
                            endUtc,
                            window.EndedAt,
                            identity.ModelVersion,
                            identity.InferenceProvenance,
                            result.RawTopK)));
                        continue;
                    }

                    // A result from another classifier snapshot cannot join this revision.
                    failureReason = "classifier-snapshot-changed";
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Only cancellation of this call's token escapes. An
                    // OperationCanceledException raised while the token is not cancelled is
                    // recorded as a failed window.
                    throw;
                }
                catch (Exception exception)
                {
                    // Only the exception type name is kept, for example "inference-failed:
                    // TimeoutException", not its message.
                    failureReason = "inference-failed: " + exception.GetType().Name;
                }

                outcomes.Add(ClassificationFrameOutcome.Unavailable(new ClassificationFrameFailure(
                    frameId,
                    startUtc,
                    window.StartedAt,
                    startUtc,
                    window.StartedAt,
                    endUtc,
                    window.EndedAt,
                    identity.ModelVersion,
                    identity.InferenceProvenance,
                    failureReason)));
            }
        }

        if (outcomes.Count == 0)
        {
            throw new InvalidOperationException(
                "The event evidence is shorter than one YAMNet input window and cannot be classified.");
        }

        // The analysis and the revision share the clock's epoch; the analysis time is read first
        // so it never follows the creation time.
        MonotonicEpochId epoch = _clock.MonotonicEpoch;
        var request = new ClassificationAnalysisRequest(
            draft.Id,
            _clock.UtcNow.ToUniversalTime(),
            _clock.MonotonicNow,
            identity.Mapping,
            _policy,
            identity.CreateAggregationProvenance(),
            outcomes.ToImmutable(),
            epoch);
        var analysis = new EventYamNetClassificationAnalysis(
            EventClassificationAggregator.Analyze(request),
            identity.Assets,
            sourceMonotonicEpoch);
        return analysis.CreateInitialRevision(
            _clock.UtcNow.ToUniversalTime(),
            _clock.MonotonicNow,
            epoch);
    }

    /// <summary>
    /// Example: with the anchor at monotonic 10 s and wall time T, a window starting at 12.5 s maps
    /// to T + 2.5 s.
    /// </summary>
    private static DateTimeOffset ProjectUtc(EventTimePoint anchor, MonotonicTimestamp timestamp) =>
        anchor.OccurredAtUtc.Add(timestamp.Elapsed - anchor.OccurredAt.Elapsed).ToUniversalTime();
}
