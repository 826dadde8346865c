using System.Collections.Immutable;

namespace ValdeNo.Adapters.Onnx;

/// <summary>An ordered ONNX input or output tensor in ValdeNo's approved float contract.</summary>
public sealed record YamNetOnnxTensorContract
{
    /// <summary>Creates a tensor contract after enforcing canonical manifest fields.</summary>
    public YamNetOnnxTensorContract(string name, string elementType, ImmutableArray<int> shape)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Trim comparison rejects names like " waveform" that pass the whitespace check yet would
        // never match a session's tensor name exactly.
        if (!string.Equals(name, name.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException("An ONNX tensor name cannot have leading or trailing whitespace.", nameof(name));
        }
        // Ordinal match means "Float32" or "float" are refused; the element type is compared as an
        // exact string, not mapped from other spellings.
        if (!string.Equals(elementType, "float32", StringComparison.Ordinal))
        {
            throw new ArgumentException("The approved YAMNet ONNX contract only accepts float32 tensors.", nameof(elementType));
        }

        // A default ImmutableArray throws on most member access, so it is mapped to empty first
        // and then rejected by the emptiness check rather than faulting.
        var normalizedShape = shape.IsDefault ? [] : shape;
        // Zero and values below -1 are rejected, so [1, -1, 521] passes but [0, 521] or [-2]
        // fails; an empty or default shape fails too, so every contract has rank of at least one.
        if (normalizedShape.IsEmpty || normalizedShape.Any(static dimension => dimension == 0 || dimension < -1))
        {
            throw new ArgumentException("An ONNX tensor shape must contain only positive or dynamic (-1) dimensions.", nameof(shape));
        }

        Name = name;
        ElementType = elementType;
        Shape = normalizedShape;
    }

    /// <summary>The model's adapter-owned input or output name.</summary>
    public string Name { get; }

    /// <summary>The non-converted tensor element type. This contract only supports float32.</summary>
    public string ElementType { get; }

    /// <summary>The tensor rank and dimensions, with -1 recorded as dynamic.</summary>
    public ImmutableArray<int> Shape { get; }
}

/// <summary>A semantically named ONNX output tensor contract.</summary>
public sealed record YamNetOnnxOutputContract
{
    /// <summary>Creates an output in the canonical YAMNet head order.</summary>
    public YamNetOnnxOutputContract(string semantic, YamNetOnnxTensorContract tensor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(semantic);
        if (!string.Equals(semantic, semantic.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException("An ONNX output semantic cannot have leading or trailing whitespace.", nameof(semantic));
        }
        // The semantic is validated before the tensor, so a call with both invalid reports the
        // semantic first.
        ArgumentNullException.ThrowIfNull(tensor);

        Semantic = semantic;
        Tensor = tensor;
    }

    /// <summary>ValdeNo's stable semantic for the output (scores, embeddings, or spectrogram).</summary>
    public string Semantic { get; }

    /// <summary>The planned dtype and shape for this output.</summary>
    public YamNetOnnxTensorContract Tensor { get; }
}

/// <summary>Converter provenance recorded for the pinned ONNX asset.</summary>
public sealed record YamNetOnnxConverterProvenance
{
    /// <summary>Creates reproducible conversion metadata.</summary>
    public YamNetOnnxConverterProvenance(
        string pythonVersion,
        string tensorflowVersion,
        string tf2OnnxVersion,
        string onnxVersion,
        string onnxRuntimeVersion,
        int opset,
        string command)
    {
        PythonVersion = RequireCanonicalString(pythonVersion, nameof(pythonVersion));
        TensorFlowVersion = RequireCanonicalString(tensorflowVersion, nameof(tensorflowVersion));
        Tf2OnnxVersion = RequireCanonicalString(tf2OnnxVersion, nameof(tf2OnnxVersion));
        OnnxVersion = RequireCanonicalString(onnxVersion, nameof(onnxVersion));
        OnnxRuntimeVersion = RequireCanonicalString(onnxRuntimeVersion, nameof(onnxRuntimeVersion));
        // Opset must be at least 1; zero or negative values throw ArgumentOutOfRangeException
        // before any later field is checked.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(opset);
        Opset = opset;
        Command = RequireCanonicalString(command, nameof(command));
    }

    /// <summary>Python runtime used for conversion.</summary>
    public string PythonVersion { get; }

    /// <summary>TensorFlow source package version.</summary>
    public string TensorFlowVersion { get; }

    /// <summary>tf2onnx converter version.</summary>
    public string Tf2OnnxVersion { get; }

    /// <summary>ONNX package version.</summary>
    public string OnnxVersion { get; }

    /// <summary>ONNX Runtime package version.</summary>
    public string OnnxRuntimeVersion { get; }

    /// <summary>ONNX opset produced by conversion.</summary>
    public int Opset { get; }

    /// <summary>Deterministic or clearly recorded non-deterministic conversion command.</summary>
    public string Command { get; }

    /// <summary>
    /// Shared rule for every provenance string: not null, empty or whitespace-only, and already
    /// trimmed, so stored values compare exactly as written.
    /// </summary>
    private static string RequireCanonicalString(string value, string parameterName)
    {
        // Passing the caller's parameter name makes the exception name the original constructor
        // argument rather than value.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (!string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException("Manifest strings cannot have leading or trailing whitespace.", parameterName);
        }

        return value;
    }
}
