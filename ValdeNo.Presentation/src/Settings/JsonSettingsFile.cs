using System.Security;
using System.Text;
using System.Text.Json;
using ValdeNo.Application.Storage;

namespace ValdeNo.Presentation.Settings;

/// <summary>
/// Reading and replacing the small JSON settings files in the data folder. A write goes to a
/// temporary file beside the target, is flushed to disk and then moved over the target, so a reader
/// sees the old file or the new one, never a part.
/// </summary>
internal static class JsonSettingsFile
{
    internal static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Returns null when the file or its folder does not exist.</summary>
    public static string? TryReadText(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    public static void Write<T>(string path, T document)
    {
        var directory = Path.GetDirectoryName(path)
            ?? throw new ArgumentException("The settings path requires a parent directory.", nameof(path));
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(
            directory,
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(document, Options)));
                stream.Flush(true);
            }

            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception exception) when (IsFileSystemFailure(exception))
            {
                // Cleanup must not replace the failure that left the temporary behind.
            }
        }
    }

    public static bool IsFileSystemFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or SecurityException;
}

/// <summary>The audit stamp a settings file keeps until its audit entry is committed.</summary>
internal sealed record PendingAuditDocument(Guid OperationId, DateTimeOffset OccurredAtUtc)
{
    public static PendingAuditDocument Create() => new(Guid.NewGuid(), DateTimeOffset.UtcNow);

    public static PendingAuditDocument? From(ConfigurationChangeAuditStamp? stamp) =>
        stamp is null ? null : new PendingAuditDocument(stamp.OperationId, stamp.OccurredAtUtc);

    /// <summary>Throws ArgumentException for an empty id or a non-UTC time.</summary>
    public ConfigurationChangeAuditStamp ToStamp() => new(OperationId, OccurredAtUtc);
}
