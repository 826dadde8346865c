/*
 * Runs live YAMNet classification off the audio thread: callers submit audio blocks tagged with a
 * capture token, a bounded channel queues them, and a single background pump turns each block into
 * model windows, classifies them and publishes UI updates to the Updated observers. Every capture
 * attempt, signalled gap or full queue advances the current token under _stateGate, and the pump
 * re-checks the token before and after each await, so results from superseded capture are dropped
 * rather than published. Consecutive classified frames are smoothed through
 * EventClassificationAggregator once the policy's window is full. When a response sink and context
 * are configured, each clean frame is also offered to that sink as a semantic candidate and
 * counted by outcome. BeginCaptureAttempt must run before TrySubmit, and DisposeAsync cancels the
 * pump and any in-flight inference.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;
using ValdeNo.Dsp.ClassificationInput;

namespace ValdeNo.Application.Classification;

/// <summary>Bounded live worker emitting advisory progress/UI updates, never alerts or logs.</summary>
public sealed class LiveYamNetClassificationWorker : IAsyncDisposable
{
    /// <summary>
    /// Queue capacity used when the caller passes none; the constructor rejects anything below 1.
    /// </summary>
    public const int DefaultMaximumQueuedBlocks = 32;

    /// <summary>
    /// Shared by every instance and by CreateSoundResponseSemanticIdentity, and its field values
    /// are written into the aggregation-policy identity string, so changing an argument changes the
    /// identity carried by every candidate and semantic identity.
    /// </summary>
    public static ClassificationAggregationPolicy DefaultPolicy { get; } = new(
        ClassificationAggregationPolicy.RequiredFrameStride,
        3,
        1,
        0.35,
        0.75);

    private readonly IYamNetFrameClassifier _classifier;
    private readonly ValdeNo.Core.Ports.IClock _clock;
    private readonly ClassificationAggregationPolicy _policy;
    /// <summary>
    /// Written by any caller thread through TrySubmit and read only by the pump, matching
    /// SingleWriter false and SingleReader true.
    /// </summary>
    private readonly Channel<QueuedAudioBlock> _queue;
    private readonly ILiveYamNetSoundResponseCandidateSink? _soundResponseCandidates;
    /// <summary>
    /// Started in the constructor and awaited only by DisposeAsync.
    /// </summary>
    private readonly Task _pumpTask;
    /// <summary>
    /// Guards _currentToken, _soundResponseContext and _nextContinuityEpoch; the pump takes it
    /// through IsCurrent and GetResponseContextIfCurrent, so token checks never race a token
    /// advance.
    /// </summary>
    private readonly object _stateGate = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Default until the first BeginCaptureAttempt; TrySubmit and SignalGap reject tokens whose
    /// IsValid is false, so nothing can be queued before a capture attempt starts.
    /// </summary>
    private LiveYamNetCaptureToken _currentToken;
    /// <summary>
    /// Set only by the context overload of BeginCaptureAttempt and cleared by the plain overload;
    /// token advances after a gap or overflow re-send it to the sink for the new token.
    /// </summary>
    private LiveYamNetSoundResponseContext? _soundResponseContext;
    /// <summary>
    /// Incremented on every token advance, wrapping from long.MaxValue back to 1.
    /// </summary>
    private long _nextContinuityEpoch;
    /// <summary>
    /// These four counters are incremented with Interlocked on the pump thread and read with
    /// Volatile.Read by SoundResponsePublicationStatistics.
    /// </summary>
    private long _publishedResponseCandidates;
    private long _rejectedIncompleteResponseCandidateVectors;
    private long _droppedResponseCandidates;
    private long _rejectedResponseCandidates;
    /// <summary>
    /// 0 until DisposeAsync swaps it to 1; ThrowIfDisposed reads it.
    /// </summary>
    private int _disposeRequested;

    public LiveYamNetClassificationWorker(
        IYamNetFrameClassifier classifier,
        ValdeNo.Core.Ports.IClock clock,
        int maximumQueuedBlocks = DefaultMaximumQueuedBlocks,
        ILiveYamNetSoundResponseCandidateSink? soundResponseCandidates = null)
    {
        ArgumentNullException.ThrowIfNull(classifier);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumQueuedBlocks, 1);
        _classifier = classifier;
        _clock = clock;
        _policy = DefaultPolicy;
        _soundResponseCandidates = soundResponseCandidates;
        // TrySubmit uses TryWrite, which returns false instead of waiting when the queue is full,
        // so the Wait mode never blocks the audio caller; disabling synchronous continuations
        // keeps the pump's resumption off the writer's thread.
        _queue = Channel.CreateBounded<QueuedAudioBlock>(new BoundedChannelOptions(maximumQueuedBlocks)
        {
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false,
        });
        // The pump starts at once and idles in ReadAllAsync until the first block arrives.
        _pumpTask = Task.Run(PumpAsync);
    }

    /// <summary>Observer-safe updates. Handlers must not mutate worker state.</summary>
    public event Action<LiveYamNetClassificationUpdate>? Updated;

    /// <summary>
    /// Creates an auditable sound-response semantic identity from the complete classifier identity and
    /// a label that belongs to the same verified complete YAMNet catalog as the classifier.
    /// </summary>
    public static SoundResponseSemanticIdentity CreateSoundResponseSemanticIdentity(
        YamNetFrameClassifierIdentity identity,
        string exactEnglishSourceLabel)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(exactEnglishSourceLabel);
        // Ordinal comparison, so the label must match a catalog source label exactly, including
        // case and spacing.
        if (!YamNetChineseDisplayLabelCatalog.Entries
            .Any(entry => string.Equals(entry.SourceLabel, exactEnglishSourceLabel, StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                "The semantic identity label must exist in the verified complete YAMNet catalog.",
                nameof(exactEnglishSourceLabel));
        }

        // The strings come from the same builders PublishSoundResponseCandidateIfConfigured uses,
        // so an identity made here carries the same model, class-map, catalog and policy fields as
        // the candidates this worker publishes.
        return new SoundResponseSemanticIdentity(
            BuildModelManifestIdentity(identity),
            BuildClassMapIdentity(identity),
            "yamnet-chinese-display-catalog-v1",
            BuildAggregationPolicyIdentity(DefaultPolicy),
            exactEnglishSourceLabel);
    }

    /// <summary>
    /// Each counter is read separately, so the four values are individually current but not
    /// captured as one atomic set.
    /// </summary>
    public LiveYamNetSoundResponsePublicationStatistics SoundResponsePublicationStatistics =>
        new(
            Volatile.Read(in _publishedResponseCandidates),
            Volatile.Read(in _rejectedIncompleteResponseCandidateVectors),
            Volatile.Read(in _droppedResponseCandidates),
            Volatile.Read(in _rejectedResponseCandidates));

    /// <summary>
    /// Starts the authoritative capture attempt and invalidates every previously admitted block.
    /// </summary>
    public LiveYamNetCaptureToken BeginCaptureAttempt(long captureAttemptGeneration)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(captureAttemptGeneration);
        ThrowIfDisposed();
        lock (_stateGate)
        {
            // Dropping the context and clearing the sink before the token advances means no later
            // candidate from this attempt is tied to an earlier response context.
            _soundResponseContext = null;
            _soundResponseCandidates?.ClearActiveContext();
            return AdvanceTokenLocked(captureAttemptGeneration);
        }
    }

    /// <summary>
    /// Starts a device-bound attempt and the exact semantic context whose clean transitions may be
    /// offered to the secondary sound-response observer.
    /// </summary>
    public LiveYamNetCaptureToken BeginCaptureAttempt(
        long captureAttemptGeneration,
        LiveYamNetSoundResponseContext soundResponseContext)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(captureAttemptGeneration);
        ArgumentNullException.ThrowIfNull(soundResponseContext);
        ThrowIfDisposed();
        if (_soundResponseCandidates is null)
        {
            throw new InvalidOperationException("This live classifier was not configured with a response candidate sink.");
        }

        // The context epoch must equal the clock's current known monotonic epoch, because
        // candidate windows pair that epoch with monotonic window timestamps from this clock.
        if (_clock.MonotonicEpoch.IsUnknown || _clock.MonotonicEpoch != soundResponseContext.Epoch)
        {
            throw new ArgumentException("A response capture context must use the live worker clock's current known monotonic epoch.", nameof(soundResponseContext));
        }

        lock (_stateGate)
        {
            // The token is advanced first so the sink is told the exact token whose segments will
            // carry this context.
            LiveYamNetCaptureToken token = AdvanceTokenLocked(captureAttemptGeneration);
            _soundResponseContext = soundResponseContext;
            _soundResponseCandidates.SetActiveContext(token, soundResponseContext);
            return token;
        }
    }

    /// <summary>
    /// Invalidates the current token whenever capture continuity is abandoned, whether or not the
    /// whole capture attempt continues across the gap.
    /// </summary>
    public LiveYamNetCaptureToken SignalGap(LiveYamNetCaptureToken token)
    {
        ThrowIfDisposed();
        if (!token.IsValid)
        {
            throw new ArgumentException("A live classification gap requires an initialized capture token.", nameof(token));
        }

        lock (_stateGate)
        {
            // A stale token returns the current one without advancing, so repeated gap signals
            // from the same token advance the epoch only once.
            if (token != _currentToken)
            {
                return _currentToken;
            }

            // The generation is kept while the continuity epoch changes, so the capture attempt
            // survives the gap but every queued block from before it is skipped by the pump.
            LiveYamNetCaptureToken nextToken = AdvanceTokenLocked(token.CaptureAttemptGeneration);
            SynchronizeResponseCandidateContextLocked(nextToken);
            return nextToken;
        }
    }

    public LiveYamNetBlockAdmission TrySubmit(LiveYamNetCaptureToken token, AudioBlock block)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(block);
        if (!token.IsValid)
        {
            throw new ArgumentException("A live classification submission requires an initialized capture token.", nameof(token));
        }

        lock (_stateGate)
        {
            // A stale token is refused and the current token is returned so the caller can
            // resynchronise.
            if (token != _currentToken)
            {
                return new LiveYamNetBlockAdmission(false, _currentToken);
            }

            if (_queue.Writer.TryWrite(new QueuedAudioBlock(token, block)))
            {
                return new LiveYamNetBlockAdmission(true, token);
            }

            // A full queue is treated as lost continuity: with capacity 32 and 32 blocks waiting,
            // the next TryWrite fails, the token advances, the 32 queued blocks become stale and
            // the caller gets (false, new token) to use from then on.
            LiveYamNetCaptureToken nextToken = AdvanceTokenLocked(token.CaptureAttemptGeneration);
            SynchronizeResponseCandidateContextLocked(nextToken);
            return new LiveYamNetBlockAdmission(false, nextToken);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call tears down; later calls return immediately.
        if (Interlocked.Exchange(ref _disposeRequested, 1) != 0)
        {
            return;
        }

        // Cancelling before completing the writer stops an in-flight ClassifyAsync as well as
        // ending ReadAllAsync once the queue drains.
        _lifetime.Cancel();
        _queue.Writer.TryComplete();
        try
        {
            // The pump already swallows lifetime cancellation itself; this filter covers any
            // cancellation that still escapes while the lifetime token is set.
            await _pumpTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Teardown intentionally cancels an in-flight model call.
        }
        finally
        {
            _lifetime.Dispose();
        }
    }

    private async Task PumpAsync()
    {
        // Holds the current continuous run; null makes the next current block start a new segment.
        LiveSegment? segment = null;
        try
        {
            await foreach (QueuedAudioBlock queued in _queue.Reader.ReadAllAsync(_lifetime.Token).ConfigureAwait(false))
            {
                // Blocks queued under an earlier token are discarded without touching the current
                // segment.
                if (!IsCurrent(queued.Token))
                {
                    continue;
                }

                // A new token gets a fresh segment with its own preprocessor, analysis id, frame
                // window and candidate sequence, plus the response context only if the token is
                // still current.
                if (segment is null || segment.Token != queued.Token)
                {
                    segment = LiveSegment.Start(
                        queued.Token,
                        queued.Block.StartedAt,
                        _clock.UtcNow,
                        GetResponseContextIfCurrent(queued.Token));
                }
                else if (!segment.CanContinue(queued.Block))
                {
                    // CanContinue is false after a format change, before any block was recorded,
                    // or when the block start is more than one tick from the previous block's end.
                    segment = LiveSegment.Start(
                        queued.Token,
                        queued.Block.StartedAt,
                        _clock.UtcNow,
                        GetResponseContextIfCurrent(queued.Token));
                    // A same-epoch discontinuity must not reuse the prior candidate. No new
                    // affirmative classification has been asserted, so retain whether the current
                    // continuous capture was unknown vs. successfully listening.
                    PublishIfCurrent(new LiveYamNetClassificationUpdate(
                        queued.Token,
                        LiveYamNetClassificationState.Waiting,
                        ProductSoundCategory.UnknownHighNoise,
                        null));
                }

                IReadOnlyList<YamNetInputWindow> windows;
                try
                {
                    // Process runs before RecordAcceptedBlock, so a block that fails preprocessing
                    // is never recorded as the segment's continuation point.
                    windows = segment.Preprocessor.Process(queued.Block);
                    segment.RecordAcceptedBlock(queued.Block);
                }
                catch (Exception)
                    when (!_lifetime.IsCancellationRequested)
                {
                    // Preprocessing failures publish Unavailable and drop the segment, so the next
                    // block starts a fresh preprocessor.
                    PublishIfCurrent(CreateUnavailableUpdate(queued.Token));
                    // A different audio contract cannot join this segment or its candidate window.
                    segment = null;
                    continue;
                }

                // One block may yield several windows or none, depending on what the preprocessor
                // has buffered.
                foreach (YamNetInputWindow window in windows)
                {
                    // The token can change between windows, because SignalGap and TrySubmit run on
                    // other threads while this loop awaits.
                    if (!IsCurrent(queued.Token))
                    {
                        segment = null;
                        break;
                    }

                    await ClassifyWindowAsync(segment, window, _lifetime.Token).ConfigureAwait(false);
                    // Checked again after the await so later windows of a superseded block are not
                    // classified.
                    if (!IsCurrent(queued.Token))
                    {
                        segment = null;
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
            when (_lifetime.IsCancellationRequested)
        {
            // Graceful stop and disposal cancel an in-flight inference. This ordinary
            // lifecycle cancellation is not a classification failure, so suppress the
            // background task's unobserved-exception path.
        }
    }

    private async ValueTask ClassifyWindowAsync(LiveSegment segment, YamNetInputWindow window, CancellationToken cancellationToken)
    {
        YamNetFrameClassifierIdentity expectedProvenance;
        try
        {
            // The identity is captured before inference so the result can be checked against the
            // same snapshot.
            expectedProvenance = _classifier.Identity
                ?? throw new InvalidOperationException("The YAMNet frame classifier returned no identity.");
            YamNetFrameClassificationResult result = await _classifier.ClassifyAsync(window, cancellationToken)
                .ConfigureAwait(false);
            ArgumentNullException.ThrowIfNull(result);
            // A result from a different classifier snapshot clears the smoothing window, so frames
            // from two model snapshots are never aggregated together.
            if (!result.Identity.HasSameSnapshotAs(expectedProvenance))
            {
                segment.ResetFrames();
                PublishIfCurrent(CreateUnavailableUpdate(segment.Token));
                return;
            }

            if (!IsCurrent(segment.Token))
            {
                return;
            }

            // The frame ordinal is consumed here, before the candidate is offered and the frame
            // appended.
            RawClassificationFrame frame = CreateRawFrame(segment, window, result, expectedProvenance);
            PublishSoundResponseCandidateIfConfigured(
                segment,
                window,
                result,
                expectedProvenance);
            // Append keeps at most SmoothingWindowFrames frames, dropping the oldest.
            segment.Append(frame, _policy.SmoothingWindowFrames);
            LiveYamNetClassificationUpdate? responsiveDisplayUpdate =
                CreateResponsiveDisplayUpdate(segment.Token, frame);

            // Until the window is full the aggregator is not run; a Top-1 display label is shown
            // if one can be projected, otherwise Waiting is published only on the first frame, so
            // later frames leave the earlier state alone.
            if (segment.Frames.Count < _policy.SmoothingWindowFrames)
            {
                if (responsiveDisplayUpdate is not null)
                {
                    // Before the smoothing window is complete, only Top-1:index:label may enter UI
                    // state. The aggregator's Top-K fallback diagnostics never become this channel.
                    PublishIfCurrent(responsiveDisplayUpdate);
                }
                else if (segment.Frames.Count == 1)
                {
                    // Do not erase an authoritative state. Successful capture starts as Listening and
                    // Unknown retains its own state even while colored buckets are still gathering.
                    PublishIfCurrent(new LiveYamNetClassificationUpdate(
                        segment.Token,
                        LiveYamNetClassificationState.Waiting,
                        ProductSoundCategory.UnknownHighNoise,
                        null));
                }

                return;
            }

            // Copied to an array so the aggregation request and the fallback label projection see
            // the same frames.
            IReadOnlyList<RawClassificationFrame> recentFrames = segment.Frames.ToArray();
            var analysis = new ClassificationAnalysisRequest(
                segment.AnalysisId,
                _clock.UtcNow.ToUniversalTime(),
                _clock.MonotonicNow,
                expectedProvenance.Mapping,
                _policy,
                expectedProvenance.CreateAggregationProvenance(),
                recentFrames.Select(ClassificationFrameOutcome.Available).ToImmutableArray(),
                _clock.MonotonicEpoch);
            ClassificationAnalysisDraft aggregation = EventClassificationAggregator.Analyze(analysis);
            LiveYamNetClassificationUpdate? update;
            // When aggregation does not classify, the per-frame Top-1 display update is preferred
            // over the aggregate Unknown or Unavailable; a Classified aggregate always wins.
            if (aggregation.Decision.Availability != ClassificationAvailability.Classified)
            {
                update = responsiveDisplayUpdate ?? CreateUpdate(
                    segment.Token,
                    aggregation.Decision,
                    recentFrames);
            }
            else
            {
                update = CreateUpdate(
                    segment.Token,
                    aggregation.Decision,
                    recentFrames);
            }

            PublishIfCurrent(update);
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
            when (!_lifetime.IsCancellationRequested)
        {
            segment.ResetFrames();
            PublishIfCurrent(CreateUnavailableUpdate(segment.Token));
        }
    }

    private static RawClassificationFrame CreateRawFrame(
        LiveSegment segment,
        YamNetInputWindow window,
        YamNetFrameClassificationResult result,
        YamNetFrameClassifierIdentity provenance)
    {
        // Post-increment: the first frame of a segment gets ordinal 0 and an id ending in 000000.
        int ordinal = segment.NextFrameOrdinal++;
        // Window times are projected onto the segment's UTC clock from its monotonic start.
        DateTimeOffset analysisStartUtc = segment.ProjectUtc(window.StartedAt);
        DateTimeOffset analysisEndUtc = segment.ProjectUtc(window.EndedAt);
        return new RawClassificationFrame(
            $"live-yamnet-{segment.AnalysisId.Value:N}-{ordinal:D6}",
            analysisStartUtc,
            window.StartedAt,
            analysisStartUtc,
            window.StartedAt,
            analysisEndUtc,
            window.EndedAt,
            provenance.ModelVersion,
            provenance.InferenceProvenance,
            result.RawTopK);
    }

    private void PublishSoundResponseCandidateIfConfigured(
        LiveSegment segment,
        YamNetInputWindow window,
        YamNetFrameClassificationResult result,
        YamNetFrameClassifierIdentity identity)
    {
        // Candidates are offered only when a sink exists, the segment was started with a response
        // context and its token is still current.
        if (_soundResponseCandidates is null
            || segment.SoundResponseContext is null
            || !IsCurrent(segment.Token))
        {
            return;
        }

        // The full score vector must be present and exactly 521 entries long, otherwise the frame
        // is counted as an incomplete vector and no candidate is built.
        if (!result.HasCompleteClassScores || result.FullClassScores.IsDefault || result.FullClassScores.Length != 521)
        {
            Interlocked.Increment(ref _rejectedIncompleteResponseCandidateVectors);
            return;
        }

        // RawTopK[0] is taken as the top source; its index must lie inside the vector and its
        // confidence must equal the vector entry exactly, tying the Top-K list and the full scores
        // to the same inference.
        RawClassifierScore topSource = result.RawTopK[0];
        if (topSource.SourceClassIndex < 0
            || topSource.SourceClassIndex >= 521
            || result.FullClassScores[topSource.SourceClassIndex] != topSource.Confidence)
        {
            Interlocked.Increment(ref _rejectedIncompleteResponseCandidateVectors);
            return;
        }

        // An unmapped top source is named UnknownHighNoise, and BuildProductCategoryScores then
        // forces that category's score to the top source's confidence.
        bool topSourceHasMappedCategory = identity.Mapping.TryMap(topSource, out ProductSoundCategory category);
        string productCategoryName = topSourceHasMappedCategory
            ? category.ToString()
            : SoundResponseProductCategory.UnknownHighNoise.ToString();
        LiveYamNetSoundResponseContext context = segment.SoundResponseContext;
        // Starts at 1 for each segment, so candidate ids restart at 000000000001 whenever a new
        // segment begins.
        long sequence = segment.NextResponseCandidateSequence();
        var candidate = new SemanticSoundResponseCandidate(
            $"live-yamnet-{segment.AnalysisId.Value:N}-{sequence:D12}",
            sequence,
            SoundResponseTriggerPath.RawYamNet,
            topSource.SourceClassIndex,
            topSource.SourceLabel,
            productCategoryName,
            topSource.Confidence,
            result.FullClassScores,
            BuildModelManifestIdentity(identity),
            BuildClassMapIdentity(identity),
            "yamnet-chinese-display-catalog-v1",
            BuildAggregationPolicyIdentity(_policy),
            new SoundResponseCandidateWindow(
                context.Epoch,
                window.StartedAt,
                window.EndedAt,
                segment.Token.CaptureAttemptGeneration,
                segment.Token.ContinuityEpoch,
                context.InputEndpointIdentity,
                context.InputFormatConfigurationHash,
                context.MonitoringMode,
                SoundResponseContaminationAdmission.Unknown,
                context.HomeActivityFact),
            BuildProductCategoryScores(identity, result.FullClassScores, topSource, topSourceHasMappedCategory));
        // Accepted and DroppedQueueFull have their own counters; every other status counts as a
        // rejection.
        SoundResponseCandidateAdmission admission = _soundResponseCandidates.TrySubmit(candidate);
        switch (admission.Status)
        {
            case SoundResponseCandidateAdmissionStatus.Accepted:
                Interlocked.Increment(ref _publishedResponseCandidates);
                break;
            case SoundResponseCandidateAdmissionStatus.DroppedQueueFull:
                Interlocked.Increment(ref _droppedResponseCandidates);
                break;
            default:
                Interlocked.Increment(ref _rejectedResponseCandidates);
                break;
        }
    }

    /// <summary>
    /// Pipe-joined so any change to version, provenance or hash yields a different identity string.
    /// </summary>
    private static string BuildModelManifestIdentity(YamNetFrameClassifierIdentity identity) =>
        $"{identity.ModelVersion}|{identity.Assets.ModelAssetProvenance}|{identity.Assets.ModelAssetSha256}";

    private static string BuildClassMapIdentity(YamNetFrameClassifierIdentity identity) =>
        $"{identity.Mapping.MappingVersion}|{identity.Assets.MappingAssetProvenance}|{identity.Assets.MappingAssetSha256}";

    /// <summary>
    /// Each category takes the highest score among its mapped source classes; with two entries for
    /// one category scoring 0.2 and 0.6 the category gets 0.6. An unmapped top source then
    /// overwrites the UnknownHighNoise entry with its own confidence.
    /// </summary>
    private static Dictionary<string, double> BuildProductCategoryScores(
        YamNetFrameClassifierIdentity identity,
        ImmutableArray<double> fullClassScores,
        RawClassifierScore topSource,
        bool topSourceHasMappedCategory)
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (ProductLabelMappingEntry entry in identity.Mapping.Entries)
        {
            double score = fullClassScores[entry.SourceClassIndex];
            string category = entry.Category.ToString();
            if (!result.TryGetValue(category, out double existing) || score > existing)
            {
                result[category] = score;
            }
        }

        if (!topSourceHasMappedCategory)
        {
            result[SoundResponseProductCategory.UnknownHighNoise.ToString()] = topSource.Confidence;
        }

        return result;
    }

    /// <summary>
    /// The R format writes the doubles in round-trip form, so the identity changes whenever a
    /// policy value changes at all.
    /// </summary>
    private static string BuildAggregationPolicyIdentity(ClassificationAggregationPolicy policy) =>
        $"event-classification-aggregation-v3|stride={policy.FrameStride.Ticks}|window={policy.SmoothingWindowFrames}" +
        $"|minimum={policy.MinimumSmoothedWindows}|floor={policy.MinimumEventConfidence:R}|percentile={policy.EventHighPercentile:R}";

    private static LiveYamNetClassificationUpdate CreateUpdate(
        LiveYamNetCaptureToken token,
        EventClassificationDecision decision,
        IEnumerable<RawClassificationFrame> rawFrames)
    {
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(rawFrames);
        // Availability values outside the three shown throw, and ClassifyWindowAsync turns that
        // into an Unavailable update.
        return decision.Availability switch
        {
            ClassificationAvailability.Classified => new LiveYamNetClassificationUpdate(
                token,
                LiveYamNetClassificationState.Classified,
                decision.Category,
                decision.Confidence),
            ClassificationAvailability.Unknown => CreateUnknownOrDisplayLabelUpdate(token, decision, rawFrames),
            ClassificationAvailability.Unavailable => CreateUnavailableUpdate(token),
            _ => throw new InvalidOperationException("The event aggregator returned an unknown classification availability."),
        };
    }

    /// <summary>
    /// Maps Top-1 from the model's full 521-score vector to the fixed English/Chinese display catalog.
    /// This is transient UI state only: it never selects an alert/log category or evidence row.
    /// </summary>
    private static LiveYamNetClassificationUpdate? CreateResponsiveDisplayUpdate(
        LiveYamNetCaptureToken token,
        RawClassificationFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A null projection returns null so ClassifyWindowAsync falls back to Waiting or the
        // aggregate update.
        LiveRawLabelDisplayProjection? projection = LiveRawLabelDisplayProjector.TryProject(frame);
        if (projection is null)
        {
            return null;
        }

        return new LiveYamNetClassificationUpdate(
            token,
            LiveYamNetClassificationState.Classified,
            ProductSoundCategory.UnknownHighNoise,
            projection.Confidence,
            YamNetChineseDisplayLabelCatalog.GetChineseLabelOrFallback(
                projection.SourceClassIndex,
                projection.SourceLabel));
    }

    private static LiveYamNetClassificationUpdate CreateUnknownOrDisplayLabelUpdate(
        LiveYamNetCaptureToken token,
        EventClassificationDecision decision,
        IEnumerable<RawClassificationFrame> rawFrames)
    {
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(rawFrames);
        // If a raw label can be projected over the recent frames it is shown as Classified with
        // its median confidence, but the product category stays UnknownHighNoise; otherwise
        // Unknown keeps the aggregator's confidence.
        RawLabelDisplayProjection? projection = RawLabelDisplayProjector.TryProject(rawFrames);
        return projection is null
            ? new LiveYamNetClassificationUpdate(
                token,
                LiveYamNetClassificationState.Unknown,
                ProductSoundCategory.UnknownHighNoise,
                decision.Confidence)
            : new LiveYamNetClassificationUpdate(
                token,
                LiveYamNetClassificationState.Classified,
                ProductSoundCategory.UnknownHighNoise,
                projection.MedianConfidence,
                YamNetChineseDisplayLabelCatalog.GetChineseLabelOrFallback(
                    projection.SourceClassIndex,
                    projection.SourceLabel));
    }

    private static LiveYamNetClassificationUpdate CreateUnavailableUpdate(LiveYamNetCaptureToken token)
    {
        return new LiveYamNetClassificationUpdate(
            token,
            LiveYamNetClassificationState.Unavailable,
            ProductSoundCategory.UnknownHighNoise,
            null);
    }

    /// <summary>
    /// Updates for a superseded token are dropped before any observer sees them.
    /// </summary>
    private void PublishIfCurrent(LiveYamNetClassificationUpdate update)
    {
        if (!IsCurrent(update.Token))
        {
            return;
        }

        // GetInvocationList takes the subscribers present at this moment, and each handler runs in
        // its own try so one throwing observer does not stop the rest.
        foreach (Action<LiveYamNetClassificationUpdate> handler in Updated?.GetInvocationList() ?? [])
        {
            try
            {
                handler(update);
            }
            catch
            {
                // Observers must not destabilize classification or the audio pipeline.
            }
        }
    }

    private bool IsCurrent(LiveYamNetCaptureToken token)
    {
        lock (_stateGate)
        {
            return token == _currentToken;
        }
    }

    /// <summary>
    /// The Locked suffix means the caller already holds _stateGate. Every call yields a new
    /// continuity epoch, so a token built from an earlier epoch never equals the current one until
    /// the counter wraps from long.MaxValue to 1.
    /// </summary>
    private LiveYamNetCaptureToken AdvanceTokenLocked(long captureAttemptGeneration)
    {
        _nextContinuityEpoch = _nextContinuityEpoch == long.MaxValue ? 1 : _nextContinuityEpoch + 1;
        _currentToken = new LiveYamNetCaptureToken(captureAttemptGeneration, _nextContinuityEpoch);
        return _currentToken;
    }

    /// <summary>
    /// Called after a token advance so the sink follows the new token: it re-sends the active
    /// context or clears the sink when none is set.
    /// </summary>
    private void SynchronizeResponseCandidateContextLocked(LiveYamNetCaptureToken token)
    {
        if (_soundResponseCandidates is null)
        {
            return;
        }

        LiveYamNetSoundResponseContext? context = _soundResponseContext;
        if (context is null)
        {
            _soundResponseCandidates.ClearActiveContext();
            return;
        }

        _soundResponseCandidates.SetActiveContext(token, context);
    }

    /// <summary>
    /// Returns the context only for the current token, so a segment started for a stale token never
    /// carries one.
    /// </summary>
    private LiveYamNetSoundResponseContext? GetResponseContextIfCurrent(LiveYamNetCaptureToken token)
    {
        lock (_stateGate)
        {
            return token == _currentToken ? _soundResponseContext : null;
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeRequested) != 0, this);
    }

    /// <summary>
    /// Per-run state for one continuous stretch of same-format audio under a single token; it lives
    /// only on the pump thread.
    /// </summary>
    private sealed class LiveSegment
    {
        private long _responseCandidateSequence;

        private LiveSegment(
            LiveYamNetCaptureToken token,
            MonotonicTimestamp startedAt,
            DateTimeOffset startedAtUtc,
            LiveYamNetSoundResponseContext? soundResponseContext)
        {
            Token = token;
            StartedAt = startedAt;
            StartedAtUtc = startedAtUtc.ToUniversalTime();
            AnalysisId = NoiseEventId.New();
            Preprocessor = new YamNetInputPreprocessor();
            SoundResponseContext = soundResponseContext;
        }

        public LiveYamNetCaptureToken Token { get; }

        public MonotonicTimestamp StartedAt { get; }

        public DateTimeOffset StartedAtUtc { get; }

        public NoiseEventId AnalysisId { get; }

        public YamNetInputPreprocessor Preprocessor { get; }

        public LiveYamNetSoundResponseContext? SoundResponseContext { get; }

        /// <summary>
        /// Advanced by CreateRawFrame for each classified frame; only the frame ids use it.
        /// </summary>
        public int NextFrameOrdinal { get; set; }

        public long NextResponseCandidateSequence()
        {
            return Interlocked.Increment(ref _responseCandidateSequence);
        }

        public List<RawClassificationFrame> Frames { get; } = [];

        private AudioFormat? LastFormat { get; set; }

        private MonotonicTimestamp? ExpectedNextBlockStartedAt { get; set; }

        public static LiveSegment Start(
            LiveYamNetCaptureToken token,
            MonotonicTimestamp startedAt,
            DateTimeOffset startedAtUtc,
            LiveYamNetSoundResponseContext? soundResponseContext) =>
            new(token, startedAt, startedAtUtc, soundResponseContext);

        /// <summary>
        /// Sliding window: with maximumFrames 3, adding a fourth frame removes the oldest, leaving
        /// the three most recent.
        /// </summary>
        public void Append(RawClassificationFrame frame, int maximumFrames)
        {
            ArgumentNullException.ThrowIfNull(frame);
            Frames.Add(frame);
            if (Frames.Count > maximumFrames)
            {
                Frames.RemoveAt(0);
            }
        }

        public void ResetFrames()
        {
            Frames.Clear();
        }

        /// <summary>
        /// Before any block is recorded both values are empty and this returns false. A block
        /// starting within one tick of the previous block's end continues; one starting two ticks
        /// away forces a new segment.
        /// </summary>
        public bool CanContinue(AudioBlock block)
        {
            ArgumentNullException.ThrowIfNull(block);
            if (LastFormat != block.Format || ExpectedNextBlockStartedAt is not { } expectedStartedAt)
            {
                return false;
            }

            long tickDelta = Math.Abs((block.StartedAt.Elapsed - expectedStartedAt.Elapsed).Ticks);
            return tickDelta <= 1;
        }

        /// <summary>
        /// The block's end time becomes the start the next block must match.
        /// </summary>
        public void RecordAcceptedBlock(AudioBlock block)
        {
            ArgumentNullException.ThrowIfNull(block);
            LastFormat = block.Format;
            ExpectedNextBlockStartedAt = block.EndedAt;
        }

        /// <summary>
        /// With the segment started at monotonic 5 s and UTC T, a timestamp at 7.5 s maps to T plus
        /// 2.5 s.
        /// </summary>
        public DateTimeOffset ProjectUtc(MonotonicTimestamp timestamp)
        {
            return StartedAtUtc.Add(timestamp.Elapsed - StartedAt.Elapsed).ToUniversalTime();
        }
    }

    /// <summary>
    /// Pairs each block with the token it was admitted under, so the pump can drop it once that
    /// token is superseded.
    /// </summary>
    private sealed record QueuedAudioBlock(LiveYamNetCaptureToken Token, AudioBlock Block);
}
