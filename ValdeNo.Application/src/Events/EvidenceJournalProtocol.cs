/*
 * Derives evidence ids and relative file paths from an event's ids, times and peak level, and
 * recognises those paths again when they are read back. CreatePlan turns a recording draft into an
 * EvidenceJournal by calling CreateEvidenceId and CreateCurrentRelativePath for each segment. The
 * journal's constructor then calls IsExpectedRelativePath, which accepts the legacy, timestamped
 * and dated current layouts. Builders and parsers share the format constants, so changing a format
 * means keeping both sides in step, or existing paths stop matching.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>從穩定 domain identity 產生 evidence journal；不讀檔、不碰 disk、不依存 storage 類型。</summary>
public static class EvidenceJournalProtocol
{
    public const int Version = 1;
    /// <summary>
    /// Timestamp in the older session/event file names; it renders to 23 characters, a length
    /// IsExpectedRelativePath checks before parsing.
    /// </summary>
    private const string CapturedLocalFileNameTimestampFormat = "yyyy-MM-dd_HH-mm-ss-fff";
    /// <summary>
    /// Date directory and confirmation time of the current layout; every build and parse of these
    /// patterns uses the invariant culture, so the text does not vary with the machine's locale.
    /// </summary>
    private const string CapturedLocalDateDirectoryFormat = "yyyy年MM月dd日";
    private const string CapturedLocalConfirmationTimeFormat = "HH点mm分ss秒";

    public static EvidenceId CreateEvidenceId(NoiseEventId eventId, int ordinal)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);

        // The input is the event Guid's 16 bytes followed by the ordinal as a 4-byte big-endian
        // integer at offset 16. Hashing this with SHA-256 and keeping the first 16 digest bytes
        // gives the same id for the same event and ordinal on every run.
        var material = new byte[20];
        if (!eventId.Value.TryWriteBytes(material))
            throw new InvalidOperationException("The event identifier could not be encoded for deterministic evidence identity generation.");
        BinaryPrimitives.WriteInt32BigEndian(material.AsSpan(16), ordinal);
        var digest = SHA256.HashData(material);
        return new(new Guid(digest.AsSpan(0, 16)));
    }

    /// <summary>舊的 standalone / legacy 相對路徑格式；保留供相容驗證。</summary>
    public static string CreateRelativePath(
        MonitoringSessionId sessionId,
        NoiseEventId eventId,
        int ordinal,
        EvidenceId evidenceId)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);
        // N prints each Guid as 32 hex digits without hyphens, and D4 zero-pads the ordinal, so
        // ordinal 7 becomes segment-0007.
        return $"{sessionId.Value:N}/{eventId.Value:N}/event-{eventId.Value:N}-segment-{ordinal:D4}_{evidenceId.Value:N}.wav";
    }

    /// <summary>以事件開始時間命名的路徑格式。</summary>
    public static string CreateRelativePath(
        MonitoringSessionId sessionId,
        NoiseEventId eventId,
        int ordinal,
        EventTimePoint eventStartedAt)
    {
        ArgumentNullException.ThrowIfNull(eventStartedAt);
        // The file name comes from CreateFileNameHint, so ordinal 0 gives {session}/{event}/{local
        // start time}_segment-0001.wav.
        return $"{sessionId.Value:N}/{eventId.Value:N}/{CreateFileNameHint(eventStartedAt, ordinal)}.wav";
    }

    public static string CreatePartialRelativePath(string finalRelativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(finalRelativePath);
        // The current-layout parser strips this suffix again, so a partial file still counts as a
        // current-layout path.
        return finalRelativePath + ".partial";
    }

    public static EvidenceJournal CreatePlan(
        MonitoringSessionId sessionId,
        EventRecordingDraft draft)
        => CreatePlan(sessionId, draft, firstFileSequence: 1);

    /// <summary>
    /// 依 captured local confirmed，產生正式 final 相對路徑：
    /// <c>yyyy年MM月dd日/HH点mm分ss秒---{PEAK:F1}dBA.wav</c>；序號大於 1 時加上
    /// <c>--{sequence}.wav</c>。
    /// </summary>
    public static EvidenceJournal CreatePlan(
        MonitoringSessionId sessionId,
        EventRecordingDraft draft,
        int firstFileSequence)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentOutOfRangeException.ThrowIfLessThan(firstFileSequence, 1);
        // Every segment's path is built from this one confirmation time and the draft's peak, so
        // only the file sequence tells the segments apart.
        var confirmed = draft.Timeline.Confirmed
            ?? throw new ArgumentException("A current event draft requires a captured confirmation time.", nameof(draft));

        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<EvidenceJournalSegment>(draft.EvidenceSegments.Length);
        for (var ordinal = 0; ordinal < draft.EvidenceSegments.Length; ordinal++)
        {
            var segment = draft.EvidenceSegments[ordinal];
            var evidenceId = CreateEvidenceId(draft.Id, ordinal);
            // With firstFileSequence 1 and three segments, the sequences are 1, 2 and 3, giving no
            // suffix, --2 and --3; checked makes an int overflow throw instead of wrapping.
            var fileSequence = checked(firstFileSequence + ordinal);
            // The segment's span runs from its first block's start to its last block's end, so a
            // segment with no blocks fails on the index.
            builder.Add(new EvidenceJournalSegment(
                ordinal,
                evidenceId,
                CreateCurrentRelativePath(confirmed, draft.Levels.PeakDecibelsA, fileSequence),
                segment.Format,
                segment.Blocks[0].StartedAt,
                segment.Blocks[^1].EndedAt,
                state: EvidenceJournalSegmentState.Planned));
        }

        // Each plan gets a fresh random operation id; the constructor then re-checks the ordinals,
        // evidence ids and paths.
        return new(Guid.NewGuid(), sessionId, draft.Id, builder.ToImmutable());
    }

    /// <summary>
    /// 產生相對於 evidence root 的正式檔名：
    /// <c>yyyy年MM月dd日/HH点mm分ss秒---{PEAK:F1}dBA.wav</c>；序號大於 1 時加上
    /// <c>--{sequence}.wav</c>。日期與時間以 confirmation 的 UTC 時間加上其 captured offset 計算。
    /// </summary>
    public static string CreateCurrentRelativePath(
        EventTimePoint confirmedAt,
        double peakDecibelsA,
        int fileSequence)
    {
        ArgumentNullException.ThrowIfNull(confirmedAt);
        ArgumentOutOfRangeException.ThrowIfLessThan(fileSequence, 1);
        if (!double.IsFinite(peakDecibelsA))
            throw new ArgumentOutOfRangeException(nameof(peakDecibelsA), "An evidence filename peak must be finite.");

        // A missing captured offset falls back to UTC. The offset can change the date: 23:30 UTC
        // with a +02:00 offset is 01:30 local, which is filed under the next day's directory.
        var localConfirmedAt = confirmedAt.OccurredAtUtc.ToOffset(confirmedAt.LocalUtcOffset ?? TimeSpan.Zero);
        var dateDirectory = localConfirmedAt.ToString(
            CapturedLocalDateDirectoryFormat,
            System.Globalization.CultureInfo.InvariantCulture);
        var confirmationTime = localConfirmedAt.ToString(
            CapturedLocalConfirmationTimeFormat,
            System.Globalization.CultureInfo.InvariantCulture);
        // The peak is rounded to one decimal, so 72.34 becomes 72.3; the parser accepts only this
        // exact spelling.
        var peak = peakDecibelsA.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        // Sequence 1 has no suffix, so the first file keeps the plain name and later files add
        // --2, --3 and so on.
        var suffix = fileSequence == 1 ? string.Empty : $"--{fileSequence}";
        return $"{dateDirectory}/{confirmationTime}---{peak}dBA{suffix}.wav";
    }

    internal static string CreateFileNameHint(EventTimePoint eventStartedAt, int ordinal)
    {
        ArgumentNullException.ThrowIfNull(eventStartedAt);
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);
        var localStartedAt = eventStartedAt.OccurredAtUtc.ToOffset(eventStartedAt.LocalUtcOffset ?? TimeSpan.Zero);
        // Adding 1L numbers segments from 1 in the name, so ordinal 0 gives segment-0001; doing
        // the sum in long keeps int.MaxValue from overflowing.
        return $"{localStartedAt.ToString(CapturedLocalFileNameTimestampFormat, System.Globalization.CultureInfo.InvariantCulture)}_segment-{ordinal + 1L:D4}";
    }

    internal static bool IsExpectedRelativePath(
        string relativePath,
        MonitoringSessionId sessionId,
        NoiseEventId eventId,
        int ordinal,
        EvidenceId evidenceId)
    {
        // The three accepted forms are tried in order: the exact legacy path for this segment, any
        // current-layout path, and then the session/event prefix with a timestamped file name.
        var expected = CreateRelativePath(sessionId, eventId, ordinal, evidenceId);
        if (string.Equals(relativePath, expected, StringComparison.Ordinal))
            return true;
        if (IsCurrentLayoutRelativePath(relativePath))
            return true;

        var prefix = $"{sessionId.Value:N}/{eventId.Value:N}/";
        if (!relativePath.StartsWith(prefix, StringComparison.Ordinal))
            return false;
        var filename = relativePath[prefix.Length..];
        // The segment number here is ordinal + 1, matching CreateFileNameHint, so ordinal 0 must
        // end in _segment-0001.wav.
        var suffix = $"_segment-{ordinal + 1L:D4}.wav";
        if (!filename.EndsWith(suffix, StringComparison.Ordinal))
            return false;
        var timestamp = filename[..^suffix.Length];
        // The text before the suffix must be a full timestamp in the file-name format; it is
        // parsed only to check it, and the value is discarded.
        return timestamp.Length == CapturedLocalFileNameTimestampFormat.Length
            && DateTime.TryParseExact(
                timestamp,
                CapturedLocalFileNameTimestampFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out _);
    }

    public static bool IsCurrentLayoutRelativePath(string relativePath)
        => TryParseCurrentLayoutRelativePath(relativePath, out _, out _, out _, out _);

    public static bool IsLegacySessionEventRelativePath(string relativePath)
    {
        if (!IsRelativePath(relativePath))
            return false;
        var components = relativePath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // Accepts a bare session/event directory or a file inside it: two N-format Guid
        // components, plus an optional third whose name contains .wav in any case. Both kinds of
        // separator count.
        if (components.Length is < 2 or > 3
            || !Guid.TryParseExact(components[0], "N", out _)
            || !Guid.TryParseExact(components[1], "N", out _))
        {
            return false;
        }
        return components.Length is 2 || (components[2].Length > 0
            && components[2].Contains(".wav", StringComparison.OrdinalIgnoreCase));
    }

    internal static bool TryGetCurrentLayoutSequence(
        string relativePath,
        EventTimePoint confirmedAt,
        double peakDecibelsA,
        out int fileSequence)
    {
        fileSequence = 0;
        if (!TryParseCurrentLayoutRelativePath(
            relativePath,
            out var dateDirectory,
            out var confirmationTime,
            out var peak,
            out var sequence))
        {
            return false;
        }

        // The parsed date, time and peak texts are compared with ones rendered from confirmedAt
        // and peakDecibelsA exactly as CreateCurrentRelativePath renders them. So the sequence is
        // returned only for a path made for this confirmation and peak; otherwise fileSequence
        // stays 0.
        var localConfirmedAt = confirmedAt.OccurredAtUtc.ToOffset(confirmedAt.LocalUtcOffset ?? TimeSpan.Zero);
        if (!string.Equals(
            dateDirectory,
            localConfirmedAt.ToString(
                CapturedLocalDateDirectoryFormat,
                System.Globalization.CultureInfo.InvariantCulture),
            StringComparison.Ordinal)
            || !string.Equals(
                confirmationTime,
                localConfirmedAt.ToString(
                    CapturedLocalConfirmationTimeFormat,
                    System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.Ordinal)
            || !string.Equals(
                peak,
                peakDecibelsA.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.Ordinal))
        {
            return false;
        }

        fileSequence = sequence;
        return true;
    }

    private static bool TryParseCurrentLayoutRelativePath(
        string relativePath,
        out string? dateDirectory,
        out string? confirmationTime,
        out string? peak,
        out int fileSequence)
    {
        dateDirectory = null;
        confirmationTime = null;
        peak = null;
        fileSequence = 0;
        if (!IsRelativePath(relativePath))
            return false;
        // Backslashes become forward slashes and one trailing .partial is removed, so
        // Windows-style and partial paths parse like final ones.
        var normalized = relativePath.Replace('\\', '/');
        if (normalized.EndsWith(".partial", StringComparison.Ordinal))
            normalized = normalized[..^".partial".Length];
        var components = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (components.Length != 2
            || !DateTime.TryParseExact(
                components[0],
                CapturedLocalDateDirectoryFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out _))
        {
            return false;
        }

        var filename = components[1];
        if (!filename.EndsWith(".wav", StringComparison.Ordinal))
            return false;
        var timeAndPeak = filename[..^".wav".Length];
        var sequence = 1;
        // The last dBA-- marks a sequence suffix. NumberStyles.None allows digits only, and values
        // below 2 are rejected because sequence 1 is written without a suffix, which leaves one
        // spelling per sequence.
        var sequenceSeparator = timeAndPeak.LastIndexOf("dBA--", StringComparison.Ordinal);
        if (sequenceSeparator >= 0)
        {
            if (!int.TryParse(
                timeAndPeak[(sequenceSeparator + "dBA--".Length)..],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out sequence) || sequence < 2)
            {
                return false;
            }
            timeAndPeak = timeAndPeak[..(sequenceSeparator + "dBA".Length)];
        }
        if (!timeAndPeak.EndsWith("dBA", StringComparison.Ordinal))
            return false;
        timeAndPeak = timeAndPeak[..^"dBA".Length];
        // The first --- splits the time from the peak and must not be at position 0, so the time
        // part is never empty. For {time}---72.3dBA--2.wav, the parts are {time}, 72.3 and
        // sequence 2.
        var pointSeparator = timeAndPeak.IndexOf("---", StringComparison.Ordinal);
        if (pointSeparator <= 0)
            return false;
        var time = timeAndPeak[..pointSeparator];
        var peakText = timeAndPeak[(pointSeparator + "---".Length)..];
        // The peak must reformat with 0.0 to exactly the same text, so 72.30, 72 and 7.23e1 are
        // rejected even though each parses to a finite number.
        if (!DateTime.TryParseExact(
            time,
            CapturedLocalConfirmationTimeFormat,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out _)
            || !double.TryParse(
                peakText,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsedPeak)
            || !double.IsFinite(parsedPeak)
            || !string.Equals(
                parsedPeak.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                peakText,
                StringComparison.Ordinal))
        {
            return false;
        }
        dateDirectory = components[0];
        confirmationTime = time;
        peak = peakText;
        fileSequence = sequence;
        return true;
    }

    /// <summary>
    /// A path counts as relative when it is not blank, not rooted, and has no . or .. component
    /// under either separator.
    /// </summary>
    internal static bool IsRelativePath(string value)
        => !string.IsNullOrWhiteSpace(value)
            && !Path.IsPathRooted(value)
            && !value.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Any(segment => segment is "." or "..");
}
