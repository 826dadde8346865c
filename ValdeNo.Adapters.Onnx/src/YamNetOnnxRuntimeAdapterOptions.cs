namespace ValdeNo.Adapters.Onnx;

/// <summary>
/// Where the YAMNet model folder is, the SHA-256 (uppercase hex) its manifest must have, and how
/// many raw scores each frame result keeps.
/// </summary>
public sealed record YamNetOnnxRuntimeAdapterOptions(
    string ModelDirectory,
    string ExpectedManifestSha256,
    int TopK);
