/*
 * An IOException that carries the event identifier, the optional evidence identifier, the evidence
 * write status, the integrity state and a trimmed reason for a refused evidence export. The base
 * message is composed by CreateMessage before the constructor body runs its checks, so a failing
 * check throws ArgumentException instead of constructing this exception.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Export;

/// <summary>
/// Signals that an event cannot be exported as a complete evidence package,
/// so the entire export is refused instead of producing a metadata-only package.
/// </summary>
public sealed class EvidenceExportUnavailableException : IOException
{
    public EvidenceExportUnavailableException(
        NoiseEventId eventId,
        EvidenceWriteStatus evidenceWriteStatus,
        EventIntegrityState integrity,
        string reason,
        EvidenceId? evidenceId = null)
        : base(CreateMessage(eventId, evidenceId, reason))
    {
        // A default event identifier would make the failure untraceable, so an empty Guid is
        // rejected.
        if (eventId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "An unavailable-evidence failure requires an event identifier.",
                nameof(eventId));
        }

        // Enum.IsDefined rejects values cast from integers that match no declared member, for
        // example (EvidenceWriteStatus)999.
        if (!Enum.IsDefined(evidenceWriteStatus))
        {
            throw new ArgumentOutOfRangeException(
                nameof(evidenceWriteStatus),
                evidenceWriteStatus,
                "Unknown evidence write status.");
        }

        // The evidence identifier is optional, but when one is supplied it must not be the empty
        // Guid.
        if (evidenceId is { } id && id.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "An unavailable-evidence failure cannot use an empty evidence identifier.",
                nameof(evidenceId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        EventId = eventId;
        EvidenceId = evidenceId;
        EvidenceWriteStatus = evidenceWriteStatus;
        Integrity = integrity;
        // Reason is stored trimmed, while the message built for the base class uses the reason as
        // it was passed.
        Reason = reason.Trim();
    }

    public NoiseEventId EventId { get; }

    public EvidenceId? EvidenceId { get; }

    public EvidenceWriteStatus EvidenceWriteStatus { get; }

    public EventIntegrityState Integrity { get; }

    public string Reason { get; }

    private static string CreateMessage(
        NoiseEventId eventId,
        EvidenceId? evidenceId,
        string reason)
    {
        // The "N" format gives 32 hex digits without hyphens, and the evidence segment is left out
        // entirely when no evidence identifier is given.
        var evidence = evidenceId is { } identifier
            ? " evidence " + identifier.Value.ToString("N")
            : string.Empty;

        return
            "Event " +
            eventId.Value.ToString("N") +
            evidence +
            " cannot be exported as a complete evidence package: " +
            reason +
            " The entire export was refused rather than producing a metadata-only package.";
    }
}
