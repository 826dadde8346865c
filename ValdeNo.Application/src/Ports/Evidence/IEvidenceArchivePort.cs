namespace ValdeNo.Application.Ports.Evidence;

/// <summary>
/// Lists the files under an evidence archive root as join candidates.
/// </summary>
public interface IEvidenceArchivePort
{
    IReadOnlyList<EvidenceJoinCandidate> EnumerateForStore(
        string rootPath,
        StoreFacility? store,
        DateTimeOffset? logicalCutoff);
}
