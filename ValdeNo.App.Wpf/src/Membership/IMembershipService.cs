namespace ValdeNo.App.Wpf.Membership;

/// <summary>
/// The account and billing service behind <see cref="MembershipBridgeClient"/>: takes one JSON
/// request line <c>{"command": ..., "payload": {...}}</c> and answers one JSON reply line
/// <c>{"ok": ..., "error": ..., "state": {...}}</c>, or null when it cannot be reached.
/// </summary>
internal interface IMembershipService : IDisposable
{
    Task<string?> SendAsync(string requestLine, CancellationToken cancellationToken);
}
