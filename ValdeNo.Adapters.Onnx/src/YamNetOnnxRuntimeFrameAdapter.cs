using System.Collections.Immutable;
using Microsoft.ML.OnnxRuntime;
using ValdeNo.Application.Classification;
using ValdeNo.Dsp.ClassificationInput;

namespace ValdeNo.Adapters.Onnx;

/// <summary>
/// Classifies YAMNet input windows with the verified model folder on ONNX Runtime. Creation loads
/// and checks every asset and the session's tensor signature; disposal ends the session.
/// </summary>
public sealed class YamNetOnnxRuntimeFrameAdapter : IYamNetFrameClassifier, IAsyncDisposable
{
    /// <summary>
    /// This name is copied into Identity and so travels with every classification result. Renaming
    /// it changes the recorded classifier identity.
    /// </summary>
    public const string ClassifierAdapterName = "onnxruntime-yamnet-frame-adapter-v1";

    private readonly IYamNetRuntimeSession _session;
    private readonly YamNetLoadedModelAssets _assets;
    private readonly ImmutableArray<int> _inputShape;

    /// <summary>
    /// The constructor is private, so an adapter exists only after CreateAsync has verified the
    /// assets and matched the session signature. Shape example: a rank-1 manifest shape [-1]
    /// becomes [WindowSampleCount]. In a longer shape every -1 becomes 1, so [-1, 3] becomes [1,
    /// 3].
    /// </summary>
    private YamNetOnnxRuntimeFrameAdapter(IYamNetRuntimeSession session, YamNetLoadedModelAssets assets)
    {
        _session = session;
        _assets = assets;
        // A dynamic (-1) batch or sample dimension is filled with the one concrete window it runs.
        _inputShape = [.. assets.Manifest.Input.Shape.Select(dimension => dimension == -1
            ? (assets.Manifest.Input.Shape.Length == 1 ? YamNetInputSpecification.WindowSampleCount : 1)
            : dimension)];
        var manifest = assets.Manifest;
        // The identity records the runtime version, opset, model hash and manifest hash, so each
        // result says which verified assets produced it.
        Identity = new YamNetFrameClassifierIdentity(
            manifest.ModelVersion,
            ClassifierAdapterName,
            $"onnxruntime {manifest.Converter.OnnxRuntimeVersion}; opset {manifest.Converter.Opset}",
            new ClassificationAssetSnapshot(
                manifest.ModelSha256,
                $"{manifest.SourceModel}; {manifest.SourceUrl}; manifest-sha256={assets.ManifestSha256}",
                manifest.ProductMappingSha256,
                assets.ProductMapping.SourceProvenance),
            assets.ProductMapping);
    }

    public YamNetFrameClassifierIdentity Identity { get; }

    public static ValueTask<YamNetOnnxRuntimeFrameAdapter> CreateAsync(
        YamNetOnnxRuntimeAdapterOptions options,
        CancellationToken cancellationToken = default)
        => CreateAsync(options, OnnxRuntimeYamNetSessionFactory.Instance, cancellationToken);

    internal static async ValueTask<YamNetOnnxRuntimeFrameAdapter> CreateAsync(
        YamNetOnnxRuntimeAdapterOptions options,
        IYamNetRuntimeSessionFactory sessionFactory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(sessionFactory);
        // TopK must be at least 1. A value above 521 returns all 521 scores, because Take stops at
        // the end of the sequence.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.TopK);
        // The assets are verified before any session is created, so a bundle that Load rejects
        // never reaches ONNX Runtime.
        YamNetVerifiedModelBundle bundle = YamNetModelAssetLoader.Load(options);

        IYamNetRuntimeSession session;
        try
        {
            // Only OnnxRuntimeException is wrapped here. Cancellation and other exceptions
            // propagate unchanged, and the finally block clears the model bytes on every path.
            session = await sessionFactory.CreateAsync(bundle.ModelBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (OnnxRuntimeException exception)
        {
            throw new YamNetModelAssetValidationException(
                YamNetModelAssetFailure.SessionInitializationFailed,
                "The verified YAMNet model could not start an ONNX Runtime session.",
                exception);
        }
        finally
        {
            // The session holds its own copy; the verified plaintext is not kept in memory.
            YamNetAuthenticatedModelPackage.Clear(bundle.ModelBytes);
        }

        // The signature check compares name, element type and rank only, not the individual
        // dimension sizes. The session is disposed before the throw, so a rejected session is not
        // left open.
        if (!MatchesManifest(session.Signature, bundle.Assets.Manifest))
        {
            await session.DisposeAsync().ConfigureAwait(false);
            throw new YamNetModelAssetValidationException(
                YamNetModelAssetFailure.RuntimeSignatureMismatch,
                "The loaded YAMNet session does not expose the manifest's float32 waveform input and scores output.");
        }

        return new YamNetOnnxRuntimeFrameAdapter(session, bundle.Assets);
    }

    public async ValueTask<YamNetFrameClassificationResult> ClassifyAsync(
        YamNetInputWindow window,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(window);
        YamNetRuntimeTensor scores;
        try
        {
            // ObjectDisposedException is excluded from wrapping even though it derives from
            // InvalidOperationException, so a call after DisposeAsync surfaces as itself.
            scores = await _session.RunAsync(
                    _assets.Manifest.Input.Name,
                    window.Samples,
                    _inputShape,
                    _assets.Manifest.ScoresOutput.Tensor.Name,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OnnxRuntimeException or ArgumentException
            or InvalidOperationException and not ObjectDisposedException)
        {
            throw new YamNetInferenceException("The YAMNet ONNX Runtime inference failed.", exception);
        }

        // One window gives one frame of 521 class scores; the result checks each score's range.
        if (scores.Values.Length != YamNetClassMap.ClassCount)
        {
            throw new YamNetInferenceException("The YAMNet scores output is not one frame of 521 class scores.");
        }

        ImmutableArray<double> fullScores = [.. scores.Values.Select(static value => (double)value)];
        // Equal scores are ordered by the lower class index. If indices 7 and 3 tie, 3 comes
        // first, so the top-K list is deterministic.
        ImmutableArray<RawClassifierScore> topK =
        [
            .. Enumerable.Range(0, fullScores.Length)
                .OrderByDescending(index => fullScores[index])
                .ThenBy(static index => index)
                .Take(_assets.TopK)
                .Select(index => new RawClassifierScore(index, _assets.ClassMap[index].DisplayName, fullScores[index]))
        ];
        return new YamNetFrameClassificationResult(Identity, topK, fullScores);
    }

    /// <summary>
    /// Disposal ends only the session. The loaded assets stay referenced until the adapter is
    /// collected.
    /// </summary>
    public ValueTask DisposeAsync() => _session.DisposeAsync();

    private static bool MatchesManifest(YamNetRuntimeSessionSignature signature, YamNetOnnxModelManifest manifest)
    {
        return signature.Inputs.Any(tensor => Matches(tensor, manifest.Input))
            && signature.Outputs.Any(tensor => Matches(tensor, manifest.ScoresOutput.Tensor));
    }

    private static bool Matches(YamNetRuntimeTensorMetadata actual, YamNetOnnxTensorContract expected)
    {
        return actual.IsTensor
            && string.Equals(actual.Name, expected.Name, StringComparison.Ordinal)
            && string.Equals(actual.ElementType, expected.ElementType, StringComparison.Ordinal)
            && actual.Shape.Length == expected.Shape.Length;
    }
}
