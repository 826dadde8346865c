namespace ValdeNo.Application.Ports.Evidence;

/// <summary>
/// One file found under an evidence archive root that may be joined to a store's records.
/// </summary>
/// <param name="Store">The store the walk was made for, if any.</param>
/// <param name="RelativeLocator">Path under the root, with forward slashes.</param>
/// <param name="PlainTextPreview">UTF-8 preview of the leading bytes; empty when unreadable.</param>
/// <param name="LastWriteTimeUtc">Last write time of the file.</param>
/// <param name="ByteLength">File length in bytes.</param>
/// <param name="IsAfterLogicalCutoff">True when the file was written after the requested cutoff.</param>
public sealed record EvidenceJoinCandidate(
    StoreFacility? Store,
    string RelativeLocator,
    string PlainTextPreview,
    DateTime LastWriteTimeUtc,
    long ByteLength,
    bool IsAfterLogicalCutoff);
