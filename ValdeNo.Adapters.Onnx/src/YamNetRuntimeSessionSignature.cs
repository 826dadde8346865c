/*
 * Pairs the immutable input and output tensor metadata lists of one session.
 */
using System.Collections.Immutable;

namespace ValdeNo.Adapters.Onnx;

internal sealed record YamNetRuntimeSessionSignature(
    ImmutableArray<YamNetRuntimeTensorMetadata> Inputs,
    ImmutableArray<YamNetRuntimeTensorMetadata> Outputs);
