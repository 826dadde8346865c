/*
 * Plays one wave stream at a time through an output from an injected factory and reports the end
 * of playback as a task. Each PlayAsync call builds an ActivePlayback that owns the stream and
 * claims the player's single slot under the player lock. Start then wraps the stream in a
 * WaveFileReader, creates and subscribes to the output, registers for cancellation, initializes
 * the output and plays. Stop, token cancellation, the PlaybackStopped event and faults all end in
 * Complete, which runs once, disposes what was owned, frees the slot and then settles the task.
 */
using NAudio.Wave;

namespace ValdeNo.Adapters.Wasapi;

/// <summary>
/// Completion is a transport concern only. It never proves a verdict, detector outcome,
/// threshold crossing, device choice, or runtime action.
/// </summary>
public sealed class WasapiEvidencePlaybackStoppedEventArgs : EventArgs
{
    /// <summary>
    /// A null exception means the output stopped without error; the playback handler then reports
    /// success, or cancellation if one was requested.
    /// </summary>
    public WasapiEvidencePlaybackStoppedEventArgs(Exception? exception)
    {
        Exception = exception;
    }

    public Exception? Exception { get; }
}

/// <summary>
/// A bounded collection-time preview for one untrusted evidence file. It is not a
/// persisted/replayed truth projection and does not resolve or alter the runtime
/// default device. The opt-in device is explicit and is not a product-domain type.
/// </summary>
public sealed class WasapiEvidencePlayer : IAsyncDisposable
{
    private readonly IWasapiEvidenceOutputFactory _outputFactory;
    private readonly object _gate = new();
    /// <summary>
    /// The one playback allowed at a time; set only in PlayAsync under _gate, and cleared only by
    /// OnPlaybackCompleted when the finishing playback is this same instance.
    /// </summary>
    private ActivePlayback? _activePlayback;
    /// <summary>
    /// Once set it stays set: PlayAsync then fails with ObjectDisposedException, and later
    /// DisposeAsync calls return at once.
    /// </summary>
    private bool _disposeStarted;

    public WasapiEvidencePlayer()
        : this(new NAudioWasapiEvidenceOutputFactory())
    {
    }

    public WasapiEvidencePlayer(IWasapiEvidenceOutputFactory outputFactory)
    {
        ArgumentNullException.ThrowIfNull(outputFactory);
        _outputFactory = outputFactory;
    }

    /// <summary>
    /// Indicates whether this player instance still has an active shared-session stream.
    /// It is a lifecycle signal only and does not reserve the output device or expose verdicts.
    /// </summary>
    public bool IsPlaying
    {
        get
        {
            lock (_gate)
            {
                return _activePlayback is not null;
            }
        }
    }

    public Task PlayAsync(Stream waveStream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(waveStream);

        // The player owns the stream from this call on, so every early exit disposes it, here
        // directly and below through DisposeUnstarted.
        if (cancellationToken.IsCancellationRequested)
        {
            DisposeQuietly(waveStream);
            return Task.FromCanceled(cancellationToken);
        }

        // Built outside the lock, and nothing is opened until Start. DisposeUnstarted runs
        // Complete, which calls OnPlaybackCompleted while _gate is held; the lock is reentrant,
        // and the reference check there leaves an existing playback in the slot.
        var activePlayback = new ActivePlayback(waveStream, _outputFactory, OnPlaybackCompleted);
        lock (_gate)
        {
            if (_disposeStarted)
            {
                activePlayback.DisposeUnstarted();
                return Task.FromException(new ObjectDisposedException(nameof(WasapiEvidencePlayer)));
            }

            // A second request must not replace the existing stream before cleanup has
            // completed. This is intentionally strict: concurrent overlap is a
            // precondition violation, not a hidden scheduling policy.
            if (_activePlayback is not null)
            {
                activePlayback.DisposeUnstarted();
                return Task.FromException(
                    new InvalidOperationException(
                        "Only one evidence file can be played by this player at a time."));
            }

            // Checked again under the lock so a token cancelled after the first check still wins
            // before the slot is claimed.
            if (cancellationToken.IsCancellationRequested)
            {
                activePlayback.DisposeUnstarted();
                return Task.FromCanceled(cancellationToken);
            }

            _activePlayback = activePlayback;
        }

        // Start runs synchronously on the caller's thread, outside the lock, up to Play; it
        // catches its own failures and cancellations and reports them through Completion, so the
        // returned task carries every outcome.
        activePlayback.Start(cancellationToken);
        return activePlayback.Completion;
    }

    public ValueTask StopAsync()
    {
        ActivePlayback? activePlayback;
        lock (_gate)
        {
            activePlayback = _activePlayback;
        }

        // Stop is called outside the lock; if the playback completed in between, Stop just hands
        // back its finished Completion, so the result mirrors the PlayAsync task, including a
        // cancelled or faulted one.
        return activePlayback is null ? ValueTask.CompletedTask : new ValueTask(activePlayback.Stop());
    }

    public ValueTask DisposeAsync()
    {
        ActivePlayback? activePlayback;
        lock (_gate)
        {
            if (_disposeStarted)
            {
                return ValueTask.CompletedTask;
            }

            _disposeStarted = true;
            activePlayback = _activePlayback;
        }

        // Stop persists the completion signal before disposing the non-thread-safe output.
        // The task returned to the caller resolves only after the stream is disposed.
        return activePlayback is null ? ValueTask.CompletedTask : new ValueTask(activePlayback.Stop());
    }

    /// <summary>
    /// Runs from Complete before the playback's task settles, so a caller resuming after that task
    /// sees IsPlaying false and can start the next file.
    /// </summary>
    private void OnPlaybackCompleted(ActivePlayback playback)
    {
        lock (_gate)
        {
            if (_activePlayback == playback)
            {
                _activePlayback = null;
            }
        }
    }

    private static void DisposeQuietly(Stream disposable)
    {
        try
        {
            disposable.Dispose();
        }
        catch
        {
            // A failed cleanup path must not replace the original cancellation completion.
        }
    }

    private sealed class ActivePlayback
    {
        private readonly IWasapiEvidenceOutputFactory _outputFactory;
        private readonly Action<ActivePlayback> _onCompleted;
        private readonly object _gate = new();
        /// <summary>
        /// Continuations run asynchronously, so awaiting code never runs inline inside Complete on
        /// the thread that ended playback, such as the one raising PlaybackStopped or running the
        /// cancellation callback.
        /// </summary>
        private readonly TaskCompletionSource<object?> _completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Stream, reader and output are owned here and nulled by Complete under the lock, so each
        /// is disposed once; Start disposes any that it creates after completion has already
        /// happened.
        /// </summary>
        private Stream? _waveStream;
        private WaveFileReader? _waveReader;
        private IWasapiEvidenceOutput? _output;
        private CancellationTokenRegistration _cancellationRegistration;
        private CancellationToken _cancellationToken;
        private bool _cancellationRequested;
        /// <summary>
        /// True only while output.Initialize runs; Stop and Cancel then just record their request
        /// in _stopRequested or _cancellationRequested, and Start acts on it after Initialize
        /// returns.
        /// </summary>
        private bool _initializing;
        private bool _stopRequested;
        /// <summary>
        /// Set only when Initialize finished with no stop or cancel pending; RequestStop is sent to
        /// the output only when this is true.
        /// </summary>
        private bool _outputInitialized;
        /// <summary>
        /// Set once, by the first Complete. Stop, Cancel and the event handler can run on other
        /// threads, so Start rechecks this after every step done outside the lock.
        /// </summary>
        private bool _completed;

        public ActivePlayback(
            Stream waveStream,
            IWasapiEvidenceOutputFactory outputFactory,
            Action<ActivePlayback> onCompleted)
        {
            ArgumentNullException.ThrowIfNull(waveStream);
            ArgumentNullException.ThrowIfNull(outputFactory);
            ArgumentNullException.ThrowIfNull(onCompleted);

            _waveStream = waveStream;
            _outputFactory = outputFactory;
            _onCompleted = onCompleted;
        }

        public Task Completion => _completion.Task;

        public void Start(CancellationToken cancellationToken)
        {
            try
            {
                lock (_gate)
                {
                    // Stored before the cancellation callback is registered, so Cancel always
                    // finds the token it should report.
                    _cancellationToken = cancellationToken;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    CompleteCanceled(cancellationToken);
                    return;
                }

                // The reader parses the wave header here; a malformed file throws and faults the
                // task, which also disposes the stream. If Stop already completed, the missing
                // stream throws and that fault is ignored.
                var waveReader = new WaveFileReader(GetStreamOrThrow());
                lock (_gate)
                {
                    // Complete ran while the reader was being built and could not see it, so it is
                    // disposed here instead of being stored.
                    if (_completed)
                    {
                        waveReader.Dispose();
                        return;
                    }

                    _waveReader = waveReader;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    CompleteCanceled(cancellationToken);
                    return;
                }

                if (IsCompleted())
                {
                    return;
                }

                var output = _outputFactory.CreateSharedOutput();
                lock (_gate)
                {
                    if (_completed)
                    {
                        output.Dispose();
                        return;
                    }

                    _output = output;
                    output.PlaybackStopped += Output_OnPlaybackStopped;
                }

                // If the token is already cancelled, Register invokes Cancel synchronously here;
                // with _initializing and _outputInitialized both false, Cancel completes the
                // playback as cancelled, so the check below finds it completed and disposes the
                // registration.
                CancellationTokenRegistration registration = cancellationToken.Register(
                    static state => ((ActivePlayback)state!).Cancel(),
                    this);
                bool alreadyCompleted;
                lock (_gate)
                {
                    alreadyCompleted = _completed;
                    if (!alreadyCompleted)
                    {
                        _cancellationRegistration = registration;
                    }
                }

                if (alreadyCompleted)
                {
                    registration.Dispose();
                    return;
                }

                bool initializing;
                lock (_gate)
                {
                    // Setting the flag in the same lock as these checks means a Stop or Cancel
                    // that arrives later is deferred, never run against an output that is still
                    // inside Initialize.
                    initializing = !_completed && !cancellationToken.IsCancellationRequested;
                    _initializing = initializing;
                }

                if (!initializing)
                {
                    CompleteCanceled(cancellationToken);
                    return;
                }

                // Called outside the lock so concurrent Stop and Cancel calls do not block on it;
                // while _initializing is true they only record their requests.
                output.Initialize(waveReader);
                bool stopRequested;
                bool cancellationRequested;
                lock (_gate)
                {
                    // A Stop or cancel during Initialize is only recorded; it is completed here,
                    // after Initialize returns, and Play is skipped.
                    _initializing = false;
                    if (_completed)
                    {
                        return;
                    }

                    stopRequested = _stopRequested;
                    cancellationRequested = _cancellationRequested;
                    if (!stopRequested && !cancellationRequested)
                    {
                        _outputInitialized = true;
                    }
                }

                // When both requests were recorded, cancellation takes precedence, so the task
                // ends cancelled rather than successful.
                if (cancellationRequested)
                {
                    CompleteCanceled(cancellationToken);
                    return;
                }

                if (stopRequested)
                {
                    CompleteSuccessfully();
                    return;
                }

                output.Play();
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                CompleteFaulted(exception);
            }
            catch (OperationCanceledException exception)
            {
                CompleteCanceled(exception.CancellationToken);
            }
        }

        public Task Stop()
        {
            IWasapiEvidenceOutput? output;
            bool outputInitialized;
            lock (_gate)
            {
                if (_completed)
                {
                    return Completion;
                }

                // Initialize is running; Start finishes the playback successfully once it returns
                // and skips Play.
                if (_initializing)
                {
                    _stopRequested = true;
                    return Completion;
                }

                output = _output;
                outputInitialized = _outputInitialized;
            }

            try
            {
                // Only an initialized, already-playing output is asked to stop on caller stop.
                // If the output is not yet initialized, Start checks completion before Play.
                // That makes the stopping path win deterministically and cannot turn a stop
                // call into an unrelated provider fault during first-playback mode negotiation.
                if (outputInitialized && output is not null)
                {
                    output.RequestStop();
                }

                // Completes right after RequestStop without waiting for PlaybackStopped; Complete
                // unsubscribes the handler, and a late event finds the playback completed and does
                // nothing. A RequestStop failure faults the task instead.
                CompleteSuccessfully();
            }
            catch (Exception exception)
            {
                CompleteFaulted(exception);
            }

            return Completion;
        }

        public void DisposeUnstarted()
        {
            CompleteSuccessfully();
        }

        /// <summary>
        /// Runs as the token's registered callback. During Initialize it only sets
        /// _cancellationRequested for Start to handle; otherwise it stops an initialized output and
        /// completes as cancelled, or as faulted if RequestStop throws.
        /// </summary>
        private void Cancel()
        {
            IWasapiEvidenceOutput? output;
            CancellationToken cancellationToken;
            bool outputInitialized;
            lock (_gate)
            {
                if (_completed)
                {
                    return;
                }

                output = _output;
                _cancellationRequested = true;
                cancellationToken = _cancellationToken;
                if (_initializing)
                {
                    return;
                }

                outputInitialized = _outputInitialized;
            }

            try
            {
                if (outputInitialized && output is not null)
                {
                    output.RequestStop();
                }
            }
            catch (Exception exception)
            {
                CompleteFaulted(exception);
                return;
            }

            CompleteCanceled(cancellationToken);
        }

        /// <summary>
        /// Handles the output finishing: an error faults the task; otherwise the task ends
        /// cancelled when a cancellation was recorded, and successfully after a natural end or a
        /// stop.
        /// </summary>
        private void Output_OnPlaybackStopped(object? sender, WasapiEvidencePlaybackStoppedEventArgs e)
        {
            if (e.Exception is not null)
            {
                CompleteFaulted(e.Exception);
                return;
            }

            bool cancellationRequested;
            CancellationToken cancellationToken;
            lock (_gate)
            {
                cancellationRequested = _cancellationRequested;
                cancellationToken = _cancellationToken;
            }

            if (cancellationRequested)
            {
                CompleteCanceled(cancellationToken);
                return;
            }

            CompleteSuccessfully();
        }

        private bool IsCompleted()
        {
            lock (_gate)
            {
                return _completed;
            }
        }

        private Stream GetStreamOrThrow()
        {
            lock (_gate)
            {
                return _waveStream ?? throw new ObjectDisposedException(nameof(ActivePlayback));
            }
        }

        private void CompleteSuccessfully()
        {
            Complete(CompletionKind.Succeeded, null, CancellationToken.None);
        }

        private void CompleteCanceled(CancellationToken cancellationToken)
        {
            Complete(CompletionKind.Canceled, null, cancellationToken);
        }

        private void CompleteFaulted(Exception exception)
        {
            ArgumentNullException.ThrowIfNull(exception);
            Complete(CompletionKind.Faulted, exception, CancellationToken.None);
        }

        /// <summary>
        /// Only the first call does anything. Under the lock it marks completion and moves the
        /// owned resources out of their fields, then disposes them outside the lock (output,
        /// registration, reader, stream) and keeps the first cleanup exception. That exception
        /// replaces only a successful result; cancelled and faulted outcomes keep their own.
        /// </summary>
        private void Complete(CompletionKind kind, Exception? exception, CancellationToken cancellationToken)
        {
            IWasapiEvidenceOutput? output;
            WaveFileReader? waveReader;
            Stream? waveStream;
            CancellationTokenRegistration registration;

            lock (_gate)
            {
                if (_completed)
                {
                    return;
                }

                _completed = true;
                output = _output;
                waveReader = _waveReader;
                waveStream = _waveStream;
                registration = _cancellationRegistration;
                _output = null;
                _waveReader = null;
                _waveStream = null;
                _outputInitialized = false;
            }

            Exception? cleanupException = null;
            if (output is not null)
            {
                try
                {
                    output.PlaybackStopped -= Output_OnPlaybackStopped;
                }
                catch (Exception unsubscribeException)
                {
                    cleanupException ??= unsubscribeException;
                }

                try
                {
                    output.Dispose();
                }
                catch (Exception outputException)
                {
                    cleanupException ??= outputException;
                }
            }

            // Left undisposed on the cancelled path, which can be reached from inside this
            // registration's own callback through Cancel.
            if (kind != CompletionKind.Canceled)
            {
                try
                {
                    registration.Dispose();
                }
                catch (Exception registrationException)
                {
                    cleanupException ??= registrationException;
                }
            }

            if (waveReader is not null)
            {
                try
                {
                    waveReader.Dispose();
                }
                catch (Exception readerException)
                {
                    cleanupException ??= readerException;
                }
            }

            if (waveStream is not null)
            {
                try
                {
                    waveStream.Dispose();
                }
                catch (Exception streamException)
                {
                    cleanupException ??= streamException;
                }
            }

            _onCompleted(this);
            switch (kind)
            {
                case CompletionKind.Succeeded:
                    if (cleanupException is null)
                    {
                        _completion.TrySetResult(null);
                    }
                    else
                    {
                        _completion.TrySetException(cleanupException);
                    }
                    break;
                case CompletionKind.Canceled:
                    _completion.TrySetCanceled(cancellationToken);
                    break;
                case CompletionKind.Faulted:
                    _completion.TrySetException(exception!);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown playback completion kind.");
            }
        }

        private enum CompletionKind
        {
            Succeeded,
            Canceled,
            Faulted,
        }
    }
}

/// <summary>
/// Recheck failure mapped to the same bounded family of storage read failures as a reading fault.
/// This exception deliberately does not carry an outcome, a detector result, or a file path.
/// </summary>
public sealed class EvidencePlaybackVerificationException : IOException
{
    /// <summary>
    /// Carries the failure category alongside the usual IOException message and inner exception, so
    /// callers can branch on Failure without parsing text.
    /// </summary>
    public EvidencePlaybackVerificationException(
        EvidencePlaybackVerificationFailure failure,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
    }

    public EvidencePlaybackVerificationFailure Failure { get; }
}
