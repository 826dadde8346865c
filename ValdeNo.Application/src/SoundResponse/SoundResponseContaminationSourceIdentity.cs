/*
 * Identifies one contamination source by three ids, all of which must be non-empty.
 */
namespace ValdeNo.Application.SoundResponse;

public sealed record SoundResponseContaminationSourceIdentity(Guid IntervalId, Guid OperationId, Guid RootDecisionId)
{
    public void Validate()
    {
        // Any one of the three ids equal to Guid.Empty fails validation.
        if (IntervalId == Guid.Empty || OperationId == Guid.Empty || RootDecisionId == Guid.Empty)
        {
            throw new ArgumentException("A contamination source requires interval, operation, and root identities.");
        }
    }
}
