namespace ValdeNo.Application.SoundResponse;

/// <summary>
/// Unknown is kept distinct from Clean, so a missing boundary is never treated as clean input.
/// </summary>
public enum SoundResponseContaminationAdmission
{
    Clean,
    IntersectsSystemOutput,
    Unknown
}

/// <summary>
/// Ignored means no response. The other values split an immediate start from one that waits for a
/// semantic match.
/// </summary>
public enum SoundResponseStageDisposition
{
    Ignored,
    StartImmediately,
    StartAwaitingSemantic,
    FastCandidateRecorded,
    SemanticConfirmed,
    SemanticConfirmationLate,
    SemanticUnconfirmed,

    // Names the rule engine uses for the dispositions that dispatch output at once.
    DispatchFast = StartImmediately,
    DispatchBoundedCombined = StartAwaitingSemantic
}
