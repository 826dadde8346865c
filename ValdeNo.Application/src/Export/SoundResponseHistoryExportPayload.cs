/*
 * Builds a validated, immutable export of sound-response history. It can be built directly from
 * entries or through FromHistory, which maps a history page into export entries and routes and
 * replaces raw endpoint strings with short hashed fingerprints. The constructor rejects null
 * entries, sorts newest first, enforces the record cap, and checks each entry against the options.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using ValdeNo.Application.SoundResponse.History;
using ValdeNo.Application.SoundResponse.Persistence;

namespace ValdeNo.Application.Export;

public sealed record SoundResponseHistoryExportPayload
{
  public const int MaximumEntryCount = 2000;

  public SoundResponseHistoryExportPayload(
    SoundResponseHistoryExportOptions options,
    IEnumerable<SoundResponseHistoryExportEntry> entries)
  {
    Options = options ?? throw new ArgumentNullException(nameof(options));
    Options.Validate();
    ArgumentNullException.ThrowIfNull(entries);
    // Entries are ordered newest first. Ties are broken by descending suppression id, then
    // operation id, then Guid.Empty, which keeps the order of equal timestamps deterministic.
    Entries =
      [..
        entries.Select(
            entry => entry
              ?? throw new ArgumentException(
                "History entries cannot contain null.",
                nameof(entries)))
          .OrderByDescending(entry => entry.OccurredAtUtc)
          .ThenByDescending(
            entry => entry.CandidateSuppressionId
              ?? entry.OperationId
              ?? Guid.Empty)
    ];
    // The cap is checked only after the whole sequence has been materialized and sorted, so an
    // oversized input is fully enumerated before it is rejected.
    if (Entries.Length > MaximumEntryCount)
    {
      throw new ArgumentOutOfRangeException(
        nameof(entries),
        $"Sound-response history exports are limited to {MaximumEntryCount} records.");
    }

    foreach (var entry in Entries)
    {
      // Runs after sorting and the cap check, so each entry is checked against options that have
      // already passed Validate.
      entry.Validate(Options);
    }
  }

  public SoundResponseHistoryExportOptions Options { get; }

  public ImmutableArray<SoundResponseHistoryExportEntry> Entries { get; }

  public static SoundResponseHistoryExportPayload FromHistory(
    SoundResponseHistoryPage page,
    SoundResponseHistoryExportOptions options,
    IReadOnlyDictionary<(Guid AssetId, int AssetRevision), string>?
      contentDisplayNames = null)
  {
    ArgumentNullException.ThrowIfNull(page);
    ArgumentNullException.ThrowIfNull(options);
    // Rejects bad options before projecting the page. The constructor validates them again.
    options.Validate();
    // Candidate-suppression entries drop the operation, root decision, rule and rule revision ids.
    // A display name is set only when the options allow it and both the asset id and revision are
    // present and found in the dictionary.
    return new(
      options,
      page.Entries.Select(entry => new SoundResponseHistoryExportEntry(
        entry.IsCandidateSuppression ? null : entry.OperationId,
        entry.IsCandidateSuppression ? null : entry.RootDecisionId,
        entry.IsCandidateSuppression ? null : entry.RuleId,
        entry.IsCandidateSuppression ? null : entry.RuleRevision,
        entry.State,
        entry.OccurredAtUtc,
        entry.TriggerCandidateId,
        entry.AssetId,
        entry.AssetRevision,
        entry.AssetSha256,
        EndpointFingerprint(entry.RequestedOutputEndpoint),
        EndpointFingerprint(entry.ResolvedOutputEndpoint),
        entry.RequestedApplicationVolume,
        entry.MonitoringPolicy,
        entry.SuppressionReason,
        options.IncludeContentDisplayNames
          && entry.AssetId is { } assetId
          && entry.AssetRevision is { } revision
          && contentDisplayNames is not null
          && contentDisplayNames.TryGetValue((assetId, revision), out var displayName)
          ? displayName
          : null,
        entry.TriggerPath,
        entry.Actor,
        entry.CandidateSuppressionId,
        entry.ContaminationAdmission,
        entry.ContaminationSources)
      {
        // Each route's requested and resolved endpoints are fingerprinted the same way as the
        // entry-level endpoints.
        OutputRoutes = [..
          entry.OutputRoutes.Select(route => new SoundResponseHistoryExportRoute(
            route.RenderLegId,
            route.Ordinal,
            EndpointFingerprint(route.RequestedOutputEndpoint),
            EndpointFingerprint(route.ResolvedOutputEndpoint),
            route.AcceptedAtUtc,
            route.TerminalKind,
            route.TerminalAtUtc,
            route.TerminalDetail,
            route.IsLegacySingletonProjection))
        ]
      }));
  }

  /// <summary>
  /// Null or whitespace input gives null. Otherwise the trimmed UTF-8 text is hashed with SHA-256
  /// and the first 16 hex characters are kept, lowercased and prefixed. For example, " spk " and
  /// "spk" yield the same fingerprint.
  /// </summary>
  internal static string? EndpointFingerprint(string? endpoint) =>
    string.IsNullOrWhiteSpace(endpoint)
      ? null
      : "endpoint:" + Convert.ToHexString(
          SHA256.HashData(Encoding.UTF8.GetBytes(endpoint.Trim())))[..16]
        .ToLowerInvariant();
}
