/*
 * Holds one output-route row for a history export snapshot, and Validate checks it before use. The
 * checks cover the leg id, the ordinal, UTC offsets, a defined terminal kind, both endpoint
 * fingerprints through the shared entry validator, and whether a terminal is complete.
 */
using ValdeNo.Application.SoundResponse.Persistence;

namespace ValdeNo.Application.Export;

/// <summary>One immutable output-route row retained for a per-history export snapshot.</summary>
public sealed record SoundResponseHistoryExportRoute(
    Guid RenderLegId,
    int Ordinal,
    string RequestedEndpointFingerprint,
    string ResolvedEndpointFingerprint,
    DateTimeOffset? AcceptedAtUtc,
    SoundResponseOutputRouteTerminalKind? TerminalKind,
    DateTimeOffset? TerminalAtUtc,
    string? TerminalDetail,
    bool IsLegacySingletonProjection = false)
{
    internal void Validate()
    {
        // Each && pairing binds tighter than ||, so a timestamp is checked only when present. Any
        // offset other than zero is rejected.
        if (RenderLegId == Guid.Empty || Ordinal < 0 ||
            AcceptedAtUtc is { } acceptedAtUtc && acceptedAtUtc.Offset != TimeSpan.Zero ||
            TerminalAtUtc is { } terminalAtUtc && terminalAtUtc.Offset != TimeSpan.Zero ||
            TerminalKind is { } kind && !Enum.IsDefined(kind))
        {
            throw new ArgumentException("An output-route export fact is incomplete or invalid.");
        }

        SoundResponseHistoryExportEntry.ValidateEndpointFingerprint(
            RequestedEndpointFingerprint, nameof(RequestedEndpointFingerprint));
        SoundResponseHistoryExportEntry.ValidateEndpointFingerprint(
            ResolvedEndpointFingerprint, nameof(ResolvedEndpointFingerprint));
        // Legacy singleton projections are exempt. Other rows with a terminal kind must also carry
        // its time and a non-blank detail.
        if (!IsLegacySingletonProjection && TerminalKind is not null &&
            (TerminalAtUtc is null || string.IsNullOrWhiteSpace(TerminalDetail)))
        {
            throw new ArgumentException("A durable output-route terminal requires its UTC time and detail.");
        }
    }
}
