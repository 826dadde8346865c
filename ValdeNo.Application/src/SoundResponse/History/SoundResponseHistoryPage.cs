namespace ValdeNo.Application.SoundResponse.History;

/// <summary>
/// One independently readable, newest-first page projection.
/// </summary>
/// <param name="Query">Query that produced the page.</param>
/// <param name="Entries">Presentation-safe immutable rows.</param>
/// <param name="HasNextPage">Whether a strictly older row was observed.</param>
public sealed record SoundResponseHistoryPage(
    SoundResponseHistoryQuery Query,
    IReadOnlyList<SoundResponseHistoryEntry> Entries,
    bool HasNextPage);
