/*
 * Describes one stored audio evidence clip: its id, path inside the evidence store, audio format,
 * size, SHA-256 hash and start and end on the monotonic clock. The constructor validates every
 * input before assigning, and the hash is normalized to uppercase hex so two references to the
 * same bytes compare equal as records.
 */
namespace ValdeNo.Core.Monitoring;

using ValdeNo.Core.Audio;
using ValdeNo.Core.Primitives;
using ValdeNo.Core.Time;

public sealed record EvidenceReference
{
    /// <summary>
    /// Uppercases before checking, so "ab" repeated 32 times becomes "AB" repeated 32 times; the
    /// length check then rejects anything other than 64 characters before parsing.
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        string normalized = DomainGuard.Required(value, nameof(value)).ToUpperInvariant();
        if (normalized.Length != 64)
        {
            throw new ArgumentException(
                "Evidence SHA-256 must contain 64 hexadecimal characters.",
                nameof(value));
        }

        try
        {
            // The ArgumentException thrown here is not a FormatException, so it passes through the
            // catch unchanged.
            if (Convert.FromHexString(normalized).Length != 32)
            {
                throw new ArgumentException(
                    "Evidence SHA-256 must contain 32 bytes.",
                    nameof(value));
            }
        }
        catch (FormatException exception)
        {
            // Wraps the parse failure so callers see one exception type for every bad hash, with
            // the cause kept as the inner exception.
            throw new ArgumentException(
                "Evidence SHA-256 must be hexadecimal.",
                nameof(value),
                exception);
        }

        return normalized;
    }

    public EvidenceReference(EvidenceId id,
        string relativePath,
        AudioFormat format,
        long byteLength,
        string sha256,
        MonotonicTimestamp startedAt,
        MonotonicTimestamp endedAt)
    {
        // Zero is allowed, so an empty clip is still a valid reference.
        if (byteLength < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(byteLength),
                byteLength,
                "Byte length cannot be negative.");
        }

        // Equal timestamps pass, giving a zero-length span.
        if (endedAt < startedAt)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endedAt),
                endedAt,
                "Evidence cannot end before it starts on the monotonic clock.");
        }

        ArgumentNullException.ThrowIfNull(format, nameof(format));
        string normalizedPath = DomainGuard.Required(relativePath,
            nameof(relativePath));
        // A rooted path such as "/evidence/a.wav" throws; only paths resolved against the evidence
        // store are kept.
        if (Path.IsPathRooted(normalizedPath))
        {
            throw new ArgumentException(
                "Evidence paths must be relative to the evidence store.",
                nameof(relativePath));
        }

        Id = id;
        RelativePath = normalizedPath;
        Format = format;
        ByteLength = byteLength;
        // The hash is validated last, during assignment, so any earlier argument error is reported
        // before a hash error.
        Sha256 = NormalizeSha256(sha256);
        StartedAt = startedAt;
        EndedAt = endedAt;
    }

    public EvidenceId Id { get; }

    public string RelativePath { get; }

    public AudioFormat Format { get; }

    public long ByteLength { get; }

    public string Sha256 { get; }

    public MonotonicTimestamp StartedAt { get; }

    public MonotonicTimestamp EndedAt { get; }
}
