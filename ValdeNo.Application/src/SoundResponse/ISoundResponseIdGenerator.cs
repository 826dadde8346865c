/*
 * Produces fresh Guids, separately for operations and for root decisions.
 */
namespace ValdeNo.Application.SoundResponse;

public interface ISoundResponseIdGenerator
{
    Guid NewOperationId();

    Guid NewRootDecisionId();
}
