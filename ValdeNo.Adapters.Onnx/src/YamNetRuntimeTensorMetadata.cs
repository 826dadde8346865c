using System.Collections.Immutable;

namespace ValdeNo.Adapters.Onnx;

/// <summary>
/// One input or output tensor as a loaded session reports it; -1 marks a dynamic dimension.
/// </summary>
internal sealed record YamNetRuntimeTensorMetadata(
    string Name,
    string ElementType,
    bool IsTensor,
    ImmutableArray<int> Shape);
