/*
 * Holds one output route of a sound response history entry, with its acceptance and terminal
 * outcome, and checks its fields on demand.
 */
using ValdeNo.Application.SoundResponse.Persistence;

namespace ValdeNo.Application.SoundResponse.History;

public sealed record SoundResponseHistoryOutputRoute(
    Guid RenderLegId,
    int Ordinal,
    string RequestedOutputEndpoint,
    string ResolvedOutputEndpoint,
    DateTimeOffset? AcceptedAtUtc,
    SoundResponseOutputRouteTerminalKind? TerminalKind,
    DateTimeOffset? TerminalAtUtc,
    string? TerminalDetail,
    bool IsLegacySingletonProjection = false)
{
    public void Validate()
    {
        // Null timestamps and a null kind pass. A present timestamp must carry offset zero, so
        // 12:00+02:00 fails even though it names a valid instant. A kind cast from an undefined
        // number also fails.
        if (RenderLegId == Guid.Empty ||
            Ordinal < 0 ||
            string.IsNullOrWhiteSpace(RequestedOutputEndpoint) ||
            (AcceptedAtUtc is { } acceptedAtUtc && acceptedAtUtc.Offset != TimeSpan.Zero) ||
            (TerminalAtUtc is { } terminalAtUtc && terminalAtUtc.Offset != TimeSpan.Zero) ||
            (TerminalKind is { } terminalKind && !Enum.IsDefined(terminalKind)))
        {
            throw new ArgumentException("A response-history output route is incomplete or invalid.");
        }
    }
}
