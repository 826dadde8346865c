using ValdeNo.Core;
using ValdeNo.Dsp;

namespace ValdeNo.Application.Classification;

/// <summary>Result of atomically offering produced PCM to capture state.</summary>
/// <param name="WasAccepted">Whether both token and state matched.</param>
/// <param name="CurrentToken">Cancellable successor token on an ordinary stale rejection.</param>
public readonly record struct LiveYamNetBlockAdmission(
    bool WasAccepted,
    LiveYamNetCaptureToken CurrentToken);

/// <summary>
/// Candidate replacement for timeline state owned by the capture token.
/// </summary>
/// <remarks>
/// <para>
/// Presence, waiting, unknown, and unavailable updates carry explicit nulls.
/// Consumers must not retain a previous confidence or display value across
/// those states; the no-fabrication rule is represented in this type.
/// </para>
/// <para>
/// A non-null <paramref name="displayLabel"/> is only the already-normalized
/// main Chinese label for a YAMNet class whose product category is
/// <see cref="ProductSoundCategory.UnknownHighNoise"/>. It may be retained by
/// the already-current timeline UI, while CSV cells remain governed by the
/// UnknownHighNoise export constraint.
/// </para>
/// </remarks>
public sealed record LiveYamNetClassificationUpdate
{
    /// <summary>
    /// Creates one complete classification state.
    /// </summary>
    /// <param name="token">Identifies the capture session that admitted the audio.</param>
    /// <param name="state">Exact classifier state.</param>
    /// <param name="category">Product category; unknown uses UnknownHighNoise.</param>
    /// <param name="confidence">Finite mapped confidence, or null before a result.</param>
    /// <param name="displayLabel">Optional verified Chinese label for raw-unknown rows.</param>
    /// <exception cref="ArgumentException">
    /// The state, category, confidence, and display-label combination lacks the
    /// evidence required for its meaning.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// A state or present confidence lies outside its closed enumeration or value range.
    /// </exception>
    public LiveYamNetClassificationUpdate(
        LiveYamNetCaptureToken token,
        LiveYamNetClassificationState state,
        ProductSoundCategory category,
        double? confidence,
        string? displayLabel = null)
    {
        if (!token.IsValid)
        {
            throw new ArgumentException(
                "A live classification update requires an initialized capture token.",
                nameof(token));
        }

        if (!Enum.IsDefined<LiveYamNetClassificationState>(state))
        {
            throw new ArgumentOutOfRangeException(
                nameof(state),
                state,
                "Unknown live classification state.");
        }

        if (!Enum.IsDefined<ProductSoundCategory>(category))
        {
            throw new ArgumentOutOfRangeException(
                nameof(category),
                category,
                "Unknown product sound category.");
        }

        // Nullable comparisons would treat NaN as in range, so finiteness is checked first; the
        // bounds are inclusive, so exactly 0.0 and 1.0 pass.
        if (confidence.HasValue &&
            (!double.IsFinite(confidence.GetValueOrDefault()) ||
             confidence.GetValueOrDefault() is < 0.0 or > 1.0))
        {
            throw new ArgumentOutOfRangeException(
                nameof(confidence),
                confidence,
                "Confidence must be a finite value between zero and one.");
        }

        // Every later check and the stored DisplayLabel use the trimmed text, so "  x  " is kept
        // as "x" and a label of only spaces is rejected rather than stored as empty.
        string? trimmedDisplayLabel = displayLabel?.Trim();
        if (displayLabel is not null && string.IsNullOrWhiteSpace(trimmedDisplayLabel))
        {
            throw new ArgumentException(
                "A live display label cannot be blank.",
                nameof(displayLabel));
        }

        // A label with an embedded line break is rejected, so DisplayLabel always fits on one
        // line.
        if (trimmedDisplayLabel is not null &&
            (trimmedDisplayLabel.Contains('\r') ||
             trimmedDisplayLabel.Contains('\n')))
        {
            throw new ArgumentException(
                "A live display label must be a single line.",
                nameof(displayLabel));
        }

        // This runs after the blank and line-break checks, so the catalog lookup only ever sees a
        // trimmed, non-empty, single-line string.
        if (trimmedDisplayLabel is not null &&
            !YamNetChineseDisplayLabelCatalog.IsChineseDisplayLabel(trimmedDisplayLabel))
        {
            throw new ArgumentException(
                "A live display label must be a verified Chinese YAMNet display label or the safe fallback.",
                nameof(displayLabel));
        }

        // The argument checks above all run before these combination rules, so a malformed label
        // or confidence fails with its own exception even when the state would also reject it.
        switch (state)
        {
            case LiveYamNetClassificationState.Classified:
                if (!confidence.HasValue)
                {
                    throw new ArgumentException(
                        "A classified live update requires confidence.");
                }

                // A Classified update with UnknownHighNoise is only meaningful through its display
                // label; without one it would claim a detection with no evidence.
                if (category == ProductSoundCategory.UnknownHighNoise &&
                    trimmedDisplayLabel is null)
                {
                    throw new ArgumentException(
                        "A classified live update requires either a mapped category or a display label.");
                }

                // The label and a mapped category never appear together, so a consumer can tell
                // which one names the sound.
                if (category != ProductSoundCategory.UnknownHighNoise &&
                    trimmedDisplayLabel is not null)
                {
                    throw new ArgumentException(
                        "A mapped live update cannot also carry a raw-model display label.");
                }
                break;

            case LiveYamNetClassificationState.Unknown:
                // Unknown keeps its confidence but never a label, so a raw-model label always
                // implies Classified.
                if (category != ProductSoundCategory.UnknownHighNoise ||
                    !confidence.HasValue ||
                    trimmedDisplayLabel is not null)
                {
                    throw new ArgumentException(
                        "An unknown live update requires the unknown category and a confidence.");
                }
                break;

            case LiveYamNetClassificationState.Unavailable:
                // Unavailable and Waiting both require UnknownHighNoise, no confidence and no
                // label; consumers must not carry earlier values forward into these states.
                if (category != ProductSoundCategory.UnknownHighNoise ||
                    confidence.HasValue ||
                    trimmedDisplayLabel is not null)
                {
                    throw new ArgumentException(
                        "An unavailable live update must not fabricate a category or confidence.");
                }
                break;

            case LiveYamNetClassificationState.Waiting:
                if (category != ProductSoundCategory.UnknownHighNoise ||
                    confidence.HasValue ||
                    trimmedDisplayLabel is not null)
                {
                    throw new ArgumentException(
                        "A waiting live update must not fabricate a category or confidence.");
                }
                break;
        }

        // Properties are set only after every check passes, so an instance never holds a partial
        // or contradictory state.
        Token = token;
        State = state;
        Category = category;
        Confidence = confidence;
        DisplayLabel = trimmedDisplayLabel;
    }

    /// <summary>
    /// Capture session whose timeline may revise this pending sample.
    /// </summary>
    public LiveYamNetCaptureToken Token { get; }

    /// <summary>
    /// Exact worker state. Waiting, Unknown, and Unavailable are never
    /// converted into positive detections here.
    /// </summary>
    public LiveYamNetClassificationState State { get; }

    /// <summary>
    /// Product category associated with the update.
    /// </summary>
    public ProductSoundCategory Category { get; }

    /// <summary>
    /// Mapped confidence in [0, 1] for Classified and Unknown updates, or null otherwise.
    /// </summary>
    public double? Confidence { get; }

    /// <summary>
    /// Verified main Chinese label for selected raw-unknown classes, or null.
    /// </summary>
    public string? DisplayLabel { get; }
}
