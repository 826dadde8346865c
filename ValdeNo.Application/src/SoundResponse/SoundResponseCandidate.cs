/*
 * Defines the candidate records that a sound response can be triggered from, each paired with a
 * window describing when and under which capture setup the sound was heard. Two kinds are shown: a
 * manual test aimed at one fixed rule revision, optionally previewing a draft, and a fast DSP
 * detection carrying its measured level and rule parameters. Constructors accept incomplete
 * values, so callers must call Validate before use. Validate runs down a chain: a subclass checks
 * the base first, the base checks the window, and the window checks its optional home activity
 * fact.
 */
using System.Collections.Immutable;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.SoundResponse;

public sealed record SoundResponseCandidateWindow(
    MonotonicEpochId Epoch, MonotonicTimestamp StartsAt, MonotonicTimestamp EndsAt,
    long CaptureAttempt, long ContinuityEpoch, string InputEndpointIdentity, string InputFormatConfigurationHash,
    string MonitoringMode, SoundResponseContaminationAdmission ContaminationAdmission = SoundResponseContaminationAdmission.Unknown,
    SoundResponseHomeActivityFact? HomeActivityFact = null)
{
    public void Validate()
    {
        // A zero-length window where EndsAt equals StartsAt passes, as do attempt and epoch values
        // of 0; Enum.IsDefined rejects integers cast to the enum that match no declared member.
        if (Epoch.IsUnknown || EndsAt < StartsAt || CaptureAttempt < 0 || ContinuityEpoch < 0 || string.IsNullOrWhiteSpace(InputEndpointIdentity) || string.IsNullOrWhiteSpace(InputFormatConfigurationHash)
            || string.IsNullOrWhiteSpace(MonitoringMode) || !Enum.IsDefined(ContaminationAdmission))
            throw new ArgumentException("Candidate window identity is invalid.");
        // The home activity fact is optional and is checked only when present.
        HomeActivityFact?.Validate();
    }
}

public abstract record SoundResponseCandidate(
    string CandidateId, long SequenceNumber,
    SoundResponseTriggerPath TriggerPath, SoundResponseCandidateWindow Window)
{
    public virtual void Validate()
    {
        // Zero is a valid sequence number; only negative values fail.
        if (string.IsNullOrWhiteSpace(CandidateId) || SequenceNumber < 0)
            throw new ArgumentException("Candidate ID and non-negative sequence number are required.");
        Window.Validate();
    }
}

public sealed record ManualTestSoundResponseCandidate : SoundResponseCandidate
{
    /// <summary>
    /// The trigger path is fixed to ManualTest here, so callers cannot choose it.
    /// </summary>
    public ManualTestSoundResponseCandidate(string candidateId, long sequenceNumber, Guid targetRuleId, int targetRuleRevision,
        SoundResponseCandidateWindow window, bool isDraftPreview = false, SoundResponseRuleDraft? draftSnapshot = null) : base(
        candidateId, sequenceNumber, SoundResponseTriggerPath.ManualTest, window)
    {
        TargetRuleId = targetRuleId;
        TargetRuleRevision = targetRuleRevision;
        IsDraftPreview = isDraftPreview;
        DraftSnapshot = draftSnapshot;
    }

    public Guid TargetRuleId { get; }
    public int TargetRuleRevision { get; }
    public bool IsDraftPreview { get; }
    public SoundResponseRuleDraft? DraftSnapshot { get; }

    public override void Validate()
    {
        base.Validate();
        if (TargetRuleId == Guid.Empty || TargetRuleRevision < 1)
            throw new ArgumentException("A manual response test requires one exact frozen rule identity.");
        // The flag and the snapshot must agree: a preview without a draft fails, and so does a
        // draft on a non-preview test.
        if (IsDraftPreview != (DraftSnapshot is not null))
            throw new ArgumentException("A draft preview must carry exactly one draft snapshot.");
        if (DraftSnapshot is not null)
        {
            if (string.IsNullOrWhiteSpace(DraftSnapshot.Name) || string.IsNullOrWhiteSpace(DraftSnapshot.TriggerPolicyVersion))
                throw new ArgumentException("A draft preview snapshot is incomplete.");
            // The draft's trigger and action carry their own Validate checks, which run after its
            // name and policy version are checked.
            DraftSnapshot.Trigger.Validate();
            DraftSnapshot.Action.Validate();
        }
    }
}

public sealed record FastDspSoundResponseCandidate : SoundResponseCandidate
{
    public FastDspSoundResponseCandidate(
        string candidateId, long sequenceNumber, string? detectorVersion, string? eventKind, double peakDba, int repeatCount,
        IReadOnlyDictionary<string, string> ruleParameterSnapshot, SoundResponseCandidateWindow window, SoundResponseFastEventKind eventKindCode = default,
        string? detectorKind = null) : base(
        candidateId, sequenceNumber, SoundResponseTriggerPath.FastDsp, window)
    {
        ArgumentNullException.ThrowIfNull(ruleParameterSnapshot);
        DetectorVersion = detectorVersion;
        EventKind = eventKind;
        PeakDba = peakDba;
        RepeatCount = repeatCount;
        EventKindCode = eventKindCode;
        // When no detector kind is given, the version is reused, so detectorKind null with
        // detectorVersion "v2" gives DetectorKind "v2".
        DetectorKind = detectorKind ?? detectorVersion;
        // The entries are copied into an immutable ordinal-keyed dictionary, so keys are
        // case-sensitive and later edits to the caller's dictionary do not reach the candidate.
        RuleParameterSnapshot = ruleParameterSnapshot.ToImmutableDictionary(StringComparer.Ordinal);
    }

    public string? DetectorVersion { get; init; }
    public string? EventKind { get; init; }
    public double PeakDba { get; init; }
    public int RepeatCount { get; init; }
    public SoundResponseFastEventKind EventKindCode { get; init; }
    public string? DetectorKind { get; init; }
    /// <summary>
    /// The constructor never sets this, so it must be supplied with an object initializer; Validate
    /// requires it only for user-defined event kinds.
    /// </summary>
    public double? CenterEstimateDba { get; init; }
    public ImmutableDictionary<string, string> RuleParameterSnapshot { get; private init; }

    public override void Validate()
    {
        base.Validate();
        // PeakDba must be a real number, so NaN and infinities fail, and at least one repeat is
        // required.
        if (string.IsNullOrWhiteSpace(DetectorVersion) || string.IsNullOrWhiteSpace(EventKind) || !double.IsFinite(PeakDba) || RepeatCount < 1
            || RuleParameterSnapshot is null || !Enum.IsDefined(EventKindCode) || string.IsNullOrWhiteSpace(DetectorKind))
            throw new ArgumentException("Fast DSP candidate is incomplete.");
        if (EventKindCode == SoundResponseFastEventKind.UserDefined
            && (CenterEstimateDba is not { } centerEstimate || !double.IsFinite(centerEstimate)))
            throw new ArgumentException("A user-defined fast candidate must carry the actual finite dBA centre estimate.");
    }
}
