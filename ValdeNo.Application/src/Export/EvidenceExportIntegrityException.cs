namespace ValdeNo.Application.Export;

/// <summary>A snapshot's retained evidence did not match its own recorded byte fingerprint. This is a
/// genuine I/O failure — a torn write or external replacement since capture — not bad caller input, hence
/// <see cref="IOException"/> rather than a code defect.</summary>
public sealed class EvidenceExportIntegrityException : IOException
{
    /// <summary>
    /// Both lengths go into the message so a log alone shows how far the evidence differs from its
    /// recorded size.
    /// </summary>
    public EvidenceExportIntegrityException(
        string archivePath,
        long expectedByteLength,
        long actualByteLength)
        : base(
            $"Evidence for '{archivePath}' did not match its recorded integrity fingerprint " +
            $"(expected {expectedByteLength} bytes, read {actualByteLength} bytes).")
    {
        ArchivePath = archivePath;
        ExpectedByteLength = expectedByteLength;
        ActualByteLength = actualByteLength;
    }

    /// <summary>
    /// The path is kept as given so handlers can tell which archive failed without parsing the
    /// message.
    /// </summary>
    public string ArchivePath { get; }

    public long ExpectedByteLength { get; }

    public long ActualByteLength { get; }
}
