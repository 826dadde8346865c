/*
 * Wraps ONNX Runtime behind the YAMNet session interfaces. The factory copies the model bytes into
 * an array and builds an InferenceSession with default options. Each session records its input and
 * output metadata, sorted by name, as its signature. Each RunAsync wraps the caller's waveform as
 * a dense tensor of the given shape and asks for a single named output. It checks that the output
 * is one float tensor, then copies its dimensions and values into immutable arrays before the
 * native outputs are released. Disposal runs once, guarded by an interlocked flag that every later
 * run checks.
 */
using System.Collections.Immutable;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Runtime.InteropServices;

namespace ValdeNo.Adapters.Onnx;

internal sealed class OnnxRuntimeYamNetSessionFactory : IYamNetRuntimeSessionFactory
{
    /// <summary>
    /// The private constructor keeps this the only instance, and the factory holds no state.
    /// </summary>
    public static readonly OnnxRuntimeYamNetSessionFactory Instance = new();

    private OnnxRuntimeYamNetSessionFactory()
    {
    }

    public ValueTask<IYamNetRuntimeSession> CreateAsync(
        ReadOnlyMemory<byte> modelBytes,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked once, before the model bytes are copied; the rest of the work is
        // synchronous.
        cancellationToken.ThrowIfCancellationRequested();

        // The options are disposed when CreateAsync returns, so they only serve the session's
        // construction.
        using var sessionOptions = new SessionOptions();

        // ToArray copies the caller's memory because the session constructor takes a byte array.
        // The result is wrapped in an already completed ValueTask.
        var session = new OnnxRuntimeYamNetSession(modelBytes.ToArray(), sessionOptions);
        return ValueTask.FromResult<IYamNetRuntimeSession>(session);
    }
}

internal sealed class OnnxRuntimeYamNetSession : IYamNetRuntimeSession
{
    private readonly InferenceSession _session;
    /// <summary>
    /// This is 0 while the session is live, and DisposeAsync sets it to 1 exactly once.
    /// </summary>
    private int _disposed;

    public OnnxRuntimeYamNetSession(byte[] modelBytes, SessionOptions options)
    {
        ArgumentNullException.ThrowIfNull(modelBytes);
        // Empty input is rejected here rather than being handed to the native model loader.
        if (modelBytes.Length == 0)
        {
            throw new ArgumentException("The verified ONNX model bytes cannot be empty.", nameof(modelBytes));
        }
        ArgumentNullException.ThrowIfNull(options);

        _session = new InferenceSession(modelBytes, options);
        // Sorting the names ordinally gives the signature a fixed order that does not depend on
        // how the metadata dictionaries enumerate.
        Signature = new YamNetRuntimeSessionSignature(
            [.. _session.InputMetadata
                .OrderBy(static entry => entry.Key, StringComparer.Ordinal)
                .Select(static entry => ToMetadata(entry.Key, entry.Value))],
            [.. _session.OutputMetadata
                .OrderBy(static entry => entry.Key, StringComparer.Ordinal)
                .Select(static entry => ToMetadata(entry.Key, entry.Value))]);
    }

    public YamNetRuntimeSessionSignature Signature { get; }

    public ValueTask<YamNetRuntimeTensor> RunAsync(
        string inputName,
        ReadOnlyMemory<float> waveform,
        ImmutableArray<int> inputShape,
        string outputName,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        // The shape must be concrete and its product must equal the sample count: shape [2, 3]
        // needs exactly 6 floats. A symbolic -1 dimension makes the product negative, so it never
        // matches. An overflowing product throws OverflowException from Product instead.
        if (inputShape.IsDefaultOrEmpty || waveform.Length != Product(inputShape))
        {
            throw new ArgumentException("The waveform buffer does not match the requested concrete ONNX input shape.", nameof(waveform));
        }

        var dimensions = inputShape.AsSpan();
        // AsMemory drops the read-only view so the tensor wraps the caller's buffer without a
        // copy. A false reverseStride lays the dimensions out row-major.
        var tensor = new DenseTensor<float>(MemoryMarshal.AsMemory(waveform), dimensions, reverseStride: false);
        NamedOnnxValue input = NamedOnnxValue.CreateFromTensor(inputName, tensor);

        ValueTask<YamNetRuntimeTensor> result;
        // The native outputs are released when this block ends, so everything returned must be
        // copied before leaving it.
        using (IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs = _session.Run(
            new[] { input },
            new[] { outputName }))
        {
            // Only one output name was requested, so any other count means the runtime broke that
            // contract.
            if (outputs.Count != 1)
            {
                throw new InvalidOperationException("The YAMNet ONNX Runtime session did not return exactly one requested scores output.");
            }

            DisposableNamedOnnxValue output = outputs.Single();
            if (!string.Equals(output.Name, outputName, StringComparison.Ordinal)
                || output.ValueType != OnnxValueType.ONNX_TYPE_TENSOR
                || output.ElementType != TensorElementType.Float)
            {
                throw new InvalidOperationException("The YAMNet ONNX Runtime scores result has an unexpected name or element type.");
            }

            Tensor<float> scores = output.AsTensor<float>();
            // Both the dimensions and the values are copied into immutable arrays, so the result
            // stays valid after the outputs are disposed.
            var scoreDimensions = ImmutableArray.ToImmutableArray(scores.Dimensions);
            Memory<float> buffer = scores.ToDenseTensor().Buffer;
            var values = ImmutableArray.ToImmutableArray(buffer.ToArray().AsSpan());
            result = ValueTask.FromResult(new YamNetRuntimeTensor(scoreDimensions, values));
        }

        return result;
    }

    public ValueTask DisposeAsync()
    {
        // Exchange returns the previous flag, so only the first call disposes the session and
        // later calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _session.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// A float element type is reported as "float32", any other type by its full CLR name, and a
    /// null type as "unknown". The dimensions are copied into the record.
    /// </summary>
    private static YamNetRuntimeTensorMetadata ToMetadata(string name, NodeMetadata metadata) => new(
        name,
        metadata.ElementType == typeof(float) ? "float32" : metadata.ElementType?.FullName ?? "unknown",
        metadata.IsTensor,
        [.. metadata.Dimensions]);

    private static int Product(ImmutableArray<int> dimensions)
    {
        int product = 1;
        foreach (int dimension in dimensions)
        {
            // The multiplication is checked, so an oversized shape throws instead of wrapping into
            // a wrong element count.
            product = checked(product * dimension);
        }

        return product;
    }

    private void ThrowIfDisposed()
    {
        // The volatile read sees a flag set by DisposeAsync on another thread.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}
