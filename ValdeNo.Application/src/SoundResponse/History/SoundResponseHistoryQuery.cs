namespace ValdeNo.Application.SoundResponse.History;

/// <summary>
/// Bounded non-destructive page request with one row of look-ahead.
/// </summary>
public sealed record SoundResponseHistoryQuery
{
    /// <summary>
    /// Default page size.
    /// </summary>
    public const int DefaultPageSize = 50;

    /// <summary>
    /// Maximum page size.
    /// </summary>
    public const int MaximumPageSize = 100;

    /// <summary>
    /// Maximum zero-based page index. Together with <see cref="MaximumPageSize"/>, this keeps
    /// the repository's look-ahead read within a small fixed allocation independent of history size.
    /// </summary>
    public const int MaximumPageNumber = 18;

    /// <summary>
    /// Maximum total rows requested from the repository.
    /// </summary>
    public const int MaximumRepositoryRead = 1000;

    /// <summary>
    /// Creates a query and enforces a bounded page size.
    /// </summary>
    public SoundResponseHistoryQuery(
        DateTimeOffset sinceUtc,
        int pageNumber = 0,
        int pageSize = DefaultPageSize)
    {
        // Only a zero offset is accepted. An equal instant expressed with another offset is still
        // rejected.
        if (sinceUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "History queries require a UTC lower bound.",
                nameof(sinceUtc));
        }

        // These bounds do not, on their own, keep the read under the limit. Page 18 at size 100
        // passes here and fails the combined check below.
        if (pageNumber is < 0 or > MaximumPageNumber)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pageNumber));
        }

        if (pageSize is < 1 or > MaximumPageSize)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize));
        }

        // The extra row is the look-ahead used to decide HasNextPage. For example, page 18 at size
        // 50 reads 19 * 50 + 1 = 951 rows and is allowed, while page 9 at size 100 needs 1001 and
        // is rejected. The earlier bounds keep this product small, so checked only guards the
        // arithmetic.
        if (checked((pageNumber + 1) * pageSize + 1) > MaximumRepositoryRead)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pageNumber),
                "The requested page exceeds the repository's bounded read limit.");
        }

        SinceUtc = sinceUtc;
        PageNumber = pageNumber;
        PageSize = pageSize;
    }

    /// <summary>
    /// UTC lower bound.
    /// </summary>
    public DateTimeOffset SinceUtc { get; }

    /// <summary>
    /// Zero-based page index.
    /// </summary>
    public int PageNumber { get; }

    /// <summary>
    /// Requested page row count.
    /// </summary>
    public int PageSize { get; }

    /// <summary>
    /// Maximum fixed repository allocation requested for this page.
    /// </summary>
    public int MaximumRead => checked((PageNumber + 1) * PageSize + 1);
}
