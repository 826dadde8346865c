using System.Collections.Immutable;

namespace ValdeNo.Application.SoundResponse.Isolation;

/// <summary>
/// Immutable outcome of one response-monitoring isolation operation.
/// </summary>
public sealed record ResponseIsolationTransition
{
    /// <summary>
    /// Initializes the transition.
    /// </summary>
    /// <param name="State">Post-operation isolation state.</param>
    /// <param name="Actions">Portable actions the caller must apply only when <see cref="RequiresPortApply"/> is true.</param>
    /// <param name="IsStale">True when an operation token was rejected and no state/action change occurred.</param>
    /// <param name="IsNoOp">True when a current operation intentionally produced no state/action change.</param>
    public ResponseIsolationTransition(
        ResponseMonitoringIsolationState State,
        ImmutableArray<ResponseIsolationAction> Actions,
        bool IsStale = false,
        bool IsNoOp = false)
    {
        // Both flags are stored independently, so a transition may be both stale and a no-op;
        // either one alone makes RequiresPortApply false and the caller then ignores Actions.
        this.State = State;
        this.Actions = Actions;
        this.IsStale = IsStale;
        this.IsNoOp = IsNoOp;
    }

    /// <summary>
    /// Gets the post-operation isolation state.
    /// </summary>
    public ResponseMonitoringIsolationState State { get; init; }

    /// <summary>
    /// Gets the portable actions in execution order.
    /// </summary>
    public ImmutableArray<ResponseIsolationAction> Actions { get; init; }

    /// <summary>
    /// Gets a value indicating whether the transition was stale.
    /// </summary>
    public bool IsStale { get; init; }

    /// <summary>
    /// Gets a value indicating whether the transition was a current no-op.
    /// </summary>
    public bool IsNoOp { get; init; }

    /// <summary>
    /// Gets a value indicating whether the caller must apply <see cref="Actions"/> to monitoring/workspace.
    /// </summary>
    public bool RequiresPortApply => !IsStale && !IsNoOp;

    /// <summary>
    /// Deconstructs the transition into its components.
    /// </summary>
    public void Deconstruct(
        out ResponseMonitoringIsolationState State,
        out ImmutableArray<ResponseIsolationAction> Actions,
        out bool IsStale,
        out bool IsNoOp)
    {
        // Outputs follow the constructor's parameter order. IsStale and IsNoOp are both bool, so
        // reordering them would silently swap the two flags in positional deconstruction.
        State = this.State;
        Actions = this.Actions;
        IsStale = this.IsStale;
        IsNoOp = this.IsNoOp;
    }
}
