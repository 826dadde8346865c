namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// What a successful Evidence Export sprint reports back: where the package went and what it holds.
/// </summary>
public sealed record EvidenceExportSuccessSummary(
    string DestinationPath,
    string Sha256,
    int EventCount,
    int AudioFileCount);
