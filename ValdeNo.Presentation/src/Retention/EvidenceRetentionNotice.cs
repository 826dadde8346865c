/*
 * Builds the consent prompt shown before high-noise event recording starts and stores the user's
 * acceptance as a small JSON marker holding the notice version and a UTC acceptance time.
 * HasAcceptedCurrentVersion reads that marker and reports not-accepted if the file or its
 * directory is missing, the JSON is malformed, the version differs, the timestamp is default or
 * the offset is not zero. So changing CurrentVersion invalidates every earlier marker.
 * RecordAcceptance creates the directory, writes a uniquely named hidden temporary file beside the
 * marker and moves it over the marker path, then removes the temporary file if it is still there.
 */
using System.Text.Json;

namespace ValdeNo.Presentation.Retention;

public static class EvidenceRetentionNotice
{
    /// <summary>
    /// Compared ordinally with the version stored in each marker, so any change to this string
    /// requires the user to accept again.
    /// </summary>
    public const string CurrentVersion = "p2-event-retention-v1";
    public const int DefaultRetentionDays = 30;
    /// <summary>
    /// 5 × 1024 × 1024 × 1024 = 5,368,709,120 bytes.
    /// </summary>
    public const long DefaultRetentionBytes = 5L * 1024 * 1024 * 1024;

    public static string CreatePrompt(string evidenceDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(evidenceDirectory);

        // The directory is inserted verbatim, and the day count is formatted with the invariant
        // culture so its digits do not vary with the user's locale.
        return
            "开始高噪记录前请确认：\n\n" +
            "仅当声音达到本机用户设定值并形成阈值事件时，程序才会保存该事件的音频；" +
            "不会连续保存全部麦克风输入。\n" +
            "保存位置：" + evidenceDirectory + "\n" +
            "默认保留：" + DefaultRetentionDays.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 天或 5 GiB（以先达到者为准）。\n" +
            "你可随时暂停或停止高噪记录。\n" +
            "数据仅保留在本机。本产品不是专业声级计，不作违法、责任或法律结论。\n\n" +
            "是否同意按上述说明开始本机高噪记录？";
    }
}

public sealed class EvidenceRetentionConsentStore
{
    private readonly string _markerDirectory;

    public EvidenceRetentionConsentStore(string markerPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(markerPath);

        // A relative path is resolved once, against the current directory at construction time, so
        // later changes to the working directory do not move the marker.
        MarkerPath = Path.GetFullPath(markerPath);

        // Do not create the marker directory while merely constructing the store.
        // A temporary file is created beside the marker only when a valid consent is recorded.
        _markerDirectory = Path.GetDirectoryName(MarkerPath)
            ?? throw new ArgumentException("The consent marker path requires a parent directory.", nameof(markerPath));
    }

    public string MarkerPath { get; }

    public bool HasAcceptedCurrentVersion()
    {
        string markerText;
        try
        {
            // Only a missing file or missing directory counts as not accepted. Other I/O failures
            // propagate to the caller.
            markerText = File.ReadAllText(MarkerPath);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }

        try
        {
            EvidenceRetentionConsentMarker? marker =
                JsonSerializer.Deserialize<EvidenceRetentionConsentMarker>(markerText);

            // A literal JSON null deserializes to a null marker, and a missing timestamp stays at
            // default. Both read as not accepted, as does any non-UTC offset.
            return marker is not null &&
                string.Equals(
                    marker.NoticeVersion,
                    EvidenceRetentionNotice.CurrentVersion,
                    StringComparison.Ordinal) &&
                marker.AcceptedAtUtc != default &&
                marker.AcceptedAtUtc.Offset == TimeSpan.Zero;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public void RecordAcceptance(DateTimeOffset acceptedAtUtc)
    {
        if (acceptedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The consent timestamp must be UTC.", nameof(acceptedAtUtc));
        }

        Directory.CreateDirectory(_markerDirectory);

        // Example: for marker "consent.json" the temporary file is ".consent.json.<32 hex
        // digits>.tmp", because GUID format "N" has no hyphens. It sits in the marker's own
        // directory, so the move stays on the same volume.
        string temporaryPath = Path.Combine(
            _markerDirectory,
            "." + Path.GetFileName(MarkerPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        var marker = new EvidenceRetentionConsentMarker(
            EvidenceRetentionNotice.CurrentVersion,
            acceptedAtUtc);

        string markerText = JsonSerializer.Serialize(marker);

        try
        {
            File.WriteAllText(temporaryPath, markerText);
            // overwrite: true replaces an existing marker, so accepting again refreshes the stored
            // timestamp.
            File.Move(temporaryPath, MarkerPath, overwrite: true);
        }
        finally
        {
            // Normal publication consumes the temporary file. If an exception occurs first, remove
            // only this object's exact, predictable same-directory temporary and never another path.
            DeleteIncompleteTemporaryMarker(temporaryPath);
        }
    }

    /// <summary>
    /// Delete failures are swallowed because this runs in a finally block, where a new exception
    /// would replace the one that interrupted the write.
    /// </summary>
    private void DeleteIncompleteTemporaryMarker(string temporaryPath)
    {
        if (!IsMarkerTemporaryPath(temporaryPath) || !File.Exists(temporaryPath))
        {
            return;
        }

        try
        {
            File.Delete(temporaryPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private bool IsMarkerTemporaryPath(string temporaryPath)
    {
        string? parent = Path.GetDirectoryName(Path.GetFullPath(temporaryPath));
        // The prefix and directory checks ignore case on Windows and match case exactly elsewhere.
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(parent, _markerDirectory, comparison) &&
            Path.GetFileName(temporaryPath).StartsWith(
                "." + Path.GetFileName(MarkerPath) + ".",
                comparison);
    }
}

/// <summary>
/// Property names become the JSON keys. Renaming one would make existing markers deserialize with a
/// missing value, which then reads as not accepted.
/// </summary>
internal sealed record EvidenceRetentionConsentMarker(string NoticeVersion, DateTimeOffset AcceptedAtUtc);
