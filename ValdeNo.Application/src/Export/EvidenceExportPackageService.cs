/*
 * Builds a ZIP evidence package from a caller-supplied snapshot, reading audio through
 * IEvidenceStore. ExportAsync first checks that every event not removed by retention has fully
 * retained audio, then checks the destination folder and file name, and writes everything into a
 * dot-prefixed .partial file in the same folder. JSON entries go through AddJson and audio entries
 * through AddEvidenceAsync; each returns a path, length and lowercase SHA-256, which feed both the
 * manifest and the result. The manifest is written last and does not list itself. The finished
 * temporary file is hashed as a whole and moved to the destination without overwriting, and the
 * finally block removes it if anything failed before the move.
 */
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

namespace ValdeNo.Application.Export;

/// <summary>
/// Writes one export snapshot as a local ZIP evidence package: the sessions, events, system gaps,
/// analysis and review revisions as JSON, every event's retained audio, and a manifest of file
/// hashes. The package is written beside the destination and moved into place only when complete,
/// so a failed export never leaves a partial ZIP under the chosen name.
/// </summary>
public sealed class EvidenceExportPackageService
{
    /// <summary>
    /// Shared by every AddJson call. The hashes are taken over the indented bytes, so changing
    /// these options changes every JSON hash in the manifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IEvidenceStore _evidenceStore;

    public EvidenceExportPackageService(IEvidenceStore evidenceStore)
    {
        _evidenceStore = evidenceStore ?? throw new ArgumentNullException(nameof(evidenceStore));
    }

    public async ValueTask<ExportPackageResult> ExportAsync(
        ExportPackageRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // An event whose audio was not completely retained refuses the whole export before any
        // file is written; an event whose audio retention deleted is exported as its record only.
        NoiseEvent[] withAudio = request.Events.Where(item => !request.RetentionDeletedEventIds.Contains(item.Id)).ToArray();
        // Only events outside RetentionDeletedEventIds are checked. Each one needs a Succeeded
        // write status and a non-empty Evidence list, so an event marked Succeeded with no
        // segments also stops the export.
        foreach (NoiseEvent noiseEvent in withAudio)
        {
            if (noiseEvent.EvidenceWrite.Status != EvidenceWriteStatus.Succeeded || noiseEvent.Evidence.IsDefaultOrEmpty)
            {
                throw new EvidenceExportUnavailableException(
                    noiseEvent.Id,
                    noiseEvent.EvidenceWrite.Status,
                    noiseEvent.Integrity,
                    "The event's audio evidence was not completely retained.");
            }
        }

        string destination = request.DestinationPath;
        // A root path yields null and fails here. A bare file name yields an empty string, which
        // Directory.Exists reports as missing, so the export stops at the next check.
        string directory = Path.GetDirectoryName(destination) ??
            throw new ArgumentException("The export destination has no parent directory.", nameof(request));
        // Like the diagnostics package, an unknown folder is not created and an existing file is
        // not replaced.
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException("证据包 ZIP 的保存目录不存在；应用不会自动创建目录。");
        }

        // This only catches an existing file early; the final File.Move with overwrite false still
        // refuses a file that appears in the meantime.
        if (File.Exists(destination))
        {
            throw new IOException("证据包 ZIP 的目标文件已存在；不会覆盖已有文件。");
        }

        // For a destination named case.zip the temporary file is .case.zip.<32 hex digits>.partial
        // in the same folder, so the later move stays within one directory. The GUID also keeps
        // concurrent exports to the same name from sharing a temporary file.
        string temporaryPath = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.partial");
        var files = ImmutableArray.CreateBuilder<ExportPackageFile>();
        int audioFileCount = 0;
        long audioByteLength = 0;
        try
        {
            // CreateNew fails rather than reusing an existing file, and FileShare.None keeps other
            // handles out while writing. The archive is disposed, which writes the ZIP central
            // directory, before the file is hashed below.
            await using (var zipStream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                files.Add(AddJson(archive, "sessions.json", request.Sessions));
                // events.json lists every event, including retention-deleted ones, while audio
                // below is added only for events in withAudio.
                files.Add(AddJson(archive, "events.json", request.Events));
                files.Add(AddJson(archive, "system-gaps.json", request.SystemGaps));
                files.Add(AddJson(archive, "analysis-revisions.json", request.ClassificationRevisions));
                files.Add(AddJson(archive, "review-revisions.json", request.ReviewRevisions));
                if (request.MonitoringContamination is { } contamination)
                {
                    files.Add(AddJson(archive, "local-playback-contamination.json", contamination));
                }

                if (request.SoundResponseHistory is { } history)
                {
                    files.Add(AddJson(archive, "sound-response-history.json", history));
                }

                foreach (NoiseEvent noiseEvent in withAudio)
                {
                    foreach (EvidenceReference evidence in noiseEvent.Evidence)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // For a segment whose RelativePath ends in .wav, the path is audio/<event
                        // id hex>/<evidence id hex>.wav. Naming by evidence id keeps two segments
                        // with the same stored file name apart.
                        string archivePath = $"audio/{noiseEvent.Id.Value:N}/{evidence.Id.Value:N}{Path.GetExtension(evidence.RelativePath)}";
                        // The returned file has already passed the length and hash check.
                        // audioFileCount and audioByteLength count only audio entries, not JSON.
                        ExportPackageFile file = await AddEvidenceAsync(archive, archivePath, evidence, cancellationToken)
                            .ConfigureAwait(false);
                        files.Add(file);
                        audioFileCount++;
                        audioByteLength += file.ByteLength;
                    }
                }

                // The manifest lists every other entry with its length and hash, so the package
                // can be checked without this program.
                AddJson(archive, "manifest.json", new
                {
                    format = "valdeno-evidence-export-v1",
                    range = request.SelectionRange is { } range
                        ? new { fromInclusiveUtc = range.FromInclusiveUtc, toExclusiveUtc = range.ToExclusiveUtc }
                        : null,
                    retentionDeletedAudioEvents = request.Events.Except(withAudio).Select(static item => item.Id.Value),
                    files = files.Select(static file => new { path = file.ArchivePath, bytes = file.ByteLength, sha256 = file.Sha256 })
                });
            }

            (string sha256, long byteLength) = await HashFileAsync(temporaryPath, cancellationToken).ConfigureAwait(false);
            // The hash and length describe the whole ZIP, manifest included. If a file has
            // appeared at the destination since the earlier check, the move throws IOException,
            // and the finally block then removes the temporary file.
            File.Move(temporaryPath, destination, overwrite: false);
            // The event count includes retention-deleted events. The selection range in the result
            // is computed from the exported records, while the manifest records
            // request.SelectionRange as given.
            return new ExportPackageResult(
                destination,
                sha256,
                byteLength,
                request.Sessions.Length,
                request.Events.Length,
                request.SystemGaps.Length,
                audioFileCount,
                audioByteLength,
                CreateSelectionRange(request),
                files.ToImmutable(),
                request.ClassificationRevisions.Length)
            {
                ReviewRevisionCount = request.ReviewRevisions.Length
            };
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this only removes
            // what a failure or a cancellation left behind.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private async ValueTask<ExportPackageFile> AddEvidenceAsync(
        ZipArchive archive,
        string archivePath,
        EvidenceReference evidence,
        CancellationToken cancellationToken)
    {
        // Entries are stored without compression, so the entry holds exactly the bytes read from
        // the store.
        ZipArchiveEntry entry = archive.CreateEntry(archivePath, CompressionLevel.NoCompression);
        await using Stream source = await _evidenceStore.OpenReadAsync(evidence, cancellationToken).ConfigureAwait(false);
        await using Stream target = entry.Open();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each 81920-byte chunk is hashed and written in the same pass, so the audio is read from
        // the store only once.
        byte[] buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            total += read;
        }

        // ToHexString produces uppercase hex. The comparison below ignores case, and the value is
        // lowercased on return to match the JSON hashes.
        string sha256 = Convert.ToHexString(hash.GetHashAndReset());
        // The retained audio must still be the bytes that were fingerprinted when it was written.
        if (total != evidence.ByteLength ||
            !string.Equals(sha256, evidence.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A length mismatch, for example 1000 bytes expected and 998 read, and a hash mismatch
            // both end here. The exception carries only the two lengths, so a hash mismatch at the
            // right length shows equal numbers.
            throw new EvidenceExportIntegrityException(archivePath, evidence.ByteLength, total);
        }

        return new ExportPackageFile(archivePath, total, sha256.ToLowerInvariant());
    }

    private static ExportPackageFile AddJson<T>(ZipArchive archive, string archivePath, T value)
    {
        // The JSON is serialized once so that the same array is both written and hashed. The
        // recorded length and hash are those of the uncompressed JSON, not of the compressed
        // entry.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        ZipArchiveEntry entry = archive.CreateEntry(archivePath, CompressionLevel.Optimal);
        using (Stream target = entry.Open())
        {
            target.Write(bytes);
        }

        return new ExportPackageFile(archivePath, bytes.LongLength, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    private static async ValueTask<(string Sha256, long ByteLength)> HashFileAsync(
        string path,
        CancellationToken cancellationToken)
    {
        // This runs after the archive stream has been disposed, so the whole finished ZIP is read.
        // stream.Length is the file size.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return (Convert.ToHexString(hash).ToLowerInvariant(), stream.Length);
    }

    private static ExportSelectionRange CreateSelectionRange(ExportPackageRequest request)
    {
        // Collects session starts, event starts and ends, and gap starts; session and gap ends are
        // not used. Example: a gap at 09:58, a session at 10:00 and an event from 10:05 to 10:06
        // give a range of 09:58 to 10:06.
        DateTimeOffset[] instants =
        [
            .. request.Sessions.Select(static session => session.StartedAtUtc),
            .. request.Events.Select(static noiseEvent => noiseEvent.StartedAtUtc),
            .. request.Events.Select(static noiseEvent => noiseEvent.EndedAtUtc),
            .. request.SystemGaps.Select(static gap => gap.StartedAtUtc)
        ];
        // With no sessions, events or gaps, both bounds are null, because Min and Max throw on an
        // empty array.
        return instants.Length == 0
            ? new ExportSelectionRange(null, null)
            : new ExportSelectionRange(instants.Min(), instants.Max());
    }
}
