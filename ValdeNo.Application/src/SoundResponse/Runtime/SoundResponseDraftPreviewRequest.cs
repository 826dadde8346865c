using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>
/// A synthetic evaluation request for an unpublished draft. It is intentionally marked non-persistent
/// at the SoundResponseRuntime boundary; preview results are ephemeral evaluation status and do not
/// create a durable rule, operation, bookmark or monitoring event.
/// </summary>
public sealed record SoundResponseDraftPreviewRequest(SoundResponseRuleDraft Draft, Guid RequestId)
{
    /// <summary>
    /// Validates that preview has a fresh identity and a complete draft definition.
    /// </summary>
    public void Validate()
    {
        // Checked first so the Name and TriggerPolicyVersion reads below cannot throw
        // NullReferenceException on a missing draft.
        ArgumentNullException.ThrowIfNull(Draft);
        // An empty RequestId gives no identity to correlate this preview with, so it is rejected
        // along with blank names and policy versions.
        if (RequestId == Guid.Empty ||
            string.IsNullOrWhiteSpace(Draft.Name) ||
            string.IsNullOrWhiteSpace(Draft.TriggerPolicyVersion))
        {
            // One message covers all three failures, so it does not tell the caller which field
            // was missing.
            throw new ArgumentException("A draft preview requires a complete rule name and policy version.");
        }

        // Trigger and action run their own validation only after the name and version checks pass;
        // an exception from either reaches the caller unchanged.
        Draft.Trigger.Validate();
        Draft.Action.Validate();
    }
}
