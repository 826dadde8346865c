/*
 * Stores session-wide home-activity declarations and reconciles them. The scope enum has one real
 * value, and its two aliases equal SessionAllTerminalEvents, so every stored scope is 0.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Review;

public enum HomeActivityDeclarationScopeKind
{
    SessionAllTerminalEvents,
    SameMonitoringSession = SessionAllTerminalEvents,
    ExistingOpenSession = SessionAllTerminalEvents
}

public interface IHomeActivityDeclarationRepository
{
    ValueTask<HomeActivityDeclarationEnsureResult> EnsureSessionHomeActivityDeclarationAsync(
        HomeActivityDeclaration declaration,
        CancellationToken cancellationToken = default);

    ValueTask<HomeActivityReconciliationResult> ReconcileHomeActivityDeclarationsAsync(
        CancellationToken cancellationToken = default);
}
