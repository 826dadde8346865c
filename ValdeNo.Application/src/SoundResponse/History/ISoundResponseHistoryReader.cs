/*
 * Returns one page of sound-response history for a query, asynchronously.
 */
namespace ValdeNo.Application.SoundResponse.History;

public interface ISoundResponseHistoryReader
{
    ValueTask<SoundResponseHistoryPage> GetPageAsync(
        SoundResponseHistoryQuery query,
        CancellationToken cancellationToken = default);
}
