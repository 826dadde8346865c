/*
 * Reads sound-response history from the persistence repository and turns three sources into
 * display-ready entries: operations with their output routes, suppressed decisions and candidate
 * suppressions. GetPageAsync reads each source up to the query's read bound, merges and sorts the
 * rows newest first, then cuts one page out of the merged list. CreateExportPayloadAsync reads the
 * same sources with a fixed per-source probe, rejects the export when completeness cannot be shown
 * or the result is too large, and may look up asset display names. Every endpoint string passes
 * through one display function, which by default hides free-form endpoint names behind a short
 * hash.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using ValdeNo.Application.Export;
using ValdeNo.Application.SoundResponse.Persistence;

namespace ValdeNo.Application.SoundResponse.History;

/// <summary>
/// Reads bounded durable response history and converts persisted operation and
/// suppression observations into redacted diagnostic projections.
/// </summary>
public sealed class SoundResponseHistoryService : ISoundResponseHistoryReader
{
    /// <summary>
    /// Defines the maximum durable population serialized by a complete export.
    /// </summary>
    public const int MaximumExportEntries = 2_000;

    // Complete export is deliberately outside the visible-history query bound.
    // A source that fills its probe makes the export reject instead of
    // silently truncating before the payload is serialized.
    private const int MaximumExportEntriesPerSource = 1_000;

    private readonly ISoundResponsePersistenceRepository _repository;
    /// <summary>
    /// Applied to every requested and resolved endpoint string, on operations and on routes alike.
    /// When the constructor gets no function, DescribeEndpointSafely is used.
    /// </summary>
    private readonly Func<string, string> _endpointDisplay;

    /// <summary>
    /// Initializes the service. The caller owns repository construction and
    /// keeps all database paths and table names out of UI code.
    /// </summary>
    public SoundResponseHistoryService(
        ISoundResponsePersistenceRepository repository,
        Func<string, string>? endpointDisplay = null)
    {
        // A null repository fails here rather than on the first read. A null display function just
        // falls back to the default.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _endpointDisplay = endpointDisplay ?? DescribeEndpointSafely;
    }

    /// <summary>
    /// Loads one descending-order page.
    /// </summary>
    public async ValueTask<SoundResponseHistoryPage> GetPageAsync(
        SoundResponseHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // A token that is already cancelled stops the call before any repository read starts.
        cancellationToken.ThrowIfCancellationRequested();

        // Candidate suppressions are an occasional audit/remediation stream,
        // not output/suppressed-decision history. Missing audit data
        // therefore cannot conceal actual response records; every page still
        // surfaces an error if that audit stream cannot be read.
        ValueTask<IReadOnlyList<SoundResponseOperationSummary>> operationsTask =
            _repository.GetRecentOperationsAsync(
                query.SinceUtc,
                query.MaximumRead,
                cancellationToken);
        // The operations read and the candidate-suppression read are started before the
        // suppressed-decision read is awaited, so all three can be in flight together. They are
        // awaited one after another below.
        ValueTask<IReadOnlyList<SoundResponseCandidateSuppressionRecord>> candidateSuppressionsTask =
            ReadCandidateSuppressionsSafelyAsync(query, cancellationToken);
        IReadOnlyList<SoundResponseSuppressedDecisionRecord> suppressed =
            await ReadSuppressedSafelyAsync(query, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<SoundResponseCandidateSuppressionRecord> candidateSuppressions =
            await candidateSuppressionsTask.ConfigureAwait(false);
        IReadOnlyList<SoundResponseOperationSummary> operations = await operationsTask.ConfigureAwait(false);
        // Route history is needed for each operation, so it can only be read after the operations
        // list is complete.
        IReadOnlyDictionary<Guid, IReadOnlyList<SoundResponseOutputRouteHistoryRecord>> outputRoutes =
            await ReadOutputRoutesAsync(operations, cancellationToken).ConfigureAwait(false);

        var entries = new List<SoundResponseHistoryEntry>(
            operations.Count + suppressed.Count + candidateSuppressions.Count);
        foreach (SoundResponseOperationSummary operation in operations)
            entries.Add(CreateHistoryEntry(operation, outputRoutes[operation.OperationId]));
        foreach (SoundResponseSuppressedDecisionRecord decision in suppressed)
        {
            // A suppressed decision never produced output, so all asset, endpoint, volume and
            // monitoring fields stay null. Only the reason and the trigger details are carried
            // over.
            entries.Add(new SoundResponseHistoryEntry(
                OperationId: decision.OperationId,
                RootDecisionId: decision.RootDecisionId,
                RuleId: decision.RuleId,
                RuleRevision: decision.RuleRevision,
                State: SoundResponsePersistedOperationState.Suppressed,
                OccurredAtUtc: decision.DecidedAtUtc,
                TriggerCandidateId: decision.TriggerCandidateId,
                AssetId: null,
                AssetRevision: null,
                AssetSha256: null,
                RequestedOutputEndpoint: null,
                ResolvedOutputEndpoint: null,
                RequestedApplicationVolume: null,
                MonitoringPolicy: null,
                SuppressionReason: decision.SuppressionReason,
                TriggerPath: decision.TriggerPath,
                Actor: decision.Actor));
        }

        foreach (SoundResponseCandidateSuppressionRecord decision in candidateSuppressions)
            entries.Add(CreateHistoryEntry(decision));

        // Ties on time are ordered by the candidate suppression id when there is one, otherwise by
        // the operation id. Candidate entries all share Guid.Empty as their operation id, so they
        // need their own id to order among themselves.
        SoundResponseHistoryEntry[] sorted = entries
            .OrderByDescending(static item => item.OccurredAtUtc)
            .ThenByDescending(static item => item.CandidateSuppressionId ?? item.OperationId)
            .ToArray();
        // The page is cut from the merged rows. That is at most what each source returned under
        // query.MaximumRead, not the full history. checked makes a huge page number throw
        // OverflowException instead of wrapping to a negative offset.
        int start = checked(query.PageNumber * query.PageSize);
        // For example, page 2 with size 50 gives start 100. A next page exists only if more than
        // 150 merged entries were read.
        bool hasNextPage = sorted.Length > start + query.PageSize;
        SoundResponseHistoryEntry[] items = sorted
            .Skip(start)
            .Take(query.PageSize)
            .ToArray();
        return new SoundResponseHistoryPage(query, items, hasNextPage);
    }

    /// <summary>
    /// Builds the complete durable population after the operator-selected
    /// inclusive lower lifetime bound. These records intentionally do not
    /// inherit the paging window.
    /// </summary>
    public ValueTask<SoundResponseHistoryExportPayload> CreateExportPayloadAsync(
        SoundResponseHistoryQuery query,
        SoundResponseHistoryExportOptions options,
        IReadOnlyDictionary<(Guid AssetId, int Revision), string>? contentDisplayNames = null,
        CancellationToken cancellationToken = default)
        => CreateExportPayloadAsync(query, toExclusiveUtc: null, options, contentDisplayNames, cancellationToken);

    /// <summary>
    /// Builds a complete durable population for [from,to). The lower bound is
    /// inclusive and the UTC upper bound is exclusive.
    /// </summary>
    public async ValueTask<SoundResponseHistoryExportPayload> CreateExportPayloadAsync(
        SoundResponseHistoryQuery query,
        DateTimeOffset? toExclusiveUtc,
        SoundResponseHistoryExportOptions options,
        IReadOnlyDictionary<(Guid AssetId, int Revision), string>? contentDisplayNames = null,
        CancellationToken cancellationToken = default)
    {
        // Options are validated before the time bound is checked, so invalid options fail even
        // when no history is requested.
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        // A bound with a non-zero offset is rejected even if it is the same instant as a UTC
        // value. A bound equal to SinceUtc would make the window empty and is rejected too.
        if (toExclusiveUtc is not null
            && (toExclusiveUtc.Value.Offset != TimeSpan.Zero || toExclusiveUtc.Value <= query.SinceUtc))
        {
            throw new ArgumentException("The history export upper bound must be UTC and later than the lower bound.", nameof(toExclusiveUtc));
        }
        // When complete history is not requested, the repository is never touched and the payload
        // holds no entries.
        if (!options.IncludeCompleteHistory)
            return new SoundResponseHistoryExportPayload(options, []);

        // All three sources are read from SinceUtc with no upper bound. Rows at or after
        // toExclusiveUtc still count toward the probe, even though they are removed further down.
        ValueTask<IReadOnlyList<SoundResponseOperationSummary>> operationsTask =
            _repository.GetRecentOperationsAsync(
                query.SinceUtc,
                MaximumExportEntriesPerSource,
                cancellationToken);
        ValueTask<IReadOnlyList<SoundResponseCandidateSuppressionRecord>> candidateSuppressionsTask =
            ReadCandidateSuppressionsSafelyAsync(
                query.SinceUtc,
                MaximumExportEntriesPerSource,
                cancellationToken);
        IReadOnlyList<SoundResponseSuppressedDecisionRecord> suppressed =
            await ReadSuppressedSafelyAsync(
                query.SinceUtc,
                MaximumExportEntriesPerSource,
                cancellationToken).ConfigureAwait(false);
        IReadOnlyList<SoundResponseCandidateSuppressionRecord> candidateSuppressions =
            await candidateSuppressionsTask.ConfigureAwait(false);
        IReadOnlyList<SoundResponseOperationSummary> operations = await operationsTask.ConfigureAwait(false);
        // Each read asks for at most 1,000 rows. A source that returns exactly 1,000 may have
        // more, so the export fails instead of writing a population that might be cut short.
        if (operations.Count >= MaximumExportEntriesPerSource
            || suppressed.Count >= MaximumExportEntriesPerSource
            || candidateSuppressions.Count >= MaximumExportEntriesPerSource)
        {
            throw new InvalidOperationException(
                "The complete sound-response history cannot be proven because at least one source filled its 1,000-record probe.");
        }

        // Three sources just under the probe can still add up to 2,997 rows. The separate
        // 2,000-entry limit below is checked only after the time window is applied.
        var entries = new List<SoundResponseHistoryEntry>(operations.Count + suppressed.Count + candidateSuppressions.Count);
        IReadOnlyDictionary<Guid, IReadOnlyList<SoundResponseOutputRouteHistoryRecord>> outputRoutes =
            await ReadOutputRoutesAsync(operations, cancellationToken).ConfigureAwait(false);
        foreach (SoundResponseOperationSummary operation in operations)
            entries.Add(CreateHistoryEntry(operation, outputRoutes[operation.OperationId]));
        entries.AddRange(suppressed.Select(CreateHistoryEntry));
        entries.AddRange(candidateSuppressions.Select(CreateHistoryEntry));
        // This filter uses the same timestamp the entries are sorted by. For operations that is
        // PreparedAtUtc, and for suppressions it is DecidedAtUtc.
        if (toExclusiveUtc is not null)
        {
            DateTimeOffset bound = toExclusiveUtc.Value;
            entries.RemoveAll(entry => entry.OccurredAtUtc >= bound);
        }
        // This counts only the entries left inside [from,to). A wide probe result can still export
        // if the upper bound trims it to 2,000 or fewer.
        if (entries.Count > MaximumExportEntries)
        {
            throw new InvalidOperationException(
                "The complete sound-response history exceeds the 2,000-record export contract.");
        }

        IReadOnlyDictionary<(Guid AssetId, int Revision), string>? displayNames = contentDisplayNames;
        // Names supplied by the caller are used as given, even if incomplete. Discovery runs only
        // when names are requested and none were supplied.
        if (options.IncludeContentDisplayNames && displayNames is null)
        {
            // Ordinary hashing and history do not read this optional label.
            // The exact immutable revision is resolved only for a selected,
            // bounded export scope.
            var discovered = new Dictionary<(Guid AssetId, int Revision), string>();
            // Only operation entries carry an AssetId. Each distinct asset costs one sequential
            // repository call, each reading up to 1,000 revisions.
            foreach (Guid assetId in entries.Where(static entry => entry.AssetId is not null).Select(static entry => entry.AssetId!.Value).Distinct())
            {
                IReadOnlyList<SoundResponseAssetRecord> revisions = await _repository
                    .GetAssetRevisionHistoryAsync(
                        assetId,
                        MaximumExportEntriesPerSource,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Keys are (asset, revision). If the same key comes back more than once, the last
                // name read wins.
                foreach (SoundResponseAssetRecord revision in revisions)
                    discovered[(revision.AssetId, revision.Revision)] = revision.DisplayName;
            }
            displayNames = discovered;
        }

        // The query wrapped here is only a carrier: all filtered entries go in as the items, and
        // HasNextPage is false. The page size of 50 does not limit the export.
        var historyPage = new SoundResponseHistoryPage(
            new SoundResponseHistoryQuery(query.SinceUtc, pageNumber: 0, pageSize: 50),
            entries
                .OrderByDescending(static item => item.OccurredAtUtc)
                .ThenByDescending(static item => item.CandidateSuppressionId ?? item.OperationId)
                .ToArray(),
            HasNextPage: false);
        return SoundResponseHistoryExportPayload.FromHistory(
            historyPage,
            options,
            displayNames);
    }

    private SoundResponseHistoryEntry CreateHistoryEntry(
        SoundResponseOperationSummary operation,
        IReadOnlyList<SoundResponseOutputRouteHistoryRecord> outputRoutes)
    {
        // An empty route list becomes one synthesized route built from the operation's own fields.
        // That also covers repositories that do not support route history. Stored routes are
        // ordered by Ordinal.
        ImmutableArray<SoundResponseHistoryOutputRoute> routes = outputRoutes.Count == 0
            ? [CreateLegacyRouteProjection(operation)]
            : [.. outputRoutes.OrderBy(static route => route.Ordinal).Select(CreateHistoryRoute)];
        // More than eight routes throws InvalidDataException, and so does any route that fails
        // Validate. A single bad row makes the whole page or export fail rather than being
        // skipped.
        if (routes.Length > 8)
            throw new InvalidDataException("A response operation contains more output routes than the bounded fleet contract permits.");
        foreach (SoundResponseHistoryOutputRoute route in routes)
            route.Validate();
        // OccurredAtUtc comes from PreparedAtUtc, so operations sort by when they were prepared,
        // not by when they completed.
        return new SoundResponseHistoryEntry(
                OperationId: operation.OperationId,
                RootDecisionId: operation.RootDecisionId,
                RuleId: operation.RuleId,
                RuleRevision: operation.RuleRevision,
                State: operation.State,
                OccurredAtUtc: operation.PreparedAtUtc,
                TriggerCandidateId: operation.TriggerCandidateId,
                AssetId: operation.AssetId,
                AssetRevision: operation.AssetRevision,
                AssetSha256: operation.AssetSha256,
                RequestedOutputEndpoint: _endpointDisplay(operation.RequestedOutputEndpoint),
                ResolvedOutputEndpoint: operation.ResolvedOutputEndpoint is null
                    ? null
                    : _endpointDisplay(operation.ResolvedOutputEndpoint),
                RequestedApplicationVolume: operation.RequestedApplicationVolume,
                MonitoringPolicy: operation.MonitoringPolicy,
                SuppressionReason: null,
                TriggerPath: operation.TriggerPath,
                Actor: operation.Actor)
            { OutputRoutes = routes };
    }

    /// <summary>
    /// Accepted and terminal times and the terminal detail are copied as stored. Only the two
    /// endpoint strings go through the display function, and a null resolved endpoint stays null.
    /// </summary>
    private SoundResponseHistoryOutputRoute CreateHistoryRoute(
        SoundResponseOutputRouteHistoryRecord route)
        => new(
            route.RenderLegId,
            route.Ordinal,
            _endpointDisplay(route.RequestedOutputEndpoint),
            route.ResolvedOutputEndpoint is null ? null : _endpointDisplay(route.ResolvedOutputEndpoint),
            route.AcceptedAtUtc,
            route.TerminalKind,
            route.TerminalAtUtc,
            route.TerminalDetail,
            IsLegacySingletonProjection: false);

    /// <summary>
    /// The operation id stands in as the render-leg id, with ordinal 0, so the single synthesized
    /// route stays unique per operation. Accepted time and terminal time are left null.
    /// </summary>
    private SoundResponseHistoryOutputRoute CreateLegacyRouteProjection(SoundResponseOperationSummary operation)
        => new(
            operation.OperationId,
            0,
            _endpointDisplay(operation.RequestedOutputEndpoint),
            operation.ResolvedOutputEndpoint is null ? null : _endpointDisplay(operation.ResolvedOutputEndpoint),
            null,
            operation.State switch
            {
                // Durable operation history stores one completion instant. Do
                // not reconstruct a fabricated terminal time for an entire
                // operation, and do not guess a mixed multi-device outcome.
                SoundResponsePersistedOperationState.Completed => SoundResponseOutputRouteTerminalKind.Completed,
                SoundResponsePersistedOperationState.Failed => SoundResponseOutputRouteTerminalKind.Failed,
                SoundResponsePersistedOperationState.SemanticUnconfirmed => SoundResponseOutputRouteTerminalKind.Stopped,
                _ => null,
            },
            null,
            "旧版单输出记录未保存逐设备接受时间和终止详情。",
            IsLegacySingletonProjection: true);

    /// <summary>
    /// Produces the same field values as the inline construction in GetPageAsync. Export uses this
    /// method through Select.
    /// </summary>
    private static SoundResponseHistoryEntry CreateHistoryEntry(SoundResponseSuppressedDecisionRecord decision)
        => new(
            OperationId: decision.OperationId,
            RootDecisionId: decision.RootDecisionId,
            RuleId: decision.RuleId,
            RuleRevision: decision.RuleRevision,
            State: SoundResponsePersistedOperationState.Suppressed,
            OccurredAtUtc: decision.DecidedAtUtc,
            TriggerCandidateId: decision.TriggerCandidateId,
            AssetId: null,
            AssetRevision: null,
            AssetSha256: null,
            RequestedOutputEndpoint: null,
            ResolvedOutputEndpoint: null,
            RequestedApplicationVolume: null,
            MonitoringPolicy: null,
            SuppressionReason: decision.SuppressionReason,
            TriggerPath: decision.TriggerPath,
            Actor: decision.Actor);

    /// <summary>
    /// A candidate suppression has no operation, decision or rule behind it, so those ids are
    /// Guid.Empty and the revision is 0. CandidateSuppressionId is what tells these entries apart.
    /// The contamination sources are parsed from the stored JSON when the entry is built.
    /// </summary>
    private static SoundResponseHistoryEntry CreateHistoryEntry(SoundResponseCandidateSuppressionRecord decision)
        => new(
            OperationId: Guid.Empty,
            RootDecisionId: Guid.Empty,
            RuleId: Guid.Empty,
            RuleRevision: 0,
            State: SoundResponsePersistedOperationState.Suppressed,
            OccurredAtUtc: decision.DecidedAtUtc,
            TriggerCandidateId: decision.TriggerCandidateId,
            AssetId: null,
            AssetRevision: null,
            AssetSha256: null,
            RequestedOutputEndpoint: null,
            ResolvedOutputEndpoint: null,
            RequestedApplicationVolume: null,
            MonitoringPolicy: null,
            SuppressionReason: decision.SuppressionReason,
            TriggerPath: decision.TriggerPath,
            Actor: decision.Actor,
            CandidateSuppressionId: decision.SuppressionId,
            ContaminationAdmission: decision.ContaminationAdmission,
            ContaminationSources: SoundResponseCandidateSuppressionRecord.ParseSources(decision.ContaminationSourcesJson));

    /// <summary>
    /// Routes are read one operation at a time, so a page with N distinct operations makes N
    /// sequential repository calls.
    /// </summary>
    private async ValueTask<IReadOnlyDictionary<Guid, IReadOnlyList<SoundResponseOutputRouteHistoryRecord>>> ReadOutputRoutesAsync(
        IReadOnlyList<SoundResponseOperationSummary> operations,
        CancellationToken cancellationToken)
    {
        var routes = new Dictionary<Guid, IReadOnlyList<SoundResponseOutputRouteHistoryRecord>>(operations.Count);
        // Distinct keeps a repeated operation id from being fetched twice, and keeps
        // Dictionary.Add from throwing on a duplicate key.
        foreach (Guid operationId in operations.Select(static operation => operation.OperationId).Distinct())
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<SoundResponseOutputRouteHistoryRecord> operationRoutes;
            try
            {
                operationRoutes = await _repository.GetOutputRouteHistoryAsync(
                    operationId,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (NotSupportedException)
            {
                // An unsupported route query yields an empty list. CreateHistoryEntry then turns
                // that into the legacy single-route projection. Any other exception still
                // propagates.
                operationRoutes = [];
            }
            routes.Add(operationId, operationRoutes);
        }
        return routes;
    }

    /// <summary>
    /// The page path reads with the query's MaximumRead. Export calls the other overload with the
    /// fixed per-source probe.
    /// </summary>
    private async ValueTask<IReadOnlyList<SoundResponseSuppressedDecisionRecord>> ReadSuppressedSafelyAsync(
        SoundResponseHistoryQuery query,
        CancellationToken cancellationToken)
        => await ReadSuppressedSafelyAsync(query.SinceUtc, query.MaximumRead, cancellationToken)
            .ConfigureAwait(false);

    private async ValueTask<IReadOnlyList<SoundResponseSuppressedDecisionRecord>> ReadSuppressedSafelyAsync(
        DateTimeOffset sinceUtc,
        int maximumRead,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only NotSupportedException is turned into an empty result. Other failures,
            // cancellation included, reach the caller.
            return await _repository.GetRecentSuppressedDecisionsAsync(
                sinceUtc,
                maximumRead,
                cancellationToken).ConfigureAwait(false);
        }
        catch (NotSupportedException)
        {
            // A repository without the durable suppression projection keeps
            // operation history visible instead of hiding it behind a
            // non-essential detail query.
            return [];
        }
    }

    /// <summary>
    /// Mirrors the suppressed-decision overload pair: the query form reads with MaximumRead, and
    /// the explicit form is used by export.
    /// </summary>
    private async ValueTask<IReadOnlyList<SoundResponseCandidateSuppressionRecord>> ReadCandidateSuppressionsSafelyAsync(
        SoundResponseHistoryQuery query,
        CancellationToken cancellationToken)
        => await ReadCandidateSuppressionsSafelyAsync(query.SinceUtc, query.MaximumRead, cancellationToken)
            .ConfigureAwait(false);

    private async ValueTask<IReadOnlyList<SoundResponseCandidateSuppressionRecord>> ReadCandidateSuppressionsSafelyAsync(
        DateTimeOffset sinceUtc,
        int maximumRead,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _repository.GetRecentCandidateSuppressionsAsync(
                sinceUtc,
                maximumRead,
                cancellationToken).ConfigureAwait(false);
        }
        catch (NotSupportedException)
        {
            // Candidate suppression remains optional for repositories that do
            // not support it. All durable operation and condition-suppression
            // rows still remain visible instead of being hidden by this read.
            return [];
        }
    }

    /// <summary>
    /// Callers in this class pass resolved endpoints only when they are not null. A null argument
    /// would fail at Trim.
    /// </summary>
    private static string DescribeEndpointSafely(string rawEndpoint)
    {
        // Label only the built-in endpoint tokens. Free-form saved endpoint
        // names may identify a household, so produce an opaque local
        // fingerprint only.
        if (string.Equals(rawEndpoint, "global-default", StringComparison.OrdinalIgnoreCase))
            return "全局默认响应设备";
        // Both built-in tokens match without regard to case. Any other spelling falls through to
        // hashing.
        if (string.Equals(rawEndpoint, "windows-default", StringComparison.OrdinalIgnoreCase))
            return "Windows 默认输出设备";

        // Input is trimmed but its case is kept, so " Speakers " and "Speakers" share a
        // fingerprint while "speakers" gets a different one. The first 12 hex characters of the
        // SHA-256 hash are kept, which is 48 bits, and then lowercased.
        string fingerprint = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(rawEndpoint.Trim())))[..12].ToLowerInvariant();
        return $"本机已配置输出端点（{fingerprint}）";
    }
}
