/*
 * Holds one immutable calibration result tied to a device-chain fingerprint. Instances come only
 * from the Automatic and Reference factories, which both pass through the private validating
 * constructor. An automatic record may carry a profile version, and its reference level and note
 * are null. A reference record always carries a reference level and may carry a note, and its
 * profile version is null.
 */
using ValdeNo.Core.Devices;
using ValdeNo.Core.Primitives;

namespace ValdeNo.Core.Calibration;

public sealed record CalibrationRecord
{
    private CalibrationRecord(
        CalibrationStatus status,
        DeviceChainFingerprint deviceChainFingerprint,
        double offsetDecibels,
        DateTimeOffset establishedAtUtc,
        string source,
        string? profileVersion,
        double? referenceLevelDecibels,
        string? note)
    {
        ArgumentNullException.ThrowIfNull(deviceChainFingerprint);
        // Rejecting Uncalibrated ensures that every record has a real calibration status, which
        // CalibrationState's status-match check depends on.
        if (status is not (CalibrationStatus.Automatic or CalibrationStatus.Reference))
        {
            throw new ArgumentOutOfRangeException(nameof(status), status, "Only automatic and reference calibrations can be recorded.");
        }

        DomainGuard.Finite(offsetDecibels, nameof(offsetDecibels));
        // A null reference level skips the finite check; only a supplied value is validated.
        if (referenceLevelDecibels is { } reference)
        {
            DomainGuard.Finite(reference, nameof(referenceLevelDecibels));
        }

        Status = status;
        DeviceChainFingerprint = deviceChainFingerprint;
        OffsetDecibels = offsetDecibels;
        EstablishedAtUtc = DomainGuard.Utc(establishedAtUtc, nameof(establishedAtUtc));
        Source = DomainGuard.Required(source, nameof(source));
        ProfileVersion = DomainGuard.Optional(profileVersion);
        ReferenceLevelDecibels = referenceLevelDecibels;
        Note = DomainGuard.Optional(note);
    }

    public CalibrationStatus Status { get; }
    public DeviceChainFingerprint DeviceChainFingerprint { get; }
    public double OffsetDecibels { get; }
    public DateTimeOffset EstablishedAtUtc { get; }
    public string Source { get; }
    public string? ProfileVersion { get; }
    public double? ReferenceLevelDecibels { get; }
    public string? Note { get; }

    /// <summary>
    /// Forces the reference level and the note to null.
    /// </summary>
    public static CalibrationRecord Automatic(
        DeviceChainFingerprint deviceChainFingerprint,
        double offsetDecibels,
        DateTimeOffset establishedAtUtc,
        string source,
        string? profileVersion = null) => new(
            CalibrationStatus.Automatic,
            deviceChainFingerprint,
            offsetDecibels,
            establishedAtUtc,
            source,
            profileVersion,
            referenceLevelDecibels: null,
            note: null);

    /// <summary>
    /// The reference level is non-nullable here, so every reference record carries one.
    /// </summary>
    public static CalibrationRecord Reference(
        DeviceChainFingerprint deviceChainFingerprint,
        double offsetDecibels,
        double referenceLevelDecibels,
        DateTimeOffset establishedAtUtc,
        string source,
        string? note = null) => new(
            CalibrationStatus.Reference,
            deviceChainFingerprint,
            offsetDecibels,
            establishedAtUtc,
            source,
            profileVersion: null,
            referenceLevelDecibels,
            note);
}
