namespace ValdeNo.Application.Classification;

/// <summary>
/// Maps a YAMNet model's immutable zero-based class index to a Chinese
/// presentation label. The source label remains the stable model identity and
/// the localized label is only a UI/notification presentation value.
/// </summary>
public sealed record YamNetChineseDisplayLabel
{
    public YamNetChineseDisplayLabel(int sourceClassIndex, string sourceLabel, string chineseLabel)
    {
        // Accepts only zero-based indices 0 through 520, which is the index range of YAMNet's 521
        // classes.
        if (sourceClassIndex is < 0 or >= 521)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceClassIndex));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(chineseLabel);
        // Whitespace is rejected here rather than trimmed, so a binding keeps exactly the text it
        // was given and matches on ordinal comparison.
        if (!string.Equals(sourceLabel, sourceLabel.Trim(), StringComparison.Ordinal) ||
            !string.Equals(chineseLabel, chineseLabel.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException("Display-label bindings must not contain leading or trailing whitespace.");
        }

        SourceClassIndex = sourceClassIndex;
        SourceLabel = sourceLabel;
        ChineseLabel = chineseLabel;
    }

    public int SourceClassIndex { get; }

    public string SourceLabel { get; }

    public string ChineseLabel { get; }
}
