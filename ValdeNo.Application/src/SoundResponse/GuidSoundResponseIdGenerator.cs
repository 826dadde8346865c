/*
 * Hands out a fresh random GUID for each operation and root-decision identity.
 */
namespace ValdeNo.Application.SoundResponse;

public sealed class GuidSoundResponseIdGenerator : ISoundResponseIdGenerator
{
    public Guid NewOperationId() => Guid.NewGuid();

    public Guid NewRootDecisionId() => Guid.NewGuid();
}
