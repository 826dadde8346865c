/*
 * Admits sound-response candidates into a bounded queue only while each candidate's window matches
 * the capture identity that is currently active, and re-checks that identity when readers dequeue.
 * A producer installs the identity with SetActiveContext (a capture token plus a context) and can
 * clear it. TrySubmit validates the candidate, checks whether the queue is closed, matches the
 * identity and enqueues without waiting, counting every outcome. ReadAsync skips candidates that
 * went stale while queued and returns null once the queue is completed. Complete closes the writer
 * once, and later submissions are counted as rejected-closed.
 */
using System.Threading.Channels;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.Classification;

public sealed record LiveYamNetSoundResponseContext
{
    /// <summary>
    /// Rejects an unknown epoch and blank strings, then stores the strings trimmed, so windows are
    /// later matched ordinally against the trimmed values.
    /// </summary>
    public LiveYamNetSoundResponseContext(
        ValdeNo.Core.Time.MonotonicEpochId epoch,
        string monitoringMode,
        string inputEndpointIdentity,
        string inputFormatConfigurationHash,
        SoundResponseHomeActivityFact? homeActivityFact = null)
    {
        if (epoch.IsUnknown)
        {
            throw new ArgumentException("A response candidate context requires a known monotonic epoch.", nameof(epoch));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(monitoringMode);
        ArgumentException.ThrowIfNullOrWhiteSpace(inputEndpointIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(inputFormatConfigurationHash);
        Epoch = epoch;
        MonitoringMode = monitoringMode.Trim();
        InputEndpointIdentity = inputEndpointIdentity.Trim();
        InputFormatConfigurationHash = inputFormatConfigurationHash.Trim();
        HomeActivityFact = homeActivityFact;
        // Runs after assignment, so an invalid fact makes the constructor throw and no context is
        // created.
        HomeActivityFact?.Validate();
    }

    public ValdeNo.Core.Time.MonotonicEpochId Epoch
    {
        get;
    }

    public string MonitoringMode
    {
        get;
    }

    public string InputEndpointIdentity
    {
        get;
    }

    public string InputFormatConfigurationHash
    {
        get;
    }

    public SoundResponseHomeActivityFact? HomeActivityFact
    {
        get;
    }
}

public readonly record struct SoundResponseCandidateAdmission(SoundResponseCandidateAdmissionStatus Status)
{
    public bool WasAccepted => Status == SoundResponseCandidateAdmissionStatus.Accepted;
}

/// <summary>
/// Each field counts one TrySubmit outcome. RejectedStaleContinuity also counts candidates dropped
/// at read time.
/// </summary>
public readonly record struct SoundResponseCandidateChannelStatistics(
    long Accepted,
    long DroppedQueueFull,
    long RejectedStaleContinuity,
    long RejectedInvalidCandidate,
    long RejectedClosed);

public readonly record struct LiveYamNetSoundResponsePublicationStatistics(
    long Published,
    long RejectedIncompleteScoreVector,
    long DroppedQueueFull,
    long RejectedByCandidateSink);

/// <summary>
/// Bounded fail-fast identity gateway between tokenized YamNet inferences and
/// the asynchronous semantic-response actor.
/// </summary>
public sealed class BoundedLiveYamNetSoundResponseCandidateChannel :
    ILiveYamNetSoundResponseCandidateSink,
    ISoundResponseCandidateSource
{
    public const int DefaultCapacity = 64;

    private readonly Channel<SoundResponseCandidate> _channel;
    private readonly object _identityGate = new();
    private CandidateIdentity? _active;
    private long _accepted;
    private long _droppedQueueFull;
    private long _rejectedStaleContinuity;
    private long _rejectedInvalidCandidate;
    private long _rejectedClosed;
    /// <summary>
    /// 0 while open and 1 after Complete. Complete only ever moves it from 0 to 1.
    /// </summary>
    private int _completed;

    public BoundedLiveYamNetSoundResponseCandidateChannel(int capacity = DefaultCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        // FullMode Wait has no effect on admission, because TrySubmit uses TryWrite, which returns
        // false on a full queue instead of blocking. Every write happens under _identityGate, so
        // writes never overlap, which SingleWriter requires.
        _channel = Channel.CreateBounded<SoundResponseCandidate>(new BoundedChannelOptions(capacity)
        {
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = true
        });
    }

    /// <summary>
    /// Each counter is read on its own, so the five values may come from slightly different
    /// moments.
    /// </summary>
    public SoundResponseCandidateChannelStatistics Statistics => new(
        Volatile.Read(in _accepted),
        Volatile.Read(in _droppedQueueFull),
        Volatile.Read(in _rejectedStaleContinuity),
        Volatile.Read(in _rejectedInvalidCandidate),
        Volatile.Read(in _rejectedClosed));

    /// <summary>
    /// Replacing the identity does not purge the queue. Items queued under the old identity are
    /// discarded and counted as stale when ReadAsync reaches them.
    /// </summary>
    public void SetActiveContext(LiveYamNetCaptureToken token, LiveYamNetSoundResponseContext context)
    {
        if (!token.IsValid)
        {
            throw new ArgumentException("An active candidate context requires an initialized capture token.", nameof(token));
        }

        ArgumentNullException.ThrowIfNull(context);
        lock (_identityGate)
        {
            _active = new CandidateIdentity(token, context);
        }
    }

    public void ClearActiveContext()
    {
        lock (_identityGate)
        {
            _active = null;
        }
    }

    public SoundResponseCandidateAdmission TrySubmit(SemanticSoundResponseCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Only ArgumentException from Validate is turned into a rejection. Any other exception
        // propagates to the caller.
        try
        {
            candidate.Validate();
        }
        catch (ArgumentException)
        {
            Interlocked.Increment(ref _rejectedInvalidCandidate);
            return new SoundResponseCandidateAdmission(SoundResponseCandidateAdmissionStatus.RejectedInvalidCandidate);
        }

        // Holding the lock across the closed check, the identity match and the write means
        // SetActiveContext, ClearActiveContext and other submissions cannot interleave. A
        // candidate is therefore enqueued only under the identity it was checked against.
        lock (_identityGate)
        {
            if (Volatile.Read(in _completed) != 0)
            {
                Interlocked.Increment(ref _rejectedClosed);
                return new SoundResponseCandidateAdmission(SoundResponseCandidateAdmissionStatus.RejectedClosed);
            }

            // A null active identity, for example after ClearActiveContext, rejects every
            // candidate as stale.
            if (_active is not { } identity || !identity.Matches(candidate.Window))
            {
                Interlocked.Increment(ref _rejectedStaleContinuity);
                return new SoundResponseCandidateAdmission(SoundResponseCandidateAdmissionStatus.RejectedStaleContinuity);
            }

            if (!_channel.Writer.TryWrite(candidate))
            {
                Interlocked.Increment(ref _droppedQueueFull);
                return new SoundResponseCandidateAdmission(SoundResponseCandidateAdmissionStatus.DroppedQueueFull);
            }
        }

        // Counted after the lock is released, since the write has already succeeded.
        Interlocked.Increment(ref _accepted);
        return new SoundResponseCandidateAdmission(SoundResponseCandidateAdmissionStatus.Accepted);
    }

    public async ValueTask<SoundResponseCandidate?> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Returns false once the channel is completed and drained, which ends the loop with
            // null. Cancellation throws and is not caught here.
            while (await _channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                while (_channel.Reader.TryRead(out var candidate))
                {
                    // Re-checks against the identity at read time, so a candidate admitted before
                    // a context change is skipped rather than returned.
                    if (IsCurrent(candidate.Window))
                    {
                        return candidate;
                    }

                    Interlocked.Increment(ref _rejectedStaleContinuity);
                }
            }
        }
        catch (ChannelClosedException)
        {
        }

        return null;
    }

    public void Complete(Exception? error = null)
    {
        // Exchange ensures only the first caller completes the writer and its error is the one
        // recorded. Later calls do nothing.
        if (Interlocked.Exchange(ref _completed, 1) == 0)
        {
            _channel.Writer.TryComplete(error);
        }
    }

    private bool IsCurrent(SoundResponseCandidateWindow window)
    {
        lock (_identityGate)
        {
            return _active is { } identity && identity.Matches(window);
        }
    }

    private readonly record struct CandidateIdentity(
        LiveYamNetCaptureToken Token,
        LiveYamNetSoundResponseContext Context)
    {
        /// <summary>
        /// All seven fields must agree. For example, the same token with a context whose monitoring
        /// mode differs fails the match. HomeActivityFact uses object.Equals, so two nulls match
        /// but a null and a non-null fact do not.
        /// </summary>
        public bool Matches(SoundResponseCandidateWindow window)
        {
            return window.Epoch == Context.Epoch
                   && window.CaptureAttempt == Token.CaptureAttemptGeneration
                   && window.ContinuityEpoch == Token.ContinuityEpoch
                   && string.Equals(window.MonitoringMode, Context.MonitoringMode, StringComparison.Ordinal)
                   && string.Equals(window.InputEndpointIdentity, Context.InputEndpointIdentity, StringComparison.Ordinal)
                   && string.Equals(window.InputFormatConfigurationHash, Context.InputFormatConfigurationHash, StringComparison.Ordinal)
                   && Equals(window.HomeActivityFact, Context.HomeActivityFact);
        }
    }
}
