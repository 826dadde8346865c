using System.Text.Json;
using ValdeNo.Application.Statistics;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Durable staging area for high-noise occurrences beside the database file: one JSON file per
/// occurrence id, written through a temporary file and a rename, and kept until the occurrence is
/// completed, so a crash before the database write replays it.
/// </summary>
internal sealed class MonitoredHighNoiseOccurrenceFileSpool
{
    private const string FileExtension = ".json";
    /// <summary>
    /// The default options serialize property names as declared. Staged files are written and read
    /// with these same options, so renaming a record member makes older staged files unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new();

    /// <summary>
    /// This lock serializes calls on this instance only. Separate instances on the same database
    /// path are not coordinated by it.
    /// </summary>
    private readonly object _sync = new();
    private readonly string _directory;

    public MonitoredHighNoiseOccurrenceFileSpool(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // A database at /data/app.db stages into /data/app.db.high-noise-spool.
        _directory = Path.GetFullPath(databasePath) + ".high-noise-spool";
    }

    /// <summary>
    /// Staging the same record again is a no-op; a different record under a staged id is refused.
    /// </summary>
    public void StageOccurrence(MonitoredHighNoiseOccurrenceRecord occurrence)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        // The record is validated before anything is written, so an invalid occurrence is never
        // staged.
        occurrence.Validate();
        string json = JsonSerializer.Serialize(occurrence, SerializerOptions);
        lock (_sync)
        {
            Directory.CreateDirectory(_directory);
            string path = GetPath(occurrence.OccurrenceId);
            if (File.Exists(path))
            {
                // The comparison uses record value equality on a freshly read copy. A corrupt
                // existing file throws InvalidDataException here instead of being overwritten.
                if (ReadFile(path, occurrence.OccurrenceId) != occurrence)
                {
                    throw new InvalidOperationException(
                        "A different monitored high-noise occurrence is already staged under this identifier.");
                }

                return;
            }

            // Even if a leftover temporary file is listed, its name without extension is
            // "<id>.json". That fails the N-format parse, so it is never reported as pending.
            string temporaryPath = path + ".tmp";
            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(json);
                writer.Flush();
                // The bytes reach the disk before the rename makes the file visible under its
                // final name. A reader therefore never sees a partly written .json file.
                stream.Flush(flushToDisk: true);
            }

            // FileMode.Create above truncates a stale temporary file left by an earlier crash.
            File.Move(temporaryPath, path, overwrite: true);
        }
    }

    public IReadOnlyList<Guid> GetPendingOccurrenceIds()
    {
        lock (_sync)
        {
            if (!Directory.Exists(_directory))
            {
                return [];
            }

            var ids = new List<Guid>();
            foreach (string path in Directory.EnumerateFiles(_directory, "*" + FileExtension))
            {
                // Files whose names are not 32-digit N-format GUIDs are skipped.
                if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out Guid id))
                {
                    ids.Add(id);
                }
            }

            // Sorting by Guid gives a stable replay order. It is not the order in which
            // occurrences were staged.
            ids.Sort();
            return ids;
        }
    }

    public MonitoredHighNoiseOccurrenceRecord ReadPendingOccurrence(Guid occurrenceId)
    {
        lock (_sync)
        {
            string path = GetPath(occurrenceId);
            if (!File.Exists(path))
            {
                throw new KeyNotFoundException("No monitored high-noise occurrence is staged under this identifier.");
            }

            return ReadFile(path, occurrenceId);
        }
    }

    /// <summary>
    /// Completing an id that is not staged is a no-op.
    /// </summary>
    public void CompleteOccurrence(Guid occurrenceId)
    {
        lock (_sync)
        {
            File.Delete(GetPath(occurrenceId));
        }
    }

    private string GetPath(Guid occurrenceId) =>
        Path.Combine(_directory, occurrenceId.ToString("N") + FileExtension);

    private static MonitoredHighNoiseOccurrenceRecord ReadFile(string path, Guid occurrenceId)
    {
        MonitoredHighNoiseOccurrenceRecord? occurrence;
        try
        {
            occurrence = JsonSerializer.Deserialize<MonitoredHighNoiseOccurrenceRecord>(
                File.ReadAllText(path),
                SerializerOptions);
            // Validate runs inside the try, so its ArgumentException is reported as an unreadable
            // file.
            occurrence?.Validate();
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new InvalidDataException("A staged monitored high-noise occurrence is unreadable.", exception);
        }

        // The id check rejects a file that was renamed or copied under another occurrence id.
        if (occurrence is null || occurrence.OccurrenceId != occurrenceId)
        {
            throw new InvalidDataException("A staged monitored high-noise occurrence does not match its file name.");
        }

        return occurrence;
    }
}
