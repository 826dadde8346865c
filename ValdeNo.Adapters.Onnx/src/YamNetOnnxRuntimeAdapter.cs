/*
 * Separates the adapter from ONNX Runtime: a factory builds a session from model bytes, and the
 * session exposes its signature and runs one named input to one named output.
 */
using System.Collections.Immutable;

namespace ValdeNo.Adapters.Onnx;

internal interface IYamNetRuntimeSessionFactory
{
    ValueTask<IYamNetRuntimeSession> CreateAsync(ReadOnlyMemory<byte> modelBytes, CancellationToken cancellationToken);
}

internal interface IYamNetRuntimeSession : IAsyncDisposable
{
    YamNetRuntimeSessionSignature Signature { get; }

    ValueTask<YamNetRuntimeTensor> RunAsync(
        string inputName,
        ReadOnlyMemory<float> waveform,
        ImmutableArray<int> inputShape,
        string outputName,
        CancellationToken cancellationToken);
}
