/*
 * Three records attach a contamination overlay, a qualification time and an idempotency
 * fingerprint to a noise event, a retained evidence segment or a classification revision. Each
 * Validate first rejects an empty identity. It then hands the overlay, timestamp and fingerprint
 * to the shared validator. Finally, it requires the stored fingerprint to equal one recomputed
 * from the record's own fields. ComputeFingerprint passes a different kind string for each record
 * along with its identity.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Monitoring;

public sealed record NoiseEventContaminationQualification(
    NoiseEventId EventId,
    MonitoringContaminationOverlay Overlay,
    DateTimeOffset QualifiedAtUtc,
    string IdempotencyFingerprint)
{
    public void Validate()
    {
        // Guid.Empty counts as a missing identity and throws before any overlay or fingerprint
        // checks run.
        if (EventId.Value == Guid.Empty)
            throw new ArgumentException("An event identity is required.", nameof(EventId));
        MonitoringContaminationQualificationValidation.Validate(Overlay, QualifiedAtUtc, IdempotencyFingerprint);
        // The stored fingerprint must match a recomputation, so a record whose overlay, time or
        // identity differs from the values it was issued for fails validation.
        MonitoringContaminationQualificationValidation.RequireExactFingerprint(
            IdempotencyFingerprint,
            ComputeFingerprint());
    }

    /// <summary>Computes the exact integrated-store replay key.</summary>
    public string ComputeFingerprint()
        => MonitoringContaminationQualificationValidation.ComputeFingerprint(
            "event",
            EventId.Value,
            Overlay,
            QualifiedAtUtc);
}

/// <summary>
/// Applies the same checks as the event record, using the evidence identity and the
/// "retained-segment" kind.
/// </summary>
public sealed record RetainedSegmentContaminationQualification(
    EvidenceId EvidenceId,
    MonitoringContaminationOverlay Overlay,
    DateTimeOffset QualifiedAtUtc,
    string IdempotencyFingerprint)
{
    /// <summary>Validates exact replay metadata before passing to a store.</summary>
    public void Validate()
    {
        if (EvidenceId.Value == Guid.Empty)
            throw new ArgumentException("An evidence identity is required.", nameof(EvidenceId));
        MonitoringContaminationQualificationValidation.Validate(Overlay, QualifiedAtUtc, IdempotencyFingerprint);
        MonitoringContaminationQualificationValidation.RequireExactFingerprint(
            IdempotencyFingerprint,
            ComputeFingerprint());
    }

    /// <summary>Computes the exact integrated-store replay key.</summary>
    public string ComputeFingerprint()
        => MonitoringContaminationQualificationValidation.ComputeFingerprint(
            "retained-segment",
            EvidenceId.Value,
            Overlay,
            QualifiedAtUtc);
}

/// <summary>A qualification for one exact immutable classification revision.</summary>
public sealed record ClassificationRevisionContaminationQualification(
    EventClassificationRevisionId RevisionId,
    MonitoringContaminationOverlay Overlay,
    DateTimeOffset QualifiedAtUtc,
    string IdempotencyFingerprint)
{
    /// <summary>Validates immutable identity, overlay, timestamp, and exact fingerprint metadata.</summary>
    public void Validate()
    {
        // An empty revision identity throws here, before the shared overlay, timestamp and
        // fingerprint checks.
        if (RevisionId.Value == Guid.Empty)
            throw new ArgumentException("A classification revision identity is required.", nameof(RevisionId));
        MonitoringContaminationQualificationValidation.Validate(Overlay, QualifiedAtUtc, IdempotencyFingerprint);
        MonitoringContaminationQualificationValidation.RequireExactFingerprint(
            IdempotencyFingerprint,
            ComputeFingerprint());
    }

    /// <summary>Computes the exact integrated-store replay key.</summary>
    public string ComputeFingerprint()
        => MonitoringContaminationQualificationValidation.ComputeFingerprint(
            "classification-revision",
            RevisionId.Value,
            Overlay,
            QualifiedAtUtc);
}
