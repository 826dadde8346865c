/*
 * Defines immutable records that carry an export package's outcome and the time window it is taken
 * from. ExportSnapshotRange checks its bounds when constructed, so any instance already holds two
 * UTC values with the end later than the start.
 */
using System;
using System.Collections.Immutable;

namespace ValdeNo.Application.Export;

public sealed record ExportPackageResult(
    string DestinationPath,
    string Sha256,
    long ByteLength,
    int SessionCount,
    int EventCount,
    int SystemGapCount,
    int AudioFileCount,
    long AudioByteLength,
    ExportSelectionRange SelectionRange,
    ImmutableArray<ExportPackageFile> Files,
    int ClassificationRevisionCount)
{
    /// <summary>
    /// Declared outside the positional parameters, so it stays 0 unless set in an object
    /// initializer and is not part of deconstruction.
    /// </summary>
    public int ReviewRevisionCount { get; init; }
}

public sealed record ExportSelectionRange(
    DateTimeOffset? EarliestAtUtc,
    DateTimeOffset? LatestAtUtc);

public sealed record ExportPackageFile(
    string ArchivePath,
    long ByteLength,
    string Sha256);

public sealed record ExportSnapshotRange
{
    public ExportSnapshotRange(DateTimeOffset fromInclusiveUtc, DateTimeOffset toExclusiveUtc)
    {
        // Compares the offset, not the instant: a value at +02:00 throws even when it denotes the
        // same moment as a UTC one.
        if (fromInclusiveUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "The export range start must use UTC.",
                nameof(fromInclusiveUtc));
        }

        if (toExclusiveUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "The export range end must use UTC.",
                nameof(toExclusiveUtc));
        }

        // The range is half-open, so equal bounds would be empty and are rejected too.
        if (toExclusiveUtc <= fromInclusiveUtc)
        {
            throw new ArgumentOutOfRangeException(
                nameof(toExclusiveUtc),
                "The export range end must be later than its start.");
        }

        FromInclusiveUtc = fromInclusiveUtc;
        ToExclusiveUtc = toExclusiveUtc;
    }

    public DateTimeOffset FromInclusiveUtc { get; }

    public DateTimeOffset ToExclusiveUtc { get; }
}
