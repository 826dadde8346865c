/*
 * Defines the store for sound-response configuration and operation facts. Writes are appends of
 * rule revisions, assets, render, transition and terminal records, and contamination closures and
 * links. Reads return latest rows and bounded histories, and incomplete operations can be
 * recovered. Members with default bodies are optional. Most throw NotSupportedException, so an
 * implementation that lacks a capability fails when the call is made instead of dropping the fact.
 * A few fall back quietly: draft preview preparation, output-route history and retention settings.
 * The configuration catalog in this document asks for one row more than its bound and checks
 * uniqueness, so an implementation must not truncate or merge rows.
 */
using System.Collections.Immutable;

namespace ValdeNo.Application.SoundResponse.Persistence;

public interface ISoundResponsePersistenceRepository
{
    ValueTask AppendRuleRevisionAsync(
        SoundResponseRuleRevisionRecord revision,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default throws, so exclusive activation works only where an implementation overrides it.
    /// It takes the rule that ends up enabled together with the revisions to write for it and for
    /// the others.
    /// </summary>
    ValueTask AppendExclusiveRuleActivationAsync(
        Guid enabledRuleId,
        IReadOnlyList<SoundResponseRuleRevisionRecord> revisions,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This sound-response persistence implementation does not support atomic exclusive rule activation.");

    ValueTask AppendAssetAsync(
        SoundResponseAssetRecord asset,
        CancellationToken cancellationToken = default);

    ValueTask<SoundResponsePrepareResult> PrepareOperationAsync(
        SoundResponsePreparedOperation prepared,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// By default previewRule is ignored and the operation is prepared like any other. A draft rule
    /// affects preparation only in implementations that override this.
    /// </summary>
    ValueTask<SoundResponsePrepareResult> PrepareDraftPreviewOperationAsync(
        ValdeNo.Core.SoundResponse.SoundResponseRuleRevision previewRule,
        SoundResponsePreparedOperation prepared,
        CancellationToken cancellationToken = default)
        => PrepareOperationAsync(prepared, cancellationToken);

    ValueTask AppendRenderAcceptedAsync(
        SoundResponseRenderAcceptedRecord record,
        CancellationToken cancellationToken = default);

    ValueTask AppendTransitionAsync(
        SoundResponseTransitionRecord record,
        CancellationToken cancellationToken = default);

    ValueTask AppendStoppedAsync(
        SoundResponseTerminalRecord record,
        CancellationToken cancellationToken = default);

    ValueTask AppendFailedAsync(
        SoundResponseTerminalRecord record,
        CancellationToken cancellationToken = default);

    ValueTask AppendAuditPendingAsync(
        SoundResponseTransitionRecord record,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This member and the other fact appends below throw by default. A caller that records these
    /// facts must run against an implementation that overrides them.
    /// </summary>
    ValueTask AppendSuppressedDecisionAsync(
        SoundResponseSuppressedDecisionRecord record,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This sound-response persistence implementation does not support suppressed-decision facts.");

    ValueTask AppendCandidateSuppressionAsync(
        SoundResponseCandidateSuppressionRecord record,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This sound-response persistence implementation does not support candidate-suppression facts.");

    ValueTask AppendOutputRouteAcceptedAsync(
        SoundResponseOutputRouteAcceptedRecord record,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This sound-response persistence implementation does not support output-route facts.");

    ValueTask AppendOutputRouteTerminalAsync(
        SoundResponseOutputRouteTerminalRecord record,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This sound-response persistence implementation does not support output-route facts.");

    ValueTask AppendSemanticUnconfirmedAsync(
        SoundResponseTerminalRecord record,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This sound-response persistence implementation does not support semantic-unconfirmed terminal facts.");

    ValueTask CloseContaminationAsync(
        SoundResponseContaminationClosureRecord record,
        CancellationToken cancellationToken = default);

    ValueTask LinkAffectedEventAsync(
        SoundResponseContaminationEventLink record,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The catalog passes its bound plus one here and treats a longer result as overflow. It also
    /// rejects more than one row per RuleId, deleted rows included.
    /// </summary>
    ValueTask<IReadOnlyList<SoundResponseRuleRevisionRecord>> GetLatestRuleRevisionsAsync(
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The catalog calls this with limit 1 and takes the first row as the rule's current revision.
    /// The rows must therefore come back newest first.
    /// </summary>
    ValueTask<IReadOnlyList<SoundResponseRuleRevisionRecord>> GetRuleRevisionHistoryAsync(
        Guid ruleId,
        int limit,
        CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<SoundResponseAssetRecord>> GetLatestAssetsAsync(
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The catalog searches every returned row for the requested revision, so the order does not
    /// matter there. Returning more rows than the limit still counts as overflow.
    /// </summary>
    ValueTask<IReadOnlyList<SoundResponseAssetRecord>> GetAssetRevisionHistoryAsync(
        Guid assetId,
        int limit,
        CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<SoundResponseOperationSummary>> GetRecentOperationsAsync(
        DateTimeOffset sinceUtc,
        int limit,
        CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<SoundResponseSuppressedDecisionRecord>> GetRecentSuppressedDecisionsAsync(
        DateTimeOffset sinceUtc,
        int limit,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This sound-response persistence implementation does not support suppressed-decision history.");

    ValueTask<IReadOnlyList<SoundResponseCandidateSuppressionRecord>> GetRecentCandidateSuppressionsAsync(
        DateTimeOffset sinceUtc,
        int limit,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This sound-response persistence implementation does not support candidate-suppression history.");

    /// <summary>
    /// The default returns an empty list instead of throwing. Callers cannot tell an operation with
    /// no routes apart from an implementation without route support.
    /// </summary>
    ValueTask<IReadOnlyList<SoundResponseOutputRouteHistoryRecord>> GetOutputRouteHistoryAsync(
        Guid operationId,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<SoundResponseOutputRouteHistoryRecord>>([]);

    ValueTask<IReadOnlyList<SoundResponseContaminationEventLink>> GetContaminationEventLinksAsync(
        Guid intervalId,
        int limit,
        CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<SoundResponseRecoveryRecord>> RecoverIncompleteOperationsAsync(
        SoundResponseRecoveryRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default reports the stock settings, but the save below throws unless it is overridden. A
    /// plain implementation therefore shows settings that cannot be changed.
    /// </summary>
    ValueTask<SoundResponseOperationHistoryRetentionSettings>
        GetOperationHistoryRetentionSettingsAsync(
            CancellationToken cancellationToken = default)
        => ValueTask.FromResult(SoundResponseOperationHistoryRetentionSettings.Default);

    ValueTask SaveOperationHistoryRetentionSettingsAsync(
        SoundResponseOperationHistoryRetentionSettings settings,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This sound-response persistence implementation does not support operation-history retention settings.");

    /// <summary>
    /// Archiving throws by default, like the save above, so retention maintenance needs an
    /// implementation that overrides both.
    /// </summary>
    ValueTask<SoundResponseOperationHistoryMaintenanceResult>
        ArchiveExpiredOperationHistoryAsync(
            SoundResponseOperationHistoryMaintenanceRequest request,
            CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "This sound-response persistence implementation does not support operation-history retention maintenance.");
}
